/*
 * Holds a shift's length and time-of-day limits. Minutes are turned into whole slot counts, and
 * times of day are turned into per-day start and end slot bounds, all computed once through the
 * schedule's conversion methods in the constructor. Fits then checks a candidate placement against
 * those precomputed bounds. MinCount, MaxCount, GetStartMin and GetStartMax expose the same bounds
 * to callers such as CoveredShift.
 */
using System;

namespace Scheduling
{
    class TimeLimits
    {
        internal readonly long MinStart;
        internal readonly long MaxStart;
        internal readonly long MinEnd;
        internal readonly long MaxEnd;
        /// <summary>
        /// Length limits in ticks, at TimeSpan.TicksPerMinute per minute; the fractional part of a
        /// tick is truncated by the cast.
        /// </summary>
        internal readonly long MinLengthTicks;
        internal readonly long MaxLengthTicks;
        private readonly int minCount;
        private readonly int maxCount;
        private int[] minStartSlots;
        private int[] maxStartSlots;
        private int[] minEndSlots;
        private int[] maxEndSlots;
        private int dayCount;
        internal TimeLimits(Schedule schedule, double minMinutes, double maxMinutes, TimeSpan minStart, TimeSpan maxStart, TimeSpan minEnd, TimeSpan maxEnd)
        {
            this.MinStart = minStart.Ticks;
            this.MaxStart = maxStart.Ticks;
            this.MinEnd = minEnd.Ticks;
            this.MaxEnd = maxEnd.Ticks;
            this.MinLengthTicks = (long)(TimeSpan.TicksPerMinute * minMinutes);
            this.MaxLengthTicks = (long)(TimeSpan.TicksPerMinute * maxMinutes);
            int slotMinutes = schedule.SlotMinutes;
            // Rounding narrows the range to whole slots: the minimum rounds up and the maximum
            // rounds down. For example, 60 to 130 minutes at 15-minute slots gives counts 4 to 8.
            // 100 to 100 minutes gives 7 to 6, which no count can satisfy.
            this.minCount = (int)Math.Ceiling(minMinutes / slotMinutes);
            this.maxCount = (int)Math.Floor(maxMinutes / slotMinutes);
            this.dayCount = schedule.DayCount;
            this.minStartSlots = new int[this.dayCount];
            this.maxStartSlots = new int[this.dayCount];
            this.minEndSlots = new int[this.dayCount];
            this.maxEndSlots = new int[this.dayCount];
            // Each day gets its own bounds because the slot for a given time of day is looked up
            // separately for each day.
            for (int day = 0; day < this.dayCount; day++)
            {
                this.minStartSlots[day] = schedule.GetEndSlot(minStart, day, false);
                this.maxStartSlots[day] = schedule.GetStartSlot(maxStart, day, false);
                this.minEndSlots[day] = schedule.GetLatestEndSlot(minEnd, day);
                this.maxEndSlots[day] = schedule.GetEarliestEndSlot(maxEnd, day);
            }
        }

        /// <summary>
        /// Bounds are inclusive except for the end, which must be strictly below the maximum end
        /// slot. Day is used directly as an array index, so it must lie in 0 to DayCount - 1.
        /// </summary>
        internal bool Fits(int start, int end, int count, int day)
        {
            return count >= this.minCount && count <= this.maxCount && start >= this.minStartSlots[day] && start <= this.maxStartSlots[day] && end >= this.minEndSlots[day] && end < this.maxEndSlots[day];
        }
        internal int MinCount()
        {
            return this.minCount;
        }
        internal int MaxCount()
        {
            return this.maxCount;
        }
        internal int GetStartMin(int day)
        {
            if (day >= 0 && day < this.dayCount)
            {
                return this.minStartSlots[day];
            }
            return 0;
        }
        /// <summary>
        /// Outside the day range this returns -1, and GetStartMin returns 0, so the start range for
        /// such a day is empty.
        /// </summary>
        internal int GetStartMax(int day)
        {
            if (day >= 0 && day < this.dayCount)
            {
                return this.maxStartSlots[day];
            }
            return -1;
        }
    }
}
