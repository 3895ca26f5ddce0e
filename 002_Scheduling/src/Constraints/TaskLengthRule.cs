/*
 * Scores the length of each task assignment within a day's shift against minimum or maximum
 * lengths in minutes, and reports the result as HTML and as ConstraintRule entries. Constraints
 * live in two lookups keyed by task index: one dictionary per day for day-specific constraints,
 * and one default dictionary for those with Day below 0. For a given task and day, a day-specific
 * entry replaces the defaults completely. The cost routine keeps per-day penalties in the
 * context's TaskLengthCosts and updates them incrementally. GetResult calls ComputeCost first,
 * committing that cache. Each assignment is judged on its own; lengths of the same task within a
 * day are not summed.
 */
namespace Constraints
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using ConstraintModel;
    using Scheduling;

    class TaskLengthRule : ConstraintCostBase
    {
        /// <summary>
        /// Indexed by day; an entry stays null until some day-specific constraint names that day.
        /// Each dictionary is keyed by Task.Index.
        /// </summary>
        private Dictionary<int, TaskLengthConstraint[]>[] dayConstraints;
        /// <summary>
        /// Holds constraints with Day below 0, keyed by Task.Index. A default applies to a task on
        /// a day only when that day's dictionary has no entry for the task.
        /// </summary>
        private Dictionary<int, TaskLengthConstraint[]> defaultConstraints;

        internal override string Key
        {
            get
            {
                return "TaskLength";
            }
        }

        internal override string Name
        {
            get
            {
                return "TaskLength";
            }
        }

        internal TaskLengthRule(Schedule schedule, List<TaskLengthConstraint> constraints)
        {
            Initialize(schedule, constraints);
        }

        /// <summary>
        /// Walks every day and every task, takes the day-specific array if there is one and the
        /// default array otherwise, and appends one row per constraint through AppendRows. A task
        /// with neither array gets no rows, while a day without a shift still gets rows.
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
            int taskCount = schedule.TaskCount();
            int dayCount = context.Employee.Schedule.DayCount;
            for (int day = 0; day < dayCount; day++)
            {
                for (int taskIndex = 0; taskIndex < taskCount; taskIndex++)
                {
                    Task2 task = schedule.GetTask(taskIndex);
                    TaskLengthConstraint[] constraints;
                    // The day-specific lookup comes first; finding it suppresses the default array
                    // for this task on this day, even when it holds fewer constraints.
                    if (this.dayConstraints[day] != null && this.dayConstraints[day].TryGetValue(task.Index, out constraints))
                    {
                        this.AppendRows(constraints, stringBuilder, day, context);
                    }
                    else if (this.defaultConstraints.TryGetValue(task.Index, out constraints))
                    {
                        this.AppendRows(constraints, stringBuilder, day, context);
                    }
                }
            }
            stringBuilder.Append("</table>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Marks a row violated when any assignment of the constraint's task on that day, with
        /// positive length, breaks the limit. Lengths are slots times SlotMinutes, so 6 slots of 15
        /// minutes is 90. The last column lists each assignment length of the task, or "-" when
        /// there is no shift.
        /// </summary>
        private void AppendRows(TaskLengthConstraint[] constraints, StringBuilder stringBuilder, int day, EvaluationContext context)
        {
            Schedule schedule = context.Employee.Schedule;
            double slotMinutes = schedule.SlotMinutes;
            Sequence sequence = context.Shifts[day];
            for (int index = 0; index < constraints.Length; index++)
            {
                TaskLengthConstraint constraint = constraints[index];
                stringBuilder.Append("<tr>");
                bool violated = false;
                if (sequence != null)
                {
                    foreach (Block block in sequence.Segments)
                    {
                        foreach (Assignment assignment in block.Assignments)
                        {
                            if (assignment.TaskIndex == constraint.Task.Index)
                            {
                                double length = assignment.Length * slotMinutes;
                                if (Tolerance.IsGreater(length, 0.0))
                                {
                                    // Only Max and Min can mark the row; any other limit leaves it
                                    // ticked.
                                    if (constraint.Limit == LimitKind.Max)
                                    {
                                        if (Tolerance.IsGreater(length, constraint.Length))
                                        {
                                            violated = true;
                                        }
                                    }
                                    else if (constraint.Limit == LimitKind.Min && Tolerance.IsLess(length, constraint.Length))
                                    {
                                        violated = true;
                                    }
                                }
                            }
                        }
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
                stringBuilder.Append("length=" + Schedule.FormatNumber(constraint.Length) + " of Task " + constraint.Task.Id + " on day " + day.ToString());
                stringBuilder.Append("<br/>[Soft constraint, weight=" + Schedule.FormatNumber(constraint.Weight) + ", function=" + Schedule.GetCostKindName(constraint.Function) + "].");
                stringBuilder.Append("</td>");
                stringBuilder.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">");
                if (sequence == null)
                {
                    stringBuilder.Append("-");
                }
                else
                {
                    foreach (Block block in sequence.Segments)
                    {
                        for (int position = 0; position < block.Assignments.Count; position++)
                        {
                            Assignment assignment = block.Assignments[position];
                            if (assignment.TaskIndex == constraint.Task.Index)
                            {
                                double length = assignment.Length * slotMinutes;
                                stringBuilder.Append(Schedule.FormatNumber(length) + " [" + DurationFormatter.Format(length) + "]");
                                if (position + 1 < block.Assignments.Count)
                                {
                                    stringBuilder.Append("<br/>");
                                }
                            }
                        }
                    }
                }
                stringBuilder.Append("</td>");
                stringBuilder.Append("</tr>");
            }
        }

        /// <summary>
        /// Returns null when the committed total is near zero and includeAll is false, or when
        /// nothing is violated. One ConstraintRule is produced per violating assignment per
        /// constraint, so a task that appears twice in a shift can yield two entries for one
        /// constraint.
        /// </summary>
        internal override ConstraintSummary GetResult(EvaluationContext context, bool includeAll)
        {
            double total = this.ComputeCost(context);
            if (!includeAll && Tolerance.AreEqual(total, 0.0))
            {
                return null;
            }
            List<ConstraintRule> list = new List<ConstraintRule>();
            Schedule schedule = context.Employee.Schedule;
            int dayCount = schedule.DayCount;
            int taskCount = schedule.TaskCount();
            for (int day = 0; day < dayCount; day++)
            {
                for (int taskIndex = 0; taskIndex < taskCount; taskIndex++)
                {
                    Task2 task = schedule.GetTask(taskIndex);
                    TaskLengthConstraint[] constraints;
                    if (this.dayConstraints[day] != null && this.dayConstraints[day].TryGetValue(task.Index, out constraints))
                    {
                        this.AddViolations(constraints, list, context, day);
                    }
                    else if (this.defaultConstraints.TryGetValue(task.Index, out constraints))
                    {
                        this.AddViolations(constraints, list, context, day);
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
        /// Does nothing for a day without a shift. Every assignment of the task with positive
        /// length is tested against every constraint in the array, and any limit other than Max is
        /// treated as a minimum. Example: Min 120 with Linear weight 2 and a 90-minute assignment
        /// gives (120 - 90) * 2 = 60.
        /// </summary>
        private void AddViolations(TaskLengthConstraint[] constraints, List<ConstraintRule> list, EvaluationContext context, int day)
        {
            Sequence sequence = context.Shifts[day];
            if (sequence == null)
            {
                return;
            }
            Schedule schedule = context.Employee.Schedule;
            double slotMinutes = schedule.SlotMinutes;
            for (int index = 0; index < constraints.Length; index++)
            {
                TaskLengthConstraint constraint = constraints[index];
                foreach (Block block in sequence.Segments)
                {
                    foreach (Assignment assignment in block.Assignments)
                    {
                        if (assignment.TaskIndex == constraint.Task.Index && assignment.Length > 0)
                        {
                            double length = assignment.Length * slotMinutes;
                            double penalty = 0.0;
                            bool violated = false;
                            if (constraint.Limit == LimitKind.Max)
                            {
                                if (Tolerance.IsGreater(length, constraint.Length))
                                {
                                    penalty = constraint.CalculatePenalty(length - constraint.Length);
                                    violated = true;
                                }
                            }
                            else if (Tolerance.IsLess(length, constraint.Length))
                            {
                                penalty = constraint.CalculatePenalty(constraint.Length - length);
                                violated = true;
                            }
                            if (violated)
                            {
                                ConstraintRule rule = new ConstraintRule();
                                rule.SetFirstDay(day);
                                rule.SetLastDay(day);
                                rule.SetWeight(constraint.Weight);
                                rule.SetWeightFunction(Schedule.GetCostKindName(constraint.Function));
                                rule.SetLabel((constraint.Label == null) ? "" : constraint.Label);
                                rule.SetMinMax(Schedule.GetObjectiveName(constraint.Limit));
                                rule.SetTargetValue(Schedule.FormatNumber(constraint.Length));
                                rule.SetSolutionValue(Schedule.FormatNumber(length));
                                // The label takes the task of the assignment, looked up by its
                                // index.
                                rule.SetTargetUnit(schedule.GetTask(assignment.TaskIndex).Name);
                                rule.SetPenalty(penalty);
                                list.Add(rule);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Covers the whole horizon with update set, so TaskLengthCosts is fully rewritten.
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
        /// Performs the same incremental swap as the other rules, using context.TaskLengthCosts.
        /// For each day in the inclusive range, DayCosts[day] is replaced and the total is shifted
        /// by the difference; with update false nothing is written. Unlike RenderHtml and
        /// GetResult, it walks assignments and looks constraints up by assignment.TaskIndex, so
        /// that value and Task.Index must use the same numbering. A day without a shift scores 0,
        /// which drops its cached cost.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool update, bool limited, double limit)
        {
            ConstraintModel.CostState table = context.TaskLengthCosts;
            double total = table.TotalCost;
            double slotMinutes = context.Employee.Schedule.SlotMinutes;
            for (int day = firstDay; day <= lastDay; day++)
            {
                double dayPenalty = 0.0;
                Dictionary<int, TaskLengthConstraint[]> dayTaskConstraints = this.dayConstraints[day];
                Sequence sequence = context.Shifts[day];
                if (sequence != null)
                {
                    foreach (Block block in sequence.Segments)
                    {
                        foreach (Assignment assignment in block.Assignments)
                        {
                            // Zero-length assignments are skipped, matching the positive-length
                            // test in the other views.
                            if (assignment.Length > 0)
                            {
                                TaskLengthConstraint[] constraints;
                                // The day-specific array for the task wins. Defaults are consulted
                                // only when the day has no dictionary or its dictionary lacks this
                                // task.
                                if (dayTaskConstraints != null && dayTaskConstraints.TryGetValue(assignment.TaskIndex, out constraints))
                                {
                                    double length = assignment.Length * slotMinutes;
                                    for (int index = 0; index < constraints.Length; index++)
                                    {
                                        TaskLengthConstraint constraint = constraints[index];
                                        double penalty = 0.0;
                                        bool violated = false;
                                        if (constraint.Limit == LimitKind.Max)
                                        {
                                            if (Tolerance.IsGreater(length, constraint.Length))
                                            {
                                                penalty = constraint.CalculatePenalty(length - constraint.Length);
                                                violated = true;
                                            }
                                        }
                                        else if (Tolerance.IsLess(length, constraint.Length))
                                        {
                                            penalty = constraint.CalculatePenalty(constraint.Length - length);
                                            violated = true;
                                        }
                                        // Only penalties above tolerance are added, so a violation
                                        // with zero weight contributes nothing.
                                        if (violated && Tolerance.IsGreater(penalty, 0.0))
                                        {
                                            dayPenalty += penalty;
                                        }
                                    }
                                }
                                else if (this.defaultConstraints.TryGetValue(assignment.TaskIndex, out constraints))
                                {
                                    double length = assignment.Length * slotMinutes;
                                    for (int index = 0; index < constraints.Length; index++)
                                    {
                                        TaskLengthConstraint constraint = constraints[index];
                                        double penalty = 0.0;
                                        bool violated = false;
                                        if (constraint.Limit == LimitKind.Max)
                                        {
                                            if (Tolerance.IsGreater(length, constraint.Length))
                                            {
                                                penalty = constraint.CalculatePenalty(length - constraint.Length);
                                                violated = true;
                                            }
                                        }
                                        else if (Tolerance.IsLess(length, constraint.Length))
                                        {
                                            penalty = constraint.CalculatePenalty(constraint.Length - length);
                                            violated = true;
                                        }
                                        if (violated && Tolerance.IsGreater(penalty, 0.0))
                                        {
                                            dayPenalty += penalty;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Example: TotalCost 100 and DayCosts[2] 60; if day 2 now scores 0, the total
                // becomes 100 - (60 - 0) = 40.
                total -= table.DayCosts[day] - dayPenalty;
                if (update)
                {
                    table.DayCosts[day] = dayPenalty;
                }
            }
            if (update)
            {
                table.TotalCost = total;
            }
            return total;
        }

        /// <summary>
        /// Works in two passes: day-specific constraints (Day 0 or more) build or extend their
        /// day's dictionary, then general ones fill the default dictionary. Several constraints for
        /// the same task on the same day, or for the same task among the defaults, are kept
        /// together in one array in list order.
        /// </summary>
        private void Initialize(Schedule schedule, List<TaskLengthConstraint> constraints)
        {
            dayConstraints = new Dictionary<int, TaskLengthConstraint[]>[schedule.DayCount];
            defaultConstraints = new Dictionary<int, TaskLengthConstraint[]>();
            for (int i = 0; i < constraints.Count; i++)
            {
                TaskLengthConstraint constraint = constraints[i];
                int day = constraint.Day;
                if (day >= 0)
                {
                    Dictionary<int, TaskLengthConstraint[]> taskConstraints = this.dayConstraints[day];
                    // The first constraint for a day creates that day's dictionary; until then the
                    // entry is null.
                    if (taskConstraints == null)
                    {
                        taskConstraints = new Dictionary<int, TaskLengthConstraint[]>();
                        taskConstraints.Add(constraint.Task.Index, new TaskLengthConstraint[]
                        {
                            constraint
                        });
                        this.dayConstraints[day] = taskConstraints;
                    }
                    else
                    {
                        TaskLengthConstraint[] existing;
                        if (taskConstraints.TryGetValue(constraint.Task.Index, out existing))
                        {
                            // Append receives the array by ref, so the array it leaves in existing
                            // is stored back under the task's key.
                            ArrayHelper.Append(ref existing, constraint);
                            taskConstraints[constraint.Task.Index] = existing;
                        }
                        else
                        {
                            taskConstraints.Add(constraint.Task.Index, new TaskLengthConstraint[]
                            {
                                constraint
                            });
                        }
                    }
                    schedule.UpdateWeightRange(constraint.Weight);
                }
            }
            for (int i = 0; i < constraints.Count; i++)
            {
                TaskLengthConstraint constraint = constraints[i];
                if (constraint.Day < 0)
                {
                    TaskLengthConstraint[] existing;
                    if (this.defaultConstraints.TryGetValue(constraint.Task.Index, out existing))
                    {
                        // Same write-back through the ref parameter, here for the default
                        // dictionary.
                        ArrayHelper.Append(ref existing, constraint);
                        this.defaultConstraints[constraint.Task.Index] = existing;
                    }
                    else
                    {
                        this.defaultConstraints.Add(constraint.Task.Index, new TaskLengthConstraint[]
                        {
                            constraint
                        });
                    }
                    // UpdateWeightRange is called once per constraint, whether it is day-specific
                    // or general.
                    schedule.UpdateWeightRange(constraint.Weight);
                }
            }
        }
    }
}
