/*
 * Describes one length limit for a task, optionally tied to a day, and turns a shortfall or excess
 * into a penalty.
 */
namespace ConstraintModel
{
    using Scheduling;

    class TaskLengthConstraint
    {
        internal readonly double Length;
        internal readonly LimitKind Limit;
        internal readonly int Day;
        internal readonly Task2 Task;
        internal readonly string Label;
        internal readonly PenaltyFunction Function;

        /// <summary>
        /// Maps a deviation to a penalty by Function: Linear gives value times Weight, Quadratic
        /// value squared times Weight, Constant just Weight, and anything else 0. With Weight 2 and
        /// value 10 these are 20, 200 and 2.
        /// </summary>
        internal double CalculatePenalty(double value)
        {
            if (this.Function == PenaltyFunction.Linear)
            {
                return value * this.Weight;
            }
            if (this.Function == PenaltyFunction.Quadratic)
            {
                return value * value * this.Weight;
            }
            if (this.Function == PenaltyFunction.Constant)
            {
                return this.Weight;
            }
            return 0.0;
        }

        /// <summary>
        /// The 1000.0 initializer is always replaced, because the only constructor assigns Weight.
        /// </summary>
        internal readonly double Weight = 1000.0;

        internal TaskLengthConstraint(Task2 task, int day, double length, LimitKind limit, double weight, PenaltyFunction function, string label)
        {
            Task = task;
            Day = day;
            Weight = weight;
            Function = function;
            Length = length;
            Label = label;
            Limit = limit;
        }

    }
}
