/*
 * Describes one minimum-rest rule over a dated period and its day range, with weight, label and
 * Kind inherited from WeightedCost. MinRestInPeriodConstraint evaluates the rule and prints
 * Describe in its HTML table.
 */
using System;
using ConstraintModel;

namespace Scheduling
{
    internal class MinRestConstraint : ConstraintModel.WeightedCost
    {
        internal TimeSpan MinRest;

        internal DateTime PeriodStart;

        internal DateTime PeriodEnd;

        internal int StartDay;

        internal int EndDay;

        /// <summary>
        /// When set, gaps between the segments of a shift count as rest; otherwise each shift is
        /// one work block.
        /// </summary>
        internal bool SplitShiftRest;

        internal bool IsHardConstraint;

        internal MinRestConstraint(int startDay, int endDay, DateTime periodStart, DateTime periodEnd, Double weight, string label, TimeSpan minRest, bool splitShiftRest, bool isHard)
        {
            this.StartDay = startDay;
            this.EndDay = endDay;
            this.PeriodStart = periodStart;
            this.PeriodEnd = periodEnd;
            this.MinRest = minRest;
            this.Weight = weight;
            this.Label = label;
            // The default Kind is Linear.
            this.Kind = PenaltyFunction.Linear;
            this.SplitShiftRest = splitShiftRest;
            this.IsHardConstraint = isHard;
        }

        /// <summary>
        /// Builds text shaped as "660 minutes consecutive rest between &lt;start&gt; (0) -
        /// &lt;end&gt; (6), weight=1000". A hard-constraint marker is appended when
        /// IsHardConstraint is set.
        /// </summary>
        internal string Describe()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(this.MinRest.TotalMinutes.ToString() +
                " minutes consecutive rest between " + this.PeriodStart.ToString("G", ConstraintModel.ScheduleXmlLoader.Culture) + " (" + this.StartDay.ToString() + ") - " + this.PeriodEnd.ToString("G", ConstraintModel.ScheduleXmlLoader.Culture) + " (" + this.EndDay.ToString() + "), weight=" + this.Weight.ToString());

            if (this.IsHardConstraint)
            {
                sb.Append(" [Hard Constraint]");
            }

            return sb.ToString();
        }
    }
}
