using System;

namespace Scheduling
{
    /// <summary>
    /// Sorts by Order, then by preceding, following and assigned index. A -1 index always sorts
    /// after any set index.
    /// </summary>
    internal class SortableEvent : IComparable<SortableEvent>
    {
        internal int Order;
        internal Task2 Service;
        internal int Duration;
        internal int PrecedingIndex;
        internal int FollowingIndex;
        internal int AssignedIndex;
        internal long Stamp;

        // コンストラクタ
        internal SortableEvent(int order, Task2 service, int duration, int precedingIndex, int followingIndex, long stamp)
        {
            Order = order;
            Service = service;
            Duration = duration;
            PrecedingIndex = precedingIndex;
            FollowingIndex = followingIndex;
            Stamp = stamp;
            // -1 means not assigned yet. It sorts last in CompareTo and is skipped in
            // FindFreeSlot.
            AssignedIndex = -1;
        }

        // 比較
        public int CompareTo(SortableEvent other)
        {
            if (Order != other.Order)
            {
                return Order - other.Order;
            }
            if (PrecedingIndex != other.PrecedingIndex)
            {
                if (PrecedingIndex == -1)
                {
                    return 1;
                }
                if (other.PrecedingIndex == -1)
                {
                    return -1;
                }
                return PrecedingIndex - other.PrecedingIndex;
            }
            if (FollowingIndex != other.FollowingIndex)
            {
                if (FollowingIndex == -1)
                {
                    return 1;
                }
                if (other.FollowingIndex == -1)
                {
                    return -1;
                }
                return FollowingIndex - other.FollowingIndex;
            }
            if (AssignedIndex != other.AssignedIndex)
            {
                if (AssignedIndex == -1)
                {
                    return 1;
                }
                if (other.AssignedIndex == -1)
                {
                    return -1;
                }
                return AssignedIndex - other.AssignedIndex;
            }
            return 0;
        }

        /// <summary>
        /// Returns the start slot in a window of length slots from origin, or -1. The checks run in
        /// order: assigned index first, then preceding, then following.
        /// </summary>
        internal int FindFreeSlot(int length, int origin)
        {
            if (AssignedIndex >= 0)
            {
                // An assigned event is rejected when its duration equals the window length or when
                // it does not fit inside the window.
                if (Duration == length || AssignedIndex < origin || AssignedIndex + Duration > origin + length)
                {
                    return -1;
                }
                return AssignedIndex;
            }
            if (PrecedingIndex >= 0)
            {
                // The preceding index is relative to the window. For example, index 2 with
                // duration 3 fits in length 6 and gives origin + 2. Index 3 still fits: it ends
                // at the window end.
                if (PrecedingIndex + Duration <= length)
                {
                    return PrecedingIndex + origin;
                }
                return -1;
            }
            if (FollowingIndex >= 0)
            {
                // The index counts back from the window end. For example, length 10 with index 3
                // gives origin + 6, and index 9 gives origin.
                int remaining = length - (FollowingIndex + 1);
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
