/*
 * Scores each day's worked time against minimum or maximum lengths and reports the outcome as HTML
 * and as ConstraintRule entries. The constructor distributes WorkTimeConstraint objects by day,
 * and an evaluation's ShiftWorkTimeState holds clones of them plus cached day penalties. The cost
 * entry points share one incremental routine that swaps each day's cached penalty for a recomputed
 * one. GetResult calls ComputeCost first, so the cache is committed before violations are listed.
 * WorkTimeConstraint is the per-limit record, where a Day below 0 marks a constraint meant for
 * every day that lacks its own.
 */
namespace Constraints
{
    using System.Collections.Generic;
    using System.Text;

    using ConstraintModel;
    using Scheduling;

    class ShiftWorkTimeRule : ConstraintCostBase
    {
        internal WorkTimeConstraint[][] WorkTimeConstraints;

        internal override string Key
        {
            get
            {
                return "ShiftWorkTime";
            }
        }

        internal override string Name
        {
            get
            {
                return "ShiftWorkTime";
            }
        }

        /// <summary>
        /// Uses the same two passes as the start-time rule: specific constraints claim their day,
        /// then each general one is added to every unclaimed day. The same general instance is
        /// placed on each such day, and states clone it per day. A general constraint widens the
        /// weight range only when it landed on at least one day, so its weight is ignored if every
        /// day is already claimed.
        /// </summary>
        internal ShiftWorkTimeRule(Schedule schedule, List<WorkTimeConstraint> constraints)
        {
            WorkTimeConstraints = new WorkTimeConstraint[schedule.DayCount][];
            bool[] hasDayConstraint = new bool[schedule.DayCount];
            for (int i = 0; i < constraints.Count; i++)
            {
                WorkTimeConstraint constraint = constraints[i];
                int day = constraint.Day;
                if (day >= 0)
                {
                    ArrayHelper.Add(WorkTimeConstraints, day, constraint);
                    hasDayConstraint[day] = true;
                    // A day index is used as given; only a negative value diverts a constraint to
                    // the general pass.
                    schedule.UpdateWeightRange(constraint.Weight);
                }
            }
            for (int i = 0; i < constraints.Count; i++)
            {
                WorkTimeConstraint generalConstraint = constraints[i];
                if (generalConstraint.Day < 0)
                {
                    bool added = false;
                    for (int day = 0; day < schedule.DayCount; day++)
                    {
                        if (!hasDayConstraint[day])
                        {
                            added = true;
                            ArrayHelper.Add(WorkTimeConstraints, day, generalConstraint);
                        }
                    }
                    if (added)
                    {
                        schedule.UpdateWeightRange(generalConstraint.Weight);
                    }
                }
            }
        }

        /// <summary>
        /// Renders one row per constraint per day from the state's copies. Work time comes from
        /// sequence.ComputeValue with the problem's slot length and is shown as 0 when the day has
        /// no shift.
        /// </summary>
        internal override string RenderHtml(EvaluationContext context)
        {
            Schedule schedule = context.Employee.Schedule;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">");
            stringBuilder.Append("<tr class=\"cnstHdr\">");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Satisfied</td>");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Constraint</td>");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Length</td>");
            stringBuilder.Append("</tr>");
            int slotMinutes = context.GetSolution().GetProblem().SlotMinutes;
            int dayCount = context.WorkTimeState.Constraints.Length;
            for (int day = 0; day < dayCount; day++)
            {
                WorkTimeConstraint[] constraints = context.WorkTimeState.Constraints[day];
                if (constraints != null)
                {
                    Sequence sequence = context.Shifts[day];
                    for (int index = 0; index < constraints.Length; index++)
                    {
                        WorkTimeConstraint constraint = constraints[index];
                        double workTime = 0.0;
                        if (sequence != null)
                        {
                            workTime = sequence.ComputeValue(slotMinutes, context.Employee);
                        }
                        stringBuilder.Append("<tr>");
                        bool violated = false;
                        if (sequence != null)
                        {
                            // Only Max and Min are checked here. Any other limit never marks the
                            // row.
                            if (constraint.Limit == LimitKind.Max)
                            {
                                if (Tolerance.IsGreater(workTime, constraint.Length))
                                {
                                    violated = true;
                                }
                            }
                            else if (constraint.Limit == LimitKind.Min && Tolerance.IsLess(workTime, constraint.Length))
                            {
                                violated = true;
                            }
                        }
                        if (violated)
                        {
                            stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstCross\"></span></td>");
                        }
                        else
                        {
                            stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstTick\"></span></td>");
                        }
                        stringBuilder.Append("<td class=\"ptrnTblCell\">");
                        if (!string.IsNullOrEmpty(constraint.Label))
                        {
                            stringBuilder.Append("<i>" + constraint.Label + " (Date=" + schedule.GetDayDate(day).ToString("yyyy-MM-dd") + ")</i><br/>");
                        }
                        if (constraint.Limit == LimitKind.Max)
                        {
                            stringBuilder.Append("Max ");
                        }
                        else
                        {
                            stringBuilder.Append("Min ");
                        }
                        // The length is printed as a raw number with units WorkTime, the same
                        // scale ComputeValue returns.
                        stringBuilder.Append("length=" + Schedule.FormatNumber(constraint.Length) + " (units=WorkTime)");
                        stringBuilder.Append("<br/>[Soft constraint, weight=" + Schedule.FormatNumber(constraint.Weight) + ", function=" + Schedule.GetCostKindName(constraint.Kind) + "].");
                        stringBuilder.Append("</td>");
                        // The actual value appears twice, as a plain number and through
                        // DurationFormatter.
                        stringBuilder.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">" + Schedule.FormatNumber(workTime) + " [" + DurationFormatter.Format(workTime) + "]</td>");
                        stringBuilder.Append("</tr>");
                    }
                }
            }
            stringBuilder.Append("</table>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns null when the committed total is near zero and includeAll is false, or when
        /// nothing is violated. Here any limit other than Max is judged as a minimum, the same rule
        /// the cost routine uses.
        /// </summary>
        internal override ConstraintSummary GetResult(EvaluationContext context, bool includeAll)
        {
            double total = this.ComputeCost(context);
            if (!includeAll && Tolerance.AreEqual(total, 0.0))
            {
                return null;
            }
            List<ConstraintRule> list = new List<ConstraintRule>();
            int dayCount = context.Employee.Schedule.DayCount;
            int slotMinutes = context.Employee.Schedule.SlotMinutes;
            for (int day = 0; day < dayCount; day++)
            {
                WorkTimeConstraint[] constraints = context.WorkTimeState.Constraints[day];
                if (constraints != null)
                {
                    Sequence sequence = context.Shifts[day];
                    if (sequence != null)
                    {
                        // Work time is computed once per day and reused for every constraint of
                        // that day.
                        double workTime = sequence.ComputeValue(slotMinutes, context.Employee);
                        for (int index = 0; index < constraints.Length; index++)
                        {
                            WorkTimeConstraint constraint = constraints[index];
                            bool violated = false;
                            double penalty = 0.0;
                            if (constraint.Limit == LimitKind.Max)
                            {
                                if (Tolerance.IsGreater(workTime, constraint.Length))
                                {
                                    // Example: Max 480 with a work time of 510 gives
                                    // ApplyWeight(30), and Min 240 with 200 gives ApplyWeight(40).
                                    penalty = constraint.ApplyWeight(workTime - constraint.Length);
                                    violated = true;
                                }
                            }
                            else if (Tolerance.IsLess(workTime, constraint.Length))
                            {
                                penalty = constraint.ApplyWeight(constraint.Length - workTime);
                                violated = true;
                            }
                            if (violated)
                            {
                                ConstraintRule rule = new ConstraintRule();
                                rule.SetFirstDay(day);
                                rule.SetLastDay(day);
                                rule.SetWeight(constraint.Weight);
                                rule.SetWeightFunction(Schedule.GetCostKindName(constraint.Kind));
                                rule.SetLabel((constraint.Label == null) ? "" : constraint.Label);
                                rule.SetMinMax(Schedule.GetObjectiveName(constraint.Limit));
                                rule.SetTargetValue(Schedule.FormatNumber(constraint.Length));
                                rule.SetSolutionValue(Schedule.FormatNumber(workTime));
                                rule.SetTargetUnit("");
                                rule.SetPenalty(penalty);
                                list.Add(rule);
                            }
                        }
                    }
                }
            }
            if (list.Count != 0)
            {
                return new ConstraintSummary(this.Name, total, list.ToArray());
            }
            return null;
        }

        /// <summary>
        /// Covers the whole horizon with update set, so the state's cache is fully rewritten.
        /// </summary>
        internal override double ComputeCost(EvaluationContext context)
        {
            return this.ComputeCostRange(context, 0, context.GetSolution().GetProblem().DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext context, int firstDay, int lastDay, bool update)
        {
            return this.ComputeCostRangeLimited(context, firstDay, lastDay, update, false, 0.0);
        }

        /// <summary>
        /// Performs the same incremental swap as the start-time rule. Each day from firstDay to
        /// lastDay inclusive has its cached penalty replaced, and with update false a trial total
        /// is returned without writing anything. Unlike that rule, every ApplyWeight result for a
        /// violated limit is added, without checking that it is above zero.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool update, bool limited, double limit)
        {
            int slotMinutes = context.GetSolution().GetProblem().SlotMinutes;
            ShiftWorkTimeState state = context.WorkTimeState;
            double total = state.TotalPenalty;
            for (int day = firstDay; day <= lastDay; day++)
            {
                Sequence sequence = context.Shifts[day];
                double dayPenalty = 0.0;
                // No shift leaves dayPenalty at 0, which removes the day's old penalty from the
                // total.
                if (sequence != null)
                {
                    // A day with a shift but no constraints leaves its cached value untouched,
                    // because continue skips the update.
                    WorkTimeConstraint[] constraints = state.Constraints[day];
                    if (constraints == null)
                    {
                        continue;
                    }
                    double workTime = sequence.ComputeValue(slotMinutes, context.Employee);
                    for (int index = 0; index < constraints.Length; index++)
                    {
                        WorkTimeConstraint constraint = constraints[index];
                        if (constraint.Limit == LimitKind.Max)
                        {
                            if (Tolerance.IsGreater(workTime, constraint.Length))
                            {
                                dayPenalty += constraint.ApplyWeight(workTime - constraint.Length);
                            }
                        }
                        else if (Tolerance.IsLess(workTime, constraint.Length))
                        {
                            dayPenalty += constraint.ApplyWeight(constraint.Length - workTime);
                        }
                    }
                }
                total -= state.DayPenalties[day] - dayPenalty;
                if (update)
                {
                    state.DayPenalties[day] = dayPenalty;
                }
            }
            if (update)
            {
                state.TotalPenalty = total;
            }
            return total;
        }
    }

    /// <summary>
    /// Per-day work-time limit; a Day below 0 marks a general constraint that ShiftWorkTimeRule
    /// copies onto uncovered days. Weight, Kind and Label come from WeightedCost.
    /// </summary>
    class WorkTimeConstraint : ConstraintModel.WeightedCost
    {
        internal double Length;
        internal LimitKind Limit;
        internal int Day;
        internal bool IsHard;

        internal WorkTimeConstraint(int day, double length, LimitKind limit, double weight, PenaltyFunction kind, string label, bool isHard)
        {
            Day = day;
            Weight = weight;
            Kind = kind;
            Length = length;
            Label = label;
            Limit = limit;
            IsHard = isHard;
        }

        /// <summary>
        /// Returns a new instance with every field copied, so a state's copy and the rule's entry
        /// are separate objects.
        /// </summary>
        internal WorkTimeConstraint Clone()
        {
            return new WorkTimeConstraint(Day, Length, Limit, Weight, Kind, Label, IsHard);
        }
    }
}
