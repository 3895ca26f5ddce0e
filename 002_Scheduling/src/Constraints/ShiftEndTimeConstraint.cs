/*
 * Scores shift end times against soft per-day targets. The constructor resolves StartTimeRequest
 * entries into StartTimeConstraint rules per day, day-specific ones first and negative-day
 * defaults for days with none. Evaluate measures how far one day's shift misses one rule, either
 * in ticks or in slots. ComputeCostRangeLimited sums those penalties per day and swaps them into
 * the cached EndTimeCosts of the EvaluationContext, so a caller can price a change on a few days
 * without rescoring all of them. GetResult and RenderHtml reuse Evaluate to report violated rules.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ConstraintModel;
using Scheduling;

namespace Constraints {
    /// <summary>
    /// Soft rule on when a shift ends. The Max limit penalises ending after the target and the other
    /// limit penalises ending before it. The penalty is the weighted number of minutes by which the
    /// target is missed.
    /// </summary>
    class ShiftEndTimeConstraint : ConstraintCostBase {
        /// <summary>
        /// Rules per schedule day, null for days without any. StartTimeConstraint is reused here,
        /// so its StartIndex and StartTime hold the target end slot and end time.
        /// </summary>
        private StartTimeConstraint[][] endTimesByDay;

        internal override string Key {
            get { return "ShiftEndTime"; }
        }

        internal override string Name {
            get { return "ShiftEndTime"; }
        }

        /// <summary>
        /// Days marked in the first pass never receive defaults. Every default request is added to
        /// each unmarked day, so two defaults both apply there.
        /// </summary>
        internal ShiftEndTimeConstraint(Schedule schedule, List<StartTimeRequest> requests) {
            endTimesByDay = new StartTimeConstraint[schedule.DayCount][];
            bool[] dayHasRule = new bool[schedule.DayCount];
            foreach (StartTimeRequest request in requests) {
                int day = request.Day;
                if (day >= 0 && AddEndTime(schedule, day, request, endTimesByDay)) {
                    dayHasRule[day] = true;
                }
            }
            foreach (StartTimeRequest request in requests) {
                if (request.Day < 0) {
                    for (int i = 0; i < schedule.DayCount ; i++) {
                        if (!dayHasRule[i]) {
                            AddEndTime(schedule, i, request, endTimesByDay);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prints one row per rule, including days with no shift. Such a row shows a tick and a
        /// dash in the End column, because Evaluate is called only when a shift exists. The End
        /// column shows the last occupied slot (start plus length minus one) and the end time from
        /// EndTicks.
        /// </summary>
        internal override string RenderHtml(EvaluationContext context) {
            Schedule schedule = context.Employee.Schedule;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">");
            stringBuilder.Append("<tr class=\"cnstHdr\">");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Satisfied</td>");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Constraint</td>");
            stringBuilder.Append("<td class=\"cnstHdrCell\">End</td>");
            stringBuilder.Append("</tr>");
            int dayCount = endTimesByDay.Length;
            for (int i = 0; i < dayCount; i++) {
                StartTimeConstraint[] rules = endTimesByDay[i];
                if (rules != null) {
                    Sequence sequence = context.Shifts[i];
                    for (int j = 0; j < rules.Length; j++) {
                        StartTimeConstraint rule = rules[j];
                        stringBuilder.Append("<tr>");
                        // A violated rule gets the cross mark.
                        if (sequence != null && Evaluate(sequence, rule, context).Violated) {
                            stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstCross\"></span></td>");
                        }
                        else {
                            stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstTick\"></span></td>");
                        }
                        stringBuilder.Append("<td class=\"ptrnTblCell\">");
                        if (!string.IsNullOrEmpty(rule.Label)) {
                            stringBuilder.Append("<i>" + rule.Label + " (Date=" + schedule.GetDayDate(i).ToString("yyyy-MM-dd") + ")</i><br/>");
                        }
                        // For a Max rule, StartIndex is an exclusive end bound, so the last allowed
                        // end slot shown is StartIndex minus one.
                        if (rule.Limit == LimitKind.Max) {
                            stringBuilder.Append("Max end index = " + (rule.StartIndex-1).ToString());
                        }
                        else {
                            stringBuilder.Append("Min end index = " + rule.StartIndex.ToString());
                        }
                        stringBuilder.Append(" (" + rule.StartTime.ToString("HH:mm") + ")");
                        stringBuilder.Append("<br/>[Soft constraint, weight=" + Schedule.FormatNumber(rule.Weight) + ", function=" + Schedule.GetCostKindName(rule.Kind) + "].");
                        stringBuilder.Append("</td>");
                        if (sequence != null) {
                            int endIndex = sequence.Start() + sequence.Length();
                            DateTime endTime = new DateTime(context.Employee.EndTicks(sequence));
                            stringBuilder.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">");
                            stringBuilder.Append((endIndex-1).ToString() + " (" + endTime.ToString("HH:mm") + ")");
                            stringBuilder.Append("</td>");
                        }
                        else {
                            stringBuilder.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">-</td>");
                        }
                        stringBuilder.Append("</tr>");
                    }
                }
            }
            stringBuilder.Append("</table>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Calls ComputeCost, which commits the recomputed day costs and total into EndTimeCosts as
        /// a side effect. It returns null when the cost is about zero and includeAll is false. It
        /// also returns null when no rule is violated, even if includeAll is set; otherwise it
        /// returns one ConstraintRule per violated rule and day.
        /// </summary>
        internal override ConstraintSummary GetResult(EvaluationContext context, bool includeAll) {
            double cost = ComputeCost(context);
            if (!includeAll && Tolerance.AreEqual(cost, 0)) {
                return null;
            }
            List<ConstraintRule> list = new List<ConstraintRule>();
            Schedule schedule = context.Employee.Schedule;
            int dayCount = schedule.DayCount;
            for (int i = 0; i < dayCount; i++) {
                StartTimeConstraint[] rules = endTimesByDay[i];
                if (rules != null) {
                    Sequence sequence = context.Shifts[i];
                    if (sequence != null) {
                        for (int j = 0; j < rules.Length; j++) {
                            StartTimeConstraint rule = rules[j];
                            ConstraintEvaluation evaluation = Evaluate(sequence, rule, context);
                            if (evaluation.Violated) {
                                ConstraintRule constraintRule = new ConstraintRule();
                                // The day index is stored as both first and last day.
                                constraintRule.SetFirstDay(i);
                                constraintRule.SetLastDay(i);
                                constraintRule.SetWeight(rule.Weight);
                                constraintRule.SetWeightFunction(Schedule.GetCostKindName(rule.Kind));
                                constraintRule.SetLabel(rule.Label == null ? "" : rule.Label);
                                constraintRule.SetMinMax(Schedule.GetObjectiveName(rule.Limit));
                                constraintRule.SetTargetValue(rule.StartTime.ToString("HH:mm:ss"));
                                // The solution value is the actual end time from EndTicks, even
                                // when Evaluate used the slot path.
                                constraintRule.SetSolutionValue(new DateTime(context.Employee.EndTicks(sequence)).ToString("HH:mm:ss"));
                                constraintRule.SetTargetUnit(""); 
                                constraintRule.SetPenalty(evaluation.Penalty);
                                list.Add(constraintRule);
                            }
                        }
                    }
                }
            }
            if (list.Count == 0) {
                return null;
            }
            return new ConstraintSummary(Name, cost, list.ToArray());
        }

        /// <summary>
        /// Recomputes every day of the solution's problem with commit set, so it also refreshes the
        /// cached state.
        /// </summary>
        internal override double ComputeCost(EvaluationContext context) {
            return ComputeCostRange(context, 0, context.GetSolution().GetProblem().DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext context, int firstDay, int lastDay, bool commit) {
            return ComputeCostRangeLimited(context, firstDay, lastDay, commit, false, 0);
        }

        /// <summary>
        /// Starts from the cached total and, for each day in range, subtracts the cached day cost
        /// and adds the new one. Example: total 50, cached day cost 20 and new cost 5 give 50 - (20
        /// - 5) = 35. With commit false the cache is left unchanged, so the result is a what-if
        /// total. The limited and limit parameters are not read.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool commit, bool limited, double limit) {
            CostState costs = context.EndTimeCosts;
            double total = costs.TotalCost;
            for (int i = firstDay; i <= lastDay; i++) {
                Sequence sequence = context.Shifts[i];
                double dayCost = 0;
                if (sequence != null) {
                    StartTimeConstraint[] rules = endTimesByDay[i];
                    // A day without rules skips the swap entirely, so its cached cost is neither
                    // subtracted nor replaced.
                    if (rules == null) {
                        continue;
                    }
                    for (int j = 0; j < rules.Length; j++) {
                        ConstraintEvaluation evaluation = Evaluate(sequence, rules[j], context);
                        // Only violated evaluations whose penalty is above zero within Tolerance
                        // add to the day cost.
                        if (evaluation.Violated && Tolerance.IsGreater(evaluation.Penalty, 0)) {
                            dayCost += evaluation.Penalty;
                        }
                    }
                }
                total -= (costs.DayCosts[i] - dayCost);
                if (commit) {
                    costs.DayCosts[i] = dayCost;
                }
            }
            if (commit) {
                costs.TotalCost = total;
            }
            return total;
        }

        /// <summary>
        /// The penalty is ApplyWeight of the minutes missed, and the minutes are also returned for
        /// reporting. Any limit other than Max takes the minimum branch.
        /// </summary>
        private ConstraintEvaluation Evaluate(Sequence sequence, StartTimeConstraint rule, EvaluationContext context) {
            bool violated = false;
            double penalty = 0;
            double minutes = 0;
            // Tick-based end times are used only when the employee's DependentTasks is set and the
            // sequence mode is Normal. Otherwise the slot indices are used.
            if (context.Employee.DependentTasks != null && sequence.Mode == CoverMode.Normal) {
                long endTicks = context.Employee.EndTicks(sequence);
                if (rule.Limit == LimitKind.Max) {
                    if (endTicks > rule.StartTime.Ticks) {
                        // Integer tick division truncates to whole minutes, so ending 90 seconds
                        // late counts as 1 minute. Ending under 60 seconds late gives 0 minutes
                        // but still marks the rule violated.
                        minutes = (endTicks - rule.StartTime.Ticks) / TimeSpan.TicksPerMinute;
                        penalty = rule.ApplyWeight(minutes);
                        violated = true;
                    }
                }
                else if (endTicks < rule.StartTime.Ticks) {
                    minutes = (rule.StartTime.Ticks - endTicks) / TimeSpan.TicksPerMinute;
                    penalty = rule.ApplyWeight(minutes);
                    violated = true;
                }
            }
            else {
                // On the slot path, endIndex is start plus length. For Max, with StartIndex 40 and
                // SlotMinutes 15, an endIndex of 42 costs (42 - 40) * 15 = 30 minutes.
                int endIndex = sequence.Start() + sequence.Length();
                if (rule.Limit == LimitKind.Max) {
                    if (endIndex > rule.StartIndex) {
                        minutes = (endIndex - rule.StartIndex) * (long)context.Employee.Schedule.SlotMinutes;
                        penalty = rule.ApplyWeight(minutes);
                        violated = true;
                    }
                }
                else if (endIndex <= rule.StartIndex) {
                    minutes = (rule.StartIndex - endIndex + 1) * (long)context.Employee.Schedule.SlotMinutes;
                    penalty = rule.ApplyWeight(minutes);
                    violated = true;
                }
            }
            return new ConstraintEvaluation(violated, penalty, minutes);
        }

        /// <summary>
        /// A Min limit rounds the target offset with GetLatestEndSlot and other limits use
        /// GetEarliestEndSlot. Every added rule's weight is passed to UpdateWeightRange.
        /// </summary>
        private bool AddEndTime(Schedule schedule, int day, StartTimeRequest request, StartTimeConstraint[][] rulesByDay) {
            int endIndex;
            if (request.Limit == LimitKind.Min) {
                endIndex = schedule.GetLatestEndSlot(request.Offset, day);
            }
            else {
                endIndex = schedule.GetEarliestEndSlot(request.Offset, day);
            }
            // The clock target is the day date plus the raw offset and is used by the tick path
            // and the displays. endIndex is the rounded slot used by the slot path.
            DateTime date = schedule.GetDayDate(day).Add(request.Offset);
            StartTimeConstraint rule = new StartTimeConstraint(request.Weight, request.Kind, endIndex, request.Label, request.Limit, date, request.IsHard);
            ArrayHelper.Add<StartTimeConstraint>(rulesByDay, day, rule);
            schedule.UpdateWeightRange(rule.Weight);
            return true;
        }
    }
}
