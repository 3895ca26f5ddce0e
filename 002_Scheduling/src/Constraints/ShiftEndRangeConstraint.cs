/*
 * Hard rule limiting when a shift may end, built the same way as the start-range rule.
 * ShiftRangeSpec offsets become per-day slot and clock bounds at construction, with day-specific
 * specs first and negative-day defaults for the remaining days. IsWithinRange and
 * IsWithinTimeRange test a candidate end against any range of its day, and RenderHtml lists the
 * ranges. A day without ranges accepts any end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ConstraintModel;
using Scheduling;

namespace Constraints {
    class ShiftEndRangeConstraint : ConstraintBase {
        /// <summary>
        /// One array of ranges per schedule day, null where no spec applied; here minSlot and
        /// maxSlot are end-slot bounds.
        /// </summary>
        private ShiftRangeBounds[][] endRangesByDay;

        internal override string Key {
            get { return "ShiftEndRange"; }
        }

        internal override string Name {
            get { return "ShiftEndRange"; }
        }

        internal ShiftEndRangeConstraint(Schedule schedule, List<ShiftRangeSpec> specs) {
            BuildRanges(schedule, specs);
        }

        internal override string RenderHtml(EvaluationContext context) {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">");
            stringBuilder.Append("<tr class=\"cnstHdr\">");
            stringBuilder.Append(" <td class=\"cnstHdrCell\">Day</td>");
            stringBuilder.Append(" <td class=\"cnstHdrCell\">Valid ends</td>");
            stringBuilder.Append("</tr>");
            for (int i = 0; i < endRangesByDay.Length; i++) {
                stringBuilder.Append("<tr>");
                stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\">" + i.ToString() + "</td>");
                stringBuilder.Append("<td class=\"ptrnTblCell\">");
                ShiftRangeBounds[] ranges = endRangesByDay[i];
                if (ranges != null) {
                    for (int j = 0; j < ranges.Length; j++) {
                        ShiftRangeBounds range = ranges[j];
                        // maxSlot is an exclusive slot bound, so the last valid end slot shown
                        // is one less than it.
                        stringBuilder.Append("Min=" + range.minSlot.ToString() + " (" + range.minTime.ToString("HH:mm") + ") Max=" + (range.maxSlot-1).ToString() + " (" + range.maxTime.ToString("HH:mm") + ")");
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
        /// The lower bound is exclusive and the upper inclusive: with minSlot 10 and maxSlot 20,
        /// slot values 11 through 20 pass and 10 fails. That is one above each of the values
        /// RenderHtml prints, which are 10 and 19.
        /// </summary>
        internal bool IsWithinRange(int slot, int day) {
            ShiftRangeBounds[] ranges = endRangesByDay[day];
            if (ranges == null) {
                return true;
            }
            for (int i = 0; i < ranges.Length; i++) {
                ShiftRangeBounds range = ranges[i];
                if (slot <= range.maxSlot && slot > range.minSlot) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the slot test, both clock bounds are inclusive here, so an end exactly at minTime
        /// passes.
        /// </summary>
        internal bool IsWithinTimeRange(long ticks, int day) {
            ShiftRangeBounds[] ranges = endRangesByDay[day];
            if (ranges == null) {
                return true;
            }
            for (int i = 0; i < ranges.Length; i++) {
                ShiftRangeBounds range = ranges[i];
                if (ticks <= range.maxTime.Ticks && ticks >= range.minTime.Ticks) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same two-pass fill as the start-range rule. Day-specific specs mark their days,
        /// then each negative-day spec is added to every unmarked day, so several defaults stack on
        /// those days.
        /// </summary>
        private void BuildRanges(Schedule schedule, List<ShiftRangeSpec> specs) {
            endRangesByDay = new ShiftRangeBounds[schedule.DayCount][];
            bool[] dayHasRange = new bool[schedule.DayCount];
            foreach (ShiftRangeSpec spec in specs) {
                int day = spec.day;
                if (day >= 0 && AddRange(schedule, day, spec, endRangesByDay)) {
                    dayHasRange[day] = true;
                }
            }
            foreach (ShiftRangeSpec spec in specs) {
                if (spec.day < 0) {
                    for (int i = 0; i < schedule.DayCount ; i++) {
                        if (!dayHasRange[i]) {
                            AddRange(schedule, i, spec, endRangesByDay);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The minimum offset becomes a slot through GetLatestEndSlot and the maximum through
        /// GetEarliestEndSlot, the same pairing ShiftEndTimeConstraint uses for Min and Max
        /// targets. The method always returns true.
        /// </summary>
        private bool AddRange(Schedule schedule, int day, ShiftRangeSpec spec, ShiftRangeBounds[][] rangesByDay) {
            int minIndex = schedule.GetLatestEndSlot(spec.minOffset, day);
            int maxIndex = schedule.GetEarliestEndSlot(spec.maxOffset , day);
            DateTime dayDate = schedule.GetDayDate(day);
            ShiftRangeBounds range = new ShiftRangeBounds(minIndex, maxIndex, dayDate.Add(spec.minOffset), dayDate.Add(spec.maxOffset));
            ArrayHelper.Add<ShiftRangeBounds>(rangesByDay, day, range);
            return true;
        }
    }
}
