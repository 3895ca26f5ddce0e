using System;

namespace Scheduling
{
    /// <summary>
    /// Sorts by SegmentIndex, then by OffsetFromStart, OffsetFromEnd and StartSlot. A -1 index
    /// always sorts after any set index.
    /// </summary>
    internal class SortableEvent : IComparable<SortableEvent>
    {
        internal int SegmentIndex;
        internal Task2 Task;
        internal int Duration;
        internal int OffsetFromStart;
        internal int OffsetFromEnd;
        internal int StartSlot;
        internal long StartTicks;

        internal SortableEvent(int segmentIndex, Task2 task, int duration, int offsetFromStart, int offsetFromEnd, long startTicks)
        {
            SegmentIndex = segmentIndex;
            Task = task;
            Duration = duration;
            OffsetFromStart = offsetFromStart;
            OffsetFromEnd = offsetFromEnd;
            StartTicks = startTicks;
            // -1 means not assigned yet. It sorts last in CompareTo and is skipped in
            // FindFreeSlot.
            StartSlot = -1;
        }

        public int CompareTo(SortableEvent other)
        {
            if (SegmentIndex != other.SegmentIndex)
            {
                return SegmentIndex - other.SegmentIndex;
            }
            if (OffsetFromStart != other.OffsetFromStart)
            {
                if (OffsetFromStart == -1)
                {
                    return 1;
                }
                if (other.OffsetFromStart == -1)
                {
                    return -1;
                }
                return OffsetFromStart - other.OffsetFromStart;
            }
            if (OffsetFromEnd != other.OffsetFromEnd)
            {
                if (OffsetFromEnd == -1)
                {
                    return 1;
                }
                if (other.OffsetFromEnd == -1)
                {
                    return -1;
                }
                return OffsetFromEnd - other.OffsetFromEnd;
            }
            if (StartSlot != other.StartSlot)
            {
                if (StartSlot == -1)
                {
                    return 1;
                }
                if (other.StartSlot == -1)
                {
                    return -1;
                }
                return StartSlot - other.StartSlot;
            }
            return 0;
        }

        /// <summary>
        /// Returns the start slot in a window of length slots from origin, or -1. The checks run in
        /// order: assigned index first, then preceding, then following.
        /// </summary>
        internal int FindFreeSlot(int length, int origin)
        {
            if (StartSlot >= 0)
            {
                // An assigned event is rejected when its duration equals the window length or when
                // it does not fit inside the window.
                if (Duration == length || StartSlot < origin || StartSlot + Duration > origin + length)
                {
                    return -1;
                }
                return StartSlot;
            }
            if (OffsetFromStart >= 0)
            {
                // The preceding index is relative to the window. For example, index 2 with
                // duration 3 fits in length 6 and gives origin + 2. Index 3 still fits: it ends
                // at the window end.
                if (OffsetFromStart + Duration <= length)
                {
                    return OffsetFromStart + origin;
                }
                return -1;
            }
            if (OffsetFromEnd >= 0)
            {
                // The index counts back from the window end. For example, length 10 with index 3
                // gives origin + 6, and index 9 gives origin.
                int remaining = length - (OffsetFromEnd + 1);
                if (remaining >= 0)
                {
                    return remaining + origin;
                }
                return -1;
            }
            return -1;
        }
    }
}
