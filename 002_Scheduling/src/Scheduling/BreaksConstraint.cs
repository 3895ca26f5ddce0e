/*
 * Holds the break patterns for an employee's shifts, split into default patterns and patterns tied
 * to specific days. LoadBreaks sorts the list passed to the constructor by each pattern's Index.
 * BreaksForDay picks the pattern set for one day. RenderHtml tables the defaults and notes when
 * date-specific patterns exist.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Scheduling
{
    internal class BreaksConstraint : ConstraintModel.ConstraintBase
    {
        private Schedule schedule;

        /// <summary>
        /// Patterns with a negative Index, used for any day that has no entry of its own.
        /// </summary>
        private ConstraintModel.ShiftPattern[] defaultPatterns;

        /// <summary>
        /// Indexed by day
        /// </summary>
        private ConstraintModel.ShiftPattern[][] patternsByDay;

        /// <summary>
        /// Set once any pattern names a day; only the HTML text reads it.
        /// </summary>
        private bool hasDateSpecific;

        internal override string Key
        {
            get { return "Breaks"; }
        }

        internal override string Name
        {
            get { return "Breaks"; }
        }

        internal BreaksConstraint(Schedule schedule, List<ConstraintModel.ShiftPattern> patterns)
        {
            this.schedule = schedule;
            LoadBreaks(schedule, patterns);
        }

        internal override string RenderHtml(EvaluationContext context)
        {
            StringBuilder sb = new StringBuilder();

            if (this.defaultPatterns != null && this.defaultPatterns.Length > 0)
            {
                sb.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\" style=\"margin-bottom: 0px;\">");
                sb.Append("<tr class=\"cnstHdr\">" +
                        "<td class=\"cnstHdrCell\">Shift types</td>" +
                        "<td class=\"cnstHdrCell\">Shift start</td>" +
                        "<td class=\"cnstHdrCell\">Shift end</td>" +
                        "<td class=\"cnstHdrCell\">Shift length</td>" +
                        "<td class=\"cnstHdrCell\">Breaks</td>"
                        );
                sb.Append("</tr>");

                for (int i = 0; i < this.defaultPatterns.Length; i++)
                {
                    ConstraintModel.ShiftPattern pattern = this.defaultPatterns[i];
                    string shiftTypes, startRange, endRange, lengthRange;

                    // An empty AllowedIds means the pattern applies to every shift type.
                    if (pattern.AllowedIds.Length == 0)
                    {
                        shiftTypes = "All";
                    }
                    else
                    {
                        shiftTypes = System.Net.WebUtility.HtmlEncode(this.schedule.GetShiftType(pattern.AllowedIds[0]).Label);

                        for (int k = 1; k < pattern.AllowedIds.Length; k++)
                        {
                            shiftTypes = shiftTypes + "," + System.Net.WebUtility.HtmlEncode(this.schedule.GetShiftType(pattern.AllowedIds[k]).Label);
                        }
                    }

                    startRange = pattern.StartFrom.ToString() + "-" + pattern.StartUntil.ToString();
                    endRange = pattern.EndFrom.ToString() + "-" + pattern.EndUntil.ToString();
                    // Minutes are formatted with the loader's culture; for example, MinWork 240
                    // and MaxWork 480 give "240-480 mins".
                    lengthRange = pattern.MinWork.ToString("G", ConstraintModel.ScheduleXmlLoader.Culture) + "-" + pattern.MaxWork.ToString("G", ConstraintModel.ScheduleXmlLoader.Culture) + " mins";

                    sb.Append("<tr>");
                    sb.Append("<td style=\"text-align : left;\" class=\"ptrnTblCell\">" + shiftTypes + "</td>");
                    sb.Append("<td style=\"text-align : left;\" class=\"ptrnTblCell\">" + startRange + "</td>");
                    sb.Append("<td style=\"text-align : left;\" class=\"ptrnTblCell\">" + endRange + "</td>");
                    sb.Append("<td style=\"text-align : left;\" class=\"ptrnTblCell\">" + lengthRange + "</td>");
                    sb.Append("<td style=\"text-align : left; vertical-align: top;\" class=\"ptrnTblCell\">");

                    // Breaks are numbered from 1, with a line break between entries but none after
                    // the last.
                    for (int breakIndex = 0; breakIndex < pattern.Segments.Length; breakIndex++)
                    {
                        ConstraintModel.ShiftSegment segment = pattern.Segments[breakIndex];

                        sb.Append("Break " + ( breakIndex + 1 ).ToString() + " : " + segment.ToString());

                        if (breakIndex < pattern.Segments.Length - 1)
                        {
                            sb.Append("<br/>");
                        }
                    }

                    sb.Append("</td>");
                    sb.Append("</tr>");
                }

                sb.Append("</table>");

                // Date-specific patterns are not put in the table, only mentioned.
                if (this.hasDateSpecific)
                {
                    sb.Append("<p style=\"margin-top: 2px;\">(The employee also has other break definitions for specific dates)</p>");
                }
            }
            else if (this.hasDateSpecific)
            {
                sb.Append("<p>The employee has date-specific break definitions.</p>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Patterns with a negative Index are defaults; any other Index is a day, which must be
        /// below schedule.DayCount.
        /// </summary>
        internal void LoadBreaks(Schedule schedule, List<ConstraintModel.ShiftPattern> patterns)
        {
            List<ConstraintModel.ShiftPattern> defaults = new List<ConstraintModel.ShiftPattern>();
            // Holds one slot per schedule day, and a slot stays null until a pattern for that day
            // arrives. An Index at or above DayCount is outside this array.
            this.patternsByDay = new ConstraintModel.ShiftPattern[schedule.DayCount][];
            for (int i = 0; i < patterns.Count; i++)
            {
                ConstraintModel.ShiftPattern pattern = patterns[i];
                int day = pattern.Index;

                if (day < 0)
                {
                    defaults.Add(pattern);
                    continue;
                }

                this.hasDateSpecific = true;
                // The pattern is added to its day's entry through ArrayHelper.Add.
                ConstraintModel.ArrayHelper.Add<ConstraintModel.ShiftPattern>(this.patternsByDay, day, pattern);
            }

            this.defaultPatterns = defaults.ToArray();
        }

        /// <summary>
        /// day must be a valid day index. A day with its own patterns uses only those, and the
        /// defaults are not merged in.
        /// </summary>
        internal ConstraintModel.ShiftPattern[] BreaksForDay(int day)
        {
            if (( this.patternsByDay != null ) && ( this.patternsByDay[day] != null ))
            {
                return this.patternsByDay[day];
            }

            // Falls back to the defaults, which after LoadBreaks may be an empty array but are
            // never null.
            return this.defaultPatterns;
        }
    }
}
