namespace Constraints
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using ConstraintModel;
    using Scheduling;

    /// <summary>
    /// Soft rule on how long each task assignment within a day's shift may run. A day-specific
    /// entry for a task overrides the defaults for that task.
    /// </summary>
    class TaskLengthRule : ConstraintCostBase
    {
        /// <summary>
        /// Per day, this maps a task key to its constraints. An entry is null for days with no
        /// day-specific constraint.
        /// </summary>
        private Dictionary<int, TaskLengthConstraint[]>[] dayConstraints;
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
                    TaskLengthConstraint[] array;
                    // The day-specific lookup wins. Defaults are shown only when the day has no
                    // entry for this task.
                    if (this.dayConstraints[day] != null && this.dayConstraints[day].TryGetValue(task.Index, out array))
                    {
                        this.AppendRows(array, stringBuilder, day, context);
                    }
                    else if (this.defaultConstraints.TryGetValue(task.Index, out array))
                    {
                        this.AppendRows(array, stringBuilder, day, context);
                    }
                }
            }
            stringBuilder.Append("</table>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes one row per constraint. Every assignment of the task that day is checked, and any
        /// breach marks the row.
        /// </summary>
        private void AppendRows(TaskLengthConstraint[] array, StringBuilder stringBuilder, int day, EvaluationContext context)
        {
            Schedule schedule = context.Employee.Schedule;
            double slotMinutes = schedule.SlotMinutes;
            Sequence sequence = context.Shifts[day];
            for (int index = 0; index < array.Length; index++)
            {
                TaskLengthConstraint constraint = array[index];
                stringBuilder.Append("<tr>");
                bool flag = false;
                if (sequence != null)
                {
                    foreach (Block block in sequence.Segments)
                    {
                        foreach (Assignment assignment in block.Assignments)
                        {
                            if (assignment.TaskIndex == constraint.Task.Index)
                            {
                                // Assignment length in slots is converted to minutes. Zero-length
                                // assignments are ignored.
                                double num = assignment.Length * slotMinutes;
                                if (Tolerance.IsGreater(num, 0.0))
                                {
                                    if (constraint.Limit == LimitKind.Max)
                                    {
                                        if (Tolerance.IsGreater(num, constraint.Length))
                                        {
                                            flag = true;
                                        }
                                    }
                                    else if (constraint.Limit == LimitKind.Min && Tolerance.IsLess(num, constraint.Length))
                                    {
                                        flag = true;
                                    }
                                }
                            }
                        }
                    }
                }
                if (flag)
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
                                double num2 = assignment.Length * slotMinutes;
                                stringBuilder.Append(Schedule.FormatNumber(num2) + " [" + DurationFormatter.Format(num2) + "]");
                                // The separator is written before the next assignment in the
                                // block, whether or not that assignment is for this task.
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
                    TaskLengthConstraint[] array;
                    // Uses the same precedence as rendering: the day's own constraints replace the
                    // defaults for that task.
                    if (this.dayConstraints[day] != null && this.dayConstraints[day].TryGetValue(task.Index, out array))
                    {
                        this.AddViolations(array, list, context, day);
                    }
                    else if (this.defaultConstraints.TryGetValue(task.Index, out array))
                    {
                        this.AddViolations(array, list, context, day);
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
        /// Adds one rule entry per violating assignment, so a task assigned twice in a day can
        /// produce two entries.
        /// </summary>
        private void AddViolations(TaskLengthConstraint[] array, List<ConstraintRule> list, EvaluationContext context, int day)
        {
            Sequence sequence = context.Shifts[day];
            if (sequence == null)
            {
                return;
            }
            Schedule schedule = context.Employee.Schedule;
            double slotMinutes = schedule.SlotMinutes;
            for (int index = 0; index < array.Length; index++)
            {
                TaskLengthConstraint constraint = array[index];
                foreach (Block block in sequence.Segments)
                {
                    foreach (Assignment assignment in block.Assignments)
                    {
                        if (assignment.TaskIndex == constraint.Task.Index && assignment.Length > 0)
                        {
                            double num = assignment.Length * slotMinutes;
                            double penalty = 0.0;
                            bool flag = false;
                            if (constraint.Limit == LimitKind.Max)
                            {
                                if (Tolerance.IsGreater(num, constraint.Length))
                                {
                                    penalty = constraint.CalculatePenalty(num - constraint.Length);
                                    flag = true;
                                }
                            }
                            else if (Tolerance.IsLess(num, constraint.Length))
                            {
                                penalty = constraint.CalculatePenalty(constraint.Length - num);
                                flag = true;
                            }
                            if (flag)
                            {
                                ConstraintRule rule = new ConstraintRule();
                                rule.SetFirstDay(day);
                                rule.SetLastDay(day);
                                rule.SetWeight(constraint.Weight);
                                rule.SetWeightFunction(Schedule.GetCostKindName(constraint.Function));
                                rule.SetLabel((constraint.Label == null) ? "" : constraint.Label);
                                rule.SetMinMax(Schedule.GetObjectiveName(constraint.Limit));
                                rule.SetTargetValue(Schedule.FormatNumber(constraint.Length));
                                rule.SetSolutionValue(Schedule.FormatNumber(num));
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

        internal override double ComputeCost(EvaluationContext context)
        {
            return this.ComputeCostRange(context, 0, context.GetSolution().GetProblem().DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext context, int firstDay, int lastDay, bool update)
        {
            return this.ComputeCostRangeLimited(context, firstDay, lastDay, update, false, 0.0);
        }

        /// <summary>
        /// limited and limit are not read here. Penalties are summed per assignment and the day's
        /// cached value in the cost table is replaced.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool update, bool limited, double limit)
        {
            ConstraintModel.CostState table = context.TaskLengthCosts;
            double total = table.TotalCost;
            double slotMinutes = context.Employee.Schedule.SlotMinutes;
            for (int day = firstDay; day <= lastDay; day++)
            {
                double dayPenalty = 0.0;
                Dictionary<int, TaskLengthConstraint[]> dictionary = this.dayConstraints[day];
                Sequence sequence = context.Shifts[day];
                if (sequence != null)
                {
                    foreach (Block block in sequence.Segments)
                    {
                        foreach (Assignment assignment in block.Assignments)
                        {
                            if (assignment.Length > 0)
                            {
                                TaskLengthConstraint[] array;
                                // The day-specific constraints for a task, when present, fully
                                // replace that task's defaults.
                                if (dictionary != null && dictionary.TryGetValue(assignment.TaskIndex, out array))
                                {
                                    double num3 = assignment.Length * slotMinutes;
                                    for (int index = 0; index < array.Length; index++)
                                    {
                                        TaskLengthConstraint constraint = array[index];
                                        double num4 = 0.0;
                                        bool flag = false;
                                        if (constraint.Limit == LimitKind.Max)
                                        {
                                            if (Tolerance.IsGreater(num3, constraint.Length))
                                            {
                                                num4 = constraint.CalculatePenalty(num3 - constraint.Length);
                                                flag = true;
                                            }
                                        }
                                        else if (Tolerance.IsLess(num3, constraint.Length))
                                        {
                                            num4 = constraint.CalculatePenalty(constraint.Length - num3);
                                            flag = true;
                                        }
                                        // Only positive penalties count toward the day.
                                        if (flag && Tolerance.IsGreater(num4, 0.0))
                                        {
                                            dayPenalty += num4;
                                        }
                                    }
                                }
                                else if (this.defaultConstraints.TryGetValue(assignment.TaskIndex, out array))
                                {
                                    double num5 = assignment.Length * slotMinutes;
                                    for (int index = 0; index < array.Length; index++)
                                    {
                                        TaskLengthConstraint constraint2 = array[index];
                                        double num6 = 0.0;
                                        bool flag2 = false;
                                        if (constraint2.Limit == LimitKind.Max)
                                        {
                                            if (Tolerance.IsGreater(num5, constraint2.Length))
                                            {
                                                num6 = constraint2.CalculatePenalty(num5 - constraint2.Length);
                                                flag2 = true;
                                            }
                                        }
                                        else if (Tolerance.IsLess(num5, constraint2.Length))
                                        {
                                            num6 = constraint2.CalculatePenalty(constraint2.Length - num5);
                                            flag2 = true;
                                        }
                                        if (flag2 && Tolerance.IsGreater(num6, 0.0))
                                        {
                                            dayPenalty += num6;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Replaces the day's old penalty in the total. For example, total 50 with old 20
                // and new 5 gives 35.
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
        /// Constraints for the same task and day are accumulated in one array, in input order.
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
                    Dictionary<int, TaskLengthConstraint[]> dictionary = this.dayConstraints[day];
                    if (dictionary == null)
                    {
                        dictionary = new Dictionary<int, TaskLengthConstraint[]>();
                        dictionary.Add(constraint.Task.Index, new TaskLengthConstraint[]
                        {
                            constraint
                        });
                        this.dayConstraints[day] = dictionary;
                    }
                    else
                    {
                        TaskLengthConstraint[] array;
                        if (dictionary.TryGetValue(constraint.Task.Index, out array))
                        {
                            // Appends to the array by reference, and the result is stored back
                            // because the array may be a new instance.
                            ArrayHelper.Append(ref array, constraint);
                            dictionary[constraint.Task.Index] = array;
                        }
                        else
                        {
                            dictionary.Add(constraint.Task.Index, new TaskLengthConstraint[]
                            {
                                constraint
                            });
                        }
                    }
                    schedule.UpdateMinMaxHours(constraint.Weight);
                }
            }
            // General constraints (Day < 0) go into a single default map that is used for any day
            // lacking a day-specific entry for the task.
            for (int i = 0; i < constraints.Count; i++)
            {
                TaskLengthConstraint constraint2 = constraints[i];
                if (constraint2.Day < 0)
                {
                    TaskLengthConstraint[] array2;
                    if (this.defaultConstraints.TryGetValue(constraint2.Task.Index, out array2))
                    {
                        ArrayHelper.Append(ref array2, constraint2);
                        this.defaultConstraints[constraint2.Task.Index] = array2;
                    }
                    else
                    {
                        this.defaultConstraints.Add(constraint2.Task.Index, new TaskLengthConstraint[]
                        {
                            constraint2
                        });
                    }
                    // UpdateMinMaxHours is called once per constraint, whether it is day-specific
                    // or general.
                    schedule.UpdateMinMaxHours(constraint2.Weight);
                }
            }
        }
    }
}
