/*
 * One worked sequence on one day: an ordered list of blocks plus its shift pattern, weight, cover
 * mode and lock flag. Start, Length and End are all derived from the first and last blocks, so
 * Segments must be non-empty before they are called. Create matches the shift pattern only after
 * the blocks are set. Clone copies every block so the copy can be edited apart from the original.
 * ComputeValue turns the blocks into minutes, adding block adjustments and, for Normal mode,
 * dependent-task minutes from the employee.
 */
using System;
using System.Collections.Generic;

namespace Scheduling
{
    class Sequence
    {
        internal string Label;
        internal int Day;
        internal DaySlot ShiftType;
        internal double Weight;
        internal List<Block> Segments;
        internal CoverMode Mode;
        internal bool IsLocked;

        internal int Start()
        {
            return this.Segments[0].Start;
        }
        /// <summary>
        /// With several blocks the length runs from the first block's start to the end of the last
        /// block, gaps included. For example, blocks at 10 (length 4) and 20 (length 3) give 20 + 3
        /// - 10 = 13.
        /// </summary>
        internal int Length()
        {
            if (this.Segments.Count == 1)
            {
                return this.Segments[0].Length;
            }
            else
            {
                Block last = this.Segments[this.Segments.Count - 1];
                return last.Start + last.Length - this.Segments[0].Start;
            }
        }
        internal bool HasMultipleSegments()
        {
            return this.Segments.Count > 1;
        }
        /// <summary>
        /// Inclusive last slot: the blocks at 10 and 20 above end at 20 + 3 - 1 = 22.
        /// </summary>
        internal int End()
        {
            Block last = this.Segments[this.Segments.Count - 1];
            return last.Start + last.Length - 1;
        }
        /// <summary>
        /// Capacity only presizes the block list; the sequence starts with no blocks.
        /// </summary>
        internal Sequence(int day, double weight, DaySlot shiftType, int capacity, CoverMode mode, bool isLocked, string label = null)
        {
            this.Label = label;
            this.Day = day;
            this.Weight = weight;
            this.ShiftType = shiftType;
            this.Mode = mode;
            this.IsLocked = isLocked;
            this.Segments = new List<Block>(capacity);
        }
        /// <summary>
        /// Deep copy: each block is copied through Clone(), so editing the clone's segments leaves this
        /// sequence untouched.
        /// </summary>
        internal Sequence Clone()
        {
            // ShiftType is shared rather than copied. DaySlot's fields are read-only, so the
            // sharing cannot change either sequence.
            Sequence copy = new Sequence(this.Day, this.Weight, this.ShiftType, this.Segments.Count, this.Mode, this.IsLocked, this.Label);
            List<Block> segments = new List<Block>(this.Segments.Count);
            foreach (Block segment in this.Segments)
            {
                segments.Add(segment.Clone());
            }
            copy.SetSegments(segments);
            return copy;
        }
        /// <summary>
        /// ShiftType is derived from the schedule after the segments are set, because
        /// MatchShiftPattern needs the start and length they provide.
        /// </summary>
        internal static Sequence Create(List<Block> segments, int day, Schedule schedule)
        {
            // A created sequence always starts with weight 0, Normal mode and the lock flag set,
            // and uses DaySlot.Empty until the pattern is matched below.
            Sequence sequence = new Sequence(day, 0.0, DaySlot.Empty, segments.Count, CoverMode.Normal, true);
            sequence.SetSegments(segments);
            sequence.ShiftType = schedule.MatchShiftPattern(sequence.Start(), sequence.Length(), day);
            return sequence;
        }

        /// <summary>
        /// Two nulls count as equal, and one null against a non-null sequence counts as unequal.
        /// </summary>
        internal static bool AreEqual(Sequence first, Sequence second)
        {
            if (first == null && second == null)
            {
                return true;
            }
            if (first == null || second == null)
            {
                return false;
            }
            return first.IsEqualTo(second);
        }
        /// <summary>
        /// Cheap whole-sequence checks run first. Each block is then compared only by its
        /// assignment list, and Label, Weight, Mode and IsLocked do not affect equality. The shift
        /// patterns are compared by index alone.
        /// </summary>
        private bool IsEqualTo(Sequence other)
        {
            if (other == null)
            {
                return false;
            }
            if (this.Day != other.Day)
            {
                return false;
            }
            if (Length() != other.Length())
            {
                return false;
            }
            if (Start() != other.Start())
            {
                return false;
            }
            if (!DaySlot.SameIndex(this.ShiftType, other.ShiftType))
            {
                return false;
            }
            if (this.Segments.Count != other.Segments.Count)
            {
                return false;
            }
            for (int i = 0; i < this.Segments.Count; i++)
            {
                Block mine = this.Segments[i];
                Block theirs = other.Segments[i];
                if (!this.AssignmentsEqual(mine.Assignments, theirs.Assignments))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Order-sensitive: assignment i must match assignment i in both Length and TaskIndex.
        /// </summary>
        private bool AssignmentsEqual(List<Assignment> first, List<Assignment> second)
        {
            if (first == null && second == null)
            {
                return true;
            }
            if (first == null || second == null)
            {
                return false;
            }
            if (first.Count != second.Count)
            {
                return false;
            }
            for (int i = 0; i < first.Count; i++)
            {
                if (first[i].Length != second[i].Length || first[i].TaskIndex != second[i].TaskIndex)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sums the per-block counts for this task value across every block.
        /// </summary>
        internal int SlotsOfTask(int value)
        {
            int total = 0;
            for (int i = 0; i < this.Segments.Count; i++)
            {
                total += this.Segments[i].SlotsOfTask(value);
            }
            return total;
        }
        internal void SetSegment(int index, Block segment)
        {
            this.Segments[index] = segment;
        }
        /// <summary>
        /// Stores the given list itself, so later changes to that list change this sequence.
        /// </summary>
        internal void SetSegments(List<Block> segments)
        {
            this.Segments = segments;
        }

        /// <summary>
        /// The value is the block length in minutes plus each block's own extra amount. A 4-slot
        /// block at 15 minutes gives 60 + Adjustment.
        /// </summary>
        internal double ComputeValue(int slotMinutes, Employee employee)
        {
            double value = 0.0;
            // The single-block path reads the block without a null check, while the multi-block
            // path skips null blocks.
            if (this.Segments.Count == 1)
            {
                Block block = this.Segments[0];
                value = block.Length * slotMinutes + block.Adjustment;
            }
            else
            {
                foreach (Block segment in this.Segments)
                {
                    if (segment != null)
                    {
                        value += segment.Length * slotMinutes + segment.Adjustment;
                    }
                }
            }
            // The dependent-task minutes before and after each block are added only for Normal
            // sequences whose employee has a link table.
            if (employee.DependentTasks != null && this.Mode == CoverMode.Normal)
            {
                foreach (Block segment in this.Segments)
                {
                    if (segment != null)
                    {
                        List<Assignment> tasks = segment.Assignments;
                        // Blocks with no assignments add nothing. The first task supplies
                        // MinutesBefore and the last task supplies MinutesAfter, so a one-task
                        // block can gain both from the same link. For example, a 4-slot block at
                        // 15 minutes with Adjustment 0 and a link of 10 before and 5 after gives
                        // 60 + 10 + 5 = 75.
                        if (tasks.Count > 0)
                        {
                            TaskLink link = employee.DependentTasks.FindTask(Block.FirstTask(tasks));
                            if (link != null)
                            {
                                value += link.MinutesBefore;
                            }
                            link = employee.DependentTasks.FindTask(Block.LastTask(tasks));
                            if (link != null)
                            {
                                value += link.MinutesAfter;
                            }
                        }
                    }
                }
            }
            return value;
        }
    }
}
