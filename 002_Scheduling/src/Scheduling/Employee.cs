using System;
using System.Collections.Generic;

namespace Scheduling
{
    /// <summary>
    /// One employee of the problem: identity, skills, the tasks it may do, its fixed and
    /// semi-fixed shifts, blocked slots and the rules that apply to it. Rules shared by a set of
    /// contracts come from Problem; ValidTasks, WeightedValidTasks, DependentTasks, TaskTransfers
    /// and Requests belong to this employee alone.
    /// </summary>
    internal class Employee
    {
        internal readonly string Id;

        /// <summary>
        /// Defaults to the ID; the loader replaces it with the name from the problem file.
        /// </summary>
        internal string Name;

        /// <summary>
        /// Position in the schedule's employee array, set by Schedule.AddEmployee.
        /// </summary>
        internal int Index = -1;

        internal readonly Schedule Schedule;

        /// <summary>
        /// The rules of the employee's contracts, shared by every employee with the same contracts.
        /// </summary>
        internal readonly ProblemData Problem;

        internal global::Constraints.ValidTasksEmployee ValidTasks;

        internal global::Constraints.WeightedValidTasks WeightedValidTasks;

        internal global::Constraints.DependentTasksConstraint DependentTasks;

        /// <summary>
        /// Null when the employee has no transfer groups.
        /// </summary>
        internal global::Constraints.TaskTransferConstraint TaskTransfers;

        /// <summary>
        /// Day and shift on/off requests. Created on the first request, so null when there are
        /// none.
        /// </summary>
        internal global::Constraints.ShiftRequests Requests;

        /// <summary>
        /// Fixed shifts by day, null for a day without one.
        /// </summary>
        internal Sequence[] FixedShifts;

        /// <summary>
        /// Semi-fixed shifts by day, null for a day without one.
        /// </summary>
        internal Sequence[] SemiFixedShifts;

        /// <summary>
        /// Slots nothing else may be placed on (fixed shifts and no-shift ranges). Null until the
        /// first slot is blocked, then sized to the schedule's slot count.
        /// </summary>
        internal bool[] BlockedSlots;

        /// <summary>
        /// Fixed task events (FixedShiftTasks) by day. Null until the first event is added, and
        /// null for a day without events.
        /// </summary>
        internal SortableEvent[][] TaskEvents;

        /// <summary>
        /// The cover patterns that apply to this employee, by task index. Null for a task the
        /// employee can neither do nor has fixed.
        /// </summary>
        internal PatternGroup[][] TaskPatterns;

        private readonly List<string> skills = new List<string>();

        /// <summary>
        /// Tasks allowed by ValidTasks, by task index. Null when ValidTasks is not given, which
        /// allows every task.
        /// </summary>
        private bool[] validTaskFlags;

        /// <summary>
        /// Tasks named in this employee's fixed shifts and fixed task events, by task index.
        /// </summary>
        private bool[] fixedTaskFlags;

        private bool hasPadding;

        private ConstraintCostBase[] constraints = new ConstraintCostBase[0];

        private ConstraintCostBase[] extraConstraints = new ConstraintCostBase[0];

        internal Employee(string id, Schedule schedule, ProblemData data)
        {
            this.Id = id;
            this.Name = id;
            this.Schedule = schedule;
            this.Problem = data;
            this.FixedShifts = new Sequence[schedule.DayCount];
            this.SemiFixedShifts = new Sequence[schedule.DayCount];
        }

        /// <summary>
        /// The rules that price this employee's roster. Their costs are summed into the
        /// employee's cost. Built by Prepare.
        /// </summary>
        internal IEnumerable<ConstraintCostBase> Constraints
        {
            get { return this.constraints; }
        }

        /// <summary>
        /// The rules that are reported after Constraints but add no cost of their own (UseIfNeeded).
        /// </summary>
        internal IEnumerable<ConstraintCostBase> ExtraConstraints()
        {
            return this.extraConstraints;
        }

        /// <summary>
        /// The contract IDs, joined.
        /// </summary>
        internal string ProblemCode()
        {
            return string.Join(", ", this.Problem.Names);
        }

        internal global::Constraints.SplitShiftsRule GetSplitShifts()
        {
            return this.Problem.SplitShifts;
        }

        /// <summary>
        /// Null when the contracts define no break rules.
        /// </summary>
        internal BreaksConstraint GetBreaks()
        {
            return this.Problem.Breaks;
        }

        /// <summary>
        /// Null when the contracts define no fixed dependent tasks.
        /// </summary>
        internal FixedDependentTasksConstraint FixedDependencies()
        {
            return this.Problem.FixedDependentTasks;
        }

        internal void AddSkill(string skillCode)
        {
            if (!this.skills.Contains(skillCode))
            {
                this.skills.Add(skillCode);
            }
        }

        internal bool HasSkill(string skillCode)
        {
            return this.skills.Contains(skillCode);
        }

        /// <summary>
        /// True when ValidTasks lists the task, or when no ValidTasks are given.
        /// </summary>
        internal bool CanDoTask(int taskIndex)
        {
            if (this.validTaskFlags == null)
            {
                return true;
            }
            return this.validTaskFlags[taskIndex];
        }

        /// <summary>
        /// True when the task is named in one of this employee's fixed shifts or fixed task
        /// events, so it may be assigned even if CanDoTask is false.
        /// </summary>
        internal bool HasFixedTask(int taskIndex)
        {
            return this.fixedTaskFlags != null && this.fixedTaskFlags[taskIndex];
        }

        /// <summary>
        /// Must run after Prepare, which creates the flags.
        /// </summary>
        internal void AddFixedTask(int taskIndex)
        {
            this.fixedTaskFlags[taskIndex] = true;
        }

        /// <summary>
        /// Adds the fixed task events of one day. Events for a day that already has some are
        /// appended.
        /// </summary>
        internal void AddFixedTasks(int day, List<SortableEvent> events)
        {
            if (this.TaskEvents == null)
            {
                this.TaskEvents = new SortableEvent[this.Schedule.DayCount][];
            }
            if (this.TaskEvents[day] == null)
            {
                this.TaskEvents[day] = events.ToArray();
                return;
            }
            SortableEvent[] dayEvents = this.TaskEvents[day];
            int count = dayEvents.Length;
            Array.Resize(ref dayEvents, count + events.Count);
            events.CopyTo(dayEvents, count);
            this.TaskEvents[day] = dayEvents;
        }

        /// <summary>
        /// Runs once the loader has set ValidTasks, WeightedValidTasks and DependentTasks. Task
        /// indexes are final by then. Builds the table behind CanDoTask and notes whether any
        /// dependent task pads a block.
        /// </summary>
        internal void FinishSetup()
        {
            if (this.ValidTasks != null)
            {
                this.validTaskFlags = new bool[this.Schedule.TaskCount()];
                foreach (global::Constraints.TaskAssignment assignment in this.ValidTasks.ValidTasks)
                {
                    this.validTaskFlags[assignment.Task.Index] = true;
                }
            }
            this.hasPadding = false;
            if (this.DependentTasks != null)
            {
                foreach (TaskLink link in this.DependentTasks.TasksById.Values)
                {
                    if (link.SlotsBefore > 0 || link.SlotsAfter > 0)
                    {
                        this.hasPadding = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the whole problem is loaded, before fixed shifts are placed. Creates the
        /// fixed-task flags, marking the tasks of the fixed task events (the break task excluded),
        /// and collects the rules of Constraints and ExtraConstraints.
        /// </summary>
        internal void Prepare()
        {
            this.fixedTaskFlags = new bool[this.Schedule.TaskCount()];
            if (this.TaskEvents != null)
            {
                foreach (SortableEvent[] dayEvents in this.TaskEvents)
                {
                    if (dayEvents == null)
                    {
                        continue;
                    }
                    foreach (SortableEvent taskEvent in dayEvents)
                    {
                        if (taskEvent.Task.Index != this.Schedule.BreakTask.Index)
                        {
                            this.fixedTaskFlags[taskEvent.Task.Index] = true;
                        }
                    }
                }
            }
            List<ConstraintCostBase> list = new List<ConstraintCostBase>();
            AddConstraint(list, this.Problem.Workload);
            AddConstraint(list, this.Problem.ShiftEndTime);
            AddConstraint(list, this.Problem.ShiftStartTime);
            AddConstraint(list, this.Problem.ShiftLength);
            AddConstraint(list, this.Problem.ShiftWorkTime);
            AddConstraint(list, this.Problem.SequenceRequests);
            AddConstraint(list, this.Problem.MinRestInPeriod);
            AddConstraint(list, this.Problem.TaskLength);
            AddConstraint(list, this.WeightedValidTasks);
            AddConstraint(list, this.DependentTasks);
            if (this.Requests != null)
            {
                // Builds the request cost tables, now that every request has been read.
                this.Requests.Prepare(this.Schedule);
            }
            AddConstraint(list, this.Requests);
            this.constraints = list.ToArray();
            list = new List<ConstraintCostBase>();
            AddConstraint(list, this.Problem.UseIfNeeded);
            this.extraConstraints = list.ToArray();
        }

        private static void AddConstraint(List<ConstraintCostBase> list, ConstraintCostBase constraint)
        {
            if (constraint != null)
            {
                list.Add(constraint);
            }
        }

        /// <summary>
        /// Checks the block's start and end against the hard ShiftStartRange, ShiftEndRange and
        /// ShiftStartEndTimes rules of the day. For a Normal shift of an employee with dependent
        /// tasks the times (in ticks, dependent tasks included) are checked, otherwise the slots,
        /// as the start and end time rules do.
        /// </summary>
        internal bool IsValidBlock(int day, Block block, Sequence sequence)
        {
            if (this.UsesExactTimes() && sequence.Mode == CoverMode.Normal)
            {
                long startTicks = this.StartTicks(block, false);
                long endTicks = this.EndTicks(block, false);
                if (this.Problem.ShiftStartRange != null && !this.Problem.ShiftStartRange.IsWithinTimeRange(startTicks, day))
                {
                    return false;
                }
                if (this.Problem.ShiftEndRange != null && !this.Problem.ShiftEndRange.IsWithinTimeRange(endTicks, day))
                {
                    return false;
                }
                if (this.Problem.ShiftStartEndTimes != null && !this.Problem.ShiftStartEndTimes.IsWithinTimeBounds(startTicks, endTicks, day))
                {
                    return false;
                }
                return true;
            }
            // The end is the exclusive end slot, as the end range rules expect.
            int start = block.Start;
            int end = block.Start + block.Length;
            if (this.Problem.ShiftStartRange != null && !this.Problem.ShiftStartRange.IsWithinRange(start, day))
            {
                return false;
            }
            if (this.Problem.ShiftEndRange != null && !this.Problem.ShiftEndRange.IsWithinRange(end, day))
            {
                return false;
            }
            if (this.Problem.ShiftStartEndTimes != null && !this.Problem.ShiftStartEndTimes.IsWithinBounds(start, end, day))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the employee has dependent tasks. Shift times are then taken in ticks, with
        /// the dependent tasks before and after a block, instead of in slots.
        /// </summary>
        internal bool UsesExactTimes()
        {
            return this.DependentTasks != null;
        }

        /// <summary>
        /// The start of the shift in DateTime ticks: the start of its first block, moved earlier by
        /// a dependent task before it when the shift is Normal.
        /// </summary>
        internal long StartTicks(Sequence sequence)
        {
            return this.StartTicks(sequence.Segments[0], sequence.Mode != CoverMode.Normal);
        }

        /// <summary>
        /// The end of the shift in DateTime ticks: the end of its last block, moved later by a
        /// dependent task after it when the shift is Normal.
        /// </summary>
        internal long EndTicks(Sequence sequence)
        {
            return this.EndTicks(sequence.Segments[sequence.Segments.Count - 1], sequence.Mode != CoverMode.Normal);
        }

        /// <summary>
        /// The start of the block's first slot in ticks. Unless exact is set (a shift that is not
        /// Normal), the minutes of the dependent task before its first task are subtracted. For
        /// example, a block at 08:00 whose first task needs 20 minutes before starts at 07:40.
        /// </summary>
        internal long StartTicks(Block block, bool exact)
        {
            long ticks = this.Schedule.GetSlotTime(block.Start).Ticks;
            if (!exact && this.DependentTasks != null && block.Assignments.Count > 0)
            {
                TaskLink link = this.DependentTasks.FindTask(Block.FirstTask(block.Assignments));
                if (link != null)
                {
                    ticks -= (long)(link.MinutesBefore * TimeSpan.TicksPerMinute);
                }
            }
            return ticks;
        }

        /// <summary>
        /// The end of the block's last slot in ticks. Unless exact is set, the minutes of the
        /// dependent task after its last task are added.
        /// </summary>
        internal long EndTicks(Block block, bool exact)
        {
            long ticks = this.Schedule.GetSlotTime(block.Start + block.Length - 1).AddMinutes(this.Schedule.SlotMinutes).Ticks;
            if (!exact && this.DependentTasks != null && block.Assignments.Count > 0)
            {
                TaskLink link = this.DependentTasks.FindTask(Block.LastTask(block.Assignments));
                if (link != null)
                {
                    ticks += (long)(link.MinutesAfter * TimeSpan.TicksPerMinute);
                }
            }
            return ticks;
        }

        /// <summary>
        /// True when a dependent task adds slots before or after a block.
        /// </summary>
        internal bool HasPadding()
        {
            return this.hasPadding;
        }

        /// <summary>
        /// The slots of the dependent task before the block's first task; 0 when exact is set or
        /// the task has none.
        /// </summary>
        internal int PaddingBefore(Block block, bool exact)
        {
            if (exact || this.DependentTasks == null || block.Assignments.Count == 0)
            {
                return 0;
            }
            TaskLink link = this.DependentTasks.FindTask(Block.FirstTask(block.Assignments));
            return link != null ? link.SlotsBefore : 0;
        }

        /// <summary>
        /// The slots of the dependent task after the block's last task; 0 when exact is set or the
        /// task has none.
        /// </summary>
        internal int PaddingAfter(Block block, bool exact)
        {
            if (exact || this.DependentTasks == null || block.Assignments.Count == 0)
            {
                return 0;
            }
            TaskLink link = this.DependentTasks.FindTask(Block.LastTask(block.Assignments));
            return link != null ? link.SlotsAfter : 0;
        }
    }
}
