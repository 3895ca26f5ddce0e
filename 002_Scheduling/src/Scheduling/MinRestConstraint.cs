using System;
using ConstraintModel;

namespace Scheduling
{
    /// <summary>
    /// A minimum-rest rule over a period, indexed by start and end shift.
    /// </summary>
    internal class MinRestConstraint : ConstraintModel.WeightedCost
    {
        internal TimeSpan MinRest;

        internal DateTime PeriodStart;

        internal DateTime PeriodEnd;

        internal int StartDay;

        internal int EndDay;

        internal bool SplitShiftRest;

        internal bool IsHardConstraint;

        internal MinRestConstraint(int b, int e, DateTime f, DateTime g, Double h, string i, TimeSpan j, bool k, bool l)
        {
            this.StartDay = b;
            this.EndDay = e;
            this.PeriodStart = f;
            this.PeriodEnd = g;
            this.MinRest = j;
            this.Weight = h;
            this.Label = i;
            // The default Kind is Linear.
            this.Kind = PenaltyFunction.Linear;
            this.SplitShiftRest = k;
            this.IsHardConstraint = l;
        }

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
