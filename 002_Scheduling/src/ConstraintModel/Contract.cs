/*
 * Gathers the rules of one contract into mutable fields that are filled in after construction;
 * only Id is fixed by the constructor. Each list starts empty and SplitShifts and MinRestTime
 * start null, so a rule the contract never sets is absent rather than given a value, while
 * AllowTaskTransfers alone starts true.
 */
using System.Collections.Generic;

namespace ConstraintModel
{
    /// <summary>
    /// The rules of one Contract element. An employee's contracts are merged into one ProblemData.
    /// </summary>
    internal class Contract
    {
        internal readonly string Id;

        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        internal string Label;

        /// <summary>
        /// Starts true and becomes false only when explicitly assigned.
        /// </summary>
        internal bool AllowTaskTransfers = true;

        /// <summary>
        /// Null unless the contract sets it.
        /// </summary>
        internal Constraints.SplitShiftsRule SplitShifts;

        /// <summary>
        /// Null unless the contract sets it.
        /// </summary>
        internal Scheduling.MinRestTimeConstraint MinRestTime;

        internal List<SequenceConstraint> Sequences = new List<SequenceConstraint>();

        internal List<Constraints.StartTimeRequest> ShiftStartTimes = new List<Constraints.StartTimeRequest>();

        internal List<ShiftRangeSpec> ShiftStartRanges = new List<ShiftRangeSpec>();

        internal List<Constraints.StartTimeRequest> ShiftEndTimes = new List<Constraints.StartTimeRequest>();

        internal List<ShiftRangeSpec> ShiftEndRanges = new List<ShiftRangeSpec>();

        internal List<ShiftStartEndTimesSpec> ShiftStartEndTimes = new List<ShiftStartEndTimesSpec>();

        internal List<Constraints.ShiftLengthRule> ShiftLengths = new List<Constraints.ShiftLengthRule>();

        internal List<Constraints.WorkTimeConstraint> WorkTimes = new List<Constraints.WorkTimeConstraint>();

        internal List<TaskLengthConstraint> TaskLengths = new List<TaskLengthConstraint>();

        internal List<ShiftPattern> BreakDefinitions = new List<ShiftPattern>();

        internal List<Constraints.WorkloadRule> WorkloadRules = new List<Constraints.WorkloadRule>();

        /// <summary>
        /// Holds the same SequenceConstraint type as Sequences but in its own list, so the two sets
        /// of rules stay apart.
        /// </summary>
        internal List<SequenceConstraint> UseIfNeeded = new List<SequenceConstraint>();

        internal List<Scheduling.MinRestConstraint> MinRestInPeriods = new List<Scheduling.MinRestConstraint>();

        internal List<FixedDependency> FixedDependentTasks = new List<FixedDependency>();

        internal Contract(string id)
        {
            this.Id = id;
        }
    }
}
