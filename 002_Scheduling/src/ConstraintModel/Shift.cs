using System;
using System.Collections.Generic;
using Scheduling;

namespace ConstraintModel
{
    /// <summary>
    /// A shift requested for one employee on one day, as read from the fixed assignments of a
    /// problem or from a solution: its start time of day and its task segments in order.
    /// </summary>
    internal class Shift
    {
        internal readonly string EmployeeId;

        internal readonly int Day;

        internal readonly TimeSpan StartTime;

        internal readonly List<ShiftSegmentRequest> Segments;

        internal readonly CoverMode Mode;

        internal readonly bool AddBreaks;

        /// <summary>
        /// The external ID of the shift; null when none was given.
        /// </summary>
        internal readonly string Label;

        /// <summary>
        /// The total minutes of all segments, gaps included.
        /// </summary>
        internal readonly double Length;

        internal Shift(string employeeId, int day, TimeSpan startTime, List<ShiftSegmentRequest> segments, CoverMode mode, bool addBreaks, string externalId)
        {
            this.EmployeeId = employeeId;
            this.Day = day;
            this.StartTime = startTime;
            this.Segments = segments;
            this.Mode = mode;
            this.AddBreaks = addBreaks;
            this.Label = externalId;
            for (int i = 0; i < segments.Count; i++)
            {
                this.Length += segments[i].Minutes();
            }
        }
    }
}
