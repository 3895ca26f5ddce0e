/*
 * Evaluates rules that each demand one unbroken rest of at least MinRest within a dated period
 * that spans StartDay to EndDay. AddConstraint appends rules, and a rule's array position is its
 * index into context.MinRestState. ComputeCostRangeLimited stores each rule's penalty and longest
 * rest there when update is true. GetResult and RenderHtml read those stored values; GetResult
 * calls ComputeCost first, so its values match the current shifts. Rest is measured on the
 * employee's shifts in context.Shifts, either per whole shift or per segment when SplitShiftRest
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Scheduling;


namespace Constraints
{
    internal class MinRestInPeriodConstraint : ConstraintCostBase
    {
        private Schedule schedule;

        /// <summary>
        /// Starts empty and grows by one per AddConstraint call; positions match the MinRestState
        /// arrays.
        /// </summary>
        internal MinRestConstraint[] constraints = new MinRestConstraint[0];

        internal override string Key
        {
            get { return "MinRestInPeriod"; }
        }

        internal override string Name
        {
            get { return "MinRestInPeriod"; }
        }

        /// <summary>
        /// The schedule supplies DayCount for clamping rule windows and receives weight ranges from
        /// AddConstraint.
        /// </summary>
        internal MinRestInPeriodConstraint(Schedule schedule)
        {
            this.schedule = schedule;

            schedule.CacheSlotTimes();
        }

        internal void Reset()
        {
        }

        /// <summary>
        /// Array.Resize copies the array on each call. Rule order is therefore the call order, and
        /// index i stays fixed once a rule is added.
        /// </summary>
        internal void AddConstraint(MinRestConstraint constraint)
        {
            // Only rules with a cost-bearing Kind update the schedule's min/max.
            if ((constraint.Kind == PenaltyFunction.Linear) || (constraint.Kind == PenaltyFunction.Quadratic) || (constraint.Kind == PenaltyFunction.Constant))
            {
                this.schedule.UpdateWeightRange(constraint.Weight);
            }

            Array.Resize<MinRestConstraint>(ref this.constraints, this.constraints.Length + 1);
            this.constraints[this.constraints.Length - 1] = constraint;
        }

        /// <summary>
        /// Returns an empty string when there are no rules. The loop length comes from
        /// MinRestState, so that state must have been built from this same rules array.
        /// </summary>
        internal override string RenderHtml(EvaluationContext context)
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

            for (int i = 0; i < context.MinRestState.penalties.Length; i++)
            {
                MinRestConstraint rule = this.constraints[i];

                sb.Append("<tr>");

                Int64 restTicks = context.MinRestState.restTicks[i];

                // A stored rest below MinRest marks a violation. Satisfied rules stored MinRest
                // itself, so they show a tick.
                if (restTicks < rule.MinRest.Ticks)
                {
                    sb.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstCross\"></span></td>");
                }
                else
                {
                    sb.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstTick\"></span></td>");
                }

                sb.Append("<td class=\"ptrnTblCell\">");
                sb.Append(System.Net.WebUtility.HtmlEncode(rule.Describe()));
                if (!string.IsNullOrEmpty(rule.Label))
                {
                    sb.Append("<br/><i>" + System.Net.WebUtility.HtmlEncode(rule.Label) + "</i>");
                }
                sb.Append("</td>");

                sb.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">");
                // Violated rules show their longest rest in minutes. Satisfied ones show ">=
                // MinRest" rather than the rest actually found, since only MinRest was stored for
                // them.
                if (restTicks < rule.MinRest.Ticks)
                {
                    sb.Append(Schedule.FormatNumber(restTicks / (Double)TimeSpan.TicksPerMinute) + "</td>");
                }
                else
                {
                    sb.Append("&gt;= " + Schedule.FormatNumber(rule.MinRest.Ticks / (Double)TimeSpan.TicksPerMinute) + "</td>");
                }

                sb.Append("</tr>");
            }

            sb.Append("</table>");


            return sb.ToString();
        }

        internal override ConstraintSummary GetResult(EvaluationContext context, bool includeAll)
        {
            double cost = this.ComputeCost(context);
            if (!includeAll && Tolerance.AreEqual(cost, 0))
            {
                return null;
            }

            List<ConstraintRule> list = new List<ConstraintRule>();

            MinRestConstraint[] rules = this.constraints;
            ConstraintModel.EvaluationState state = context.MinRestState;

            // Adds one ConstraintRule per violated rule, with target and solution values in
            // minutes and the penalty stored by the last committed evaluation.
            for (int i = 0; i < rules.Length; i++)
            {
                MinRestConstraint p = rules[i];

                Int64 restTicks = state.restTicks[i];

                if (restTicks < p.MinRest.Ticks) // violation.
                {
                    ConstraintRule rule = new ConstraintRule();
                    rule.SetFirstDay(p.StartDay);
                    rule.SetLastDay(p.EndDay);
                    rule.SetWeight(p.Weight);
                    rule.SetWeightFunction(Schedule.GetCostKindName(p.Kind));
                    rule.SetLabel(p.Label ?? "");
                    rule.SetMinMax(Schedule.GetObjectiveName(LimitKind.Min));
                    rule.SetTargetValue(Schedule.FormatNumber(p.MinRest.TotalMinutes));
                    rule.SetSolutionValue(Schedule.FormatNumber(restTicks / (Double)TimeSpan.TicksPerMinute));
                    rule.SetTargetUnit("");
                    rule.SetPenalty(state.penalties[i]);
                    rule.SetId(this.Name);
                    list.Add(rule);
                }
            }

            if (list.Count != 0)
            {
                return new ConstraintSummary(this.Name, cost, list.ToArray());
            }
            return null;
        }

        internal override double ComputeCost(EvaluationContext context)
        {
            // Covers every day of the solution's problem and commits penalties and rests to
            // MinRestState.
            return this.ComputeCostRange(context, 0, context.GetSolution().GetProblem().DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext context, int firstDay, int lastDay, bool update)
        {
            return this.ComputeCostRangeLimited(context, firstDay, lastDay, update, false, 0);
        }

        /// <summary>
        /// Each rule's cost is the weighted shortfall of its longest rest, in minutes. Rules ending
        /// before firstDay reuse their stored penalty; limited and limit stop the loop early once the
        /// total reaches limit.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool update, bool limited, double limit)
        {
            MinRestConstraint[] rules = this.constraints;
            ConstraintModel.EvaluationState state = context.MinRestState;

            double total = 0;

            for (int i = 0; i < rules.Length; i++)
            {
                MinRestConstraint rule = rules[i];

                bool perTask = rule.SplitShiftRest;

                // Rules whose EndDay is on or after firstDay are recomputed. All other rules fall
                // to the else branch.
                if (firstDay <= rule.EndDay)
                {
                    Int64 longestRest = 0;
                    bool restFound = false;
                    double penalty = 0;

                    // The rest is measured from the later of the period start and the time given
                    // by context.LastWorkEndTicks for the start shift.
                    Int64 restStart = rule.PeriodStart.Ticks;

                    Int64 lastWorkEnd = context.LastWorkEndTicks(rule.StartDay);
                    if (lastWorkEnd > restStart)
                    {
                        restStart = lastWorkEnd;
                    }

                    // A negative StartDay is clamped to day 0.
                    int startDay = (rule.StartDay >= 0) ? rule.StartDay : 0;
                    int endDay = 0;
                    Int64 finalGap = 0;

                    // Loop day-by-day through the constraint window; if a rest
                    // period reaches the limit the constraint is satisfied.
                    endDay = (rule.EndDay < this.schedule.DayCount) ? rule.EndDay : this.schedule.DayCount;
                    // Days from StartDay to endDay-1 are scanned in full, with endDay capped at
                    // DayCount. EndDay itself is handled after this loop, because its shifts count
                    // only if they start before PeriodEnd.
                    for (int day = startDay; day < endDay; day++)
                    {
                        Sequence sequence = context.Shifts[day];

                        // A day with no sequence adds no work, so the current rest runs on to the
                        // next shift.
                        if (sequence == null)
                        {
                            continue;
                        }

                        // Without SplitShiftRest a whole day counts as work; with it, only the gaps
                        // between segments can count as rest.
                        if (!perTask)
                        {
                            // gap runs from the end of the previous work to the start of this
                            // shift. Example: a previous end at 22:00 and a start at 07:00 the
                            // next day give 9 hours.
                            Int64 gap = context.Employee.StartTicks(sequence) - restStart;

                            // One gap of at least MinRest satisfies the rule and ends the scan.
                            if (gap >= rule.MinRest.Ticks)
                            {
                                restFound = true;
                                break;
                            }

                            if (gap > longestRest)
                            {
                                longestRest = gap;
                            }
                            restStart = context.Employee.EndTicks(sequence);
                            continue;
                        }

                        bool exact = (sequence.Mode != CoverMode.Normal);
                        for (int blockIndex = 0; blockIndex < sequence.Segments.Count; blockIndex++)
                        {
                            Int64 gap = context.Employee.StartTicks(sequence.Segments[blockIndex], exact) - restStart;

                            if (gap >= rule.MinRest.Ticks)
                            {
                                restFound = true;
                                // This break leaves only the segment loop; the restFound check
                                // below it leaves the day loop.
                                break;
                            }

                            if (gap > longestRest)
                            {
                                longestRest = gap;
                            }
                            restStart = context.Employee.EndTicks(sequence.Segments[blockIndex], exact);
                        }

                        if (restFound)
                        {
                            break;
                        }
                    }

                    // take care of the last shift
                    if (!restFound && (rule.EndDay < this.schedule.DayCount) && context.Shifts[rule.EndDay] != null)
                    {
                        // On EndDay, only a shift or segment starting before PeriodEnd is counted.
                        // One that starts later leaves restStart unchanged, so the final gap below
                        // runs to PeriodEnd.
                        Sequence sequence = context.Shifts[rule.EndDay];
                        if (!perTask)
                        {
                            Int64 startTicks = context.Employee.StartTicks(sequence);
                            if (startTicks < rule.PeriodEnd.Ticks)
                            {
                                finalGap = startTicks - restStart;
                                if (finalGap >= rule.MinRest.Ticks)
                                {
                                    restFound = true;
                                }
                                else
                                {
                                    if (finalGap > longestRest)
                                    {
                                        longestRest = finalGap;
                                    }
                                    restStart = context.Employee.EndTicks(sequence);
                                }
                            }
                        }
                        else
                        {
                            bool exact = (sequence.Mode != CoverMode.Normal);
                            for (int blockIndex = 0; blockIndex < sequence.Segments.Count; blockIndex++)
                            {
                                Int64 startTicks = context.Employee.StartTicks(sequence.Segments[blockIndex], exact);
                                // Segments are taken in order, and the first one starting at or
                                // after PeriodEnd ends the scan.
                                if (startTicks >= rule.PeriodEnd.Ticks)
                                {
                                    break;
                                }

                                finalGap = startTicks - restStart;

                                if (finalGap >= rule.MinRest.Ticks)
                                {
                                    restFound = true;
                                    break;
                                }

                                if (finalGap > longestRest)
                                {
                                    longestRest = finalGap;
                                }
                                restStart = context.Employee.EndTicks(sequence.Segments[blockIndex], exact);
                            }
                        }
                    }

                    if (!restFound)
                    {
                        // The last rest runs from the final work end to PeriodEnd.
                        finalGap = rule.PeriodEnd.Ticks - restStart;

                        if (finalGap >= rule.MinRest.Ticks)
                        {
                            restFound = true;
                        }
                        else
                        {
                            if (finalGap > longestRest)
                            {
                                longestRest = finalGap;
                            }

                            // Example: MinRest is 660 minutes and the longest rest is 480 minutes,
                            // so the shortfall is 180. A Linear weight of 1000 gives a penalty of
                            // 180000, while Kind Constant would give 1000 whatever the shortfall.
                            penalty = rule.ApplyWeight((rule.MinRest.Ticks - longestRest) / (Double)TimeSpan.TicksPerMinute);
                            total = total + penalty;
                        }
                    }

                    // store the violation and the longest rest
                    if (update)
                    {
                        // Satisfied rules store 0, since penalty is set only when there is a
                        // shortfall.
                        state.penalties[i] = penalty; // violation value
                        // A satisfied rule stores MinRest, so a later check of restTicks < MinRest shows
                        // no violation.
                        state.restTicks[i] = ( restFound ) ? rule.MinRest.Ticks : longestRest;
                    }
                }
                else
                {
                    // Reuses the value from an earlier call made with update true. If
                    // EvaluationState.Reset has run and no such call has followed, this adds 0.
                    total += state.penalties[i];
                }

                // The limit test runs after each rule. An early return skips the remaining rules,
                // so their state is not updated even when update is true. Example: with limit 500,
                // a first rule costing 600 returns 600 at once.
                if (limited && (total >= limit))
                {
                    return total;
                }
            }

            return total;
        }
    }
}
