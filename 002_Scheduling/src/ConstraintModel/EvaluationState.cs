/*
 * Holds per-rule evaluation results in three parallel arrays, all sized from the rule array, so
 * index i always refers to rules[i]. MinRestInPeriodConstraint writes and reads these arrays by
 * that index.
 */
using Scheduling;

namespace ConstraintModel
{
    internal class EvaluationState
    {
        /// <summary>
        /// Violation value
        /// </summary>
        internal double[] penalties;

        internal int[] counts;
        /// <summary>
        /// The longest rest interval
        /// </summary>
        internal long[] restTicks;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="rules"></param>
        internal EvaluationState(MinRestConstraint[] rules)
        {
            this.penalties = new double[rules.Length];
            this.counts = new int[rules.Length];
            this.restTicks = new long[rules.Length];
        }

        /// <summary>
        /// Zeroes all three arrays; they share one length, so looping on penalties covers each of
        /// them.
        /// </summary>
        internal void Reset()
        {
            for (int i = 0; i < this.penalties.Length; i++)
            {
                this.penalties[i] = 0;
                this.counts[i] = 0;
                this.restTicks[i] = 0;
            }
        }
    }
}
