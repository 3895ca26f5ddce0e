/*
 * Holds the per-day slot and clock bounds built by the start-range and end-range rules, and the
 * spec they are built from: offsets from the day's date plus a day index.
 */
using System;

namespace ConstraintModel {
    class ShiftRangeBounds  {
        internal readonly int minSlot;
        internal readonly int maxSlot;
        internal readonly DateTime minTime;
        internal readonly DateTime maxTime;
        internal ShiftRangeBounds(int minSlot, int maxSlot, DateTime minTime, DateTime maxTime) {
            this.minSlot = minSlot;
            this.maxSlot = maxSlot;
            this.minTime = minTime;
            this.maxTime = maxTime;
        }
    }
    class ShiftRangeSpec {
        internal TimeSpan minOffset;

        internal TimeSpan maxOffset;

        /// <summary>
        /// A negative day makes the spec a default for every day that has no spec of its own.
        /// </summary>
        internal int day;

        internal ShiftRangeSpec(int day, TimeSpan minOffset, TimeSpan maxOffset) {
            this.day = day;
            this.minOffset = minOffset;
            this.maxOffset = maxOffset;
        }
    }
}
