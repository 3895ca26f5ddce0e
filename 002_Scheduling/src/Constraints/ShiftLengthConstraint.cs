/*
 * Scores shift lengths against soft per-day minimum and maximum rules. BuildRules spreads the
 * ShiftLengthRule list over the schedule's days. ComputeCostRangeLimited compares each day's shift
 * length in minutes with those rules and swaps the resulting day costs into the cached
 * ShiftLengthCosts of the EvaluationContext. GetResult reports each violated rule with its
 * penalty, and RenderHtml draws a tick or cross per rule. The same comparison is written out in
 * each of these three methods, so a change to the rule has to be made in all of them.
 */
using System.Collections.Generic;
using System.Text;
using ConstraintModel;
using Scheduling;

namespace Constraints {
    /// <summary>
    /// Soft rule on shift length in minutes, computed as Length times SlotMinutes. Max is a maximum
    /// and Min a minimum. The penalty is the weighted excess or shortfall.
    /// </summary>
    class ShiftLengthConstraint : ConstraintCostBase {
        /// <summary>
        /// Kept from construction and used for DayCount, SlotMinutes, day dates and weight-range
        /// updates.
        /// </summary>
        private Schedule schedule;

        /// <summary>
        /// Rules per schedule day, null where none apply.
        /// </summary>
        private ShiftLengthRule[][] rulesByDay;

        internal override string Key {
            get { return "ShiftLength"; }
        }

        internal override string Name {
            get { return "ShiftLength"; }
        }

        /// <summary>
        /// BuildRules reads the stored schedule, so the schedule must be assigned first.
        /// </summary>
        internal ShiftLengthConstraint(Schedule schedule, List<ShiftLengthRule> rules) {
            this.schedule = schedule;
            BuildRules(rules);
        }

        internal override string RenderHtml(EvaluationContext context) {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">");
            stringBuilder.Append("<tr class=\"cnstHdr\">");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Satisfied</td>");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Constraint</td>");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Length</td>");
            stringBuilder.Append("</tr>");
            int slotMinutes = schedule.SlotMinutes;
            int dayCount = schedule.DayCount;
            for (int i = 0; i < dayCount; i++) {
                ShiftLengthRule[] rules = rulesByDay[i];
                if (rules != null) {
                    Sequence sequence = context.Shifts[i];
                    for (int j = 0; j < rules.Length; j++) {
                        ShiftLengthRule rule = rules[j];
                        // A day with rules but no shift shows length 0 and a tick, since the
                        // violation test runs only for an existing shift.
                        double shiftLength = 0;
                        if (sequence != null) {
                            shiftLength = sequence.Length() * slotMinutes;
                        }
                        stringBuilder.Append("<tr>");
                        bool violated = false;
                        if (sequence != null) {
                            // A shift exactly at the limit is not a violation, because the tests
                            // are strict greater-than and less-than within Tolerance. A limit
                            // other than Max or Min is never marked violated here, though its
                            // label prints as Min.
                            if (rule.limit == LimitKind.Max) {
                                if (Tolerance.IsGreater(shiftLength, rule.length)) {
                                    violated = true;
                                }
                            }
                            else if (rule.limit == LimitKind.Min && Tolerance.IsLess(shiftLength, rule.length)) {
                                violated = true;
                            }
                        }
                        if (violated) {
                            stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstCross\"></span></td>");
                        }
                        else {
                            stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstTick\"></span></td>");
                        }
                        stringBuilder.Append("<td class=\"ptrnTblCell\">");
                        // The label line is shown only for a non-empty label and carries that
                        // day's date.
                        if (!string.IsNullOrEmpty(rule.Label)) {
                            stringBuilder.Append("<i>" + rule.Label + " (Date=" + schedule.GetDayDate(i).ToString("yyyy-MM-dd") + ")</i><br/>");
                        }
                        if (rule.limit == LimitKind.Max) {
                            stringBuilder.Append("Max ");
                        }
                        else {
                            stringBuilder.Append("Min ");
                        }
                        stringBuilder.Append("length=" + Schedule.FormatNumber(rule.length) + " (units=ShiftLength)");
                        stringBuilder.Append("<br/>[Soft constraint, weight=" + Schedule.FormatNumber(rule.Weight) + ", function=" + Schedule.GetCostKindName(rule.Kind) + "].");
                        stringBuilder.Append("</td>");
                        // The Length column shows minutes from Length times SlotMinutes, followed
                        // by DurationFormatter's text for the same value.
                        stringBuilder.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">" + Schedule.FormatNumber(shiftLength) + " [" + DurationFormatter.Format(shiftLength) + "]</td>");
                        stringBuilder.Append("</tr>");
                    }
                }
            }
            stringBuilder.Append("</table>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// As in the end-time rule, ComputeCost commits the cached state first. The method returns
        /// null for a near-zero cost unless includeAll is set, and also when no rule is violated.
        /// </summary>
        internal override ConstraintSummary GetResult(EvaluationContext context, bool includeAll) {
            double cost = ComputeCost(context);
            if (!includeAll && Tolerance.AreEqual(cost, 0)) {
                return null;
            }
            List<ConstraintRule> list = new List<ConstraintRule>();
            int slotMinutes = schedule.SlotMinutes;
            int dayCount = schedule.DayCount;
            for (int i = 0; i < dayCount; i++) {
                ShiftLengthRule[] rules = rulesByDay[i];
                if (rules != null) {
                    Sequence sequence = context.Shifts[i];
                    if (sequence != null) {
                        // Example: 32 slots of 15 minutes give 480. A Max rule of 450 is exceeded
                        // by 30 and a Min rule of 510 falls short by 30; each difference is passed
                        // to ApplyWeight.
                        double shiftLength = sequence.Length() * slotMinutes;
                        for (int j = 0; j < rules.Length; j++) {
                            ShiftLengthRule rule = rules[j];
                            bool violated = false;
                            double penalty = 0;
                            if (rule.limit == LimitKind.Max) {
                                if (Tolerance.IsGreater(shiftLength, rule.length)) {
                                    penalty = rule.ApplyWeight(shiftLength - rule.length);
                                    violated = true;
                                }
                            }
                            else if (rule.limit == LimitKind.Min && Tolerance.IsLess(shiftLength, rule.length)) {
                                penalty = rule.ApplyWeight(rule.length-shiftLength);
                                violated = true;
                            }
                            if (violated) {
                                ConstraintRule constraintRule = new ConstraintRule();
                                constraintRule.SetFirstDay(i);
                                constraintRule.SetLastDay(i);
                                // The fields filled here match the ones filled by
                                // ShiftEndTimeConstraint, with the limit length as target value and
                                // the actual length as solution value.
                                constraintRule.SetWeight(rule.Weight);
                                constraintRule.SetWeightFunction(Schedule.GetCostKindName(rule.Kind));
                                constraintRule.SetLabel(rule.Label == null ? "" : rule.Label);
                                constraintRule.SetMinMax(Schedule.GetObjectiveName(rule.limit));
                                constraintRule.SetTargetValue(Schedule.FormatNumber(rule.length));
                                constraintRule.SetSolutionValue(Schedule.FormatNumber(shiftLength));
                                constraintRule.SetTargetUnit("");
                                constraintRule.SetPenalty(penalty);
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
        /// Recomputes every day of the solution's problem with commit set, refreshing
        /// ShiftLengthCosts.
        /// </summary>
        internal override double ComputeCost(EvaluationContext context) {
            return ComputeCostRange(context, 0, context.GetSolution().GetProblem().DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext context, int firstDay, int lastDay, bool commit) {
            return ComputeCostRangeLimited(context, firstDay, lastDay, commit, false, 0);
        }

        /// <summary>
        /// Same cached swap as the end-time rule, but on the ShiftLengthCosts table. A day with no
        /// shift recomputes to 0 and replaces its cached cost.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool commit, bool limited, double limit) {
            CostState costs = context.ShiftLengthCosts;
            double total = costs.TotalCost;
            // SlotMinutes is read from the context's problem here, while RenderHtml and GetResult
            // use the stored schedule.
            int slotMinutes = context.GetSolution().GetProblem().SlotMinutes;
            for (int i = firstDay; i <= lastDay; i++) {
                Sequence sequence = context.Shifts[i];
                double dayCost = 0;
                if (sequence != null) {
                    ShiftLengthRule[] rules = rulesByDay[i];
                    // As in the end-time rule, a day without rules keeps its cached cost untouched
                    // rather than being reset.
                    if (rules == null) {
                        continue;
                    }
                    double shiftLength = sequence.Length() * slotMinutes;
                    for (int j = 0; j < rules.Length; j++) {
                        ShiftLengthRule rule = rules[j];
                        // Penalties are added without the extra greater-than-zero check that the
                        // end-time rule applies, so whatever ApplyWeight returns is counted.
                        if (rule.limit == LimitKind.Max) {
                            if (Tolerance.IsGreater(shiftLength, rule.length)) {
                                dayCost += rule.ApplyWeight(shiftLength - rule.length);
                            }
                        }
                        else if (rule.limit == LimitKind.Min && Tolerance.IsLess(shiftLength, rule.length)) {
                            dayCost += rule.ApplyWeight(rule.length - shiftLength);
                        }
                    }
                }
                // Swaps the cached day cost for the new one: total 12, cached 4 and new 10 give 12
                // - (4 - 10) = 18. Without commit, neither the day cost nor the total is stored.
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
        /// Day-specific rules go to their days first, and each one updates the weight range. Every
        /// default rule then goes to each day with no specific rule, so several defaults stack on
        /// those days while a day with any specific rule gets none.
        /// </summary>
        private void BuildRules(List<ShiftLengthRule> rules) {
            rulesByDay = new ShiftLengthRule[schedule.DayCount][];
            bool[] dayHasRule = new bool[schedule.DayCount];
            for (int i = 0; i < rules.Count; i++) {
                ShiftLengthRule rule = rules[i];
                int day = rule.day;
                if (day >= 0) {
                    ArrayHelper.Add<ShiftLengthRule>(rulesByDay, day, rule);
                    dayHasRule[day] = true;
                    schedule.UpdateWeightRange(rule.Weight);
                }
            }
            for (int j = 0; j < rules.Count; j++) {
                ShiftLengthRule rule = rules[j];
                if (rule.day < 0) {
                    bool added = false;
                    for (int k = 0; k < schedule.DayCount; k++) {
                        if (!dayHasRule[k]) {
                            added = true;
                            ArrayHelper.Add<ShiftLengthRule>(rulesByDay, k, rule);
                        }
                    }
                    // A default rule's weight is passed to UpdateWeightRange only when it landed
                    // on at least one day.
                    if (added) {
                        schedule.UpdateWeightRange(rule.Weight);
                    }
                }
            }
        }
    }
}
