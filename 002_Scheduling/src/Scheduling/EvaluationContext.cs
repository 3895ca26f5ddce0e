using System;
using System.Collections.Generic;
using ConstraintModel;

namespace Scheduling
{
    /// <summary>
    /// One employee's state within one roster (Schedule2): the shift and shift types of each day,
    /// the task in each slot, the cached state of each of the employee's constraints, and the
    /// employee's cost and penalty. Placing or removing tasks keeps the ledgers and measured
    /// amounts that Schedule2's evaluators read in step; each placed slot counts 1.
    /// </summary>
    internal class EvaluationContext : IComparable<EvaluationContext>
    {
        private readonly Schedule2 owner;
        internal readonly Employee Employee;
        /// <summary>
        /// Position in the roster's Employees array; Schedule2 rewrites it after every sort.
        /// </summary>
        internal int Index;
        /// <summary>
        /// The shift of each day, or null.
        /// </summary>
        internal Sequence[] Shifts;
        /// <summary>
        /// The shift types assigned on each day; never null.
        /// </summary>
        internal List<int>[] ShiftTypes;
        /// <summary>
        /// The task index held in each slot, or the roster's NoneIndex for a free slot.
        /// </summary>
        internal int[] Slots;
        /// <summary>
        /// One list per day, allocated by Schedule2 only when the employee has day rules measured by
        /// shift end.
        /// </summary>
        internal List<Assignment>[] BreakAssignments;
        internal bool HasSpanningBreaks;
        /// <summary>
        /// Per task, the shared coverage ledgers the task adds to (null when none).
        /// </summary>
        internal DayState[][] DayStates;
        /// <summary>
        /// Per task and slot, the slot-range rule terms (null when the employee has none).
        /// </summary>
        internal Evaluation[][][] IndexSpanEvaluations;
        /// <summary>
        /// Per task and day, the day-range rule terms (null when the employee has none).
        /// </summary>
        internal ConstraintPenalty[][][] DayPenalties;
        /// <summary>
        /// Per task and slot, the consecutive-run rule terms (null when the employee has none).
        /// </summary>
        internal AssignmentTally[][][] ConsecutiveTallies;
        internal double Cost;
        /// <summary>
        /// Cost that ConstraintReport adds to Cost. Nothing in the library sets it, so it is 0.
        /// </summary>
        internal double ExtraCost;
        internal double Penalty;
        internal WorkloadTracker Workload;
        internal ShiftStartTimeState StartTimeState;
        internal ShiftWorkTimeState WorkTimeState;
        internal EvaluationState MinRestState;
        internal LayerSet SequenceLayers;
        internal CostState RequestCosts;
        internal CostState DependentTaskCosts;
        internal CostState EndTimeCosts;
        internal CostState ShiftLengthCosts;
        internal CostState TaskLengthCosts;
        internal CostState WeightedValidTaskCosts;

        /// <summary>
        /// Starts with no shifts and every slot free. The rule tables are filled in afterwards by
        /// Schedule2; each of the employee's constraints gets its own cached state here.
        /// </summary>
        internal EvaluationContext(Schedule2 owner, Employee employee)
        {
            this.owner = owner;
            this.Employee = employee;
            Schedule schedule = owner.GetProblem();
            this.Shifts = new Sequence[schedule.DayCount];
            this.ShiftTypes = new List<int>[schedule.DayCount];
            for (int day = 0; day < this.ShiftTypes.Length; day++)
            {
                this.ShiftTypes[day] = new List<int>();
            }
            this.Slots = new int[schedule.SlotCount];
            for (int slot = 0; slot < this.Slots.Length; slot++)
            {
                this.Slots[slot] = owner.NoneIndex;
            }
            foreach (ConstraintCostBase constraint in employee.Constraints)
            {
                CreateState(constraint, schedule);
            }
            foreach (ConstraintCostBase constraint in employee.ExtraConstraints())
            {
                CreateState(constraint, schedule);
            }
        }

        private void CreateState(ConstraintCostBase constraint, Schedule schedule)
        {
            if (constraint is global::Constraints.WorkloadConstraint workload)
            {
                this.Workload = new WorkloadTracker(workload.Rules);
            }
            else if (constraint is global::Constraints.ShiftStartTimeRule startTime)
            {
                this.StartTimeState = new ShiftStartTimeState(startTime);
            }
            else if (constraint is global::Constraints.ShiftWorkTimeRule workTime)
            {
                this.WorkTimeState = new ShiftWorkTimeState(workTime.WorkTimeConstraints);
            }
            else if (constraint is global::Constraints.MinRestInPeriodConstraint minRest)
            {
                this.MinRestState = new EvaluationState(minRest.constraints);
            }
            else if (constraint is global::Constraints.SequenceRequests sequences)
            {
                this.SequenceLayers = new LayerSet(schedule, sequences);
            }
            else if (constraint is global::Constraints.ShiftRequests)
            {
                this.RequestCosts = new CostState(schedule);
            }
            else if (constraint is global::Constraints.DependentTasksConstraint)
            {
                this.DependentTaskCosts = new CostState(schedule);
            }
            else if (constraint is global::Constraints.ShiftEndTimeConstraint)
            {
                this.EndTimeCosts = new CostState(schedule);
            }
            else if (constraint is global::Constraints.ShiftLengthConstraint)
            {
                this.ShiftLengthCosts = new CostState(schedule);
            }
            else if (constraint is global::Constraints.TaskLengthRule)
            {
                this.TaskLengthCosts = new CostState(schedule);
            }
            else if (constraint is global::Constraints.WeightedValidTasks)
            {
                this.WeightedValidTaskCosts = new CostState(schedule);
            }
        }

        /// <summary>
        /// The roster this context belongs to.
        /// </summary>
        internal Schedule2 GetSolution()
        {
            return this.owner;
        }

        internal int ShiftTypeCount(int day)
        {
            return this.ShiftTypes[day].Count;
        }

        /// <summary>
        /// The sum of the costs of the employee's constraints. Each one scores every day and
        /// commits, so this also brings every cached state in step with the roster.
        /// </summary>
        internal double ComputeCost()
        {
            double total = 0.0;
            foreach (ConstraintCostBase constraint in this.Employee.Constraints)
            {
                total += constraint.ComputeCost(this);
            }
            foreach (ConstraintCostBase constraint in this.Employee.ExtraConstraints())
            {
                total += constraint.ComputeCost(this);
            }
            return total;
        }

        /// <summary>
        /// The same sum as ComputeCost, scored over every day without commit, so the cached
        /// states are left as they are.
        /// </summary>
        internal double ComputeAvailableCost()
        {
            int lastDay = this.owner.GetProblem().DayCount - 1;
            double total = 0.0;
            foreach (ConstraintCostBase constraint in this.Employee.Constraints)
            {
                total += constraint.ComputeCostRange(this, 0, lastDay, false);
            }
            foreach (ConstraintCostBase constraint in this.Employee.ExtraConstraints())
            {
                total += constraint.ComputeCostRange(this, 0, lastDay, false);
            }
            return total;
        }

        /// <summary>
        /// The employee's constraints are all priced in Cost, so no penalty is left to add here;
        /// returning 0 keeps the roster total from counting them twice.
        /// </summary>
        internal double ComputePenalty()
        {
            return 0.0;
        }

        /// <summary>
        /// Places the assignments back to back from startSlot for the shift of the given day:
        /// writes their tasks into Slots and adds each slot to the task's ledgers and measured rule
        /// amounts. Shifts and ShiftTypes are left to the caller.
        /// </summary>
        internal void AssignTasks(List<Assignment> assignments, int startSlot, int day)
        {
            int length = 0;
            foreach (Assignment assignment in assignments)
            {
                if (assignment.Length > 0)
                {
                    length += assignment.Length;
                }
            }
            int endDay = EndDay(startSlot, length, day);
            int slot = startSlot;
            foreach (Assignment assignment in assignments)
            {
                for (int i = 0; i < assignment.Length; i++)
                {
                    this.Slots[slot] = assignment.TaskIndex;
                    Count(assignment.TaskIndex, slot, day, endDay, 1.0);
                    slot++;
                }
            }
        }

        /// <summary>
        /// The inverse of AssignTasks over [startSlot, startSlot + length): every held slot is
        /// taken out of its task's ledgers and measured amounts and set free.
        /// </summary>
        internal void ClearTasks(int startSlot, int length, int day)
        {
            int endDay = EndDay(startSlot, length, day);
            for (int slot = startSlot; slot < startSlot + length; slot++)
            {
                int task = this.Slots[slot];
                if (task != this.owner.NoneIndex)
                {
                    Count(task, slot, day, endDay, -1.0);
                    this.Slots[slot] = this.owner.NoneIndex;
                }
            }
        }

        /// <summary>
        /// The day a block ending at startSlot + length - 1 is counted on by day rules measured by
        /// shift end: the day of its last slot, at most the day after the shift's own day.
        /// </summary>
        private int EndDay(int startSlot, int length, int day)
        {
            if (!this.HasSpanningBreaks || length <= 0)
            {
                return day;
            }
            int endDay = this.owner.GetProblem().DayOfSlot(startSlot + length - 1);
            if (endDay > day + 1)
            {
                endDay = day + 1;
            }
            if (endDay < day || endDay >= this.owner.GetProblem().DayCount)
            {
                endDay = day;
            }
            return endDay;
        }

        /// <summary>
        /// Adds amount (1 or -1) for one slot of the task to its ledgers, its slot rules, and its
        /// day rules: on day, or on endDay for rules measured by shift end.
        /// </summary>
        private void Count(int task, int slot, int day, int endDay, double amount)
        {
            if (task < 0 || task >= this.owner.NoneIndex)
            {
                return;
            }
            if (this.DayStates != null && this.DayStates[task] != null)
            {
                foreach (DayState state in this.DayStates[task])
                {
                    state.Hours[slot] += amount;
                }
            }
            if (this.IndexSpanEvaluations != null && this.IndexSpanEvaluations[task] != null)
            {
                Evaluation[] row = this.IndexSpanEvaluations[task][slot];
                if (row != null)
                {
                    foreach (Evaluation evaluation in row)
                    {
                        evaluation.Measured += amount;
                    }
                }
            }
            if (this.DayPenalties != null && this.DayPenalties[task] != null)
            {
                ConstraintPenalty[][] byDay = this.DayPenalties[task];
                if (byDay[day] != null)
                {
                    foreach (ConstraintPenalty entry in byDay[day])
                    {
                        if (endDay == day || !entry.Constraint.ByShiftEnd)
                        {
                            entry.Measured += amount;
                        }
                    }
                }
                if (endDay != day && byDay[endDay] != null)
                {
                    foreach (ConstraintPenalty entry in byDay[endDay])
                    {
                        if (entry.Constraint.ByShiftEnd)
                        {
                            entry.Measured += amount;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// False when the shift would start less than the contract's minimum rest after the
        /// nearest earlier shift ends, or end less than it before the nearest later shift starts.
        /// True when the contract sets no minimum rest.
        /// </summary>
        internal bool CheckMinRestTime(int day, Sequence shift)
        {
            MinRestTimeConstraint rest = this.Employee.Problem.MinRestTime;
            if (rest == null)
            {
                return true;
            }
            for (int d = day - 1; d >= 0; d--)
            {
                if (this.Shifts[d] != null)
                {
                    if (this.Employee.StartTicks(shift) - this.Employee.EndTicks(this.Shifts[d]) < rest.MinRestTicks)
                    {
                        return false;
                    }
                    break;
                }
            }
            for (int d = day + 1; d < this.Shifts.Length; d++)
            {
                if (this.Shifts[d] != null)
                {
                    if (this.Employee.StartTicks(this.Shifts[d]) - this.Employee.EndTicks(shift) < rest.MinRestTicks)
                    {
                        return false;
                    }
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// The day, from the given day back to day 0, whose shift has a block covering the slot;
        /// -1 if none.
        /// </summary>
        internal int FindShiftAt(int day, int slot)
        {
            for (int d = Math.Min(day, this.Shifts.Length - 1); d >= 0; d--)
            {
                if (Covers(this.Shifts[d], slot))
                {
                    return d;
                }
            }
            return -1;
        }

        /// <summary>
        /// The day, from the given day on to the last day, whose shift has a block covering the
        /// slot; -1 if none.
        /// </summary>
        internal int FindShiftAtEnd(int day, int slot)
        {
            for (int d = Math.Max(day, 0); d < this.Shifts.Length; d++)
            {
                if (Covers(this.Shifts[d], slot))
                {
                    return d;
                }
            }
            return -1;
        }

        private static bool Covers(Sequence shift, int slot)
        {
            if (shift == null)
            {
                return false;
            }
            foreach (Block block in shift.Segments)
            {
                if (block != null && slot >= block.Start && slot < block.Start + block.Length)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks only: true when the shift names no shift type or the day has none yet. The
        /// caller adds the type through Schedule2.AddAssignments either way.
        /// </summary>
        internal bool CanAssignShiftType(int day, DaySlot shiftType)
        {
            return shiftType.IsSet == 0 || this.ShiftTypes[day].Count == 0;
        }

        /// <summary>
        /// Where rest starts before the given day: the end, in ticks, of the latest shift on an
        /// earlier day, or 0 if there is none (also for a day at or before 0).
        /// </summary>
        internal long LastWorkEndTicks(int day)
        {
            for (int d = Math.Min(day, this.Shifts.Length) - 1; d >= 0; d--)
            {
                if (this.Shifts[d] != null)
                {
                    return this.Employee.EndTicks(this.Shifts[d]);
                }
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds the slots, ledgers and measured amounts from the shifts' blocks: each block's
        /// slots are cleared and its assignments placed again.
        /// </summary>
        internal void Refresh()
        {
            for (int day = 0; day < this.Shifts.Length; day++)
            {
                Sequence shift = this.Shifts[day];
                if (shift == null)
                {
                    continue;
                }
                foreach (Block block in shift.Segments)
                {
                    if (block != null)
                    {
                        ClearTasks(block.Start, block.Length, day);
                        AssignTasks(block.Assignments, block.Start, day);
                    }
                }
            }
        }

        /// <summary>
        /// Orders by employee id (ordinal).
        /// </summary>
        internal static int Compare(EvaluationContext first, EvaluationContext second)
        {
            return string.CompareOrdinal(first.Employee.Id, second.Employee.Id);
        }

        /// <summary>
        /// Orders by the employee's position in the problem.
        /// </summary>
        public int CompareTo(EvaluationContext other)
        {
            return this.Employee.Index.CompareTo(other.Employee.Index);
        }
    }
}
