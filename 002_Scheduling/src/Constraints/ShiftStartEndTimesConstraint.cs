/*
 * Hard rule that limits a shift's start and end together, per day. BuildBounds resolves each
 * ShiftStartEndTimesSpec into slot and clock bounds for the days it covers, using the same slot
 * rounding as the separate start-range and end-range rules. IsWithinBounds and IsWithinTimeBounds
 * accept a shift only if a single bounds entry holds both its start and its end. A day with no
 * entries accepts any shift.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ConstraintModel;
using Scheduling;

namespace Constraints {
    class ShiftStartEndTimesConstraint : ConstraintBase {
        /// <summary>
        /// Entries per schedule day, null where no spec applied.
        /// </summary>
        private ShiftStartEndTimesBounds[][] boundsByDay;

        internal override string Key {
            get { return "ShiftStartEndTimes"; }
        }

        internal override string Name {
            get { return "ShiftStartEndTimes"; }
        }

        internal ShiftStartEndTimesConstraint(Schedule schedule, List<ShiftStartEndTimesSpec> specs) {
            BuildBounds(schedule, specs);
        }

        internal override string RenderHtml(EvaluationContext context) {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">");
            stringBuilder.Append("<tr class=\"cnstHdr\">");
            stringBuilder.Append(" <td class=\"cnstHdrCell\">Day</td>");
            stringBuilder.Append(" <td class=\"cnstHdrCell\">Valid shifts</td>");
            stringBuilder.Append("</tr>");
            for (int i = 0; i < boundsByDay.Length; i++) {
                stringBuilder.Append("<tr>");
                stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\">" + i.ToString() + "</td>");
                stringBuilder.Append("<td class=\"ptrnTblCell\">");
                ShiftStartEndTimesBounds[] boundsList = boundsByDay[i];
                if (boundsList != null) {
                    for (int j = 0; j < boundsList.Length; j++) {
                        ShiftStartEndTimesBounds bounds = boundsList[j];
                        // MaxEnd is printed as maxEnd minus one, as in the end-range display.
                        stringBuilder.Append("MinStart=" + bounds.minStart.ToString() + " (" + bounds.minStartTime.ToString("HH:mm") + ") MaxStart=" + bounds.maxStart.ToString() + " (" + bounds.maxStartTime.ToString("HH:mm") + ") MinEnd=" + bounds.minEnd.ToString() + " (" + bounds.minEndTime.ToString("HH:mm") + ") MaxEnd=" + (bounds.maxEnd-1).ToString() + " (" + bounds.maxEndTime.ToString("HH:mm") + ")");
                        if (j + 1 < boundsList.Length) {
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
        /// Start bounds are inclusive on both sides, and the end must satisfy minEnd &lt; end &lt;=
        /// maxEnd, as in ShiftEndRangeConstraint. All four tests must hold for the same entry, so a
        /// start allowed by one entry and an end allowed by another do not combine.
        /// </summary>
        internal bool IsWithinBounds(int start, int end, int day) {
            ShiftStartEndTimesBounds[] boundsList = boundsByDay[day];
            if (boundsList == null) {
                return true;
            }
            for (int i = 0; i < boundsList.Length; i++) {
                ShiftStartEndTimesBounds bounds = boundsList[i];
                if (start <= bounds.maxStart && start >= bounds.minStart && end <= bounds.maxEnd && end > bounds.minEnd) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Here all four clock bounds are inclusive and are compared on raw ticks.
        /// </summary>
        internal bool IsWithinTimeBounds(long startTicks, long endTicks, int day) {
            ShiftStartEndTimesBounds[] boundsList = boundsByDay[day];
            if (boundsList == null) {
                return true;
            }
            for (int i = 0; i < boundsList.Length; i++) {
                ShiftStartEndTimesBounds bounds = boundsList[i];
                if (startTicks <= bounds.maxStartTime.Ticks && startTicks >= bounds.minStartTime.Ticks && endTicks <= bounds.maxEndTime.Ticks && endTicks >= bounds.minEndTime.Ticks) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A spec with a non-negative firstDay or lastDay covers a clamped day range and ignores
        /// its day field; otherwise a non-negative day covers that one day. Examples with 7 days:
        /// firstDay -1 and lastDay 3 cover days 0 to 3, and firstDay 5 and lastDay 99 cover days 5
        /// to 6. firstDay 8 with lastDay -1 adds nothing, because lastDay is clamped to 6.
        /// </summary>
        private void BuildBounds(Schedule schedule, List<ShiftStartEndTimesSpec> specs) {
            boundsByDay = new ShiftStartEndTimesBounds[schedule.DayCount][];
            bool[] dayHasBounds = new bool[schedule.DayCount];
            foreach (ShiftStartEndTimesSpec spec in specs) {
                if (spec.firstDay >= 0 || spec.lastDay >= 0) {
                    int firstDay = (spec.firstDay >= 0)?spec.firstDay:0;
                    int lastDay = (spec.lastDay >= 0 && spec.lastDay < schedule.DayCount) ? spec.lastDay : schedule.DayCount - 1;
                    for (int day = firstDay; day <= lastDay; day++) {
                        if (AddBounds(schedule, day, spec, boundsByDay)) {
                            dayHasBounds[day] = true;
                        }
                    }
                }
                else if (spec.day >= 0) {
                    int day = spec.day;
                    if (AddBounds(schedule, day, spec, boundsByDay)) {
                        dayHasBounds[day] = true;
                    }
                }
            }
            // Only specs with all three day fields negative are defaults. Each is added to every
            // day not marked in the first pass, so several defaults stack.
            foreach (ShiftStartEndTimesSpec spec in specs) {
                if (spec.day < 0 && spec.firstDay < 0 && spec.lastDay < 0) {
                    for (int k = 0; k < schedule.DayCount ; k++) {
                        if (!dayHasBounds[k]) {
                            AddBounds(schedule, k, spec, boundsByDay);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Start bounds use GetEndSlot and GetStartSlot as in ShiftStartRangeConstraint, and end
        /// bounds use GetLatestEndSlot and GetEarliestEndSlot as in ShiftEndRangeConstraint. The
        /// method always returns true.
        /// </summary>
        private bool AddBounds(Schedule schedule, int day, ShiftStartEndTimesSpec spec, ShiftStartEndTimesBounds[][] boundsTable) {
            int minStartIndex = schedule.GetEndSlot(spec.minStart, day, false);
            int maxStartIndex = schedule.GetStartSlot(spec.maxStart, day, false);
            int minEndIndex = schedule.GetLatestEndSlot(spec.minEnd , day);
            int maxEndIndex = schedule.GetEarliestEndSlot(spec.maxEnd, day);
            DateTime dayDate = schedule.GetDayDate(day);
            ShiftStartEndTimesBounds bounds = new ShiftStartEndTimesBounds(minStartIndex, maxStartIndex, minEndIndex, maxEndIndex, dayDate.Add(spec.minStart), dayDate.Add(spec.maxStart), dayDate.Add(spec.minEnd), dayDate.Add(spec.maxEnd));
            ArrayHelper.Add<ShiftStartEndTimesBounds>(boundsTable, day, bounds);
            return true;
        }
    }
}
