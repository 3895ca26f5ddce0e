/*
 * Checks that a given task inside a block is followed, at the next non-empty assignment, by a
 * required second task lasting at least a minimum number of slots. The constructor indexes
 * FixedDependency entries by first task index. CheckOrder tests one block against those entries,
 * and RenderHtml lists them as text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Scheduling;


namespace Scheduling
{
    internal class FixedDependentTasksConstraint : ConstraintModel.ConstraintBase
    {
        internal Dictionary<int, ConstraintModel.FixedDependency> FixedLinks;

        internal override string Key
        {
            get { return "FixedDependentTasks"; }
        }

        internal override string Name
        {
            get { return "FixedDependentTasks"; }
        }

        internal FixedDependentTasksConstraint(Schedule schedule, List<ConstraintModel.FixedDependency> dependencies)
        {
            schedule.CacheSlotTimes();

            FixedLinks = new Dictionary<int, ConstraintModel.FixedDependency>(dependencies.Count);

            for (int i = 0; i < dependencies.Count; i++)
            {
                ConstraintModel.FixedDependency dependency = dependencies[i];
                int firstTaskIndex = dependency.FirstTask.Index;
                // A repeated first task overwrites the stored entry's second task, duration and
                // MinSlots, so the last listed dependency wins. The stored object, taken from the
                // input list, is changed in place.
                if (FixedLinks.ContainsKey(firstTaskIndex))
                {
                    ConstraintModel.FixedDependency existing = FixedLinks[firstTaskIndex];
                    existing.SecondTask = dependency.SecondTask;
                    existing.Duration = dependency.Duration;
                    existing.MinSlots = dependency.MinSlots;
                }
                else
                {
                    FixedLinks.Add(firstTaskIndex, dependency);
                }
            }
        }

        internal override string RenderHtml(EvaluationContext context)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<p style=\"padding-top:2px;\">Dependent tasks:<br/>");

            Schedule schedule = context.GetSolution().GetProblem();

            foreach (KeyValuePair<int, ConstraintModel.FixedDependency> entry in FixedLinks)
            {
                // The key is the first task's index, so its name comes from the problem's task
                // lookup. Duration is shown in minutes.
                sb.Append(System.Net.WebUtility.HtmlEncode(schedule.GetTask(entry.Key).Name) + " must be followed by " + System.Net.WebUtility.HtmlEncode(entry.Value.SecondTask.Name) + " for " + entry.Value.Duration.ToString() + " minutes<br/>");
            }

            sb.Append("</p>");

            return sb.ToString();
        }

        /// <summary>
        /// True only when every active linked task is followed by the required task for at least
        /// MinSlots; a linked task that is last in the block fails.
        /// </summary>
        internal bool CheckOrder(Block block)
        {
            List<Assignment> assignments = block.Assignments;
            for (int index = 0; index < assignments.Count; index++)
            {
                Assignment assignment = assignments[index];
                ConstraintModel.FixedDependency dependency;

                // only look for tasks that are active
                if (assignment.Length > 0 && FixedLinks.TryGetValue(assignment.TaskIndex, out dependency))
                {
                    bool followed = false;

                    // Zero-length assignments are skipped, and the first non-empty one decides the
                    // result. Example: for [A:3, B:0, C:2] with A needing C for 2 slots, the check
                    // passes; with MinSlots 3, it fails.
                    for (int i = index + 1; i < block.Assignments.Count; i++)
                    {
                        Assignment next = assignments[i];
                        if (next.Length > 0)
                        {
                            if (next.TaskIndex != dependency.SecondTask.Index || next.Length < dependency.MinSlots)
                            {
                                return false;
                            }
                            followed = true;
                            break;
                        }
                    }

                    if (!followed)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}


namespace ConstraintModel
{
    /// <summary>
    /// Links a first task to the task that must follow it. It carries a duration in minutes and a
    /// minimum length in slots, which CheckOrder compares with the following assignment's length.
    /// </summary>
    internal class FixedDependency
    {
        internal Scheduling.Task2 FirstTask;

        internal Scheduling.Task2 SecondTask;

        internal double Duration;

        internal int MinSlots;

        internal FixedDependency(Scheduling.Task2 firstTask, Scheduling.Task2 secondTask, double durationMinutes, int minSlots)
        {
            this.FirstTask = firstTask;
            this.SecondTask = secondTask;
            this.Duration = durationMinutes;
            this.MinSlots = minSlots;
        }
    }
}
