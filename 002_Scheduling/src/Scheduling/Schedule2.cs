/*
 * Keeps one mutable roster of per-employee assignments over a fixed Schedule problem and scores it
 * both in full and incrementally. The constructor links each employee to demand ledgers
 * (DayState), which pattern groups with matching kind, id, scope and key share. It also builds
 * per-task lookup tables that map a slot or day to the rule terms it touches, then computes full
 * costs and penalties. EvaluateShift, EvaluateSequence, EvaluateTaskList and EvaluateRange each
 * advance one shared stamp, so a rule term is counted at most once per call, while ComputeCosts
 * rebuilds every term from scratch. Clone and RestoreFrom copy state between instances built from
 * one problem, and WriteEmployees and ExportXml write the shifts as Solution XML.
 */
using System;
using NORRELIX.ShiftSolver.Tools;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ConstraintModel;
using Constraints;

namespace Scheduling
{
    /// <summary>
    /// Holds one working roster over a shared Schedule problem. Per-employee state lives in
    /// EvaluationContext, and per-rule penalty state lives in IndexSpanTerms, DaySpanTerms, ConsecutiveTerms and
    /// DemandRows. The Evaluate* methods return the change in penalty that a shift would cause.
    /// They store the new values only when commit is true.
    /// </summary>
    internal class Schedule2
    {
        /// <summary>
        /// Equals the task count, one past the last real task index, so it marks "no task": every
        /// demand and rule evaluator returns 0 for it, and WriteTask writes it with ID "-" and work
        /// length "0".
        /// </summary>
        internal readonly int NoneIndex;
        /// <summary>
        /// Sum of every employee's Cost, written by RecalculateCost or EvaluateAvailableCosts;
        /// CostTotal adds SecondaryCost to it.
        /// </summary>
        internal double PrimaryCost;
        /// <summary>
        /// Total of all rule-term and demand penalties, written by ComputeCosts and copied by
        /// CopyStateFrom; incremental Evaluate calls with commit do not update it.
        /// </summary>
        internal double SecondaryCost;
        /// <summary>
        /// Sum of every employee's Penalty as last computed by EvaluateAllPenalties.
        /// </summary>
        internal double PrimaryPenalty;
        /// <summary>
        /// EvaluateAllPenalties resets this to zero through ResetSecondaryPenalty after each
        /// recomputation.
        /// </summary>
        internal double SecondaryPenalty;
        /// <summary>
        /// Current evaluation stamp. A rule term whose Stamp equals this value has already been
        /// counted in the current call and is skipped; NextStamp advances it.
        /// </summary>
        private int evaluationStamp;
        /// <summary>
        /// Set by BuildConstraintIndex once a rule of this family covers at least one slot for some
        /// employee; together with the next two flags it decides whether NextStamp, ComputeCosts,
        /// ComputeCostPair, CopyStateFrom and RestoreFrom touch the family at all.
        /// </summary>
        internal bool HasIndexSpanTerms;
        /// <summary>
        /// Same as HasIndexSpanTerms, but for day-span rules, and set once such a rule covers at
        /// least one day.
        /// </summary>
        internal bool HasDaySpanTerms;
        /// <summary>
        /// Same as HasIndexSpanTerms, but for consecutive-task rules.
        /// </summary>
        internal bool HasConsecutiveTerms;
        /// <summary>
        /// One Results per PatternGroup, in the order of Constraints.Patterns, so
        /// DemandRows[group.Index] is that group's row. Values[slot][k] holds the committed penalty
        /// of cost k in that slot, and State is the ledger whose Hours are measured.
        /// </summary>
        internal Results[] DemandRows;
        /// <summary>
        /// One term per index-span rule, in rule order; employees' tables point at these same
        /// objects, so one term is shared and its Stamp dedupes it across employees and slots.
        /// </summary>
        internal Evaluation[] IndexSpanTerms;
        /// <summary>
        /// One term per day-span rule, in rule order, shared by every employee table that
        /// references it.
        /// </summary>
        internal ConstraintPenalty[] DaySpanTerms;
        /// <summary>
        /// One tally per consecutive-task rule, in rule order; each tally keeps per-employee run
        /// entries and the rule's committed TotalWeight.
        /// </summary>
        internal AssignmentTally[] ConsecutiveTerms;
        /// <summary>
        /// Ledgers shared by pattern groups with equal kind, id, scope and key. RestoreFrom copies
        /// Hours by array position, which matches only because both instances build this array in
        /// the same order from the same problem.
        /// </summary>
        internal DayState[] SharedLedgers;
        /// <summary>
        /// True when some employee has an applicable day-span rule with ByShiftEnd;
        /// EvaluateDayRules then also checks the day after the evaluated one.
        /// </summary>
        internal bool HasSpanningBreaks;
        /// <summary>
        /// Employee id lookup used by FindEmployee to match employees across instances in
        /// RestoreFrom and CopyStateFrom; sorting Employees leaves it valid because it is keyed by
        /// id, not position.
        /// </summary>
        private Dictionary<string, EvaluationContext> employeesById;
        /// <summary>
        /// Working order of employees; each context's Index equals its position here, and the sort
        /// methods renumber Index after reordering.
        /// </summary>
        internal EvaluationContext[] Employees;
        private Schedule problem;
        /// <summary>
        /// Clone copies this flag to the new instance.
        /// </summary>
        private bool locked;

        internal Schedule GetProblem()
        {
            return problem;
        }

        private void SetProblem(Schedule value)
        {
            problem = value;
        }

        internal bool IsLocked()
        {
            return locked;
        }

        internal void SetLocked(bool value)
        {
            locked = value;
        }

        /// <summary>
        /// Builds all lookup structures for the problem and then scores the empty roster. The order
        /// matters: DemandRows and their ledgers must exist before employee DayStates read
        /// DemandRows[pattern.Index].State, and BuildConstraintIndex must run before EvaluateCosts,
        /// because ComputeCosts depends on the Has* flags and term arrays it sets up.
        /// </summary>
        internal Schedule2(Schedule schedule)
        {
            SetProblem(schedule);
            int taskCount = schedule.TaskCount();
            // Task indices run from 0 to taskCount - 1, so taskCount itself is free to mean "no
            // task".
            NoneIndex = taskCount;
            int employeeCount = schedule.EmployeeCount();
            Employees = new EvaluationContext[employeeCount];
            // Dictionary.Add throws on a repeated key, so employee ids must be unique.
            employeesById = new Dictionary<string, EvaluationContext>(employeeCount);
            for (int i = 0; i < schedule.EmployeeCount(); i++)
            {
                Employee employee = schedule.GetEmployee(i);
                EvaluationContext context = new EvaluationContext(this, employee);
                employeesById.Add(employee.Id, context);
                Employees[i] = context;
                context.Index = i;
            }
            int groupCount = schedule.Constraints.Patterns.Length;
            DemandRows = new Results[groupCount];
            // Starts empty and grows through GetOrCreateDayState, one entry per distinct kind, id,
            // scope and key.
            SharedLedgers = new DayState[0];
            for (int j = 0; j < groupCount; j++)
            {
                PatternGroup group = schedule.Constraints.Patterns[j];
                DemandRows[j] = new Results(group);
                // Groups with matching identity share one ledger, so their demand rows measure the
                // same Hours array.
                DayState state = GetOrCreateDayState(group);
                DemandRows[j].State = state;
                state.AddGroup(group);
            }
            for (int k = 0; k < Employees.Length; k++)
            {
                EvaluationContext context = Employees[k];
                Employee employee = context.Employee;
                // DayStates[task] stays null when the employee has no pattern groups for the task;
                // otherwise it lists the distinct ledgers that task feeds.
                context.DayStates = new DayState[taskCount][];
                for (int task = 0; task < taskCount; task++)
                {
                    PatternGroup[] groups = employee.TaskPatterns[task];
                    if (groups != null)
                    {
                        List<DayState> states = new List<DayState>(groups.Length);
                        foreach (PatternGroup pattern in groups)
                        {
                            // Two groups of one task can share a ledger; for example groups A and
                            // B both mapping to ledger L give the list [L], not [L, L].
                            DayState state = DemandRows[pattern.Index].State;
                            if (!states.Contains(state))
                            {
                                states.Add(state);
                            }
                        }
                        context.DayStates[task] = states.ToArray();
                    }
                }
            }
            BuildConstraintIndex(schedule);
            EvaluateCosts();
            EvaluateAllPenalties();
        }

        /// <summary>
        /// For each of the three rule families, creates one shared term per rule and gives every
        /// employee a jagged table byTask[task][slot or day] that lists the terms covering that
        /// cell. A rule enters a task's table only when the employee can do or is fixed to the
        /// task, the rule applies to this employee, and the rule targets either that exact task
        /// (Shift kind) or a task group containing it (Day kind); rules of any other kind are
        /// skipped. Tasks the employee can neither do nor hold fixed keep a null row, which the
        /// evaluators treat as "no terms".
        /// </summary>
        private void BuildConstraintIndex(Schedule schedule)
        {
            IndexSpanTerms = new Evaluation[schedule.IndexSpanRules.Length];
            for (int i = 0; i < IndexSpanTerms.Length; i++)
            {
                IndexSpanTerms[i] = new Evaluation(schedule.IndexSpanRules[i]);
            }
            // With no rules of this kind, IndexSpanEvaluations stays null for every employee and
            // EvaluateShiftCore skips the whole family.
            if (schedule.IndexSpanRules.Length != 0)
            {
                for (int e = 0; e < Employees.Length; e++)
                {
                    EvaluationContext context = Employees[e];
                    bool[] applies = schedule.IndexSpanRuleApplies[e];
                    Evaluation[][][] byTask = new Evaluation[schedule.TaskCount()][][];
                    for (int task = 0; task < schedule.TaskCount(); task++)
                    {
                        // Rows are allocated only for tasks the employee can do or holds fixed;
                        // other tasks stay null and contribute nothing.
                        if (context.Employee.CanDoTask(task) || context.Employee.HasFixedTask(task))
                        {
                            byTask[task] = new Evaluation[schedule.SlotCount][];
                            for (int r = 0; r < schedule.IndexSpanRules.Length; r++)
                            {
                                IndexSpanConstraint rule = schedule.IndexSpanRules[r];
                                if (applies[r])
                                {
                                    // Shift-kind rules match one task by index; Day-kind rules
                                    // match every member of the target task group.
                                    if (rule.TaskKind == PatternGroup.GroupKind.Shift)
                                    {
                                        if (rule.Target != task)
                                        {
                                            continue;
                                        }
                                    }
                                    else if (rule.TaskKind != PatternGroup.GroupKind.Day || !schedule.IsTaskGroupMember(rule.Target, task))
                                    {
                                        continue;
                                    }
                                    Evaluation evaluation = IndexSpanTerms[r];
                                    // The range is inclusive at both ends; a rule with StartIndex
                                    // 4 and EndIndex 6 is listed at slots 4, 5 and 6, and the
                                    // evaluators read each cell as the array of terms for that
                                    // slot.
                                    for (int slot = rule.StartIndex; slot <= rule.EndIndex; slot++)
                                    {
                                        ArrayHelper.Add<Evaluation>(byTask[task], slot, evaluation);
                                        // Set inside the slot loop, so a rule whose StartIndex is
                                        // above EndIndex adds nothing and does not turn the family
                                        // on.
                                        HasIndexSpanTerms = true;
                                    }
                                }
                            }
                        }
                    }
                    context.IndexSpanEvaluations = byTask;
                }
            }
            DaySpanTerms = new ConstraintPenalty[schedule.DaySpanRules.Length];
            for (int i = 0; i < DaySpanTerms.Length; i++)
            {
                DaySpanTerms[i] = new ConstraintPenalty(schedule.DaySpanRules[i]);
            }
            if (schedule.DaySpanRules.Length != 0)
            {
                for (int e = 0; e < Employees.Length; e++)
                {
                    EvaluationContext context = Employees[e];
                    bool[] applies = schedule.DaySpanRuleApplies[e];
                    ConstraintPenalty[][][] byTask = new ConstraintPenalty[schedule.TaskCount()][][];
                    // Tracks, for this employee only, whether any applicable day-span rule is
                    // marked ByShiftEnd.
                    bool spansShiftEnd = false;
                    for (int task = 0; task < schedule.TaskCount(); task++)
                    {
                        if (!context.Employee.CanDoTask(task) && !context.Employee.HasFixedTask(task))
                        {
                            continue;
                        }
                        byTask[task] = new ConstraintPenalty[schedule.DayCount][];
                        for (int r = 0; r < schedule.DaySpanRules.Length; r++)
                        {
                            DaySpanConstraint rule = schedule.DaySpanRules[r];
                            if (applies[r])
                            {
                                if (rule.TaskKind == PatternGroup.GroupKind.Shift)
                                {
                                    if (rule.Target != task)
                                    {
                                        continue;
                                    }
                                }
                                else if (rule.TaskKind != PatternGroup.GroupKind.Day || !schedule.IsTaskGroupMember(rule.Target, task))
                                {
                                    continue;
                                }
                                ConstraintPenalty penalty = DaySpanTerms[r];
                                // Days run from StartDay to EndDay inclusive; unlike the other two
                                // families these tables are indexed by day, not slot.
                                for (int day = rule.StartDay; day <= rule.EndDay; day++)
                                {
                                    ArrayHelper.Add<ConstraintPenalty>(byTask[task], day, penalty);
                                    HasDaySpanTerms = true;
                                }
                                if (rule.ByShiftEnd)
                                {
                                    spansShiftEnd = true;
                                }
                            }
                        }
                    }
                    context.DayPenalties = byTask;
                    // Per-day break lists are allocated only for employees with a ByShiftEnd rule;
                    // RestoreFrom copies them only when the target context has this flag set.
                    if (spansShiftEnd)
                    {
                        HasSpanningBreaks = true;
                        context.HasSpanningBreaks = true;
                        context.BreakAssignments = new List<Assignment>[schedule.DayCount];
                        for (int day = 0; day < context.BreakAssignments.Length; day++)
                        {
                            context.BreakAssignments[day] = new List<Assignment>();
                        }
                    }
                }
            }
            ConsecutiveTerms = new AssignmentTally[schedule.ConsecutiveRules.Length];
            for (int i = 0; i < ConsecutiveTerms.Length; i++)
            {
                ConsecutiveTerms[i] = new AssignmentTally(schedule.ConsecutiveRules[i]);
            }
            // With no consecutive rules, ConsecutiveTallies stays null for every employee.
            if (schedule.ConsecutiveRules.Length == 0)
            {
                return;
            }
            for (int e = 0; e < Employees.Length; e++)
            {
                EvaluationContext context = Employees[e];
                AssignmentTally[][][] byTask = new AssignmentTally[schedule.TaskCount()][][];
                bool[] applies = schedule.ConsecutiveRuleApplies[e];
                for (int task = 0; task < schedule.TaskCount(); task++)
                {
                    if (!context.Employee.CanDoTask(task) && !context.Employee.HasFixedTask(task))
                    {
                        continue;
                    }
                    // Consecutive tables are indexed by slot, like the index-span tables.
                    byTask[task] = new AssignmentTally[schedule.SlotCount][];
                    for (int r = 0; r < schedule.ConsecutiveRules.Length; r++)
                    {
                        ConsecutiveTasksConstraint rule = schedule.ConsecutiveRules[r];
                        if (applies[r])
                        {
                            if (rule.TaskKind == PatternGroup.GroupKind.Shift)
                            {
                                if (rule.Target != task)
                                {
                                    continue;
                                }
                            }
                            else if (rule.TaskKind != PatternGroup.GroupKind.Day || !schedule.IsTaskGroupMember(rule.Target, task))
                            {
                                continue;
                            }
                            AssignmentTally tally = ConsecutiveTerms[r];
                            // Inclusive slot range, same as for index-span rules.
                            for (int slot = rule.StartIndex; slot <= rule.EndIndex; slot++)
                            {
                                ArrayHelper.Add<AssignmentTally>(byTask[task], slot, tally);
                                HasConsecutiveTerms = true;
                            }
                        }
                    }
                }
                context.ConsecutiveTallies = byTask;
            }
        }

        /// <summary>
        /// Returns the existing ledger whose Kind, TargetId, Scope and Label equal the group's Kind,
        /// Id, Scope and Key. Otherwise it appends a new one, whose index is the array length
        /// before the append.
        /// </summary>
        private DayState GetOrCreateDayState(PatternGroup group)
        {
            // Linear search over the ledgers created so far, once for each pattern group.
            for (int i = 0; i < SharedLedgers.Length; i++)
            {
                DayState state = SharedLedgers[i];
                if (state.Kind == group.Kind && state.TargetId == group.Id && state.Scope == group.Scope && state.Label == group.Key)
                {
                    return state;
                }
            }
            // The index passed is the current length, which becomes the new ledger's position
            // after the append.
            DayState created = new DayState(GetProblem(), group, SharedLedgers.Length);
            ArrayHelper.Append<DayState>(ref SharedLedgers, created);
            return created;
        }

        internal double CostTotal()
        {
            return SecondaryCost + PrimaryCost;
        }

        internal double PenaltyTotal()
        {
            return SecondaryPenalty + PrimaryPenalty;
        }

        /// <summary>
        /// Returns null for an unknown id, since TryGetValue leaves the out value at its default.
        /// </summary>
        internal EvaluationContext FindEmployee(string id)
        {
            employeesById.TryGetValue(id, out var context);
            return context;
        }

        /// <summary>
        /// Recomputes each employee's Cost and stores their sum in PrimaryCost; SecondaryCost is
        /// left as it was.
        /// </summary>
        internal void RecalculateCost()
        {
            double total = 0.0;
            for (int i = 0; i < Employees.Length; i++)
            {
                EvaluationContext context = Employees[i];
                context.Cost = context.ComputeCost();
                total += context.Cost;
            }
            PrimaryCost = total;
        }

        /// <summary>
        /// Recomputes employee costs first, then ComputeCosts rebuilds every rule and demand term
        /// and SecondaryCost; the result is the sum of both.
        /// </summary>
        internal double EvaluateCosts()
        {
            RecalculateCost();
            ComputeCosts();
            return CostTotal();
        }

        /// <summary>
        /// Like EvaluateCosts, but each employee's cost comes from ComputeAvailableCost instead of
        /// ComputeCost.
        /// </summary>
        internal double EvaluateAvailableCosts()
        {
            double total = 0.0;
            for (int i = 0; i < Employees.Length; i++)
            {
                EvaluationContext context = Employees[i];
                context.Cost = context.ComputeAvailableCost();
                total += context.Cost;
            }
            PrimaryCost = total;
            ComputeCosts();
            return CostTotal();
        }

        /// <summary>
        /// One stamp covers the whole list, so a rule term touched by several assignments is
        /// counted once. The slot advances by each assignment's length: lengths 2 and 3 starting at
        /// slot 10 are evaluated at slots 10 and 12, both with the same day.
        /// </summary>
        internal double EvaluateTaskList(List<Assignment> assignments, int slot, EvaluationContext context, int day, bool commit)
        {
            double total = 0.0;
            NextStamp();
            foreach (Assignment assignment in assignments)
            {
                total += EvaluateShiftCore(assignment.TaskIndex, assignment.Length, slot, context, day, commit);
                slot += assignment.Length;
            }
            return total;
        }

        /// <summary>
        /// Splits the per-slot task array into runs of equal tasks and evaluates each run under one
        /// stamp. For example tasks [5, 5, 7, 7, 7] at slot 20 give task 5 for 2 slots from 20,
        /// then task 7 for 3 slots from 22. tasks must hold at least one element, because tasks[0]
        /// is read unconditionally.
        /// </summary>
        internal double EvaluateSequence(int[] tasks, int slot, EvaluationContext context, int day, bool commit)
        {
            double total = 0.0;
            NextStamp();
            int task = tasks[0];
            int length = 1;
            int start = slot;
            for (int i = 1; i < tasks.Length; i++)
            {
                int next = tasks[i];
                if (next == task)
                {
                    length++;
                    continue;
                }
                total += EvaluateShiftCore(task, length, start, context, day, commit);
                task = next;
                length = 1;
                // The start of the new run is its offset i inside the array added to the array's
                // first slot.
                start = slot + i;
            }
            // The final run has no following change of task, so it is evaluated after the loop.
            total += EvaluateShiftCore(task, length, start, context, day, commit);
            return total;
        }

        /// <summary>
        /// Single-shift entry point; it advances the stamp itself before evaluating.
        /// </summary>
        internal double EvaluateShift(int task, int length, int start, EvaluationContext context, int day, bool commit)
        {
            NextStamp();
            return EvaluateShiftCore(task, length, start, context, day, commit);
        }

        /// <summary>
        /// Sums the demand change and, where this employee has tables, the change in each rule
        /// family, for one task over slots start to start + length - 1. It never advances the
        /// stamp, so callers must call NextStamp first, or terms counted in an earlier call would
        /// be wrongly skipped.
        /// </summary>
        private double EvaluateShiftCore(int task, int length, int start, EvaluationContext context, int day, bool commit)
        {
            double total = 0.0;
            total += EvaluateDemand(task, length, start, context, commit);
            // A null table means this family has no rules at all, so the whole family is skipped.
            if (context.IndexSpanEvaluations != null)
            {
                total += EvaluateIndexSpanRules(task, length, start, context, commit);
            }
            if (context.DayPenalties != null)
            {
                total += EvaluateDayRules(task, day, context, commit);
            }
            if (context.ConsecutiveTallies != null)
            {
                total += EvaluateConsecutiveRules(task, length, start, context, commit);
            }
            return total;
        }

        /// <summary>
        /// Only rule terms carry stamps, so nothing is advanced when no family has terms. When the
        /// counter reaches int.MaxValue, every term's Stamp is reset to 0 and the counter restarts
        /// at 1, so no term looks already counted and the increment never overflows.
        /// </summary>
        private void NextStamp()
        {
            if (HasIndexSpanTerms || HasDaySpanTerms || HasConsecutiveTerms)
            {
                if (evaluationStamp == int.MaxValue)
                {
                    for (int i = 0; i < IndexSpanTerms.Length; i++)
                    {
                        IndexSpanTerms[i].Stamp = 0;
                    }
                    for (int j = 0; j < DaySpanTerms.Length; j++)
                    {
                        DaySpanTerms[j].Stamp = 0;
                    }
                    for (int k = 0; k < ConsecutiveTerms.Length; k++)
                    {
                        ConsecutiveTerms[k].Stamp = 0;
                    }
                    evaluationStamp = 1;
                }
                else
                {
                    evaluationStamp++;
                }
            }
        }

        /// <summary>
        /// For each pattern group the task feeds, re-scores every weighted cost over the slots from
        /// the ledger's current Hours and sums new penalty minus stored penalty. It reads Hours as
        /// they stand and does not add this shift's hours itself, so the result reflects whatever
        /// the ledger holds at call time. Demand values carry no stamp; each group has its own
        /// Values row and is scored separately.
        /// </summary>
        private double EvaluateDemand(int task, int length, int start, EvaluationContext context, bool commit)
        {
            if (task == NoneIndex)
            {
                return 0.0;
            }
            PatternGroup[] groups = context.Employee.TaskPatterns[task];
            if (groups == null)
            {
                return 0.0;
            }
            double total = 0.0;
            int end = start + length;
            for (int i = 0; i < groups.Length; i++)
            {
                PatternGroup group = groups[i];
                Results results = DemandRows[group.Index];
                for (int slot = start; slot < end; slot++)
                {
                    // Slots without weighted costs have a null entry and cost nothing.
                    WeightedCost[] costs = group.Slots[slot];
                    if (costs == null)
                    {
                        continue;
                    }
                    double[] values = results.Values[slot];
                    double hours = results.State.Hours[slot];
                    for (int k = 0; k < costs.Length; k++)
                    {
                        WeightedCost cost = costs[k];
                        double penalty = 0.0;
                        // Min target: a penalty applies only to a shortfall, for example Value 3
                        // with 1 hour measured costs Cost(2); meeting or exceeding the target
                        // costs nothing.
                        if (cost.Objective == LimitKind.Min)
                        {
                            if (Tolerance.IsGreater(cost.Value, hours))
                            {
                                penalty = cost.Cost(cost.Value - hours);
                            }
                        }
                        else
                        {
                            // Max target: a limit at or below Tolerance.NegativeEpsilon turns the
                            // check off; otherwise a limit of 2 with 5 hours measured costs
                            // Cost(3).
                            double limit = cost.Value;
                            if (limit > Tolerance.NegativeEpsilon && Tolerance.IsLess(limit, hours))
                            {
                                penalty = cost.Cost(hours - limit);
                            }
                        }
                        // Adds the change against the stored value; with commit false the stored
                        // value stays, so calling again returns the same change.
                        total += penalty - values[k];
                        if (commit)
                        {
                            values[k] = penalty;
                        }
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// For each slot of the shift, re-scores each covering index-span term from its Measured
        /// value against the rule limit and adds new penalty minus stored Cost. The stamp is set
        /// even without commit, so a term spanning several slots, or reached again by another run
        /// under the same stamp, is counted once. Measured is read as is and not changed here.
        /// </summary>
        private double EvaluateIndexSpanRules(int task, int length, int start, EvaluationContext context, bool commit)
        {
            if (task == NoneIndex)
            {
                return 0.0;
            }
            Evaluation[][] evaluations = context.IndexSpanEvaluations[task];
            if (evaluations == null)
            {
                return 0.0;
            }
            double total = 0.0;
            int end = start + length;
            for (int slot = start; slot < end; slot++)
            {
                Evaluation[] row = evaluations[slot];
                if (row == null)
                {
                    continue;
                }
                for (int j = 0; j < row.Length; j++)
                {
                    Evaluation evaluation = row[j];
                    if (evaluation.Stamp == evaluationStamp)
                    {
                        continue;
                    }
                    evaluation.Stamp = evaluationStamp;
                    IndexSpanConstraint rule = evaluation.Source;
                    double penalty = 0.0;
                    double measured = evaluation.Measured;
                    // Min rule: penalty for Limit above Measured, for example Limit 8 and Measured
                    // 5 give ApplyWeight(3).
                    if (rule.Objective == LimitKind.Min)
                    {
                        if (Tolerance.IsGreater(rule.Limit, measured))
                        {
                            penalty = rule.ApplyWeight(rule.Limit - measured);
                        }
                    }
                    else
                    {
                        // Max rule: a limit at or below Tolerance.NegativeEpsilon is off;
                        // otherwise Limit 40 and Measured 44 give ApplyWeight(4).
                        double limit = rule.Limit;
                        if (limit > Tolerance.NegativeEpsilon && Tolerance.IsLess(limit, measured))
                        {
                            penalty = rule.ApplyWeight(measured - limit);
                        }
                    }
                    total += penalty - evaluation.Cost;
                    if (commit)
                    {
                        evaluation.Cost = penalty;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Re-scores the day-span terms listed for the task on the given day, comparing each term's
        /// Measured against its rule limit, and returns the change against each stored Penalty. The
        /// shift's slots do not matter here, only its day; terms are deduped by stamp like the
        /// other families.
        /// </summary>
        private double EvaluateDayRules(int task, int day, EvaluationContext context, bool commit)
        {
            if (task == NoneIndex)
            {
                return 0.0;
            }
            ConstraintPenalty[][] penalties = context.DayPenalties[task];
            if (penalties == null)
            {
                return 0.0;
            }
            int lastDay = day;
            // Uses the instance-wide flag, not the employee's own. With 7 days, day 3 also checks
            // day 4, while day 6 checks only itself because day 7 is past the table.
            if (HasSpanningBreaks && day + 1 < penalties.Length)
            {
                lastDay = day + 1;
            }
            double total = 0.0;
            for (int d = day; d <= lastDay; d++)
            {
                ConstraintPenalty[] row = penalties[d];
                if (row == null)
                {
                    continue;
                }
                for (int j = 0; j < row.Length; j++)
                {
                    ConstraintPenalty entry = row[j];
                    if (entry.Stamp == evaluationStamp)
                    {
                        continue;
                    }
                    entry.Stamp = evaluationStamp;
                    DaySpanConstraint rule = entry.Constraint;
                    double penalty = 0.0;
                    double measured = entry.Measured;
                    if (rule.Objective == LimitKind.Min)
                    {
                        if (Tolerance.IsGreater(rule.Limit, measured))
                        {
                            penalty = rule.ApplyWeight(rule.Limit - measured);
                        }
                    }
                    else
                    {
                        double limit = rule.Limit;
                        if (limit > Tolerance.NegativeEpsilon && Tolerance.IsLess(limit, measured))
                        {
                            penalty = rule.ApplyWeight(measured - limit);
                        }
                    }
                    // Change against the committed penalty; the stored value is overwritten only
                    // on commit.
                    total += penalty - entry.Penalty;
                    if (commit)
                    {
                        entry.Penalty = penalty;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Scores each consecutive-task tally reached by the shift's slots, comparing employees'
        /// longest runs against the rule limit. A Min rule is met when any employee's run reaches
        /// Limit; otherwise the penalty is for Limit minus the longest run seen. A Max rule is
        /// penalized for the longest run across all employees above Limit. Runs come from
        /// rule.LongestRun for this employee and from tally.Entries for the others; each tally is
        /// counted once per stamp.
        /// </summary>
        private double EvaluateConsecutiveRules(int task, int length, int start, EvaluationContext context, bool commit)
        {
            if (task == NoneIndex)
            {
                return 0.0;
            }
            AssignmentTally[][] tallies = context.ConsecutiveTallies[task];
            if (tallies == null)
            {
                return 0.0;
            }
            double total = 0.0;
            int end = start + length;
            for (int slot = start; slot < end; slot++)
            {
                AssignmentTally[] row = tallies[slot];
                if (row == null)
                {
                    continue;
                }
                for (int j = 0; j < row.Length; j++)
                {
                    AssignmentTally tally = row[j];
                    if (tally.Stamp == evaluationStamp)
                    {
                        continue;
                    }
                    tally.Stamp = evaluationStamp;
                    ConsecutiveTasksConstraint rule = tally.Constraint;
                    double penalty = 0.0;
                    if (rule.Objective == LimitKind.Min)
                    {
                        int longest = 0;
                        bool reached = false;
                        // On commit, this employee's run is computed, stored through SetCount, and
                        // then tally.Entries is scanned for a run that reaches Limit or for the
                        // longest one.
                        if (commit)
                        {
                            int run = rule.LongestRun(context, true, rule.Limit);
                            tally.SetCount(context, run);
                            reached = Tolerance.IsGreaterOrEqual(run, rule.Limit);
                            if (!reached)
                            {
                                foreach (AssignmentTally.TallyEntry entry in tally.Entries)
                                {
                                    if (Tolerance.IsGreaterOrEqual(entry.Count, rule.Limit))
                                    {
                                        reached = true;
                                        break;
                                    }
                                    if (entry.Count > longest)
                                    {
                                        longest = entry.Count;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without commit, the stored entries are read while skipping this
                            // employee's own entry, which may be out of date, and this employee's
                            // fresh run is computed afterwards.
                            foreach (AssignmentTally.TallyEntry entry in tally.Entries)
                            {
                                if (entry.Roster.Employee.Id != context.Employee.Id)
                                {
                                    if (Tolerance.IsGreaterOrEqual(entry.Count, rule.Limit))
                                    {
                                        reached = true;
                                        break;
                                    }
                                    if (entry.Count > longest)
                                    {
                                        longest = entry.Count;
                                    }
                                }
                            }
                            if (!reached)
                            {
                                // For example Limit 4, best run among other employees 2, this
                                // employee's run 3: not reached, longest becomes 3, and the
                                // penalty is ApplyWeight(1).
                                int run = rule.LongestRun(context, true, rule.Limit);
                                if (Tolerance.IsGreaterOrEqual(run, rule.Limit))
                                {
                                    reached = true;
                                }
                                else if (run > longest)
                                {
                                    longest = run;
                                }
                            }
                        }
                        if (!reached)
                        {
                            penalty = rule.ApplyWeight(rule.Limit - longest);
                        }
                    }
                    else
                    {
                        // Max rule: the longest run is the larger of this employee's fresh run and
                        // every other employee's stored count.
                        int run = rule.LongestRun(context, false, 0.0);
                        int longest = 0;
                        if (run > longest)
                        {
                            longest = run;
                        }
                        if (commit)
                        {
                            tally.SetCount(context, run);
                        }
                        foreach (AssignmentTally.TallyEntry entry in tally.Entries)
                        {
                            if (entry.Roster.Employee.Id != context.Employee.Id && entry.Count > longest)
                            {
                                longest = entry.Count;
                            }
                        }
                        // For example Limit 5, this employee's run 7 and another's 6 give longest
                        // 7 and penalty ApplyWeight(2).
                        if (Tolerance.IsGreater(longest, rule.Limit))
                        {
                            penalty = rule.ApplyWeight(longest - rule.Limit);
                        }
                    }
                    // The change is measured against the tally's committed TotalWeight, which is
                    // overwritten only on commit.
                    total += penalty - tally.TotalWeight;
                    if (commit)
                    {
                        tally.TotalWeight = penalty;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Sums the currently stored penalties, not changes, of everything the given tasks touch
        /// for this employee: demand values over slots startSlot to endSlot inclusive, index-span
        /// and consecutive terms over the same slots, and day-span terms from the day of startSlot
        /// to the day of endSlot. Rule terms are deduped with a fresh stamp across all the tasks.
        /// Demand values have no stamp, so each task adds the values of its own pattern groups.
        /// Nothing is recomputed or written apart from the stamps.
        /// </summary>
        internal double EvaluateRange(EvaluationContext context, int startSlot, int endSlot, Task2[] tasks)
        {
            // Both ends go through DayOfSlot, so a range crossing midnight covers both days'
            // day-span terms.
            int firstDay = GetProblem().DayOfSlot(startSlot);
            int lastDay = GetProblem().DayOfSlot(endSlot);
            double total = 0.0;
            NextStamp();
            for (int i = 0; i < tasks.Length; i++)
            {
                int task = tasks[i].Index;
                PatternGroup[] groups = context.Employee.TaskPatterns[task];
                if (groups != null)
                {
                    for (int j = 0; j < groups.Length; j++)
                    {
                        PatternGroup group = groups[j];
                        Results results = DemandRows[group.Index];
                        for (int slot = startSlot; slot <= endSlot; slot++)
                        {
                            WeightedCost[] costs = group.Slots[slot];
                            if (costs == null)
                            {
                                continue;
                            }
                            double[] values = results.Values[slot];
                            for (int k = 0; k < costs.Length; k++)
                            {
                                // Adds every stored demand penalty in the slot, whether or not it
                                // is currently non-zero.
                                total += values[k];
                            }
                        }
                    }
                }
                if (context.IndexSpanEvaluations != null)
                {
                    Evaluation[][] evaluations = context.IndexSpanEvaluations[task];
                    if (evaluations != null)
                    {
                        for (int slot = startSlot; slot <= endSlot; slot++)
                        {
                            Evaluation[] row = evaluations[slot];
                            if (row == null)
                            {
                                continue;
                            }
                            for (int k = 0; k < row.Length; k++)
                            {
                                Evaluation evaluation = row[k];
                                if (evaluation.Stamp != evaluationStamp)
                                {
                                    evaluation.Stamp = evaluationStamp;
                                    total += evaluation.Cost;
                                }
                            }
                        }
                    }
                }
                if (context.DayPenalties != null)
                {
                    ConstraintPenalty[][] penalties = context.DayPenalties[task];
                    if (penalties != null)
                    {
                        for (int day = firstDay; day <= lastDay; day++)
                        {
                            ConstraintPenalty[] row = penalties[day];
                            if (row == null)
                            {
                                continue;
                            }
                            for (int k = 0; k < row.Length; k++)
                            {
                                ConstraintPenalty entry = row[k];
                                if (entry.Stamp != evaluationStamp)
                                {
                                    entry.Stamp = evaluationStamp;
                                    total += entry.Penalty;
                                }
                            }
                        }
                    }
                }
                if (context.ConsecutiveTallies == null)
                {
                    continue;
                }
                AssignmentTally[][] tallies = context.ConsecutiveTallies[task];
                if (tallies == null)
                {
                    continue;
                }
                for (int slot = startSlot; slot <= endSlot; slot++)
                {
                    AssignmentTally[] row = tallies[slot];
                    if (row == null)
                    {
                        continue;
                    }
                    for (int k = 0; k < row.Length; k++)
                    {
                        AssignmentTally tally = row[k];
                        if (tally.Stamp != evaluationStamp)
                        {
                            tally.Stamp = evaluationStamp;
                            total += tally.TotalWeight;
                        }
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Copies committed penalty state from another instance built from the same problem: term
        /// costs and penalties, consecutive entries with their TotalWeight, demand Values and
        /// SecondaryCost. Terms and rows are matched by array position, which holds because both
        /// instances index the same rule and pattern arrays. Measured values, ledger Hours, slots
        /// and PrimaryCost are not copied.
        /// </summary>
        internal void CopyStateFrom(Schedule2 other)
        {
            if (HasIndexSpanTerms)
            {
                for (int i = 0; i < IndexSpanTerms.Length; i++)
                {
                    Evaluation target = IndexSpanTerms[i];
                    Evaluation source = other.IndexSpanTerms[i];
                    target.Cost = source.Cost;
                }
            }
            if (HasDaySpanTerms)
            {
                for (int j = 0; j < DaySpanTerms.Length; j++)
                {
                    ConstraintPenalty target = DaySpanTerms[j];
                    ConstraintPenalty source = other.DaySpanTerms[j];
                    target.Penalty = source.Penalty;
                }
            }
            if (HasConsecutiveTerms)
            {
                for (int k = 0; k < ConsecutiveTerms.Length; k++)
                {
                    AssignmentTally target = ConsecutiveTerms[k];
                    AssignmentTally source = other.ConsecutiveTerms[k];
                    // Entries are rebuilt rather than shared, and each one is re-bound to this
                    // instance's context with the same employee id, so later SetCount calls here
                    // do not change the source's tallies.
                    target.Entries = new List<AssignmentTally.TallyEntry>(source.Entries.Count);
                    foreach (AssignmentTally.TallyEntry entry in source.Entries)
                    {
                        AssignmentTally.TallyEntry copy = new AssignmentTally.TallyEntry(FindEmployee(entry.Roster.Employee.Id), entry.Count);
                        target.Entries.Add(copy);
                    }
                    target.TotalWeight = source.TotalWeight;
                }
            }
            for (int m = 0; m < GetProblem().Constraints.Patterns.Length; m++)
            {
                Results target = DemandRows[m];
                Results source = other.DemandRows[m];
                // Values[slot] is null where the group has no costs; this copy expects the target
                // row to be non-null wherever the source row is.
                for (int slot = 0; slot < source.Values.Length; slot++)
                {
                    double[] values = source.Values[slot];
                    if (values != null)
                    {
                        for (int n = 0; n < values.Length; n++)
                        {
                            target.Values[slot][n] = source.Values[slot][n];
                        }
                    }
                }
            }
            SecondaryCost = other.SecondaryCost;
        }

        /// <summary>
        /// Rebuilds every rule-term and demand penalty from current Measured values, run lengths
        /// and ledger Hours, stores each one as the committed value, and writes their sum to
        /// SecondaryCost. Evaluate calls with commit adjust these stored values one term at a time.
        /// </summary>
        internal void ComputeCosts()
        {
            double total = 0.0;
            if (HasIndexSpanTerms)
            {
                for (int i = 0; i < IndexSpanTerms.Length; i++)
                {
                    Evaluation evaluation = IndexSpanTerms[i];
                    IndexSpanConstraint rule = evaluation.Source;
                    double penalty;
                    if (rule.Objective == LimitKind.Min)
                    {
                        penalty = 0.0;
                        if (Tolerance.IsGreater(rule.Limit, evaluation.Measured))
                        {
                            penalty = rule.ApplyWeight(rule.Limit - evaluation.Measured);
                            total += penalty;
                        }
                        evaluation.Cost = penalty;
                        continue;
                    }
                    penalty = 0.0;
                    double limit = rule.Limit;
                    // Unlike the demand check, span-rule Max limits here count as active when they
                    // are at least 0 within tolerance.
                    if (Tolerance.IsGreaterOrEqual(limit, 0.0) && Tolerance.IsLess(limit, evaluation.Measured))
                    {
                        penalty = rule.ApplyWeight(evaluation.Measured - limit);
                        total += penalty;
                    }
                    evaluation.Cost = penalty;
                }
            }
            if (HasDaySpanTerms)
            {
                for (int j = 0; j < DaySpanTerms.Length; j++)
                {
                    ConstraintPenalty entry = DaySpanTerms[j];
                    DaySpanConstraint rule = entry.Constraint;
                    double penalty;
                    if (rule.Objective == LimitKind.Min)
                    {
                        penalty = 0.0;
                        if (Tolerance.IsGreater(rule.Limit, entry.Measured))
                        {
                            penalty = rule.ApplyWeight(rule.Limit - entry.Measured);
                            total += penalty;
                        }
                        entry.Penalty = penalty;
                        continue;
                    }
                    penalty = 0.0;
                    double limit = rule.Limit;
                    if (Tolerance.IsGreaterOrEqual(limit, 0.0) && Tolerance.IsLess(limit, entry.Measured))
                    {
                        penalty = rule.ApplyWeight(entry.Measured - limit);
                        total += penalty;
                    }
                    entry.Penalty = penalty;
                }
            }
            if (HasConsecutiveTerms)
            {
                for (int k = 0; k < ConsecutiveTerms.Length; k++)
                {
                    AssignmentTally tally = ConsecutiveTerms[k];
                    ConsecutiveTasksConstraint rule = tally.Constraint;
                    // Tally entries are rebuilt from scratch on every call.
                    tally.Entries.Clear();
                    double penalty = 0.0;
                    if (rule.Objective == LimitKind.Min)
                    {
                        int longest = 0;
                        for (int e = 0; e < Employees.Length; e++)
                        {
                            EvaluationContext context = Employees[e];
                            // An employee's run counts only when rule.IsSatisfied accepts the
                            // employee and the rule applies to it; the lookup uses Employee.Index,
                            // which does not change when the Employees array is sorted.
                            int run = (rule.IsSatisfied(context.Employee) && GetProblem().ConsecutiveRuleApplies[context.Employee.Index][k] ? rule.LongestRun(context, true, rule.Limit) : 0);
                            // For a Min rule every employee with a positive run is recorded. For
                            // example Limit 3 with runs 0, 2 and 1 records two entries, longest is
                            // 2, and the penalty is ApplyWeight(1).
                            if (run > 0)
                            {
                                tally.Entries.Add(new AssignmentTally.TallyEntry(context, run));
                                if (run > longest)
                                {
                                    longest = run;
                                }
                            }
                        }
                        if (Tolerance.IsLess(longest, rule.Limit))
                        {
                            penalty = rule.ApplyWeight(rule.Limit - longest);
                        }
                    }
                    else
                    {
                        int longest = 0;
                        for (int e = 0; e < Employees.Length; e++)
                        {
                            EvaluationContext context = Employees[e];
                            int run = (rule.IsSatisfied(context.Employee) && GetProblem().ConsecutiveRuleApplies[context.Employee.Index][k] ? rule.LongestRun(context, false, 0.0) : 0);
                            if (run > longest)
                            {
                                longest = run;
                            }
                            // For a Max rule, entries are kept only for runs above Limit, while
                            // longest still covers everyone. For example Limit 4 with runs 5 and 3
                            // records one entry of 5 and gives ApplyWeight(1).
                            if (run > 0 && Tolerance.IsGreater(run, rule.Limit))
                            {
                                tally.Entries.Add(new AssignmentTally.TallyEntry(context, run));
                            }
                        }
                        if (Tolerance.IsGreater(longest, rule.Limit))
                        {
                            penalty = rule.ApplyWeight(longest - rule.Limit);
                        }
                    }
                    tally.TotalWeight = penalty;
                    total += penalty;
                }
            }
            for (int n = 0; n < GetProblem().Constraints.Patterns.Length; n++)
            {
                PatternGroup group = GetProblem().Constraints.Patterns[n];
                Results results = DemandRows[n];
                // The loop runs over the ledger's slot count and indexes the group's Slots and the
                // row's Values with the same slot, so all three must be at least that long.
                double[] hours = results.State.Hours;
                for (int slot = 0; slot < hours.Length; slot++)
                {
                    WeightedCost[] costs = group.Slots[slot];
                    if (costs == null)
                    {
                        continue;
                    }
                    for (int c = 0; c < costs.Length; c++)
                    {
                        WeightedCost cost = costs[c];
                        double actual = hours[slot];
                        double value = cost.Value;
                        if (cost.Objective == LimitKind.Min)
                        {
                            double shortfall = 0.0;
                            if (Tolerance.IsGreater(value, actual))
                            {
                                shortfall = cost.Cost(value - actual);
                                total += shortfall;
                            }
                            // Zero is stored explicitly when there is no shortfall, so values from
                            // an earlier state do not linger.
                            results.Values[slot][c] = shortfall;
                        }
                        else
                        {
                            double excess = 0.0;
                            if (value > Tolerance.NegativeEpsilon && Tolerance.IsLess(value, actual))
                            {
                                excess = cost.Cost(actual - value);
                                total += excess;
                            }
                            results.Values[slot][c] = excess;
                        }
                    }
                }
            }
            SecondaryCost = total;
        }

        /// <summary>
        /// Splits the stored committed penalties into a Min-objective total (first) and a
        /// Max-objective total (second) without recomputing anything. Right after ComputeCosts,
        /// with no later commits, first plus second equals SecondaryCost up to rounding, because
        /// both walk the same terms under the same flags.
        /// </summary>
        internal Pair<double, double> ComputeCostPair()
        {
            double minimumTotal = 0.0;
            double maximumTotal = 0.0;
            if (HasIndexSpanTerms)
            {
                for (int i = 0; i < IndexSpanTerms.Length; i++)
                {
                    Evaluation evaluation = IndexSpanTerms[i];
                    if (evaluation.Source.Objective == LimitKind.Min)
                    {
                        minimumTotal += evaluation.Cost;
                    }
                    else
                    {
                        maximumTotal += evaluation.Cost;
                    }
                }
            }
            if (HasDaySpanTerms)
            {
                for (int j = 0; j < DaySpanTerms.Length; j++)
                {
                    ConstraintPenalty entry = DaySpanTerms[j];
                    if (entry.Constraint.Objective == LimitKind.Min)
                    {
                        minimumTotal += entry.Penalty;
                    }
                    else
                    {
                        maximumTotal += entry.Penalty;
                    }
                }
            }
            if (HasConsecutiveTerms)
            {
                for (int k = 0; k < ConsecutiveTerms.Length; k++)
                {
                    AssignmentTally tally = ConsecutiveTerms[k];
                    if (tally.Constraint.Objective == LimitKind.Min)
                    {
                        minimumTotal += tally.TotalWeight;
                    }
                    else
                    {
                        maximumTotal += tally.TotalWeight;
                    }
                }
            }
            for (int n = 0; n < GetProblem().Constraints.Patterns.Length; n++)
            {
                PatternGroup group = GetProblem().Constraints.Patterns[n];
                Results results = DemandRows[n];
                double[] hours = results.State.Hours;
                for (int slot = 0; slot < hours.Length; slot++)
                {
                    WeightedCost[] costs = group.Slots[slot];
                    if (costs == null)
                    {
                        continue;
                    }
                    for (int c = 0; c < costs.Length; c++)
                    {
                        if (costs[c].Objective == LimitKind.Min)
                        {
                            minimumTotal += results.Values[slot][c];
                        }
                        else
                        {
                            maximumTotal += results.Values[slot][c];
                        }
                    }
                }
            }
            return new Pair<double, double>(minimumTotal, maximumTotal);
        }

        /// <summary>
        /// For each employee, writes one Shift element per day that has a shift: optional
        /// ExternalID and BreakDefID attributes, then Day and Start, then the tasks of each
        /// segment. Between consecutive segments a "-" task covers the gap. Lengths are in minutes,
        /// computed as slot count times SlotMinutes.
        /// </summary>
        internal void WriteEmployees(TextWriter writer)
        {
            double slotMinutes = GetProblem().SlotMinutes;
            int breakIndex = GetProblem().BreakTask.Index;
            foreach (EvaluationContext context in Employees)
            {
                writer.Write("<Employee ID=\"" + context.Employee.Id + "\">");
                for (int day = 0; day < GetProblem().DayCount; day++)
                {
                    Sequence shift = context.Shifts[day];
                    if (shift == null)
                    {
                        continue;
                    }
                    int startSlot = shift.Start();
                    DateTime start = GetProblem().GetSlotTime(startSlot);
                    writer.Write("<Shift");
                    if (shift.Label != null)
                    {
                        writer.Write(" ExternalID=\"" + shift.Label + "\"");
                    }
                    // Only labelled break patterns add text, but a comma follows every segment
                    // except the last, so labels A, none and B give "A,,B". If no segment is
                    // labelled, the attribute is left out entirely.
                    StringBuilder breakDefIds = new StringBuilder();
                    bool hasBreakDefinition = false;
                    for (int k = 0; k < shift.Segments.Count; k++)
                    {
                        Block block = shift.Segments[k];
                        // Rebuilds the segment's assignments from the roster's slots before they are
                        // written here and in WriteTask.
                        block.Fill(context.Slots, block.Start, block.Start + block.Length, breakIndex);
                        if (block.Pattern != null && block.Pattern.Label != null)
                        {
                            breakDefIds.Append(block.Pattern.Label);
                            hasBreakDefinition = true;
                        }
                        if (k + 1 < shift.Segments.Count)
                        {
                            breakDefIds.Append(",");
                        }
                    }
                    if (hasBreakDefinition)
                    {
                        writer.Write(" BreakDefID=\"" + breakDefIds.ToString() + "\"");
                    }
                    writer.Write(">");
                    writer.Write("<Day>" + day + "</Day><Start>" + start.ToString(ScheduleXmlLoader.TimeFormat) + "</Start>");
                    for (int m = 0; m < shift.Segments.Count; m++)
                    {
                        Block block = shift.Segments[m];
                        // Counts break tasks within the segment, so the n-th break is matched to
                        // block.Pattern.Segments[n] in WriteTask.
                        int breakNumber = 0;
                        for (int n = 0; n < block.Assignments.Count; n++)
                        {
                            Assignment assignment = block.Assignments[n];
                            string preTaskId = null;
                            double preTaskLength = 0.0;
                            string postTaskId = null;
                            double postTaskLength = 0.0;
                            // Pre-dependent tasks are written only on a segment's first
                            // assignment, and post-dependent tasks only on its last. Both apply
                            // only in Normal mode and only when the link's cost is positive.
                            if (context.Employee.DependentTasks != null && shift.Mode == CoverMode.Normal && n == 0)
                            {
                                TaskLink link = context.Employee.DependentTasks.FindTask(assignment.TaskIndex);
                                if (link != null && link.MinutesBefore > 0.0)
                                {
                                    preTaskId = link.TaskIdBefore;
                                    preTaskLength = link.MinutesBefore;
                                }
                            }
                            if (context.Employee.DependentTasks != null && shift.Mode == CoverMode.Normal && n == block.Assignments.Count - 1)
                            {
                                TaskLink link = context.Employee.DependentTasks.FindTask(assignment.TaskIndex);
                                if (link != null && link.MinutesAfter > 0.0)
                                {
                                    postTaskId = link.TaskIdAfter;
                                    postTaskLength = link.MinutesAfter;
                                }
                            }
                            // Length in minutes, for example 3 slots at 15 SlotMinutes give 45.
                            WriteTask(writer, assignment.TaskIndex, breakIndex, assignment.Length * slotMinutes, breakNumber, block, preTaskId, preTaskLength, postTaskId, postTaskLength);
                            if (assignment.TaskIndex == breakIndex)
                            {
                                breakNumber++;
                            }
                        }
                        if (m + 1 < shift.Segments.Count)
                        {
                            Block next = shift.Segments[m + 1];
                            // The idle gap runs from the end of this segment to the start of the
                            // next. For example a block at slot 8 of length 4 ends at 12, so a
                            // next block at 14 leaves 2 slots.
                            int gap = next.Start - (block.Start + block.Length);
                            WriteTask(writer, NoneIndex, breakIndex, gap * slotMinutes, breakNumber, block, null, 0.0, null, 0.0);
                        }
                    }
                    writer.Write("</Shift>");
                }
                writer.Write("</Employee>");
            }
        }

        /// <summary>
        /// Writes one Task element. WorkLength is "0" for the no-task gap, the matching break
        /// pattern segment's Work for a break, and the full length for any other task. A break
        /// without a pattern, or past the pattern's segment count, logs a warning and falls back to
        /// the full length.
        /// </summary>
        private void WriteTask(TextWriter writer, int task, int breakIndex, double length, int breakNumber, Block block, string preTaskId, double preTaskLength, string postTaskId, double postTaskLength)
        {
            string lengthText = Schedule.FormatNumber(length);
            string workLength;
            if (task == NoneIndex)
            {
                workLength = "0";
            }
            else if (task == breakIndex)
            {
                if (block.Pattern != null && breakNumber < block.Pattern.Segments.Length)
                {
                    workLength = Schedule.FormatNumber(block.Pattern.Segments[breakNumber].Work);
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Break in shift does not match assigned break definition.");
                    workLength = lengthText;
                }
            }
            else
            {
                workLength = lengthText;
            }
            // The no-task marker has no Task object, so "-" stands in for its id.
            string taskId = ((task == NoneIndex) ? "-" : GetProblem().GetTask(task).Id);
            writer.Write("<Task WorkLength=\"" + workLength + "\"");
            if (preTaskId != null)
            {
                writer.Write(" preDependentTaskID=\"" + preTaskId + "\" preDependentTaskLength=\"" + Schedule.FormatNumber(preTaskLength) + "\"");
            }
            if (postTaskId != null)
            {
                writer.Write(" postDependentTaskID=\"" + postTaskId + "\" postDependentTaskLength=\"" + Schedule.FormatNumber(postTaskLength) + "\"");
            }
            writer.Write("><ID>" + taskId + "</ID><Length>" + lengthText + "</Length></Task>");
        }

        /// <summary>
        /// Wraps the employee output in a Solution root after an XML declaration; with format true
        /// the whole text goes through DurationFormatter.IndentXml before being returned.
        /// </summary>
        internal string ExportXml(bool format)
        {
            StringWriter stringWriter = new StringWriter();
            stringWriter.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + "<Solution xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"Solution.xsd\">");
            WriteEmployees(stringWriter);
            stringWriter.Write("</Solution>");
            if (format)
            {
                return DurationFormatter.IndentXml(stringWriter.ToString());
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Reorders Employees with EvaluationContext.Compare and renumbers Index so that
        /// Employees[i].Index == i again; the id lookup stays valid because it does not depend on
        /// position.
        /// </summary>
        internal void SortEmployeesByComparer()
        {
            Array.Sort(Employees, EvaluationContext.Compare);
            for (int i = 0; i < Employees.Length; i++)
            {
                Employees[i].Index = i;
            }
        }

        /// <summary>
        /// Same renumbering after sorting with the contexts' default ordering.
        /// </summary>
        internal void SortEmployees()
        {
            Array.Sort(Employees);
            for (int i = 0; i < Employees.Length; i++)
            {
                Employees[i].Index = i;
            }
        }

        /// <summary>
        /// Refreshes every employee, then rebuilds all rule and demand penalties; PrimaryCost is
        /// not recomputed here.
        /// </summary>
        internal void RefreshEmployees()
        {
            for (int i = 0; i < Employees.Length; i++)
            {
                Employees[i].Refresh();
            }
            ComputeCosts();
        }

        /// <summary>
        /// The constructor already scores the empty roster. RestoreFrom then copies the source's
        /// inputs but not its stored penalties, so costs and penalties are evaluated again before
        /// the lock flag is copied.
        /// </summary>
        internal Schedule2 Clone()
        {
            Schedule2 copy = new Schedule2(GetProblem());
            copy.RestoreFrom(this);
            copy.EvaluateCosts();
            copy.EvaluateAllPenalties();
            copy.SetLocked(IsLocked());
            return copy;
        }

        /// <summary>
        /// Copies the source's roster into this instance: slots, break lists, deep-copied shifts,
        /// ledger Hours by position, and span-rule Measured values. It then clears and re-adds
        /// every shift type. Employees are matched by id, and an employee missing here is skipped.
        /// Stored penalties are not copied; Clone rebuilds them afterwards.
        /// </summary>
        internal void RestoreFrom(Schedule2 source)
        {
            for (int i = 0; i < source.Employees.Length; i++)
            {
                EvaluationContext original = source.Employees[i];
                EvaluationContext target = FindEmployee(original.Employee.Id);
                if (target == null)
                {
                    continue;
                }
                for (int j = 0; j < original.Slots.Length; j++)
                {
                    // Element-wise copy, so target.Slots must be at least as long as the source's.
                    target.Slots[j] = original.Slots[j];
                }
                if (target.HasSpanningBreaks)
                {
                    for (int k = 0; k < original.BreakAssignments.Length; k++)
                    {
                        List<Assignment> list = original.BreakAssignments[k];
                        target.BreakAssignments[k].Clear();
                        foreach (Assignment item in list)
                        {
                            // Break assignments are cloned one by one, so editing one instance's
                            // breaks does not change the other's.
                            target.BreakAssignments[k].Add(item.Clone());
                        }
                    }
                }
                for (int day = 0; day < GetProblem().DayCount; day++)
                {
                    if (original.Shifts[day] == null)
                    {
                        target.Shifts[day] = null;
                    }
                    else
                    {
                        // Shifts are cloned rather than shared, and a day without a source shift
                        // is cleared here too.
                        target.Shifts[day] = original.Shifts[day].Clone();
                    }
                }
            }
            if (source.SharedLedgers != null)
            {
                for (int n = 0; n < source.SharedLedgers.Length; n++)
                {
                    double[] sourceHours = source.SharedLedgers[n].Hours;
                    double[] targetHours = SharedLedgers[n].Hours;
                    for (int slot = 0; slot < sourceHours.Length; slot++)
                    {
                        targetHours[slot] = sourceHours[slot];
                    }
                }
            }
            if (HasIndexSpanTerms)
            {
                for (int n = 0; n < IndexSpanTerms.Length; n++)
                {
                    IndexSpanTerms[n].Measured = source.IndexSpanTerms[n].Measured;
                }
            }
            if (HasDaySpanTerms)
            {
                for (int n = 0; n < DaySpanTerms.Length; n++)
                {
                    DaySpanTerms[n].Measured = source.DaySpanTerms[n].Measured;
                }
            }
            // Runs after the loops above, so every employee's shift types are cleared before the
            // source's are added back and no type is added twice.
            ResetAssignments();
            for (int i = 0; i < source.Employees.Length; i++)
            {
                EvaluationContext original = source.Employees[i];
                EvaluationContext target = FindEmployee(original.Employee.Id);
                if (target == null)
                {
                    continue;
                }
                for (int day = 0; day < source.GetProblem().DayCount; day++)
                {
                    if (original.ShiftTypes[day].Count != 0)
                    {
                        // A new list is built from the source's day entries, so the two instances
                        // do not share it.
                        DaySlot dayShiftType = new DaySlot(new List<int>(original.ShiftTypes[day]));
                        AddAssignments(target, new DaySlot[1] { dayShiftType }, day);
                    }
                }
            }
        }

        /// <summary>
        /// Clears shift types for every employee over all days, calling the removal hook for each
        /// one first.
        /// </summary>
        internal void ResetAssignments()
        {
            for (int i = 0; i < Employees.Length; i++)
            {
                ClearRange(Employees[i], 0, GetProblem().DayCount);
            }
        }

        /// <summary>
        /// Entry i of dayShiftTypes applies to day firstDay + i. Entries with IsSet equal to 0 are skipped.
        /// </summary>
        internal void AddAssignments(EvaluationContext context, DaySlot[] dayShiftTypes, int firstDay)
        {
            for (int i = 0; i < dayShiftTypes.Length; i++)
            {
                DaySlot dayShiftType = dayShiftTypes[i];
                if (dayShiftType.IsSet != 0)
                {
                    int day = firstDay + i;
                    int shiftType = dayShiftType.Index;
                    // Shift types go into a list, so adding the same type twice keeps both copies.
                    context.ShiftTypes[day].Add(shiftType);
                    OnAssignmentAdded(context, shiftType, day);
                }
            }
        }

        /// <summary>
        /// Mirrors AddAssignments, but the start day comes before the array. List.Remove drops only
        /// the first matching type and does nothing when the type is absent.
        /// </summary>
        internal void RemoveAssignments(EvaluationContext context, int firstDay, DaySlot[] dayShiftTypes)
        {
            for (int i = 0; i < dayShiftTypes.Length; i++)
            {
                int day = firstDay + i;
                DaySlot dayShiftType = dayShiftTypes[i];
                if (dayShiftType.IsSet != 0)
                {
                    int shiftType = dayShiftType.Index;
                    context.ShiftTypes[day].Remove(shiftType);
                    OnAssignmentRemoved(context, day, shiftType);
                }
            }
        }

        /// <summary>
        /// dayCount counts days from firstDay, so the range ends at day firstDay + dayCount - 1.
        /// Each type is reported as removed before the day's list is cleared.
        /// </summary>
        internal void ClearRange(EvaluationContext context, int firstDay, int dayCount)
        {
            for (int i = 0; i < dayCount; i++)
            {
                int day = firstDay + i;
                if (context.ShiftTypes[day].Count == 0)
                {
                    continue;
                }
                for (int j = 0; j < context.ShiftTypes[day].Count; j++)
                {
                    OnAssignmentRemoved(context, day, context.ShiftTypes[day][j]);
                }
                context.ShiftTypes[day].Clear();
            }
        }

        /// <summary>
        /// Recomputes each employee's Penalty, stores their sum in PrimaryPenalty, resets
        /// SecondaryPenalty and returns the combined total.
        /// </summary>
        internal double EvaluateAllPenalties()
        {
            double total = 0.0;
            for (int i = 0; i < Employees.Length; i++)
            {
                EvaluationContext context = Employees[i];
                context.Penalty = context.ComputePenalty();
                total += context.Penalty;
            }
            PrimaryPenalty = total;
            ResetSecondaryPenalty();
            return PenaltyTotal();
        }

        private void OnAssignmentAdded(EvaluationContext context, int shiftType, int day)
        {
        }

        private void OnAssignmentRemoved(EvaluationContext context, int day, int shiftType)
        {
        }

        internal double EvaluatePlaceholder(DaySlot[] slots, int firstDay, EvaluationContext context, bool commit)
        {
            return 0.0;
        }

        internal void ResetSecondaryPenalty()
        {
            SecondaryPenalty = 0.0;
        }

        /// <summary>
        /// Full recomputation of costs and then penalties; the result equals GrandTotal right
        /// afterwards.
        /// </summary>
        internal double EvaluateFull()
        {
            return EvaluateCosts() + EvaluateAllPenalties();
        }

        /// <summary>
        /// Refreshes employees and rule penalties through RefreshEmployees, then recomputes
        /// employee penalties.
        /// </summary>
        internal void RefreshAndPenalize()
        {
            RefreshEmployees();
            EvaluateAllPenalties();
        }

        /// <summary>
        /// Same as EvaluateFull, except employee costs come from ComputeAvailableCost.
        /// </summary>
        internal void EvaluateAvailable()
        {
            EvaluateAvailableCosts();
            EvaluateAllPenalties();
        }

        internal double GrandTotal()
        {
            return CostTotal() + PenaltyTotal();
        }

        /// <summary>
        /// For every day without a shift, installs the employee's fixed shift, or the semi-fixed
        /// one when no fixed shift exists. Each segment's tasks are assigned, and then the shift
        /// and its shift type are recorded. Days that already hold a shift are left alone, so
        /// running this again does not assign the same day twice.
        /// </summary>
        internal void AssignFixedShifts()
        {
            foreach (EvaluationContext context in Employees)
            {
                for (int day = 0; day < GetProblem().DayCount; day++)
                {
                    if (context.Shifts[day] != null)
                    {
                        continue;
                    }
                    Sequence shift = ((context.Employee.FixedShifts[day] != null) ? context.Employee.FixedShifts[day] : context.Employee.SemiFixedShifts[day]);
                    if (shift == null)
                    {
                        continue;
                    }
                    foreach (Block segment in shift.Segments)
                    {
                        // Tasks are placed using the shift's own Day, while the shift is stored
                        // under the loop's day index.
                        context.AssignTasks(segment.Assignments, segment.Start, shift.Day);
                    }
                    context.Shifts[day] = shift;
                    DaySlot dayShiftType = shift.ShiftType;
                    // When the shift type cannot be assigned, only a warning is logged; the type
                    // is still added on the next line.
                    if (!context.CanAssignShiftType(day, dayShiftType))
                    {
                        ErrorLogger.WriteError("Warning: Unable to assign shift type in fixed shift to employee '" + context.Employee.Id + "'");
                    }
                    context.GetSolution().AddAssignments(context, new DaySlot[1] { dayShiftType }, day);
                }
            }
        }
    }
}
