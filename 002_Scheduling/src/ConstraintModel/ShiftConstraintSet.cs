/*
 * Defines the per-day start-and-end bound records used by ShiftStartEndTimesConstraint, and the
 * hard start-range rule. ShiftStartRangeConstraint turns a list of ShiftRangeSpec offsets into
 * slot and clock bounds for each schedule day when it is constructed. It then answers slot or tick
 * queries against those bounds and renders them as an HTML table. Day-specific specs are applied
 * first, and specs with a negative day then fill only the days left without any range. A day with
 * no ranges places no limit on the start.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ConstraintModel;
using Scheduling;

namespace ConstraintModel {
    /// <summary>
    /// Resolved bounds for one day: the four ints are slot indices and the four DateTimes are the
    /// matching clock times. maxEnd is read as an exclusive slot bound, so it is displayed as
    /// maxEnd minus one.
    /// </summary>
    class ShiftStartEndTimesBounds {
        internal readonly int minStart;

        internal readonly int maxStart;

        internal readonly int minEnd;

        internal readonly int maxEnd;

        internal readonly DateTime minStartTime;

        internal readonly DateTime maxStartTime;

        internal readonly DateTime minEndTime;

        internal readonly DateTime maxEndTime;

        internal ShiftStartEndTimesBounds(int minStart, int maxStart, int minEnd, int maxEnd, DateTime minStartTime, DateTime maxStartTime, DateTime minEndTime, DateTime maxEndTime) {
            this.minStart = minStart;
            this.maxStart = maxStart;
            this.minEnd = minEnd;
            this.maxEnd = maxEnd;
            this.minStartTime = minStartTime;
            this.maxStartTime = maxStartTime;
            this.minEndTime = minEndTime;
            this.maxEndTime = maxEndTime;
        }
    }
    /// <summary>
    /// Unresolved spec whose four TimeSpans are offsets added to a day's date. A non-negative
    /// firstDay or lastDay selects a day range; otherwise a non-negative day selects one day. With
    /// all three negative, the spec is a default for days with no bounds of their own.
    /// </summary>
    class ShiftStartEndTimesSpec {
        internal TimeSpan minStart;
        internal TimeSpan maxStart;
        internal TimeSpan minEnd;
        internal TimeSpan maxEnd;
        internal int day;
        internal int firstDay;
        internal int lastDay;
        internal ShiftStartEndTimesSpec(int day, TimeSpan minStart, TimeSpan maxStart, TimeSpan minEnd, TimeSpan maxEnd, int firstDay, int lastDay) {
            this.day = day;
            this.minStart = minStart;
            this.maxStart = maxStart;
            this.minEnd = minEnd;
            this.maxEnd = maxEnd;
            this.firstDay = firstDay;
            this.lastDay = lastDay;
        }
    }
}


namespace Constraints {
    /// <summary>
    /// Hard rule limiting a shift's start slot. It reuses ShiftRangeBounds, whose minSlot and
    /// maxSlot hold start slots here.
    /// </summary>
    class ShiftStartRangeConstraint : ConstraintBase {
        internal ShiftRangeBounds[][] startRangesByDay;
        internal override string Key {
            get { return "ShiftStartRange"; }
        }

        internal override string Name {
            get { return "ShiftStartRange"; }
        }

        internal ShiftStartRangeConstraint(Schedule schedule, List<ShiftRangeSpec> specs) {
            BuildRanges(schedule, specs);
        }

        internal override string RenderHtml(EvaluationContext context) {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">");
            stringBuilder.Append("<tr class=\"cnstHdr\">");
            stringBuilder.Append(" <td class=\"cnstHdrCell\">Day</td>");
            stringBuilder.Append(" <td class=\"cnstHdrCell\">Valid starts</td>");
            stringBuilder.Append("</tr>");
            for (int i = 0; i < startRangesByDay.Length; i++) {
                stringBuilder.Append("<tr>");
                stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\">" + i.ToString() + "</td>");
                stringBuilder.Append("<td class=\"ptrnTblCell\">");
                ShiftRangeBounds[] ranges = startRangesByDay[i];
                if (ranges != null) {
                    for (int j = 0; j < ranges.Length; j++) {
                        ShiftRangeBounds range = ranges[j];
                        stringBuilder.Append("Min=" + range.minSlot.ToString() + " (" + range.minTime.ToString("HH:mm") + ") Max=" + range.maxSlot.ToString() + " (" + range.maxTime.ToString("HH:mm") + ")");
                        if (j + 1 < ranges.Length) {
                            stringBuilder.Append("<br/>");
                        }
                    }
                }

                stringBuilder.Append(" </td>");
                stringBuilder.Append("</tr>");
            }
            stringBuilder.Append("</table>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Both bounds are inclusive: with minSlot 8 and maxSlot 12, slots 8 through 12 pass and 13
        /// fails. A slot passes if any one range for the day holds it, and a day with no ranges
        /// accepts every slot.
        /// </summary>
        internal bool IsWithinRange(int slot, int day) {
            ShiftRangeBounds[] ranges = startRangesByDay[day];
            if (ranges == null) {
                return true;
            }
            for (int i = 0; i < ranges.Length; i++) {
                ShiftRangeBounds range = ranges[i];
                if (range.maxSlot >= slot && range.minSlot <= slot) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same inclusive any-range test as IsWithinRange, but compares raw ticks with
        /// minTime and maxTime, so a start exactly at either bound passes.
        /// </summary>
        internal bool IsWithinTimeRange(long ticks, int day) {
            ShiftRangeBounds[] ranges = startRangesByDay[day];
            if (ranges == null) {
                return true;
            }
            for (int i = 0; i < ranges.Length; i++) {
                ShiftRangeBounds range = ranges[i];
                if (range.maxTime.Ticks >= ticks && range.minTime.Ticks <= ticks) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first pass records which days received a day-specific range, and the second adds
        /// each default spec to every unmarked day. dayHasRange is not updated in the second pass,
        /// so several default specs all stack on the same days, while a day with its own spec gets
        /// no default.
        /// </summary>
        private void BuildRanges(Schedule schedule, List<ShiftRangeSpec> specs) {
            startRangesByDay = new ShiftRangeBounds[schedule.DayCount][];
            bool[] dayHasRange = new bool[schedule.DayCount];
            foreach (ShiftRangeSpec spec in specs) {
                int day = spec.day;
                if (day >= 0 && AddRange(schedule, day, spec, startRangesByDay)) {
                    dayHasRange[day] = true;
                }
            }
            foreach (ShiftRangeSpec spec in specs) {
                if (spec.day < 0) {
                    for (int i = 0; i < schedule.DayCount ; i++) {
                        if (!dayHasRange[i]) {
                            AddRange(schedule, i, spec, startRangesByDay);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// minSlot comes from GetEndSlot on the minimum offset and maxSlot from GetStartSlot on the
        /// maximum offset, both with false as the last argument. The method always returns true, so
        /// every day-specific call marks its day.
        /// </summary>
        private bool AddRange(Schedule schedule, int day, ShiftRangeSpec spec, ShiftRangeBounds[][] rangesByDay) {
            int minIndex = schedule.GetEndSlot(spec.minOffset, day, false);
            int maxIndex = schedule.GetStartSlot(spec.maxOffset , day, false);
            DateTime dayDate = schedule.GetDayDate(day);
            ShiftRangeBounds range = new ShiftRangeBounds(minIndex, maxIndex, dayDate.Add(spec.minOffset), dayDate.Add(spec.maxOffset));
            ArrayHelper.Add<ShiftRangeBounds>(rangesByDay, day, range);
            return true;
        }
    }
}
