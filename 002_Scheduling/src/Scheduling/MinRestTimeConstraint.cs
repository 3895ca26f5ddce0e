/*
 * Stores a minimum rest between shifts in minutes, slots and ticks, and renders it as one HTML
 * paragraph; it computes no cost itself.
 */
using System;

namespace Scheduling
{
    /// <summary>
    /// A minimum rest between shifts, in minutes and in slots.
    /// </summary>
    internal class MinRestTimeConstraint : ConstraintModel.ConstraintBase
    {
        internal readonly double MinRestMinutes;
        internal readonly Int32 MinRestSlots;

        internal readonly Int64 MinRestTicks;

        internal override string Key
        {
            get { return "MinRestTime"; }
        }

        internal override string Name
        {
            get { return "MinRestTime"; }
        }

        internal MinRestTimeConstraint(double minutes, Int32 slots)
        {
            this.MinRestMinutes = minutes;
            this.MinRestSlots = slots;

            // The cast truncates. For example, 660 minutes give 396,000,000,000 ticks at
            // 600,000,000 ticks per minute.
            this.MinRestTicks = ( Int64 ) ( minutes * TimeSpan.TicksPerMinute );
        }

        internal override string RenderHtml(EvaluationContext context)
        {
            return "<p style=\"padding-top:2px;\">Min rest time between shifts = " + Schedule.FormatNumber(this.MinRestMinutes) + " minutes.</p>";
        }
    }
}
