/*
 * Scores how far each day's shift start lies from a requested latest or earliest start, and
 * reports the result as HTML and as ConstraintRule entries. The constructor resolves
 * StartTimeRequest inputs into per-day StartTimeConstraint arrays. An evaluation's
 * ShiftStartTimeState holds cloned copies of them plus cached day penalties. ComputeCost and
 * ComputeCostRange funnel into one incremental routine that replaces a day's cached penalty with a
 * freshly computed one, and RenderHtml and GetResult walk the same state, calling Evaluate per
 * constraint. GetResult calls ComputeCost first, so it also commits the whole-horizon penalties
 * into the state.
 */
namespace Constraints
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using ConstraintModel;
    using Scheduling;

    class ShiftStartTimeRule : ConstraintCostBase
    {
        /// <summary>
        /// Indexed by day; an entry stays null when no request landed on that day. AddConstraint
        /// fills the entries.
        /// </summary>
        internal StartTimeConstraint[][] StartTimeConstraints;

        internal override string Key
        {
            get
            {
                return "ShiftStartTime";
            }
        }

        internal override string Name
        {
            get
            {
                return "ShiftStartTime";
            }
        }

        /// <summary>
        /// Works in two passes. Day-specific requests (Day 0 or more) go in first and mark their
        /// day. Then each general request (Day below 0) is added to every day that received no
        /// specific request. One specific request on day 2 therefore hides all general requests on
        /// day 2, while several general requests all stack on the other days. List order only
        /// decides the order within a day's array.
        /// </summary>
        internal ShiftStartTimeRule(Schedule schedule, List<StartTimeRequest> requests)
        {
            StartTimeConstraints = new StartTimeConstraint[schedule.DayCount][];
            bool[] hasDayConstraint = new bool[schedule.DayCount];
            foreach (StartTimeRequest request in requests)
            {
                int day = request.Day;
                // AddConstraint returns true in every case, so each non-negative day reached here
                // is marked as covered.
                if (day >= 0 && this.AddConstraint(schedule, day, request, StartTimeConstraints))
                {
                    hasDayConstraint[day] = true;
                }
            }
            foreach (StartTimeRequest generalRequest in requests)
            {
                if (generalRequest.Day < 0)
                {
                    for (int day = 0; day < schedule.DayCount; day++)
                    {
                        if (!hasDayConstraint[day])
                        {
                            this.AddConstraint(schedule, day, generalRequest, StartTimeConstraints);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one row per constraint per day from the state's cloned constraints rather than
        /// from StartTimeConstraints. A day without a shift still gets rows, shown with a tick and
        /// a "-" in the start column, because only an existing sequence is evaluated.
        /// </summary>
        internal override string RenderHtml(EvaluationContext context)
        {
            Schedule schedule = context.Employee.Schedule;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">");
            stringBuilder.Append("<tr class=\"cnstHdr\">");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Satisfied</td>");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Constraint</td>");
            stringBuilder.Append("<td class=\"cnstHdrCell\">Start</td>");
            stringBuilder.Append("</tr>");
            int dayCount = context.StartTimeState.Constraints.Length;
            for (int day = 0; day < dayCount; day++)
            {
                StartTimeConstraint[] constraints = context.StartTimeState.Constraints[day];
                if (constraints != null)
                {
                    Sequence sequence = context.Shifts[day];
                    for (int index = 0; index < constraints.Length; index++)
                    {
                        StartTimeConstraint constraint = constraints[index];
                        stringBuilder.Append("<tr>");
                        // The null check comes first, so Evaluate is never called for a day
                        // without a shift.
                        if (sequence != null && this.Evaluate(sequence, constraint, context).Violated)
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
                        // Max is rendered as a maximum start and every other limit as a minimum,
                        // which matches the comparison direction in Evaluate.
                        if (constraint.Limit == LimitKind.Max)
                        {
                            stringBuilder.Append("Max ");
                        }
                        else
                        {
                            stringBuilder.Append("Min ");
                        }
                        // Shows both the resolved slot index and the time of day of the requested
                        // StartTime.
                        stringBuilder.Append("start index=" + constraint.StartIndex.ToString() + " (" + constraint.StartTime.ToString("HH:mm") + ")");
                        stringBuilder.Append("<br/>[Soft constraint, weight=" + Schedule.FormatNumber(constraint.Weight) + ", function=" + Schedule.GetCostKindName(constraint.Kind) + "].");
                        stringBuilder.Append("</td>");
                        if (sequence != null)
                        {
                            // The start column pairs the sequence's slot index with the clock time
                            // taken from the employee's tick-based start.
                            DateTime dateTime = new DateTime(context.Employee.StartTicks(sequence));
                            stringBuilder.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">");
                            stringBuilder.Append(sequence.Start().ToString() + " (" + dateTime.ToString("HH:mm") + ")");
                            stringBuilder.Append("</td>");
                        }
                        else
                        {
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
        /// Returns null when the total is within tolerance of zero and includeAll is false. It also
        /// returns null whenever nothing is violated, even with includeAll set. Each violated
        /// constraint on a day with a shift becomes one ConstraintRule, and the reported total is
        /// the committed sum from ComputeCost.
        /// </summary>
        internal override ConstraintSummary GetResult(EvaluationContext context, bool includeAll)
        {
            // ComputeCost runs with update set, so this call rewrites every cached day penalty and
            // the total in the state.
            double total = this.ComputeCost(context);
            if (!includeAll && Tolerance.AreEqual(total, 0.0))
            {
                return null;
            }
            List<ConstraintRule> list = new List<ConstraintRule>();
            int dayCount = context.Employee.Schedule.DayCount;
            for (int day = 0; day < dayCount; day++)
            {
                StartTimeConstraint[] constraints = context.StartTimeState.Constraints[day];
                if (constraints != null)
                {
                    Sequence sequence = context.Shifts[day];
                    if (sequence != null)
                    {
                        for (int index = 0; index < constraints.Length; index++)
                        {
                            StartTimeConstraint constraint = constraints[index];
                            ConstraintEvaluation evaluation = this.Evaluate(sequence, constraint, context);
                            if (evaluation.Violated)
                            {
                                ConstraintRule rule = new ConstraintRule();
                                // The day index is stored through both SetFirstDay and
                                // SetLastDay.
                                rule.SetFirstDay(day);
                                rule.SetLastDay(day);
                                rule.SetWeight(constraint.Weight);
                                rule.SetWeightFunction(Schedule.GetCostKindName(constraint.Kind));
                                rule.SetLabel((constraint.Label == null) ? "" : constraint.Label);
                                rule.SetMinMax(Schedule.GetObjectiveName(constraint.Limit));
                                rule.SetTargetValue(constraint.StartTime.ToString("HH:mm:ss"));
                                // The actual start is turned from ticks into a time of day so it
                                // can be compared with the requested StartTime in TargetValue.
                                rule.SetSolutionValue(new DateTime(context.Employee.StartTicks(sequence)).ToString("HH:mm:ss"));
                                rule.SetTargetUnit("");
                                rule.SetPenalty(evaluation.Penalty);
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
        /// Recomputes days 0 through DayCount minus 1 and commits them, bringing the whole cache in
        /// line with the current shifts.
        /// </summary>
        internal override double ComputeCost(EvaluationContext context)
        {
            return this.ComputeCostRange(context, 0, context.GetSolution().GetProblem().DayCount - 1, true);
        }

        /// <summary>
        /// Range form without a limit; the update flag alone decides whether the cache is written.
        /// </summary>
        internal override double ComputeCostRange(EvaluationContext context, int firstDay, int lastDay, bool update)
        {
            return this.ComputeCostRangeLimited(context, firstDay, lastDay, update, false, 0.0);
        }

        /// <summary>
        /// Starts from the cached TotalPenalty and, for each day from firstDay to lastDay
        /// inclusive, swaps that day's cached penalty for a freshly computed one. Example:
        /// TotalPenalty 50 and DayPenalties[3] 20; if day 3 now scores 5, the total becomes 50 -
        /// (20 - 5) = 35. With update false the same total is returned but the state is left
        /// unchanged, so a trial can be priced without committing it. The result holds only if the
        /// cached values match the shifts outside the range.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool update, bool limited, double limit)
        {
            ShiftStartTimeState state = context.StartTimeState;
            double total = state.TotalPenalty;
            for (int day = firstDay; day <= lastDay; day++)
            {
                Sequence sequence = context.Shifts[day];
                double dayPenalty = 0.0;
                // A day with no shift keeps dayPenalty at 0, which removes its old cached penalty
                // from the total.
                if (sequence != null)
                {
                    StartTimeConstraint[] constraints = state.Constraints[day];
                    // A day with a sequence but no constraints is skipped entirely, so its cached
                    // DayPenalties entry is neither subtracted nor overwritten.
                    if (constraints == null)
                    {
                        continue;
                    }
                    for (int index = 0; index < constraints.Length; index++)
                    {
                        ConstraintEvaluation evaluation = this.Evaluate(sequence, constraints[index], context);
                        // Only violations whose penalty is above tolerance count, so a zero-weight
                        // violation adds nothing.
                        if (evaluation.Violated && Tolerance.IsGreater(evaluation.Penalty, 0.0))
                        {
                            dayPenalty += evaluation.Penalty;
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

        /// <summary>
        /// Compares the shift start with one constraint. When the employee has DependentTasks and
        /// the sequence is in Normal mode, the comparison uses ticks; otherwise it uses slot
        /// indices. Max flags a start later than the target, and any other limit flags a start
        /// earlier than it. Offset is the gap in minutes, and Penalty is ApplyWeight of that gap.
        /// </summary>
        private ConstraintEvaluation Evaluate(Sequence sequence, StartTimeConstraint constraint, EvaluationContext context)
        {
            bool violated = false;
            double penalty = 0.0;
            double offset = 0.0;
            if (context.Employee.DependentTasks != null && sequence.Mode == CoverMode.Normal)
            {
                // The full StartTime.Ticks, including its date, is compared with StartTicks, so
                // both must count from the same origin.
                long startTicks = context.Employee.StartTicks(sequence);
                if (constraint.Limit == LimitKind.Max)
                {
                    if (constraint.StartTime.Ticks < startTicks)
                    {
                        // Dividing long ticks by a long truncates to whole minutes, so a start
                        // 37.5 minutes late gives an offset of 37.
                        offset = (startTicks - constraint.StartTime.Ticks) / TimeSpan.TicksPerMinute;
                        penalty = constraint.ApplyWeight(offset);
                        violated = true;
                    }
                }
                else if (constraint.StartTime.Ticks > startTicks)
                {
                    offset = (constraint.StartTime.Ticks - startTicks) / TimeSpan.TicksPerMinute;
                    penalty = constraint.ApplyWeight(offset);
                    violated = true;
                }
            }
            else if (constraint.Limit == LimitKind.Max)
            {
                if (constraint.StartIndex < sequence.Start())
                {
                    // Example: StartIndex 32, actual start 36 and 15-minute slots give (36 - 32) *
                    // 15 = 60 minutes.
                    offset = (sequence.Start() - constraint.StartIndex) * context.Employee.Schedule.SlotMinutes;
                    penalty = constraint.ApplyWeight(offset);
                    violated = true;
                }
            }
            else if (constraint.StartIndex > sequence.Start())
            {
                offset = (constraint.StartIndex - sequence.Start()) * context.Employee.Schedule.SlotMinutes;
                penalty = constraint.ApplyWeight(offset);
                violated = true;
            }
            return new ConstraintEvaluation(violated, penalty, offset);
        }

        /// <summary>
        /// Resolves one request for one day. It picks a slot index, builds the absolute StartTime,
        /// stores the new constraint under that day and widens the schedule's weight range.
        /// </summary>
        private bool AddConstraint(Schedule schedule, int day, StartTimeRequest request, StartTimeConstraint[][] constraints)
        {
            int startIndex;
            // For Min the end slot of the offset is used, and for other limits the start slot.
            if (request.Limit == LimitKind.Min)
            {
                startIndex = schedule.GetEndSlot(request.Offset, day, false);
            }
            else
            {
                startIndex = schedule.GetStartSlot(request.Offset, day, false);
            }
            // StartTime keeps the date part, and the tick path in Evaluate compares its full Ticks
            // value. RenderHtml and GetResult show only its time of day.
            DateTime dateTime = schedule.GetDayDate(day).Add(request.Offset);
            StartTimeConstraint constraint = new StartTimeConstraint(request.Weight, request.Kind, startIndex, request.Label, request.Limit, dateTime, request.IsHard);
            ArrayHelper.Add(constraints, day, constraint);
            schedule.UpdateWeightRange(constraint.Weight);
            return true;
        }
    }
}
