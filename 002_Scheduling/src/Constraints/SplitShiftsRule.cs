/*
 * Holds whether split shifts are allowed, plus length bounds for shifts and for the gap between
 * the two parts of a split shift. The bounds are kept in minutes, in whole slots and, for the gap,
 * in ticks. IsValidSplit checks the gap between two blocks, using ticks when the employee works
 * with exact times and slots otherwise. RenderHtml prints the minute values.
 */
namespace Constraints
{
    using System;
    using System.Text;

    using Scheduling;

    class SplitShiftsRule : ConstraintModel.ConstraintBase
    {
        internal readonly bool Allowed;
        private readonly double minShiftLength;
        private readonly double maxShiftLength;
        private readonly double minSplitLength;
        private readonly double maxSplitLength;
        internal readonly int MinShiftSlots;
        internal readonly int MaxShiftSlots;
        internal readonly int MinSplitSlots;
        internal readonly int MaxSplitSlots;
        private readonly long minSplitTicks;
        private readonly long maxSplitTicks;

        internal override string Key
        {
            get
            {
                return "SplitShifts";
            }
        }

        internal override string Name
        {
            get
            {
                return "SplitShifts";
            }
        }

        /// <summary>
        /// Minimums round up and maximums round down to whole slots, so for positive values the
        /// slot bounds lie inside the minute range. The defaults 120, 300, 120 and 480 with
        /// 15-minute slots give 8, 20, 8 and 32 slots. A 125-minute minimum would give 9, and a
        /// 310-minute maximum would give 20.
        /// </summary>
        internal SplitShiftsRule(bool allowed, double minShift, double maxShift, double minSplit, double maxSplit, double slotMinutes)
        {
            Allowed = allowed;
            minShiftLength = minShift;
            maxShiftLength = maxShift;
            minSplitLength = minSplit;
            maxSplitLength = maxSplit;
            MinShiftSlots = (int)Math.Ceiling(minShiftLength / slotMinutes);
            MaxShiftSlots = (int)(maxShiftLength / slotMinutes);
            MinSplitSlots = (int)Math.Ceiling(minSplitLength / slotMinutes);
            MaxSplitSlots = (int)(maxSplitLength / slotMinutes);
            minSplitTicks = (long)(minSplit * TimeSpan.TicksPerMinute);
            maxSplitTicks = (long)(maxSplit * TimeSpan.TicksPerMinute);
        }

        /// <summary>
        /// Shift length 120 to 300 minutes and split gap 120 to 480 minutes, with 15-minute slots.
        /// </summary>
        internal SplitShiftsRule(bool allowed) : this(allowed, 120.0, 300.0, 120.0, 480.0, 15.0)
        {
        }

        internal override string RenderHtml(EvaluationContext context)
        {
            if (!Allowed)
            {
                return "<p style=\"padding-top:2px;\">Split shifts not allowed.</p>";
            }
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<p style=\"padding-top:2px;\">Split shifts allowed<br/>");
            stringBuilder.Append("MinShiftLength &nbsp;= " + Schedule.FormatNumber(minShiftLength) + " mins<br/>");
            stringBuilder.Append("MaxShiftLength = " + Schedule.FormatNumber(maxShiftLength) + " mins<br/>");
            stringBuilder.Append("MinSplitLength &nbsp;= " + Schedule.FormatNumber(minSplitLength) + " mins<br/>");
            stringBuilder.Append("MaxSplitLength = " + Schedule.FormatNumber(maxSplitLength) + " mins");
            stringBuilder.Append("</p>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Measures the gap from the end of the first block to the start of the second. On the tick
        /// path the gap must lie between minSplitTicks and maxSplitTicks, both ends included. On
        /// the slot path, a first block at 10 with length 8 ends at 18; a second block at 30 then
        /// gives 12 slots, which the defaults (8 to 32) accept. Overlapping blocks give a negative
        /// gap and are rejected.
        /// </summary>
        internal bool IsValidSplit(Block first, Block second, EvaluationContext context, bool exact)
        {
            long gap;
            if (context.Employee.UsesExactTimes())
            {
                gap = context.Employee.StartTicks(second, exact) - context.Employee.EndTicks(first, exact);
                return gap <= maxSplitTicks && !(gap < minSplitTicks);
            }
            int gapSlots = second.Start - (first.Start + first.Length);
            if (gapSlots < 0 || gapSlots < MinSplitSlots || gapSlots > MaxSplitSlots)
            {
                return false;
            }
            return true;
        }
    }
}
