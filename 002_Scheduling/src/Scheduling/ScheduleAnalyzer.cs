/*
 * Reads a solved Schedule2 and turns it into report figures: cost and penalty totals, per-name
 * cost and penalty sums, the total value of worked sequences, per-employee constraint reports and
 * a flat list of cover rows. Per-name figures walk three kinds of multi-period terms (index span,
 * day span, consecutive) plus the problem's pattern groups, whose position r lines up with the
 * solution's DemandRows[r]. Term lists are looked up by constraint name once and kept in three
 * dictionaries. These are filled from whichever solution is current at the first lookup, and the
 * Solution(Schedule2) setter does not clear them. CoversEnabled switches off cover output in both
 * reports that use it.
 */
using System;
using System.Collections.Generic;

namespace Scheduling
{
    public class ScheduleAnalyzer
    {
        private Schedule2 solution;

        /// <summary>
        /// The problem definition is reached through the current solution, so a solution must be
        /// set before this is called.
        /// </summary>
        internal Schedule Problem()
        {
            return this.Solution().GetProblem();
        }
        internal Schedule2 Solution()
        {
            return this.solution;
        }
        internal void Solution(Schedule2 value)
        {
            this.solution = value;
        }

        /// <summary>
        /// One cache per term kind, keyed by exact constraint name. An empty array means the name
        /// was searched and nothing matched.
        /// </summary>
        private Dictionary<string, Evaluation[]> indexSpanTermCache = new Dictionary<string, Evaluation[]>();
        private Dictionary<string, ConstraintPenalty[]> daySpanTermCache = new Dictionary<string, ConstraintPenalty[]>();
        private Dictionary<string, AssignmentTally[]> consecutiveTermCache = new Dictionary<string, AssignmentTally[]>();
        /// <summary>
        /// When false, GetViolationsForEmployee skips CollectSummaries and BuildCoverRows returns
        /// an empty array.
        /// </summary>
        internal bool CoversEnabled = true;

        internal ScheduleAnalyzer(Schedule2 value)
        {
            this.Solution(value);
        }
        /// <summary>
        /// Feasibility is read directly from the solution's IsLocked flag; nothing is recomputed
        /// here.
        /// </summary>
        public bool IsFeasible()
        {
            return this.Solution().IsLocked();
        }
        /// <summary>
        /// Finds the index span terms whose constraint name matches exactly, using an ordinal
        /// comparison. An empty result is cached as an empty array, so the search runs only once
        /// per name.
        /// </summary>
        private Evaluation[] GetIndexSpanTerms(string name)
        {
            Evaluation[] terms = null;
            // On a miss TryGetValue leaves terms null, which is what triggers the search below. A
            // stored empty array is not null, so it is reused.
            this.indexSpanTermCache.TryGetValue(name, out terms);
            if (terms == null)
            {
                List<Evaluation> matches = new List<Evaluation>();
                for (int i = 0; i < this.Solution().IndexSpanTerms.Length; i++)
                {
                    Evaluation term = this.Solution().IndexSpanTerms[i];
                    Constraints.IndexSpanConstraint constraint = term.Source;
                    // Unnamed constraints never match. The name parameter itself must be non-null;
                    // CostOf and PenaltyOf check that before calling.
                    if (constraint.Name != null && name.Equals(constraint.Name, StringComparison.Ordinal))
                    {
                        matches.Add(term);
                    }
                }
                terms = matches.ToArray();
                this.indexSpanTermCache.Add(name, terms);
            }
            return terms;
        }
        /// <summary>
        /// Same caching as the index span terms, applied to day span terms.
        /// </summary>
        private ConstraintPenalty[] GetDaySpanTerms(string name)
        {
            ConstraintPenalty[] terms = null;
            this.daySpanTermCache.TryGetValue(name, out terms);
            if (terms == null)
            {
                List<ConstraintPenalty> matches = new List<ConstraintPenalty>();
                for (int i = 0; i < this.Solution().DaySpanTerms.Length; i++)
                {
                    ConstraintPenalty term = this.Solution().DaySpanTerms[i];
                    Constraints.DaySpanConstraint constraint = term.Constraint;
                    if (constraint.Name != null && name.Equals(constraint.Name, StringComparison.Ordinal))
                    {
                        matches.Add(term);
                    }
                }
                terms = matches.ToArray();
                this.daySpanTermCache.Add(name, terms);
            }
            return terms;
        }
        /// <summary>
        /// Same caching as the index span terms, applied to consecutive terms.
        /// </summary>
        private AssignmentTally[] GetConsecutiveTerms(string name)
        {
            AssignmentTally[] terms = null;
            this.consecutiveTermCache.TryGetValue(name, out terms);
            if (terms == null)
            {
                List<AssignmentTally> matches = new List<AssignmentTally>();
                for (int i = 0; i < this.Solution().ConsecutiveTerms.Length; i++)
                {
                    AssignmentTally term = this.Solution().ConsecutiveTerms[i];
                    Constraints.ConsecutiveTasksConstraint constraint = term.Constraint;
                    if (constraint.Name != null && name.Equals(constraint.Name, StringComparison.Ordinal))
                    {
                        matches.Add(term);
                    }
                }
                terms = matches.ToArray();
                this.consecutiveTermCache.Add(name, terms);
            }
            return terms;
        }

        /// <summary>
        /// Adds the solution's cost total and penalty total. The Primary and Secondary parts used
        /// below are read from separate fields.
        /// </summary>
        public double TotalCost()
        {
            return this.Solution().CostTotal() + this.Solution().PenaltyTotal();
        }
        public double TotalPenalty()
        {
            return this.Solution().PrimaryCost + this.Solution().PrimaryPenalty;
        }
        public double TotalBonus()
        {
            return this.Solution().SecondaryCost + this.Solution().SecondaryPenalty;
        }
        /// <summary>
        /// Delegates to the solution's XML export with its flag set to false.
        /// </summary>
        public string Summary()
        {
            return this.Solution().ExportXml(false);
        }
        /// <summary>
        /// Sums the Limit of every term with this constraint name across the three term kinds. It
        /// then adds every WeightedCost value in each slot of the pattern groups whose filter
        /// matches the name, and scales the whole sum by SlotMinutes. For example, one index span
        /// term with Limit 2 and one matching slot with costs 1 and 3, at 15-minute slots, gives (2
        /// + 1 + 3) * 15 = 90. A null name returns 0.
        /// </summary>
        public double CostOf(string name)
        {
            if (name == null)
            {
                return 0.0;
            }
            double total = 0.0;
            // Each term kind is only searched when the solution reports it has that kind.
            if (this.Solution().HasIndexSpanTerms)
            {
                foreach (Evaluation term in this.GetIndexSpanTerms(name))
                {
                    Constraints.IndexSpanConstraint constraint = term.Source;
                    total += constraint.Limit;
                }
            }
            if (this.Solution().HasDaySpanTerms)
            {
                foreach (ConstraintPenalty term in this.GetDaySpanTerms(name))
                {
                    Constraints.DaySpanConstraint constraint = term.Constraint;
                    total += constraint.Limit;
                }
            }
            if (this.Solution().HasConsecutiveTerms)
            {
                foreach (AssignmentTally tally in this.GetConsecutiveTerms(name))
                {
                    Constraints.ConsecutiveTasksConstraint constraint = tally.Constraint;
                    total += constraint.Limit;
                }
            }
            // Patterns and DemandRows are walked with the same index r, so both must list groups
            // in the same order. The slot count comes from the demand array, and group.Slots must
            // have at least that many entries.
            for (int r = 0; r < this.Solution().GetProblem().Constraints.Patterns.Length; r++)
            {
                PatternGroup group = this.Solution().GetProblem().Constraints.Patterns[r];
                if (group.MatchesFilter(name))
                {
                    double[] demand = this.Solution().DemandRows[r].State.Hours;
                    for (int slot = 0; slot < demand.Length; slot++)
                    {
                        WeightedCost[] costs = group.Slots[slot];
                        // A null entry means this slot has no cover cost for the group and is
                        // skipped.
                        if (costs != null)
                        {
                            for (int k = 0; k < costs.Length; k++)
                            {
                                total += costs[k].Value;
                            }
                        }
                    }
                }
            }
            return total * this.Solution().GetProblem().SlotMinutes;
        }
        /// <summary>
        /// Sums how far each violated term is from its limit, as |Limit - measured|, scaled by
        /// SlotMinutes like CostOf. A term counts only when its cost or penalty is greater than
        /// zero by Tolerance.IsGreater. For example, a violated day span with Limit 5 and measured
        /// 3 adds 2. A null name returns 0.
        /// </summary>
        public double PenaltyOf(string name)
        {
            if (name == null)
            {
                return 0.0;
            }
            double total = 0.0;
            if (this.Solution().HasIndexSpanTerms)
            {
                foreach (Evaluation term in this.GetIndexSpanTerms(name))
                {
                    Constraints.IndexSpanConstraint constraint = term.Source;
                    if (Tolerance.IsGreater(term.Cost, 0.0))
                    {
                        double actual = term.Measured;
                        double deviation = Tolerance.Abs(constraint.Limit - actual);
                        total += deviation;
                    }
                }
            }
            if (this.Solution().HasDaySpanTerms)
            {
                foreach (ConstraintPenalty term in this.GetDaySpanTerms(name))
                {
                    Constraints.DaySpanConstraint constraint = term.Constraint;
                    if (Tolerance.IsGreater(term.Penalty, 0.0))
                    {
                        double actual = term.Measured;
                        double deviation = Tolerance.Abs(constraint.Limit - actual);
                        total += deviation;
                    }
                }
            }
            if (this.Solution().HasConsecutiveTerms)
            {
                foreach (AssignmentTally tally in this.GetConsecutiveTerms(name))
                {
                    Constraints.ConsecutiveTasksConstraint constraint = tally.Constraint;
                    // For consecutive terms the measured value is the longest run among the tally
                    // entries. With no entries the longest run stays 0.
                    if (Tolerance.IsGreater(tally.TotalWeight, 0.0))
                    {
                        int longest = 0;
                        foreach (AssignmentTally.TallyEntry entry in tally.Entries)
                        {
                            if (entry.Count > longest)
                            {
                                longest = entry.Count;
                            }
                        }
                        double actual = longest;
                        double deviation = Tolerance.Abs(constraint.Limit - actual);
                        total += deviation;
                    }
                }
            }
            // Pattern groups follow the same r-aligned pairing as CostOf. Here the per-slot result
            // Values[slot][k] decides whether cost k in that slot was violated.
            for (int r = 0; r < this.Solution().GetProblem().Constraints.Patterns.Length; r++)
            {
                PatternGroup group = this.Solution().GetProblem().Constraints.Patterns[r];
                if (group.MatchesFilter(name))
                {
                    Results results = this.Solution().DemandRows[r];
                    double[] demand = results.State.Hours;
                    for (int slot = 0; slot < demand.Length; slot++)
                    {
                        WeightedCost[] costs = group.Slots[slot];
                        if (costs != null)
                        {
                            for (int k = 0; k < costs.Length; k++)
                            {
                                if (Tolerance.IsGreater(results.Values[slot][k], 0.0))
                                {
                                    WeightedCost cost = costs[k];
                                    double actual = demand[slot];
                                    // Deviation is between the cost's target value and the demand
                                    // reached in the slot. For example, a target of 3 against
                                    // demand 1 adds 2 before scaling.
                                    double deviation = Tolerance.Abs(cost.Value - actual);
                                    total += deviation;
                                }
                            }
                        }
                    }
                }
            }
            return total * this.Solution().GetProblem().SlotMinutes;
        }
        /// <summary>
        /// Adds ComputeValue over every employee and every day up to DayCount. Each employee's
        /// Shifts array must therefore hold at least DayCount entries, with null meaning no
        /// sequence that day.
        /// </summary>
        public double TotalValue()
        {
            double total = 0.0;
            int slotMinutes = this.Solution().GetProblem().SlotMinutes;
            for (int i = 0; i < this.Solution().Employees.Length; i++)
            {
                EvaluationContext employee = this.Solution().Employees[i];
                for (int day = 0; day < this.Solution().GetProblem().DayCount; day++)
                {
                    Sequence sequence = employee.Shifts[day];
                    if (sequence != null)
                    {
                        total += sequence.ComputeValue(slotMinutes, employee.Employee);
                    }
                }
            }
            return total;
        }
        /// <summary>
        /// Ids come back in the same order as the solution's Employees array.
        /// </summary>
        public string[] GetEmployees()
        {
            string[] ids = new string[this.Solution().Employees.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = this.Solution().Employees[i].Employee.Id;
            }
            return ids;
        }
        /// <summary>
        /// Returns null when no employee has this id. Summaries are collected only while
        /// CoversEnabled is true.
        /// </summary>
        public ConstraintReport GetViolationsForEmployee(string id)
        {
            EvaluationContext employee = this.Solution().FindEmployee(id);
            if (employee == null)
            {
                return null;
            }
            ConstraintReport report = new ConstraintReport(employee);
            if (this.CoversEnabled)
            {
                report.CollectSummaries();
            }
            return report;
        }
        /// <summary>
        /// Builds report rows in four passes: slot cover ("Cover"), index span terms
        /// ("CoverMultiPeriod"), day span terms ("CoverMultiPeriodByDay") and consecutive terms
        /// ("CoverMultiPeriodConsecutive"). A row is added only where the penalty is greater than
        /// zero by Tolerance.IsGreater. Rows come out grouped by pass, in array order within each
        /// pass.
        /// </summary>
        public ScheduleEntry[] BuildCoverRows()
        {
            if (!this.CoversEnabled)
            {
                return new ScheduleEntry[0];
            }
            List<ScheduleEntry> rows = new List<ScheduleEntry>();
            Schedule problem = this.Solution().GetProblem();
            for (int i = 0; i < problem.Constraints.Patterns.Length; i++)
            {
                PatternGroup group = problem.Constraints.Patterns[i];
                Results results = this.Solution().DemandRows[i];
                double[] demand = results.State.Hours;
                for (int slot = 0; slot < demand.Length; slot++)
                {
                    WeightedCost[] costs = group.Slots[slot];
                    if (costs != null)
                    {
                        for (int k = 0; k < costs.Length; k++)
                        {
                            WeightedCost cost = costs[k];
                            // The per-cost result from the solution is used both as the row's
                            // penalty and as the test for whether to emit the row.
                            double shortfall = results.Values[slot][k];
                            if (Tolerance.IsGreater(shortfall, 0.0))
                            {
                                ScheduleEntry row = new ScheduleEntry();
                                row.SetConstraintName("Cover");
                                row.SetPenalty(shortfall);
                                row.SetSolutionValue(Schedule.FormatNumber(demand[slot]));
                                row.SetTargetValue(Schedule.FormatNumber(cost.Value));
                                row.SetMinMax(Schedule.GetObjectiveName(cost.Objective));
                                row.SetSkill(problem.GetRequirementName(group.Scope, group.Key));
                                row.SetTask(problem.GetRequirementTargetName(group.Kind, group.Id));
                                row.SetStartDate(problem.GetSlotTime(slot));
                                // The end is the start time of the next slot, so each Cover row
                                // spans exactly one slot.
                                row.SetEndDate(problem.GetSlotTime(slot + 1));
                                row.SetWeight(cost.Weight);
                                row.SetWeightFunction(Schedule.GetCostKindName(cost.Function));
                                row.SetLabel(cost.Name);
                                rows.Add(row);
                            }
                        }
                    }
                }
            }
            // Index span rows take their start and end from slot indexes, while day span rows
            // below use day dates instead.
            for (int i = 0; i < this.Solution().IndexSpanTerms.Length; i++)
            {
                Evaluation term = this.Solution().IndexSpanTerms[i];
                Constraints.IndexSpanConstraint constraint = term.Source;
                if (Tolerance.IsGreater(term.Cost, 0.0))
                {
                    ScheduleEntry row = new ScheduleEntry();
                    row.SetConstraintName("CoverMultiPeriod");
                    row.SetPenalty(term.Cost);
                    row.SetSolutionValue(Schedule.FormatNumber(term.Measured));
                    row.SetTargetValue(Schedule.FormatNumber(constraint.Limit));
                    row.SetMinMax(Schedule.GetObjectiveName(constraint.Objective));
                    row.SetSkill(problem.GetRequirementName(constraint.SkillScope, constraint.Skills));
                    row.SetTask(problem.GetRequirementTargetName(constraint.TaskKind, constraint.Target));
                    row.SetStartDate(problem.GetSlotTime(constraint.StartIndex));
                    row.SetEndDate(problem.GetSlotTime(constraint.EndIndex));
                    row.SetWeight(constraint.Weight);
                    row.SetWeightFunction(Schedule.GetCostKindName(constraint.Kind));
                    row.SetLabel(constraint.CoverLabel);
                    rows.Add(row);
                }
            }
            for (int i = 0; i < this.Solution().DaySpanTerms.Length; i++)
            {
                ConstraintPenalty term = this.Solution().DaySpanTerms[i];
                Constraints.DaySpanConstraint constraint = term.Constraint;
                if (Tolerance.IsGreater(term.Penalty, 0.0))
                {
                    ScheduleEntry row = new ScheduleEntry();
                    row.SetConstraintName("CoverMultiPeriodByDay");
                    row.SetPenalty(term.Penalty);
                    row.SetSolutionValue(Schedule.FormatNumber(term.Measured));
                    row.SetTargetValue(Schedule.FormatNumber(constraint.Limit));
                    row.SetMinMax(Schedule.GetObjectiveName(constraint.Objective));
                    row.SetSkill(problem.GetRequirementName(constraint.SkillScope, constraint.Skills));
                    row.SetTask(problem.GetRequirementTargetName(constraint.TaskKind, constraint.Target));
                    row.SetStartDate(problem.GetDayDate(constraint.StartDay));
                    row.SetEndDate(problem.GetDayDate(constraint.EndDay));
                    row.SetWeight(constraint.Weight);
                    row.SetWeightFunction(Schedule.GetCostKindName(constraint.Kind));
                    row.SetLabel(constraint.CoverLabel);
                    rows.Add(row);
                }
            }
            for (int i = 0; i < this.Solution().ConsecutiveTerms.Length; i++)
            {
                AssignmentTally tally = this.Solution().ConsecutiveTerms[i];
                Constraints.ConsecutiveTasksConstraint constraint = tally.Constraint;
                if (Tolerance.IsGreater(tally.TotalWeight, 0.0))
                {
                    // For consecutive rules, the row shows the longest run, which prices both a
                    // maximum and a minimum rule.
                    int highest = tally.Entries.Count > 0 ? tally.Entries[0].Count : 0;
                    for (int j = 1; j < tally.Entries.Count; j++)
                    {
                        int count = tally.Entries[j].Count;
                        if (count > highest)
                        {
                            highest = count;
                        }
                    }
                    ScheduleEntry row = new ScheduleEntry();
                    row.SetConstraintName("CoverMultiPeriodConsecutive");
                    // The row's penalty is the tally's total weight, and the solution value shown
                    // is the longest run found above.
                    row.SetPenalty(tally.TotalWeight);
                    row.SetSolutionValue(highest.ToString());
                    row.SetTargetValue(Schedule.FormatNumber(constraint.Limit));
                    row.SetMinMax(Schedule.GetObjectiveName(constraint.Objective));
                    row.SetSkill(problem.GetRequirementName(constraint.SkillScope, constraint.Skills));
                    row.SetTask(problem.GetRequirementTargetName(constraint.TaskKind, constraint.Target));
                    row.SetStartDate(problem.GetSlotTime(constraint.StartIndex));
                    row.SetEndDate(problem.GetSlotTime(constraint.EndIndex));
                    row.SetWeight(constraint.Weight);
                    row.SetWeightFunction(Schedule.GetCostKindName(constraint.Kind));
                    row.SetLabel(constraint.CoverLabel);
                    rows.Add(row);
                }
            }
            return rows.ToArray();
        }
    }
}
