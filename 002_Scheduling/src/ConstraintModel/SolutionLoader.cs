using System;
using NORRELIX.ShiftSolver.Tools;
using System.Collections.Generic;
using System.Linq;

namespace ConstraintModel
{
	/// <summary>One solution for a shift scheduling problem.</summary>
	internal class SolutionLoader
	{
		// Solution data

		/// <summary> The shift assignments included in the solution.</summary>
		private List<Shift> shifts;
		private string solutionName;

		internal SolutionLoader(string name)
		{
			SolutionName = name;
			shifts = new List<Shift>();
		}

		internal string SolutionName
		{
			get { return solutionName; }
			private set { solutionName = value; }
		}

		internal void AddRequest(Shift request)
		{
			shifts.Add(request);
		}

		/// <summary>
		/// Assigns the given shift to the given employee, checking feasibility with regards to both problem description and scheduling horizon.
		/// </summary>
		/// <param name="schedule">The instance to which the Solution we are decoding belongs to.</param>
		/// <param name="context">The schedule of the employee to assign the shift to.</param>
		/// <param name="shift">The shift to assign.</param>
		/// <param name="checkFixed">If true, throws error if employee has fixed shift on this day (except if in semi-fixed shift option).</param>
		/// <param name="enforceBreaks">Set to true to enforce breaks to be set in shifts (has to be true if shifts are semi-fixed for instance).</param>
		/// <returns>True if the shift was assigned, otherwise false.</returns>
		internal static bool TryAssignShift(Scheduling.Schedule2 schedule, Scheduling.EvaluationContext context, Scheduling.Sequence shift, bool checkFixed, bool enforceBreaks)
		{
			int breakTaskId = schedule.GetProblem().BreakTask.Index;
			string employeeName = context.Employee.Name;
			if (!IsShiftWithinSchedule(shift, context.Employee, checkFixed)) {
				return false;
			}
			int day = shift.Day;
			if (context.Shifts[day] != null) {
				return false;
			}
			// Fixed and semi-fixed shifts bypass the skill, transfer, rest-time and split-shift
			// checks below and are only checked for breaks when enforceBreaks is set.
			bool isFixed = shift.Mode == Scheduling.CoverMode.Fixed || shift.Mode == Scheduling.CoverMode.SemiFixed;
			if (!isFixed)
			{
				// Warnings for skills, transfers, split rules and segment lengths are suppressed
				// on days holding a fixed or semi-fixed shift, where a failed try is expected;
				// rest-time and break failures are still logged.
				bool reportErrors = context.Employee.FixedShifts[day] == null && context.Employee.SemiFixedShifts[day] == null;
				for (int segmentIndex = 0; segmentIndex < shift.Segments.Count; segmentIndex++)
				{
					Scheduling.Block segment = shift.Segments[segmentIndex];
					int slot = segment.Start;
					for (int taskIndex = 0; taskIndex < segment.Assignments.Count; taskIndex++)
					{
						Scheduling.Assignment assignment = segment.Assignments[taskIndex];
						// A task is rejected only when it is not the break task, the employee
						// lacks it and the schedule's own check also refuses it at this slot.
						if (assignment.TaskIndex != breakTaskId && !context.Employee.CanDoTask(assignment.TaskIndex) && !Scheduling.Schedule.CanAssignTask(assignment, shift, context.Employee, segmentIndex, slot))
						{
							if (reportErrors)
							{
								ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + employeeName + "'. Employee cannot do Task: " + assignment.TaskIndex.ToString() + ".");
							}
							return false;
						}
						// Tracks the slot where the next task in the segment starts, since tasks
						// lie back to back.
						slot += assignment.Length;
					}
				}
				if (context.Employee.TaskTransfers != null)
				{
					foreach (Scheduling.Block segment in shift.Segments)
					{
						if (!context.Employee.TaskTransfers.IsChainValid(context.Employee, segment, breakTaskId))
						{
							if (reportErrors)
							{
								ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + employeeName + "'. Shift contains a non-valid task transfer for this employee.");
							}
							return false;
						}
					}
				}
				if (!context.CheckMinRestTime(day, shift))
				{
					ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + employeeName + "'. Shift breaks MinRestTime constraint.");
					return false;
				}
				if (shift.Segments.Count > 1)
				{
					if (!context.Employee.GetSplitShifts().Allowed)
					{
						if (reportErrors)
						{
							ErrorLogger.WriteError("Warning: Unable to assign split-shift to employee '" + employeeName + "' because the employee cannot be assigned split-shifts according to their contract.");
						}
						return false;
					}
					for (int segmentIndex = 0; segmentIndex < shift.Segments.Count; segmentIndex++)
					{
						Scheduling.Block current = shift.Segments[segmentIndex];
						if (current.Length < context.Employee.GetSplitShifts().MinShiftSlots)
						{
							if (reportErrors)
							{
								ErrorLogger.WriteError("Warning: Unable to assign split-shift to employee '" + employeeName + "'. A shift in the the split-shift is shorter than the MinShiftLength.");
							}
							return false;
						}
						if (current.Length > context.Employee.GetSplitShifts().MaxShiftSlots)
						{
							if (reportErrors)
							{
								ErrorLogger.WriteError("Warning: Unable to assign split-shift to employee '" + employeeName + "'. A shift in the the split-shift is longer than the MaxShiftLength.");
							}
							return false;
						}
						if (segmentIndex + 1 < shift.Segments.Count)
						{
							Scheduling.Block next = shift.Segments[segmentIndex + 1];
							// Gap between the end of one segment and the start of the next, e.g.
							// segments at 10 for 8 slots and at 24 give 24 - 18 = 6 intervals;
							// used only in the warning text.
							int splitLength = next.Start - (current.Start + current.Length);
							if (!context.Employee.GetSplitShifts().IsValidSplit(current, next, context, shift.Mode != Scheduling.CoverMode.Normal))
							{
								if (reportErrors)
								{
									ErrorLogger.WriteError("Warning: Unable to assign split shift to employee '" + employeeName + "'. The split length (" + splitLength.ToString() + " intervals) is not valid according to the Min/Max SplitLength constraints.");
								}
								return false;
							}
						}
					}
				}
			}
			// Non-short-circuit OR; both operands are plain bools, so the result equals ||.
			if (!isFixed | enforceBreaks)
			{
				foreach (Scheduling.Block segment in shift.Segments)
				{
					if (!ShiftPattern.CanAssign(context, day, segment, breakTaskId, true, shift.Mode != Scheduling.CoverMode.Normal))
					{
						ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + employeeName + "'. No matching break definition found.");
						return false;
					}
				}
			}
			// Overlap is tested only at the shift's first and last slot against shifts already
			// placed on this day.
			if (context.FindShiftAt(day, shift.Start()) >= 0 || context.FindShiftAtEnd(day, shift.Start() + shift.Length() - 1) >= 0)
			{
				ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + employeeName + "'. Shift overlaps with an assigned shift.");
				return false;
			}
			Scheduling.DaySlot dayShift = shift.ShiftType;
			// A shift-type conflict only logs a warning; the shift is still assigned below.
			if (!context.CanAssignShiftType(day, dayShift))
			{
				ErrorLogger.WriteError("Warning: Unable to assign shift type to employee '" + employeeName + "'.");
			}
			context.GetSolution().AddAssignments(context, new Scheduling.DaySlot[]
			{
				dayShift
			}, day);
			foreach (Scheduling.Block segment in shift.Segments)
			{
				context.AssignTasks(segment.Assignments, segment.Start, day);
			}
			// Marks the day as taken; any later request for the same day is refused at the
			// occupancy check near the start.
			context.Shifts[day] = shift;
			return true;
		}

		/// <summary>
		/// Checks whether or not the given shift can be legally assigned to the given employee with regards to schedule horizon.
		/// </summary>
		/// <param name="shift">Shift to be assigned.</param>
		/// <param name="employee">Employee to be assigned to.</param>
		/// <param name="checkFixed">If true, shift cannot be assigned to day with fixed shift assigned (except if employee has option to work fixed shift)</param>
		/// <returns>True if shift can be legally assigned to given employee, otherwise false.</returns>
		internal static bool IsShiftWithinSchedule(Scheduling.Sequence shift, Scheduling.Employee employee, bool checkFixed)
		{
			int day = shift.Day;
			Scheduling.Schedule problem = employee.Schedule;
			// The shift must end within the horizon: start 90 with length 12 fails when SlotCount
			// is 100.
			if (shift.Start() + shift.Length() > problem.SlotCount)
			{
				ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + employee.Name + "'. Shift ends outside of scheduling horizon.");
				return false;
			}
			// Any locked slot covered by a segment rejects the shift without a warning.
			if (checkFixed && employee.BlockedSlots != null)
			{
				foreach (Scheduling.Block segment in shift.Segments)
				{
					for (int offset = 0; offset < segment.Length; offset++)
					{
						if (employee.BlockedSlots[segment.Start + offset])
						{
							return false;
						}
					}
				}
			}
			Scheduling.PeriodWindow window = problem.Days[day];
			// Uses the last occupied slot, so a shift ending exactly at Lead - 1 is still
			// accepted.
			if (shift.Start() + shift.Length() - 1 >= window.Lead)
			{
				ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + employee.Name + "'. Shift ends outside the defined scheduling period on day " + day.ToString() + ".");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Applies the stored requests in three passes: semi-fixed shifts already placed are taken
		/// off, the solution's shifts are assigned, then the semi-fixed shifts are put back, so
		/// they only land on days the loaded solution left free.
		/// </summary>
		internal void ApplySolution(Scheduling.Schedule2 schedule)
		{
			Scheduling.Schedule problem = schedule.GetProblem();
			bool hasSemiFixed = false;
			foreach (Scheduling.EvaluationContext context in schedule.Employees)
			{
				foreach (Scheduling.Sequence semiFixed in context.Employee.SemiFixedShifts)
				{
					if (semiFixed != null)
					{
						hasSemiFixed = true;
						int day = semiFixed.Day;
						// Only a semi-fixed shift still sitting in its own day slot is removed; a
						// day holding some other shift is left as it is.
						if (context.Shifts[day] != null && context.Shifts[day] == semiFixed)
						{
							foreach (Scheduling.Block segment in semiFixed.Segments)
							{
								if (segment != null)
								{
									context.ClearTasks(segment.Start, segment.Length, day);
								}
							}
							var current = new Scheduling.DaySlot(new List<int>(context.ShiftTypes[day]));
							if (!Scheduling.DaySlot.SameIndex(current, semiFixed.ShiftType)) {
								ErrorLogger.WriteError("Warning: Missing Semi-fixed shift type @ MakeAssignments.");
							}
							// Shift-type assignments are removed only when some type is set for
							// the day, even if it differs from the semi-fixed shift's type (that
							// case is only logged).
							if (current.IsSet > 0) {
								context.GetSolution().RemoveAssignments(context, day, new Scheduling.DaySlot[]
								{
									current
								});
							}
							context.Shifts[day] = null;
						}
					}
				}
			}
			foreach (Shift request in shifts)
			{
				Scheduling.EvaluationContext target = schedule.FindEmployee(request.EmployeeId);
				if (target == null)
				{
					ErrorLogger.WriteError("Warning: Unable to assign shift. Unknown EmployeeID: " + request.EmployeeId + ".");
				}
				else
				{
					Scheduling.CoverMode mode = Scheduling.CoverMode.Normal;
					int day = request.Day;
					if (!problem.IsValidDay(day))
					{
						ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + request.EmployeeId + "'. Day : '" + day.ToString() + "' outside of scheduling range.");
					}
					else
					{
						// A fixed shift only forces Fixed mode when it is locked; otherwise the
						// request is built as a normal shift.
						if (target.Employee.FixedShifts[day] != null && target.Employee.FixedShifts[day].IsLocked)
						{
							mode = Scheduling.CoverMode.Fixed;
						}
						Scheduling.Sequence created = problem.CreateShift(request, target.Employee, mode, false);
						if (created != null)
						{
							// A mismatch with the fixed shift is only logged; the shift built from
							// the solution is still assigned.
							if (mode == Scheduling.CoverMode.Fixed && !this.ShiftsMatch(target.Employee.FixedShifts[day], created, problem.BreakTask.Index))
								ErrorLogger.WriteError("Warning: A fixed shift loaded from the solution does not appear to match the fixed shift in the instance description (day " + day.ToString() + ", employee " + request.EmployeeId + ")");
							// Fixed-day shifts skip the fixed-day check here, since they are meant
							// to land on their own fixed day; breaks are always enforced for
							// loaded shifts.
							TryAssignShift(schedule, target, created, !(mode == Scheduling.CoverMode.Fixed), true);
						}
					}
				}
			}
			if (hasSemiFixed)
			{
				foreach (Scheduling.EvaluationContext context in schedule.Employees)
				{
					foreach (Scheduling.Sequence semiFixed in context.Employee.SemiFixedShifts)
					{
						if (semiFixed != null)
						{
							// Semi-fixed shifts are re-added with the fixed-day check on and
							// without enforced breaks; days already filled by the solution reject
							// them at the occupancy check.
							TryAssignShift(schedule, context, semiFixed, true, false);
						}
					}
				}
			}
		}

		/// <summary>Compares two shifts, checking if they begin and end at the same time and have the same activities in the same periods.</summary>
		/// <param name="first">First shift to compare.</param>
		/// <param name="second">Second shift to compare.</param>
		/// <param name="ignoredTask">Value to ignore when comparing activities.</param>
		/// <returns>True if shifts have the same activities in the same order, at the same time, and begin/end at the same time.</returns>
		private bool ShiftsMatch(Scheduling.Sequence first, Scheduling.Sequence second, int ignoredTask)
		{
			// Compares overall start and length first, then each segment, so differing layouts
			// fail fast.
			if (second.Start() != first.Start() || second.Length() != first.Length()) {
				return false;
			}
			if (first.Segments.Count != second.Segments.Count)
			{
				return false;
			}
			for (int index = 0; index < first.Segments.Count; index++)
			{
				Scheduling.Block firstSegment = first.Segments[index];
				Scheduling.Block secondSegment = second.Segments[index];
				if (firstSegment.Start != secondSegment.Start || firstSegment.Length != secondSegment.Length) {
					return false;
				}
				for (int offset = 0; offset < secondSegment.Length; offset++)
				{
					int task = secondSegment.TaskAt(offset);
					// Slots of the second shift holding the ignored task match anything in the
					// first shift.
					if (task != ignoredTask && task != firstSegment.TaskAt(offset)) {
						return false;
					}
				}
			}
			return true;
		}
	}
}
