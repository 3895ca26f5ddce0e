using System;

namespace Scheduling
{
    /// <summary>
    /// A minimum rest between shifts together with a count.
    /// </summary>
    internal class MinRestTimeConstraint : ConstraintModel.ConstraintBase
    {
        internal readonly double MinRestHours;
        internal readonly Int32 Count;

        internal readonly Int64 MinRestTicks;

        internal override string Key
        {
            get { return "MinRestTime"; }
        }

        internal override string Name
        {
            get { return "MinRestTime"; }
        }

        internal MinRestTimeConstraint(double x, Int32 xG)
        {
            this.MinRestHours = x;
            this.Count = xG;

            // 600000000 ticks are one minute, so x is treated as minutes even though the field is
            // named MinRestHours, which matches the unit shown in the HTML.
            this.MinRestTicks = ( Int64 ) ( x * 600000000 );
        }

        internal override string RenderHtml(EvaluationContext r)
        {
            return "<p style=\"padding-top:2px;\">Min rest time between shifts = " + Schedule.FormatNumber(this.MinRestHours) + " minutes.</p>";
        }
    }
}
