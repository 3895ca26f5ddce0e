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

        internal int StartShift;

        internal int EndShift;

        internal bool PerTask;

        internal bool IsHardConstraint;

        internal MinRestConstraint(int b, int e, DateTime f, DateTime g, Double h, string i, TimeSpan j, bool k, bool l)
        {
            this.StartShift = b;
            this.EndShift = e;
            this.PeriodStart = f;
            this.PeriodEnd = g;
            this.MinRest = j;
            this.Weight = h;
            this.Label = i;
            // The default Kind is Linear.
            this.Kind = PenaltyFunction.Linear;
            this.PerTask = k;
            this.IsHardConstraint = l;
        }

        internal string Describe()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(this.MinRest.TotalMinutes.ToString() +
                " minutes consecutive rest between " + this.PeriodStart.ToString("G", ConstraintModel.ScheduleXmlLoader.Culture) + " (" + this.StartShift.ToString() + ") - " + this.PeriodEnd.ToString("G", ConstraintModel.ScheduleXmlLoader.Culture) + " (" + this.EndShift.ToString() + "), weight=" + this.Weight.ToString());

            if (this.IsHardConstraint)
            {
                sb.Append(" [Hard Constraint]");
            }

            return sb.ToString();
        }
    }
}
