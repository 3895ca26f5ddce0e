using System;
using System.Collections.Generic;
using System.Text;
using Scheduling;


namespace Scheduling
{
    /// <summary>
    /// Requires each linked first task to be followed directly by its second task, with no other
    /// active task in between.
    /// </summary>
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

        internal FixedDependentTasksConstraint(Schedule x, List<ConstraintModel.FixedDependency> xs)
        {
            x.CacheSlotTimes();

            FixedLinks = new Dictionary<int, ConstraintModel.FixedDependency>(xs.Count);

            for (int i = 0; i < xs.Count; i++)
            {
                ConstraintModel.FixedDependency n = xs[i];
                int id = n.FirstTask.Index;
                // A later link for the same first task overwrites the second task, duration and
                // minimum.
                if (FixedLinks.ContainsKey(id))
                {
                    ConstraintModel.FixedDependency j = FixedLinks[id];
                    j.SecondTask = n.SecondTask;
                    j.Duration = n.Duration;
                    j.MinSlots = n.MinSlots;
                }
                else
                {
                    FixedLinks.Add(id, n);
                }
            }
        }

        internal override string RenderHtml(EvaluationContext r)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<p style=\"padding-top:2px;\">Dependent tasks:<br/>");

            Schedule x = r.GetSolution().GetProblem();

            foreach (KeyValuePair<int, ConstraintModel.FixedDependency> e in FixedLinks)
            {
                sb.Append(System.Net.WebUtility.HtmlEncode(x.GetTask(e.Key).Name) + " must be followed by " + System.Net.WebUtility.HtmlEncode(e.Value.SecondTask.Name) + " for " + e.Value.Duration.ToString() + " minutes<br/>");
            }

            sb.Append("</p>");

            return sb.ToString();
        }

        /// <summary>
        /// True only when every active linked task is followed by the required task for at least
        /// MinSlots; a linked task that is last in the block fails.
        /// </summary>
        internal bool CheckOrder(Block r)
        {
            List<Assignment> ds = r.Assignments;
            for (int ic = 0; ic < ds.Count; ic++)
            {
                Assignment t = ds[ic];
                ConstraintModel.FixedDependency ak;

                // only look for tasks that are active
                if (t.Length > 0 && FixedLinks.TryGetValue(t.TaskIndex, out ak))
                {
                    bool followed = false;

                    for (int i = ic + 1; i < r.Assignments.Count; i++)
                    {
                        Assignment e = ds[i];
                        if (e.Length > 0)
                        {
                            // Only the next active assignment counts; inactive ones (WK of 0 or
                            // less) are skipped.
                            if (e.TaskIndex != ak.SecondTask.Index || e.Length < ak.MinSlots)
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
    internal class FixedDependency
    {
        internal Scheduling.Task2 FirstTask;

        internal Scheduling.Task2 SecondTask;

        internal double Duration;

        internal int MinSlots;

        internal FixedDependency(Scheduling.Task2 a, Scheduling.Task2 b, double x, int r)
        {
            this.FirstTask = a;
            this.SecondTask = b;
            this.Duration = x;
            this.MinSlots = r;
        }
    }
}
