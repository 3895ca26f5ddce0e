using System;
using System.Collections.Generic;
using System.Text;
using Scheduling;


namespace Constraints
{
    /// <summary>
    /// Adds the link's weight for each assigned block whose first or last task has a non-zero start
    /// or end cost.
    /// </summary>
    internal class DependentTasksConstraint : ConstraintCostBase
    {
        internal Dictionary<int, TaskLink> TasksById;

        internal override string Key
        {
            get { return "DependentTasks"; }
        }

        internal override string Name
        {
            get { return "DependentTasks"; }
        }

        internal DependentTasksConstraint(TaskLink[] bs, Schedule x)
        {
            // Slot times are cached up front so that cost evaluation can use them.
            x.CacheSlotTimes();

            TasksById = new Dictionary<Int32, TaskLink>(bs.Length);

            for (int i = 0; i < bs.Length; i++)
            {
                TaskLink n = bs[i];
                int id = n.Task.Index;
                // Links for the same task are merged into the first one: its start fields are
                // replaced only when the later link has a start note, and the same for the end
                // fields.
                if (TasksById.ContainsKey(id))
                {
                    TaskLink j = TasksById[id];
                    if (!string.IsNullOrEmpty(n.StartNote))
                    {
                        j.StartNote = n.StartNote;
                        j.StartCost = n.StartCost;
                        j.StartOffset = n.StartOffset;
                    }
                    if (!string.IsNullOrEmpty(n.EndNote))
                    {
                        j.EndNote = n.EndNote;
                        j.EndCost = n.EndCost;
                        j.EndOffset = n.EndOffset;
                    }
                }
                else
                {
                    TasksById.Add(id, n);
                }
            }
        }

        internal override string RenderHtml(EvaluationContext r)
        {
            StringBuilder sb = new StringBuilder("<p style=\"padding-top:2px;\">");
            ConstraintSummary f = GetResult(r, false);

            if (f != null)
            {
                foreach (ConstraintRule x in f.GetRules())
                {
                    sb.Append("Day = " + x.FirstDay().ToString() + ", Task = " + System.Net.WebUtility.HtmlEncode(x.TargetUnit()) + ", Weight=" + x.Weight().ToString() + "<br/>");
                }
            }
            else
            {
                sb.Append("No dependent tasks assigned");
            }

            return sb.ToString() + "</p>";
        }

        internal override ConstraintSummary GetResult(EvaluationContext r, bool f)
        {
            double d = ComputeCost(r);
            // With f false, a zero cost yields null so that no empty summary is built.
            if (!f && Tolerance.AreEqual(d, 0))
            {
                return null;
            }

            List<ConstraintRule> hs = new List<ConstraintRule>();

            int i = r.Employee.Schedule.DayCount;

            for (int v = 0; v < i; v++)
            {
                Sequence s = r.Shifts[v];

                if (s == null || s.Mode != CoverMode.Normal)
                {
                    continue;
                }

                for (int u = 0; u < s.Segments.Count; u++)
                {
                    TaskLink j;
                    List<Assignment> ds = s.Segments[u].Assignments;
                    if (ds.Count > 0)
                    {
                        // Block.a and Block.B give the task ids used for the start and end checks.
                        j = FindTask(Block.FirstTask(ds));
                        // This also requires a positive weight, which the cost loop does not, so
                        // the listed rules can differ from the computed cost.
                        if ((j != null) && Tolerance.IsGreater(j.StartCost, 0) && ( j.Weight > 0f ))
                        {
                            ConstraintRule rule = new ConstraintRule();
                            rule.SetFirstDay(v);
                            rule.SetLastDay(v);
                            rule.SetWeight(j.Weight);
                            rule.SetWeightFunction(Schedule.GetCostKindName(j.Kind));
                            rule.SetLabel(j.Label ?? "");
                            rule.SetMinMax(Schedule.GetObjectiveName(LimitKind.Max));
                            rule.SetTargetValue(Schedule.FormatNumber(0d));
                            rule.SetSolutionValue(Schedule.FormatNumber(j.StartCost));
                            rule.SetTargetUnit(j.Task.Name);
                            rule.SetPenalty(j.Weight);
                            hs.Add(rule);
                        }

                        j = FindTask(Block.LastTask(ds));
                        if ((j != null) && Tolerance.IsGreater(j.EndCost, 0) && ( j.Weight > 0f ))
                        {
                            ConstraintRule rule = new ConstraintRule();
                            rule.SetFirstDay(v);
                            rule.SetLastDay(v);
                            rule.SetWeight(j.Weight);
                            rule.SetWeightFunction(Schedule.GetCostKindName(j.Kind));
                            rule.SetLabel(j.Label ?? "");
                            rule.SetMinMax(Schedule.GetObjectiveName(LimitKind.Max));
                            rule.SetTargetValue(Schedule.FormatNumber(0d));
                            rule.SetSolutionValue(Schedule.FormatNumber(j.EndCost));
                            rule.SetTargetUnit(j.Task.Name);
                            rule.SetPenalty(j.Weight);
                            hs.Add(rule);
                        }
                    }
                }
            }

            if (hs.Count != 0)
            {
                return new ConstraintSummary(this.Name, d, hs.ToArray());
            }
            return null;
        }

        /// <summary>
        /// Returns null for a task without a link.
        /// </summary>
        internal TaskLink FindTask(int x)
        {
            TaskLink j;
            this.TasksById.TryGetValue(x, out j);
            return j;
        }

        internal override double ComputeCost(EvaluationContext r)
        {
            // Covers every day and writes the per-day results into the cache.
            return this.ComputeCostRange(r, 0, r.GetSolution().GetProblem().DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext r, int tb, int tf, bool tn)
        {
            return this.ComputeCostRangeLimited(r, tb, tf, tn, false, 0);
        }

        /// <summary>
        /// Returns the cost of the days from tb to tf.
        /// </summary>
        /// <param name="r">the evaluation context</param>
        /// <param name="tb">first day</param>
        /// <param name="tf">last day</param>
        /// <param name="tn">true if the cost should be cached</param>
        internal override double ComputeCostRangeLimited(EvaluationContext r, int tb, int tf, bool tn, bool tm, double tx)
        {
            ConstraintModel.CostState m = r.DependentTaskCosts;
            // Starts from the cached total and replaces each day's cached cost in the range, so
            // days outside the range keep their cached values. Example: a total of 30 with day 2
            // cached at 10 and now 0 gives 20.
            double d = m.TotalCost;

            for (int i = tb, j = tf; i <= j; i++)
            {
                double h = 0;
                Sequence k = r.Shifts[i];
                if (k != null && k.Mode == CoverMode.Normal)
                {
                    for (int ds = 0; ds < k.Segments.Count; ds++)
                    {
                        List<Assignment> ts = k.Segments[ds].Assignments;
                        if (ts.Count > 0)
                        {
                            TaskLink s;
                            s = this.FindTask(Block.FirstTask(ts));
                            if ((s != null) && Tolerance.IsGreater(s.StartCost, 0))
                            {
                                h += s.Weight;
                            }
                            s = this.FindTask(Block.LastTask(ts));
                            if ((s != null) && Tolerance.IsGreater(s.EndCost, 0))
                            {
                                h += s.Weight;
                            }
                        }
                    }
                }
                d = d - m.DayCosts[i] + h;
                // With tn false the cache is left unchanged and the result is only a trial value.
                if (tn)
                {
                    m.DayCosts[i] = h;
                }
            }

            if (tn)
            {
                m.TotalCost = d;
            }

            return d;
        }
    }
}
