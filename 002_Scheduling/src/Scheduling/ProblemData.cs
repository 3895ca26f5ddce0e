/*
 * Holds one contract set's names, description and constraint objects; most rule fields start as
 * null, while TaskTransfers and SplitShifts start with instances created here.
 */
namespace Scheduling {
	/// <summary>
	/// The rules of one set of contracts, shared by every employee with those contracts.
	/// </summary>
	internal class ProblemData {
		internal readonly string[] Names;

		internal Constraints.WorkloadConstraint Workload;
		/// <summary>
		/// Built with true here, while SplitShifts below is built with false; these two are the
		/// only rule fields not null at construction.
		/// </summary>
		internal Constraints.TaskTransfersRule TaskTransfers = new Constraints.TaskTransfersRule(true);
		internal Constraints.ShiftEndTimeConstraint ShiftEndTime;
		internal Constraints.ShiftStartTimeRule ShiftStartTime;
		internal Constraints.UseIfNeededEmployee UseIfNeeded;
		internal Constraints.ShiftStartRangeConstraint ShiftStartRange;
		internal Constraints.ShiftEndRangeConstraint ShiftEndRange;
		internal Constraints.ShiftLengthConstraint ShiftLength;
		internal Constraints.ShiftWorkTimeRule ShiftWorkTime;
		internal Constraints.SequenceRequests SequenceRequests;
		internal Constraints.ShiftStartEndTimesConstraint ShiftStartEndTimes;
		internal Constraints.SplitShiftsRule SplitShifts = new Constraints.SplitShiftsRule(false);
		internal MinRestTimeConstraint MinRestTime;
		internal FixedDependentTasksConstraint FixedDependentTasks;
		internal BreaksConstraint Breaks;
		internal string Description = "";
		internal Constraints.MinRestInPeriodConstraint MinRestInPeriod;
		internal Constraints.TaskLengthRule TaskLength;



		internal ProblemData(string[] names) {
			this.Names = names;
		}
	}
}
