/*
 * Scores blocks whose first task has a positive MinutesBefore or whose last task has a positive
 * MinutesAfter in its TaskLink. The constructor merges links per task index into TasksById, and
 * FindTask looks them up. ComputeCostRangeLimited recomputes each day's cost from context.Shifts
 * and patches the cached total in context.DependentTaskCosts; ComputeCost runs it over every day
 * with update on. GetResult calls ComputeCost first, so the cache is refreshed before it lists one
 * ConstraintRule per flagged block end. RenderHtml formats that summary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Scheduling;


namespace Constraints
{
    internal class DependentTasksConstraint : ConstraintCostBase
    {
        /// <summary>
        /// Keyed by Task.Index, with one entry per task after merging, so a block end is matched
        /// with a single lookup.
        /// </summary>
        internal Dictionary<int, TaskLink> TasksById;

        internal override string Key
        {
            get { return "DependentTasks"; }
        }

        internal override string Name
        {
            get { return "DependentTasks"; }
        }

        internal DependentTasksConstraint(TaskLink[] links, Schedule schedule)
        {
            schedule.CacheSlotTimes();

            TasksById = new Dictionary<Int32, TaskLink>(links.Length);

            for (int i = 0; i < links.Length; i++)
            {
                TaskLink link = links[i];
                int id = link.Task.Index;
                // A repeated task index adds no new entry. Instead, the later link's non-empty
                // before or after fields overwrite those of the first stored link, which is itself
                // modified. Example: link1 holds before data and link2 holds after data for the
                // same task, giving one entry that holds both.
                if (TasksById.ContainsKey(id))
                {
                    TaskLink existing = TasksById[id];
                    if (!string.IsNullOrEmpty(link.TaskIdBefore))
                    {
                        existing.TaskIdBefore = link.TaskIdBefore;
                        existing.MinutesBefore = link.MinutesBefore;
                        existing.SlotsBefore = link.SlotsBefore;
                    }
                    if (!string.IsNullOrEmpty(link.TaskIdAfter))
                    {
                        existing.TaskIdAfter = link.TaskIdAfter;
                        existing.MinutesAfter = link.MinutesAfter;
                        existing.SlotsAfter = link.SlotsAfter;
                    }
                }
                else
                {
                    TasksById.Add(id, link);
                }
            }
        }

        /// <summary>
        /// Prints one line per rule from the GetResult summary. A null summary, which also arises
        /// when the cost is zero or no rule qualifies, prints the fallback text instead.
        /// </summary>
        internal override string RenderHtml(EvaluationContext context)
        {
            StringBuilder sb = new StringBuilder("<p style=\"padding-top:2px;\">");
            ConstraintSummary summary = GetResult(context, false);

            if (summary != null)
            {
                foreach (ConstraintRule rule in summary.GetRules())
                {
                    sb.Append("Day = " + rule.FirstDay().ToString() + ", Task = " + System.Net.WebUtility.HtmlEncode(rule.TargetUnit()) + ", Weight=" + rule.Weight().ToString() + "<br/>");
                }
            }
            else
            {
                sb.Append("No dependent tasks assigned");
            }

            return sb.ToString() + "</p>";
        }

        internal override ConstraintSummary GetResult(EvaluationContext context, bool includeAll)
        {
            double cost = ComputeCost(context);
            // With includeAll false, a zero cost yields null so that no empty summary is built.
            if (!includeAll && Tolerance.AreEqual(cost, 0))
            {
                return null;
            }

            List<ConstraintRule> list = new List<ConstraintRule>();

            // Every day of the employee's schedule is scanned, whatever day range was used for
            // cost.
            int dayCount = context.Employee.Schedule.DayCount;

            for (int day = 0; day < dayCount; day++)
            {
                Sequence sequence = context.Shifts[day];

                // Days with no sequence or with a non-Normal cover mode are skipped, exactly as in
                // the cost loop.
                if (sequence == null || sequence.Mode != CoverMode.Normal)
                {
                    continue;
                }

                for (int blockIndex = 0; blockIndex < sequence.Segments.Count; blockIndex++)
                {
                    TaskLink link;
                    List<Assignment> assignments = sequence.Segments[blockIndex].Assignments;
                    if (assignments.Count > 0)
                    {
                        // Block.FirstTask and Block.LastTask give the task ids used for the start and end checks.
                        link = FindTask(Block.FirstTask(assignments));
                        // Only links with a Weight above zero are listed. Each rule's penalty is
                        // the flat link weight.
                        if ((link != null) && Tolerance.IsGreater(link.MinutesBefore, 0) && ( link.Weight > 0 ))
                        {
                            ConstraintRule rule = new ConstraintRule();
                            rule.SetFirstDay(day);
                            rule.SetLastDay(day);
                            rule.SetWeight(link.Weight);
                            rule.SetWeightFunction(Schedule.GetCostKindName(link.Kind));
                            rule.SetLabel(link.Label ?? "");
                            rule.SetMinMax(Schedule.GetObjectiveName(LimitKind.Max));
                            // The target is 0 under a Max objective, while the solution value
                            // shows the link's MinutesBefore.
                            rule.SetTargetValue(Schedule.FormatNumber(0d));
                            rule.SetSolutionValue(Schedule.FormatNumber(link.MinutesBefore));
                            rule.SetTargetUnit(link.Task.Name);
                            rule.SetPenalty(link.Weight);
                            list.Add(rule);
                        }

                        // The same block is checked again at its last task, so a single block can
                        // produce two rules.
                        link = FindTask(Block.LastTask(assignments));
                        if ((link != null) && Tolerance.IsGreater(link.MinutesAfter, 0) && ( link.Weight > 0 ))
                        {
                            ConstraintRule rule = new ConstraintRule();
                            rule.SetFirstDay(day);
                            rule.SetLastDay(day);
                            rule.SetWeight(link.Weight);
                            rule.SetWeightFunction(Schedule.GetCostKindName(link.Kind));
                            rule.SetLabel(link.Label ?? "");
                            rule.SetMinMax(Schedule.GetObjectiveName(LimitKind.Max));
                            rule.SetTargetValue(Schedule.FormatNumber(0d));
                            rule.SetSolutionValue(Schedule.FormatNumber(link.MinutesAfter));
                            rule.SetTargetUnit(link.Task.Name);
                            rule.SetPenalty(link.Weight);
                            list.Add(rule);
                        }
                    }
                }
            }

            // An empty list yields null even when includeAll is true.
            if (list.Count != 0)
            {
                return new ConstraintSummary(this.Name, cost, list.ToArray());
            }
            return null;
        }

        /// <summary>
        /// Returns null when the task index has no link, since TryGetValue leaves the out value at
        /// its default.
        /// </summary>
        internal TaskLink FindTask(int taskIndex)
        {
            TaskLink link;
            this.TasksById.TryGetValue(taskIndex, out link);
            return link;
        }

        internal override double ComputeCost(EvaluationContext context)
        {
            // Covers days 0 to DayCount-1 of the solution's problem and commits the result to the
            // cache.
            return this.ComputeCostRange(context, 0, context.GetSolution().GetProblem().DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext context, int firstDay, int lastDay, bool update)
        {
            return this.ComputeCostRangeLimited(context, firstDay, lastDay, update, false, 0);
        }

        /// <summary>
        /// Returns the cost of the days from firstDay to lastDay.
        /// </summary>
        /// <param name="context">the evaluation context</param>
        /// <param name="firstDay">first day</param>
        /// <param name="lastDay">last day</param>
        /// <param name="update">true if the cost should be cached</param>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool update, bool limited, double limit)
        {
            // The cached TotalCost and DayCosts form the baseline. Each day in range swaps its old
            // cached cost for the newly computed one.
            ConstraintModel.CostState costs = context.DependentTaskCosts;
            double total = costs.TotalCost;

            for (int day = firstDay; day <= lastDay; day++)
            {
                double dayCost = 0;
                Sequence sequence = context.Shifts[day];
                if (sequence != null && sequence.Mode == CoverMode.Normal)
                {
                    for (int blockIndex = 0; blockIndex < sequence.Segments.Count; blockIndex++)
                    {
                        List<Assignment> assignments = sequence.Segments[blockIndex].Assignments;
                        if (assignments.Count > 0)
                        {
                            TaskLink link;
                            link = this.FindTask(Block.FirstTask(assignments));
                            if ((link != null) && Tolerance.IsGreater(link.MinutesBefore, 0))
                            {
                                // Each flagged block start adds the link's Weight directly;
                                // ApplyWeight is not called here.
                                dayCost += link.Weight;
                            }
                            link = this.FindTask(Block.LastTask(assignments));
                            if ((link != null) && Tolerance.IsGreater(link.MinutesAfter, 0))
                            {
                                dayCost += link.Weight;
                            }
                        }
                    }
                }
                // Example: TotalCost is 30 and DayCosts[2] is 10; if day 2 now costs 0, the total
                // becomes 20. Days outside the range keep their cached share.
                total = total - costs.DayCosts[day] + dayCost;
                // With update false the cache is left unchanged and the result is only a trial value.
                if (update)
                {
                    costs.DayCosts[day] = dayCost;
                }
            }

            // TotalCost is written only after every day in range has been processed, so with
            // update true it stays equal to the stored day costs it was patched from.
            if (update)
            {
                costs.TotalCost = total;
            }

            return total;
        }
    }
}
