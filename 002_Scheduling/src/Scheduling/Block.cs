using System.Collections.Generic;

namespace Scheduling
{
    /// <summary>
    /// One contiguous part of a shift: its start slot, its length in slots, the paid minutes it
    /// differs from its slot minutes, its assignments in order, and the break pattern it matched.
    /// </summary>
    internal class Block
    {
        internal readonly int Start;
        internal readonly int Length;
        /// <summary>
        /// Paid work minutes minus the minutes of the work slots, added to the block's value.
        /// </summary>
        internal readonly double Adjustment;
        internal List<Assignment> Assignments;
        /// <summary>
        /// The break definition the block matched (ShiftPattern.CanAssign), or null.
        /// </summary>
        internal ConstraintModel.ShiftPattern Pattern;

        internal Block(int start, int length, double adjustment)
        {
            this.Start = start;
            this.Length = length;
            this.Adjustment = adjustment;
            this.Assignments = new List<Assignment>();
        }

        internal void SetAssignments(List<Assignment> assignments)
        {
            this.Assignments = assignments;
        }

        /// <summary>
        /// Slots of the block held by the task.
        /// </summary>
        internal int SlotsOfTask(int task)
        {
            int total = 0;
            foreach (Assignment assignment in this.Assignments)
            {
                if (assignment.TaskIndex == task)
                {
                    total += assignment.Length;
                }
            }
            return total;
        }

        /// <summary>
        /// The task of the first assignment. The list must not be empty.
        /// </summary>
        internal static int FirstTask(List<Assignment> assignments)
        {
            return assignments[0].TaskIndex;
        }

        /// <summary>
        /// The task of the last assignment. The list must not be empty.
        /// </summary>
        internal static int LastTask(List<Assignment> assignments)
        {
            return assignments[assignments.Count - 1].TaskIndex;
        }

        /// <summary>
        /// Copies the block with cloned assignments; the matched pattern is shared, as it is part
        /// of the problem.
        /// </summary>
        internal Block Clone()
        {
            Block copy = new Block(this.Start, this.Length, this.Adjustment);
            List<Assignment> assignments = new List<Assignment>(this.Assignments.Count);
            foreach (Assignment assignment in this.Assignments)
            {
                assignments.Add(assignment.Clone());
            }
            copy.SetAssignments(assignments);
            copy.Pattern = this.Pattern;
            return copy;
        }

        internal bool ContainsTask(int task)
        {
            foreach (Assignment assignment in this.Assignments)
            {
                if (assignment.TaskIndex == task)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The task at the given slot offset from the block start, or -1 past the assignments.
        /// </summary>
        internal int TaskAt(int offset)
        {
            int end = 0;
            foreach (Assignment assignment in this.Assignments)
            {
                end += assignment.Length;
                if (offset < end)
                {
                    return assignment.TaskIndex;
                }
            }
            return -1;
        }

        /// <summary>
        /// Rebuilds the assignments from the slot tasks in [from, to), one assignment per run of
        /// equal tasks. For example [2,2,5] gives task 2 for 2 slots and task 5 for 1 slot.
        /// </summary>
        internal void Fill(int[] slotTasks, int from, int to, int breakIndex)
        {
            List<Assignment> assignments = new List<Assignment>();
            int slot = from;
            while (slot < to)
            {
                int task = slotTasks[slot];
                int length = 1;
                while (slot + length < to && slotTasks[slot + length] == task)
                {
                    length++;
                }
                assignments.Add(new Assignment(task, length));
                slot += length;
            }
            this.Assignments = assignments;
        }
    }
}
