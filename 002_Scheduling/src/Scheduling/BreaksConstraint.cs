using System;
using System.Collections.Generic;
using System.Text;

namespace Scheduling
{
    /// <summary>
    /// Holds the break patterns for one schedule: patterns with no day apply to every day, and
    /// day-indexed patterns replace them on their day.
    /// </summary>
    internal class BreaksConstraint : ConstraintModel.ConstraintBase
    {
        private Schedule schedule;

        private ConstraintModel.ShiftPattern[] defaultPatterns;

        /// <summary>
        /// Indexed by day
        /// </summary>
        private ConstraintModel.ShiftPattern[][] patternsByDay;

        private bool hasDateSpecific;

        internal override string Key
        {
            get { return "Breaks"; }
        }

        internal override string Name
        {
            get { return "Breaks"; }
        }

        internal BreaksConstraint(Schedule x, List<ConstraintModel.ShiftPattern> bs)
        {
            this.schedule = x;
            LoadBreaks(x, bs);
        }

        internal override string RenderHtml(EvaluationContext r)
        {
            StringBuilder sb = new StringBuilder();

            // The table lists only the default patterns; date-specific ones are mentioned but not
            // shown.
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

                for (int ic = 0; ic < this.defaultPatterns.Length; ic++)
                {
                    ConstraintModel.ShiftPattern ft = this.defaultPatterns[ic];
                    string ss, si, sj, sk;

                    // An empty AllowedIds list means the pattern applies to every shift type.
                    if (ft.AllowedIds.Length == 0)
                    {
                        ss = "All";
                    }
                    else
                    {
                        ss = System.Net.WebUtility.HtmlEncode(this.schedule.GetShiftType(ft.AllowedIds[0]).Label);

                        for (int u = 1; u < ft.AllowedIds.Length; u++)
                        {
                            ss = ss + "," + System.Net.WebUtility.HtmlEncode(this.schedule.GetShiftType(ft.AllowedIds[u]).Label);
                        }
                    }

                    si = ft.StartFrom.ToString() + "-" + ft.StartUntil.ToString();
                    sj = ft.EndFrom.ToString() + "-" + ft.EndUntil.ToString();
                    sk = ft.MinWork.ToString("G", ConstraintModel.ScheduleXmlLoader.Culture) + "-" + ft.MaxWork.ToString("G", ConstraintModel.ScheduleXmlLoader.Culture) + " mins";

                    sb.Append("<tr>");
                    sb.Append("<td style=\"text-align : left;\" class=\"ptrnTblCell\">" + ss + "</td>");
                    sb.Append("<td style=\"text-align : left;\" class=\"ptrnTblCell\">" + si + "</td>");
                    sb.Append("<td style=\"text-align : left;\" class=\"ptrnTblCell\">" + sj + "</td>");
                    sb.Append("<td style=\"text-align : left;\" class=\"ptrnTblCell\">" + sk + "</td>");
                    sb.Append("<td style=\"text-align : left; vertical-align: top;\" class=\"ptrnTblCell\">");

                    for (int v = 0; v < ft.Segments.Length; v++)
                    {
                        ConstraintModel.ShiftSegment m = ft.Segments[v];

                        sb.Append("Break " + ( v + 1 ).ToString() + " : " + m.ToString());

                        if (v < ft.Segments.Length - 1)
                        {
                            sb.Append("<br/>");
                        }
                    }

                    sb.Append("</td>");
                    sb.Append("</tr>");
                }

                sb.Append("</table>");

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
        /// below x.DayCount.
        /// </summary>
        internal void LoadBreaks(Schedule x, List<ConstraintModel.ShiftPattern> bs)
        {
            List<ConstraintModel.ShiftPattern> ks = new List<ConstraintModel.ShiftPattern>();
            this.patternsByDay = new ConstraintModel.ShiftPattern[x.DayCount][];
            for (int ic = 0; ic < bs.Count; ic++)
            {
                ConstraintModel.ShiftPattern ft = bs[ic];
                int i = ft.Index; // day

                if (i < 0)
                {
                    ks.Add(ft);
                    continue;
                }

                this.hasDateSpecific = true;
                // Several patterns for the same day are collected into that day's array.
                ConstraintModel.ArrayHelper.Add<ConstraintModel.ShiftPattern>(this.patternsByDay, i, ft);
            }

            this.defaultPatterns = ks.ToArray();
        }

        /// <summary>
        /// i must be a valid day index. A day with its own patterns uses only those, and the
        /// defaults are not merged in.
        /// </summary>
        internal ConstraintModel.ShiftPattern[] BreaksForDay(int i)
        {
            if (( this.patternsByDay != null ) && ( this.patternsByDay[i] != null ))
            {
                return this.patternsByDay[i];
            }

            return this.defaultPatterns;
        }
    }
}
