using System;
using System.Collections.Generic;
using System.Text;
using Scheduling;


namespace Constraints
{
    /// <summary>
    /// Each rule needs one unbroken rest of at least MinRest somewhere between its period start and
    /// end.
    /// </summary>
    internal class MinRestInPeriodConstraint : ConstraintCostBase
    {
        private Schedule schedule;

        internal MinRestConstraint[] constraints = new MinRestConstraint[0];

        internal override string Key
        {
            get { return "MinRestInPeriod"; }
        }

        internal override string Name
        {
            get { return "MinRestInPeriod"; }
        }

        internal MinRestInPeriodConstraint(Schedule x)
        {
            this.schedule = x;

            x.CacheSlotTimes();
        }

        internal void Reset()
        {
        }

        internal void AddConstraint(MinRestConstraint x)
        {
            // Only rules with a cost-bearing Kind update the schedule's min/max.
            if ((x.Kind == PenaltyFunction.Linear) || (x.Kind == PenaltyFunction.Quadratic) || (x.Kind == PenaltyFunction.Constant))
            {
                this.schedule.UpdateMinMaxHours(x.Weight);
            }

            // The array grows by one on each add. EvaluationState arrays must be sized from the
            // final array.
            Array.Resize<MinRestConstraint>(ref this.constraints, this.constraints.Length + 1);
            this.constraints[this.constraints.Length - 1] = x;
        }

        internal override string RenderHtml(EvaluationContext r)
        {
            if (this.constraints.Length == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            sb.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">" +
                        "<tr class=\"cnstHdr\">" +
                            "<td class=\"cnstHdrCell\">Satisfied</td>" +
                            "<td class=\"cnstHdrCell\">Constraint</td>" +
                            "<td class=\"cnstHdrCell\">Longest Rest</td>" +
                        "</tr>");

            // Relies on penalties having the same length as constraints.
            for (int i = 0; i < r.MinRestState.penalties.Length; i++)
            {
                MinRestConstraint m = this.constraints[i];

                sb.Append("<tr>");

                // restTicks holds MinRest itself when the rule was met, so the comparison splits
                // met rules from violated ones.
                Int64 l = r.MinRestState.restTicks[i];

                if (l < m.MinRest.Ticks)
                {
                    sb.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstCross\"></span></td>");
                }
                else
                {
                    sb.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstTick\"></span></td>");
                }

                sb.Append("<td class=\"ptrnTblCell\">");
                sb.Append(System.Net.WebUtility.HtmlEncode(m.Describe()));
                if (!string.IsNullOrEmpty(m.Label))
                {
                    sb.Append("<br/><i>" + System.Net.WebUtility.HtmlEncode(m.Label) + "</i>");
                }
                sb.Append("</td>");

                sb.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">");
                if (l < m.MinRest.Ticks)
                {
                    sb.Append(Schedule.FormatNumber(l / (Double)TimeSpan.TicksPerMinute) + "</td>");
                }
                else
                {
                    sb.Append("&gt;= " + Schedule.FormatNumber(m.MinRest.Ticks / (Double)TimeSpan.TicksPerMinute) + "</td>");
                }

                sb.Append("</tr>");
            }

            sb.Append("</table>");


            return sb.ToString();
        }

        internal override ConstraintSummary GetResult(EvaluationContext x, bool bc)
        {
            double cost = this.ComputeCost(x);
            if (!bc && Tolerance.AreEqual(cost, 0))
            {
                return null;
            }

            List<ConstraintRule> hs = new List<ConstraintRule>();

            MinRestConstraint[] ws = this.constraints;
            ConstraintModel.EvaluationState r = x.MinRestState;

            for (int i = 0; i < ws.Length; i++)
            {
                MinRestConstraint p = ws[i];

                Int64 tc = r.restTicks[i];

                if (tc < p.MinRest.Ticks) // violation.
                {
                    ConstraintRule rule = new ConstraintRule();
                    rule.SetFirstDay(p.StartShift);
                    rule.SetLastDay(p.EndShift);
                    rule.SetWeight(p.Weight);
                    rule.SetWeightFunction(Schedule.GetCostKindName(p.Kind));
                    rule.SetLabel(p.Label ?? "");
                    rule.SetMinMax(Schedule.GetObjectiveName(LimitKind.Min));
                    rule.SetTargetValue(Schedule.FormatNumber(p.MinRest.TotalMinutes));
                    rule.SetSolutionValue(Schedule.FormatNumber(tc / (Double)TimeSpan.TicksPerMinute));
                    rule.SetTargetUnit("");
                    rule.SetPenalty(r.penalties[i]);
                    rule.SetId(this.Name);
                    hs.Add(rule);
                }
            }

            if (hs.Count != 0)
            {
                return new ConstraintSummary(this.Name, cost, hs.ToArray());
            }
            return null;
        }

        internal override double ComputeCost(EvaluationContext td)
        {
            return this.ComputeCostRange(td, 0, td.GetSolution().GetProblem().DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext r, int tb, int tf, bool tn)
        {
            return this.ComputeCostRangeLimited(r, tb, tf, tn, false, 0);
        }

        /// <summary>
        /// Each rule's cost is the weighted shortfall of its longest rest, in minutes. Rules ending
        /// before tb reuse their stored penalty; tm and tx stop the loop early once the total
        /// reaches tx.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext r, int tb, int tf, bool tn, bool tm, double tx)
        {
            MinRestConstraint[] cc = this.constraints;
            ConstraintModel.EvaluationState d = r.MinRestState;

            double w = 0;

            for (int i = 0; i < cc.Length; i++)
            {
                MinRestConstraint k = cc[i];

                bool b = k.PerTask;

                if (tb <= k.EndShift)
                {
                    Int64 j = 0;
                    bool l = false;
                    double y = 0;

                    // The rest is measured from the later of the period start and the time given
                    // by r.LastWorkEndTicks for the start shift.
                    Int64 tc = k.PeriodStart.Ticks;

                    Int64 ti = r.LastWorkEndTicks(k.StartShift);
                    if (ti > tc)
                    {
                        tc = ti;
                    }

                    // A negative start shift is clamped to day 0.
                    int ts = (k.StartShift >= 0) ? k.StartShift : 0;
                    int th = 0;
                    Int64 u = 0;

                    // Loop day-by-day through the constraint window; if a rest
                    // period reaches the limit the constraint is satisfied.
                    th = (k.EndShift < this.schedule.DayCount) ? k.EndShift : this.schedule.DayCount;
                    for (int y0 = ts; y0 < th; y0++)
                    {
                        Sequence ag = r.Shifts[y0];

                        if (ag == null)
                        {
                            continue;
                        }

                        // Without PerTask a whole day counts as work; with it, only the gaps
                        // between segments can count as rest.
                        if (!b)
                        {
                            Int64 ah = r.Employee.StartTicks(ag) - tc;

                            if (ah >= k.MinRest.Ticks)
                            {
                                l = true;
                                break;
                            }

                            if (ah > j)
                            {
                                j = ah;
                            }
                            tc = r.Employee.EndTicks(ag);
                            continue;
                        }

                        bool ai = (ag.Mode != CoverMode.Normal);
                        for (int y1 = 0; y1 < ag.Segments.Count; y1++)
                        {
                            Int64 ah = r.Employee.StartTicks(ag.Segments[y1], ai) - tc;

                            if (ah >= k.MinRest.Ticks)
                            {
                                l = true;
                                break;
                            }

                            if (ah > j)
                            {
                                j = ah;
                            }
                            tc = r.Employee.EndTicks(ag.Segments[y1], ai);
                        }

                        if (l)
                        {
                            break;
                        }
                    }

                    // take care of the last shift
                    if (!l && (k.EndShift < this.schedule.DayCount) && r.Shifts[k.EndShift] != null)
                    {
                        Sequence ag = r.Shifts[k.EndShift];
                        if (!b)
                        {
                            Int64 ah = r.Employee.StartTicks(ag);
                            if (ah < k.PeriodEnd.Ticks)
                            {
                                u = ah - tc;
                                if (u >= k.MinRest.Ticks)
                                {
                                    l = true;
                                }
                                else
                                {
                                    if (u > j)
                                    {
                                        j = u;
                                    }
                                    tc = r.Employee.EndTicks(ag);
                                }
                            }
                        }
                        else
                        {
                            bool ai = (ag.Mode != CoverMode.Normal);
                            for (int y1 = 0; y1 < ag.Segments.Count; y1++)
                            {
                                Int64 ah = r.Employee.StartTicks(ag.Segments[y1], ai);
                                if (ah >= k.PeriodEnd.Ticks)
                                {
                                    break;
                                }

                                u = ah - tc;

                                if (u >= k.MinRest.Ticks)
                                {
                                    l = true;
                                    break;
                                }

                                if (u > j)
                                {
                                    j = u;
                                }
                                tc = r.Employee.EndTicks(ag.Segments[y1], ai);
                            }
                        }
                    }

                    // The gap from the last work to the period end is checked last. Example: a
                    // 660-minute minimum with a 600-minute longest rest gives ApplyWeight(60).
                    if (!l)
                    {
                        u = k.PeriodEnd.Ticks - tc;

                        if (u >= k.MinRest.Ticks)
                        {
                            l = true;
                        }
                        else
                        {
                            if (u > j)
                            {
                                j = u;
                            }

                            y = k.ApplyWeight((k.MinRest.Ticks - j) / (Double)TimeSpan.TicksPerMinute);
                            w = w + y;
                        }
                    }

                    // store the violation and the longest rest
                    if (tn)
                    {
                        d.penalties[i] = y; // violation value
                        // A satisfied rule stores MinRest, so a later check of l < MinRest shows
                        // no violation.
                        d.restTicks[i] = ( l ) ? k.MinRest.Ticks : j;
                    }
                }
                else
                {
                    w += d.penalties[i];
                }

                if (tm && (w >= tx))
                {
                    return w;
                }
            }

            return w;
        }
    }
}
