/*
 * Moves, inserts, removes and restores per-day task sequences in each employee's
 * EvaluationContext, and keeps the solution's SecondaryCost and SecondaryPenalty current by adding
 * the result of each evaluation call made after a change. Feasibility helpers (spacing, gaps,
 * blocked slots, break patterns, transition rules) decide whether a placement fits, and
 * task-choice helpers pick which task of a block to act on. Progress reporting and best-solution
 * acceptance compare incremental totals with full re-evaluations, using a check interval that
 * adapts to how often they disagree. Diversification routines restore fixed routes for random
 * employee subsets or strip random routes. Other routines override rule weights for one
 * RunSearchStep, then restore every saved weight and recompute costs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ConstraintModel;
using Constraints;
namespace Scheduling
{
	public partial class EmployeeScheduler : IOptimizer, ISolver
	{
		/// <summary>
		/// Builds a multi-line status text and hands it, with a ScheduleAnalyzer of the best
		/// solution, to the Monitor and to ProgressChanged subscribers. Calls are throttled to at
		/// most one report per 100 ms. When exact is true, the current schedule is also offered as
		/// the new best before the text is built, so the "Best so far" line can already reflect it.
		/// </summary>
		internal void ReportProgress(string message, Schedule2 current, bool exact)
		{
			// With no listener of either kind, it returns before touching the timestamp or the
			// best solution, so an exact call has no side effects then.
			if (this.Monitor == null && this.ProgressChanged == null)
			{
				return;
			}
			System.TimeSpan sinceLast = System.DateTime.UtcNow.Subtract(this.LastProgressReport);
			if (sinceLast.TotalMilliseconds < 100.0)
			{
				return;
			}
			// The timestamp is stored before the report work, so the 100 ms window is measured
			// from the start of the previous report.
			this.LastProgressReport = System.DateTime.UtcNow;
			if (exact)
			{
				// Only exact totals are offered here. A non-exact current total is labelled
				// "artificial score" below and is never promoted.
				this.TryAcceptSolution(this.BestSolution, current, false);
			}
			double rate = 0.0;
			System.TimeSpan elapsed = System.DateTime.UtcNow - this.StartTime;
			double seconds = elapsed.TotalSeconds;
			if (seconds > 0.0)
			{
				// Moves per second over the whole run. For example, 1,500,000 moves after 30 s
				// gives 50,000. The rate stays 0 when no time has elapsed, which avoids a division
				// by zero.
				rate = this.MovesTested / seconds;
			}
			string currentLine = (!exact) ? ("Current iteration : " + current.GrandTotal().ToString("#,#", ScheduleXmlLoader.Culture) + " (artificial score)") : ("Current iteration : " + current.GrandTotal().ToString("#,#", ScheduleXmlLoader.Culture));
			string bestLine = (!this.BestSolution.IsLocked()) ? ("Best so far : " + this.BestSolution.GrandTotal().ToString("#,#", ScheduleXmlLoader.Culture)) : ("Best so far : " + this.BestSolution.GrandTotal().ToString("#,#", ScheduleXmlLoader.Culture) + " (local optimum)");
			string text = bestLine + System.Environment.NewLine + System.Environment.NewLine + currentLine + System.Environment.NewLine + message + System.Environment.NewLine + "Solutions generated : " + this.MovesTested.ToString("#,#", ScheduleXmlLoader.Culture) + System.Environment.NewLine + "Solutions/sec : " + rate.ToString("#,#", ScheduleXmlLoader.Culture) + System.Environment.NewLine;
			// Cover analysis follows the exact flag, so analyzers built from approximate
			// iterations have it switched off.
			var analyzer = new ScheduleAnalyzer(this.BestSolution)
			{
				CoversEnabled = exact
			};
			if (this.Monitor != null)
			{
				this.Monitor.Report(text, analyzer);
			}
			if (this.ProgressChanged != null)
			{
				this.ProgressChanged(this, new ProgressEventArgs(text, analyzer));
			}
		}

		/// <summary>
		/// Copies source into target, rebuilds target's cost and penalties from scratch, and
		/// returns whether the two grand totals agree within Tolerance. On a mismatch it forces a
		/// full evaluation of source, logs if they still differ, and returns false in either case.
		/// A false result therefore means target was not confirmed equal to source.
		/// </summary>
		internal bool TrySetSolution(Schedule2 target, Schedule2 source)
		{
			target.RestoreFrom(source);
			target.RecalculateCost();
			target.CopyStateFrom(source);
			target.EvaluateAllPenalties();
			target.SetLocked(source.IsLocked());
			if (Tolerance.AreNotEqual(target.GrandTotal(), source.GrandTotal()))
			{
				this.CheckIncrementalTotal(source, true);
				if (Tolerance.AreNotEqual(target.GrandTotal(), source.GrandTotal()))
				{
					Logger.Log("Warning: solution1.Penalty != solution2.Penalty at SetSolution()");
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Periodically compares the incrementally maintained total with a full evaluation, and
		/// adapts how often that happens. A mismatch halves CheckInterval, with a floor of 1, and
		/// sets AccuracyCorrected. A match doubles it. For example, an interval of 1000 becomes 500
		/// after a mismatch and 2000 after a match. A forced check evaluates fully and leaves the
		/// interval unchanged.
		/// </summary>
		private void CheckIncrementalTotal(Schedule2 solution, bool force)
		{
			if (force || this.MovesTested - this.MovesAtLastCheck >= this.CheckInterval)
			{
				// MovesAtLastCheck records the MovesTested count at the last check, so the next check
				// is due CheckInterval moves later.
				this.MovesAtLastCheck = this.MovesTested;
				double estimated = solution.GrandTotal();
				// After EvaluateFull, GrandTotal is read again, so the solution is left holding
				// the fully evaluated total whether or not it matched.
				solution.EvaluateFull();
				double exactTotal = solution.GrandTotal();
				if (force)
				{
					return;
				}
				if (Tolerance.AreNotEqual(exactTotal, estimated))
				{
					this.CheckInterval /= 2L;
					if (this.CheckInterval == 0L)
					{
						this.CheckInterval = 1L;
					}
					this.AccuracyCorrected = true;
					return;
				}
				this.CheckInterval *= 2L;
			}
		}

		/// <summary>
		/// Two-stage acceptance. A cheap comparison on the current total comes first, then a forced
		/// full evaluation confirms the improvement before TryAcceptSolution copies it into
		/// BestSolution. This keeps drift in the incremental total from being recorded as a new
		/// best. Returns true only when the copy succeeded.
		/// </summary>
		private bool AcceptIfBest(Schedule2 solution)
		{
			this.CheckIncrementalTotal(solution, false);
			if (Tolerance.IsLess(solution.GrandTotal(), this.BestSolution.GrandTotal()))
			{
				this.CheckIncrementalTotal(solution, true);
				// The total is compared again because the forced evaluation may have changed it,
				// and the earlier improvement may no longer hold.
				if (Tolerance.IsLess(solution.GrandTotal(), this.BestSolution.GrandTotal()) && this.TryAcceptSolution(this.BestSolution, solution, false))
				{
					if (this.Verbose)
					{
						Logger.Log(string.Format("New best solution found with penalty {0}; time: {1}", solution.GrandTotal(), System.DateTime.Now.ToString(@"T")));
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns an empty string when no heuristic statistics are collected, so GetReport still
		/// ends with a tab-separated, empty label column.
		/// </summary>
		internal string GetLabel()
		{
			if (this.HeuristicStats != null)
			{
				return this.HeuristicStats.Describe();
			}
			return "";
		}

		/// <summary>
		/// Produces one tab-separated line. It starts with ElapsedMs, the wall-clock duration and
		/// ElapsedMs' share, then gives each operator's time, share and call count in Operators
		/// order. Every share is relative to the sum of ElapsedMs and all operator times.
		/// </summary>
		internal string BuildStatisticsReport()
		{
			StringBuilder stringBuilder = new StringBuilder();
			double total = 0.0;
			foreach (System.Collections.Generic.KeyValuePair<string, OperatorStats> entry in this.OperatorStatistics)
			{
				total += entry.Value.Time;
			}
			long time = this.ElapsedMs;
			total += this.ElapsedMs;
			double share = time / total * 100.0;
			// Splits the millisecond total into minutes and seconds. For example, 125,000 ms gives
			// 2 minutes and 5.0 s, printed as "2m 5.0s". Below one minute only the seconds are
			// printed.
			int minutes = (int)(total / 60000.0);
			double seconds = (total - minutes * 60000) / 1000.0;
			string duration;
			if (minutes > 0)
			{
				duration = minutes.ToString() + "m " + seconds.ToString("0.0") + "s";
			}
			else
			{
				duration = seconds.ToString("0.0") + "s";
			}
			stringBuilder.Append(time.ToString() + " [" + duration + "]\t(" + share.ToString("0.0") + "%)");
			HeuristicOperator[] operators = this.Operators;
			for (int i = 0; i < operators.Length; i++)
			{
				HeuristicOperator heuristic = operators[i];
				string name = heuristic.Handler.Method.Name;
				// Statistics are keyed by the handler's method name. The Dictionary indexer throws
				// KeyNotFoundException if an operator has no entry.
				OperatorStats stats = this.OperatorStatistics[name];
				time = stats.Time;
				share = time / total * 100.0;
				stringBuilder.Append("\t" + time.ToString() + " (" + share.ToString("0.0") + "%)\t" + stats.Count.ToString());
			}
			return stringBuilder.ToString();
		}

		public string GetReport()
		{
			return this.BuildStatisticsReport() + "\t" + this.GetLabel();
		}

		/// <summary>
		/// Checks whether a segment of length slots at start fits on day. It applies the global
		/// spacing rule, then the employee's own minimum gap (unless the employee ignores spacing),
		/// then blocked slots. Slots in the kept range [keepStart, keepStart + keepLength) are not
		/// checked against BlockedSlots, because that part is already occupied.
		/// </summary>
		private bool CanPlaceSegment(EvaluationContext context, int day, int length, int start, int keepStart, int keepLength)
		{
			if (this.EnforceSpacing)
			{
				if (context.PreviousOccupied(day, start) >= 0 || context.NextOccupied(day, start + length - 1) >= 0)
				{
					return false;
				}
			}
			if (context.Employee.GetSpacingRule() != null && !context.Employee.IgnoresSpacing())
			{
				int gap = context.Employee.GetSpacingRule().MinGap;
				if (!context.HasGapBefore(day, start, gap) || !context.HasGapAfter(day, start + length, gap))
				{
					return false;
				}
			}
			if (context.Employee.BlockedSlots != null)
			{
				// Both loops cover only the parts of [start, end) that lie outside the kept range.
				// For example, start 4 and length 6 give end 10. With keepStart 6 and keepLength 3
				// (keepEnd 9), the first loop checks slots 4 and 5 and the second checks slot 9.
				int end = start + length;
				for (int slot = start; slot < keepStart && slot < end; slot++)
				{
					if (context.Employee.BlockedSlots[slot])
					{
						return false;
					}
				}
				int keepEnd = keepStart + keepLength;
				for (int slot = end - 1; slot >= keepEnd && slot >= start; slot--)
				{
					if (context.Employee.BlockedSlots[slot])
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Computes the segment length from start up to limit, capped by maxLength and cut to end
		/// just before blockedSlot when that slot would be covered. For example, limit 20, start 10
		/// and maxLength 8 give 8 (slots 10 to 17). A blocked slot at 15 then cuts this to 5 (slots
		/// 10 to 14). A blocked slot at or before start gives zero or less.
		/// </summary>
		private int ClampLength(int limit, int start, int maxLength, int blockedSlot)
		{
			int length = limit - start;
			if (length > maxLength)
			{
				length = maxLength;
			}
			if (blockedSlot >= 0 && length + start - 1 >= blockedSlot)
			{
				length = blockedSlot - start;
			}
			return length;
		}

		/// <summary>
		/// Clears every non-null segment of the sequence from its day and adds the resulting
		/// task-list evaluation to SecondaryCost. It does not touch DaySequences or the day's shift
		/// assignment; callers handle those.
		/// </summary>
		private void UnplaceRoute(Sequence sequence, EvaluationContext context)
		{
			List<Block> segments = sequence.Segments;
			for (int i = 0; i < segments.Count; i++)
			{
				Block segment = segments[i];
				if (segment != null)
				{
					context.ClearRange(segment.Start, segment.Length, sequence.Day);
					context.GetSolution().SecondaryCost += context.GetSolution().EvaluateTaskList(segment.Tasks, segment.Start, context, sequence.Day, true);
				}
			}
		}

		/// <summary>
		/// Matches a shift pattern for the sequence's whole span on its day, as if the segment at
		/// index were placed at start with length. Only the first and last segments decide the
		/// span. For example, with segments at 10 (length 4) and 20 (length 6), moving index 0 to
		/// start 8 gives first 8 and span 20 + 6 - 8 = 18.
		/// </summary>
		private DaySlot BuildShiftBounds(Schedule2 solution, Sequence sequence, int index, int start, int length)
		{
			if (sequence.Segments.Count == 1)
			{
				return solution.GetProblem().MatchShiftPattern(start, length, sequence.Day);
			}
			int first;
			if (index == 0)
			{
				first = start;
			}
			else
			{
				first = sequence.Segments[0].Start;
			}
			int span;
			if (index == sequence.Segments.Count - 1)
			{
				span = start + length - first;
			}
			else
			{
				Block last = sequence.Segments[sequence.Segments.Count - 1];
				span = last.Start + last.Length - first;
			}
			return solution.GetProblem().MatchShiftPattern(first, span, sequence.Day);
		}

		/// <summary>
		/// Swaps the day's shift assignment from oldDays to newDays, adding each step's placeholder
		/// penalty. It does nothing when both share an index. A side whose IsSet is not positive is
		/// skipped, so the method can add or remove a single assignment.
		/// </summary>
		private static void ReplaceDaySlot(EvaluationContext context, int day, DaySlot oldDays, DaySlot newDays)
		{
			if (!DaySlot.SameIndex(oldDays, newDays))
			{
				Schedule2 solution = context.GetSolution();
				if (oldDays.IsSet > 0)
				{
					DaySlot[] removed = new DaySlot[1];
					removed[0] = oldDays;
					solution.RemoveAssignments(context, day, removed);
					solution.SecondaryPenalty += solution.EvaluatePlaceholder(removed, day, context, true);
				}
				if (newDays.IsSet > 0)
				{
					DaySlot[] added = new DaySlot[1];
					added[0] = newDays;
					solution.AddAssignments(context, added, day);
					solution.SecondaryPenalty += solution.EvaluatePlaceholder(added, day, context, true);
				}
				context.RefreshDays(day, day, true);
			}
		}

		/// <summary>
		/// Moves the whole sequence offset days later. All segments are cleared on the old day
		/// before any are placed on the new one, each step adding its cost delta. The DaySequences
		/// entries are swapped, and the shift assignment is rebuilt for the new day from
		/// BuildShiftBounds. Unlike ReplaceDaySlot, the old and new assignments are removed and
		/// added without checking IsSet.
		/// </summary>
		private void ShiftRouteForward(int offset, EvaluationContext context, Sequence sequence, int index, Block block)
		{
			int oldDay = sequence.Day;
			int newDay = oldDay + offset;
			sequence.Day = newDay;
			Schedule2 solution = context.GetSolution();
			List<Block> segments = sequence.Segments;
			for (int i = 0; i < segments.Count; i++)
			{
				Block segment = segments[i];
				if (segment != null)
				{
					context.ClearRange(segment.Start, segment.Length, oldDay);
					solution.SecondaryCost += solution.EvaluateTaskList(segment.Tasks, segment.Start, context, oldDay, true);
				}
			}
			for (int j = 0; j < segments.Count; j++)
			{
				Block segment = segments[j];
				if (segment != null)
				{
					context.PlaceTasks(segment.Tasks, segment.Start, newDay);
					solution.SecondaryCost += solution.EvaluateTaskList(segment.Tasks, segment.Start, context, newDay, true);
				}
			}
			context.DaySequences[oldDay] = null;
			context.DaySequences[newDay] = sequence;
			// The range is passed low-to-high (oldDay then newDay), which matches a positive
			// offset. ShiftRouteBackward passes the days in the opposite order for the same
			// reason.
			context.InvalidateDays(oldDay, newDay, true);
			DaySlot oldDays = sequence.ShiftType;
			DaySlot newDays = this.BuildShiftBounds(solution, sequence, index, block.Start, block.Length);
			sequence.ShiftType = newDays;
			DaySlot[] days = new DaySlot[1];
			days[0] = oldDays;
			solution.RemoveAssignments(context, oldDay, days);
			solution.SecondaryPenalty += solution.EvaluatePlaceholder(days, oldDay, context, true);
			days[0] = newDays;
			solution.AddAssignments(context, days, newDay);
			solution.SecondaryPenalty += solution.EvaluatePlaceholder(days, newDay, context, true);
			context.RefreshDays(oldDay, newDay, true);
		}

		/// <summary>
		/// Mirror of ShiftRouteForward for moving offset days earlier. The only difference is that
		/// the invalidated and refreshed day ranges start at newDay.
		/// </summary>
		private void ShiftRouteBackward(int offset, EvaluationContext context, Sequence sequence, int index, Block block)
		{
			int oldDay = sequence.Day;
			int newDay = oldDay - offset;
			sequence.Day = newDay;
			Schedule2 solution = context.GetSolution();
			List<Block> segments = sequence.Segments;
			for (int i = 0; i < segments.Count; i++)
			{
				Block segment = segments[i];
				if (segment != null)
				{
					context.ClearRange(segment.Start, segment.Length, oldDay);
					solution.SecondaryCost += solution.EvaluateTaskList(segment.Tasks, segment.Start, context, oldDay, true);
				}
			}
			for (int j = 0; j < segments.Count; j++)
			{
				Block segment = segments[j];
				if (segment != null)
				{
					context.PlaceTasks(segment.Tasks, segment.Start, newDay);
					solution.SecondaryCost += solution.EvaluateTaskList(segment.Tasks, segment.Start, context, newDay, true);
				}
			}
			context.DaySequences[oldDay] = null;
			context.DaySequences[newDay] = sequence;
			context.InvalidateDays(newDay, oldDay, true);
			DaySlot oldDays = sequence.ShiftType;
			DaySlot newDays = this.BuildShiftBounds(context.GetSolution(), sequence, index, block.Start, block.Length);
			sequence.ShiftType = newDays;
			DaySlot[] days = new DaySlot[1];
			days[0] = oldDays;
			solution.RemoveAssignments(context, oldDay, days);
			solution.SecondaryPenalty += solution.EvaluatePlaceholder(days, oldDay, context, true);
			days[0] = newDays;
			solution.AddAssignments(context, days, newDay);
			solution.SecondaryPenalty += solution.EvaluatePlaceholder(days, newDay, context, true);
			context.RefreshDays(newDay, oldDay, true);
		}

		/// <summary>
		/// Restores locked fixed or default routes for every employee, then re-evaluates each
		/// employee's context so its cached values match the new routes.
		/// </summary>
		private void RestoreAllFixedRoutes(Schedule2 solution)
		{
			EvaluationContext[] employees = solution.Employees;
			for (int i = 0; i < employees.Length; i++)
			{
				EvaluationContext context = employees[i];
				this.RestoreFixedRoutes(context);
				context.Reevaluate();
			}
		}

		/// <summary>
		/// For each day, a fixed sequence takes precedence over the default one. An unlocked
		/// sequence leaves whatever is scheduled that day untouched. A locked one replaces the
		/// current route and adds its shift assignment with a placeholder penalty. A day with
		/// neither has its current route removed. The stored object is the employee's own sequence
		/// instance, not a copy.
		/// </summary>
		private void RestoreFixedRoutes(EvaluationContext context)
		{
			int dayCount = context.GetSolution().GetProblem().DayCount;
			for (int day = 0; day < dayCount; day++)
			{
				Sequence fixedSequence = (context.Employee.FixedSequences[day] != null) ? context.Employee.FixedSequences[day] : context.Employee.DefaultSequences[day];
				if (fixedSequence != null)
				{
					if (!fixedSequence.IsLocked)
					{
						continue;
					}
					Sequence current = context.DaySequences[day];
					if (current != null)
					{
						this.RemoveRoute(current, context, true);
					}
					List<Block> segments = fixedSequence.Segments;
					for (int j = 0; j < segments.Count; j++)
					{
						Block segment = segments[j];
						context.PlaceTasks(segment.Tasks, segment.Start, fixedSequence.Day);
					}
					context.DaySequences[day] = fixedSequence;
					DaySlot[] days = new DaySlot[1];
					days[0] = fixedSequence.ShiftType;
					context.GetSolution().AddAssignments(context, days, day);
					context.GetSolution().SecondaryPenalty += context.GetSolution().EvaluatePlaceholder(days, day, context, true);
					context.RefreshDays(day, day, true);
				}
				else
				{
					Sequence existing = context.DaySequences[day];
					if (existing != null)
					{
						this.RemoveRoute(existing, context, true);
					}
				}
			}
		}

		/// <summary>
		/// Takes the sequence off its day and clears its DaySequences entry. With releaseDays set,
		/// the tasks still listed as pending for that day are removed as one assignment, wrapped in
		/// a DaySlot built from a new list so later changes to PendingTasks do not affect it. A
		/// null sequence is a no-op.
		/// </summary>
		private void RemoveRoute(Sequence sequence, EvaluationContext context, bool releaseDays)
		{
			if (sequence == null)
			{
				return;
			}
			int day = sequence.Day;
			this.UnplaceRoute(sequence, context);
			if (releaseDays)
			{
				List<int> pending = context.PendingTasks[day];
				if (pending.Count > 0)
				{
					DaySlot released = new DaySlot(new List<int>(pending));
					DaySlot[] days = new DaySlot[1];
					days[0] = released;
					context.GetSolution().RemoveAssignments(context, day, days);
					context.GetSolution().SecondaryPenalty += context.GetSolution().EvaluatePlaceholder(days, day, context, true);
					context.RefreshDays(day, day, true);
				}
			}
			context.DaySequences[day] = null;
		}

		/// <summary>
		/// Removes a run of routes where element i belongs to day firstDay + i. Null elements leave
		/// their day untouched, and shift assignments are not changed.
		/// </summary>
		private void RemoveRoutes(Sequence[] sequences, EvaluationContext context, int firstDay)
		{
			for (int i = 0; i < sequences.Length; i++)
			{
				Sequence sequence = sequences[i];
				if (sequence != null)
				{
					this.UnplaceRoute(sequence, context);
					context.DaySequences[firstDay + i] = null;
				}
			}
		}

		/// <summary>
		/// Counterpart of RemoveRoutes for a run of days starting at firstDay. Every element,
		/// including null, is written to DaySequences, so a null element clears that day's entry.
		/// </summary>
		private void InsertRoutes(Sequence[] sequences, EvaluationContext context, int firstDay)
		{
			Schedule2 solution = context.GetSolution();
			for (int i = 0; i < sequences.Length; i++)
			{
				Sequence sequence = sequences[i];
				if (sequence != null)
				{
					List<Block> segments = sequence.Segments;
					for (int j = 0; j < segments.Count; j++)
					{
						Block segment = segments[j];
						context.PlaceTasks(segment.Tasks, segment.Start, sequence.Day);
						solution.SecondaryCost += solution.EvaluateTaskList(segment.Tasks, segment.Start, context, sequence.Day, true);
					}
				}
				context.DaySequences[firstDay + i] = sequence;
			}
		}

		/// <summary>
		/// Places every segment on the sequence's day, adding each cost delta, and records the
		/// sequence in DaySequences. With addDays set and a shift type that IsSet, the shift
		/// assignment and its placeholder penalty are also added.
		/// </summary>
		private void InsertRoute(Sequence sequence, EvaluationContext context, bool addDays)
		{
			Schedule2 solution = context.GetSolution();
			int day = sequence.Day;
			List<Block> segments = sequence.Segments;
			for (int i = 0; i < segments.Count; i++)
			{
				Block segment = segments[i];
				context.PlaceTasks(segment.Tasks, segment.Start, day);
				solution.SecondaryCost += solution.EvaluateTaskList(segment.Tasks, segment.Start, context, day, true);
			}
			if (addDays)
			{
				DaySlot sequenceDays = sequence.ShiftType;
				if (sequenceDays.IsSet > 0)
				{
					DaySlot[] days = new DaySlot[1];
					days[0] = sequenceDays;
					context.GetSolution().AddAssignments(context, days, day);
					context.GetSolution().SecondaryPenalty += context.GetSolution().EvaluatePlaceholder(days, day, context, true);
					context.RefreshDays(day, day, true);
				}
			}
			context.DaySequences[day] = sequence;
		}

		/// <summary>
		/// Builds a new sequence on the same day from all segments except skipIndex. When more than
		/// one segment remains, each adjacent pair must pass the employee's transition rule. The
		/// result must also satisfy the problem's fixed dependency check. Returns null when either
		/// check fails.
		/// </summary>
		private Sequence BuildRouteWithout(Sequence sequence, int skipIndex, EvaluationContext context)
		{
			int count = sequence.Segments.Count - 1;
			List<Block> remaining = new List<Block>(count);
			for (int i = 0; i < sequence.Segments.Count; i++)
			{
				if (i != skipIndex)
				{
					remaining.Add(sequence.Segments[i]);
				}
			}
			Sequence result = Sequence.Create(remaining, sequence.Day, context.GetSolution().GetProblem());
			if (count > 1)
			{
				for (int j = 0; j < result.Segments.Count; j++)
				{
					Block current = result.Segments[j];
					if (j + 1 < result.Segments.Count)
					{
						Block next = result.Segments[j + 1];
						if (!context.Employee.GetTransitionRule().Allows(current, next, context, result.Mode != 0))
						{
							return null;
						}
					}
				}
			}
			if (!context.GetSolution().GetProblem().CheckFixedDependency(context.Employee, result))
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Compares element by element with Sequence.AreEqual after a length check, so order
		/// matters.
		/// </summary>
		private static bool RoutesEqual(Sequence[] first, Sequence[] second)
		{
			if (first.Length != second.Length)
			{
				return false;
			}
			for (int i = 0; i < first.Length; i++)
			{
				if (!Sequence.AreEqual(first[i], second[i]))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Reports whether either block holds a non-empty task that appears in rules and is allowed
		/// for this employee. If any group rules exist, it answers true at once. The second block
		/// may be null.
		/// </summary>
		private bool HasConflict(Block first, Block second, EvaluationContext context)
		{
			if (this.HasGroupRules)
			{
				return true;
			}
			foreach (Assignment assignment in first.Tasks)
			{
				if (assignment.Length > 0 && this.TasksInRules[assignment.TaskId] && this.Allowed[context.Employee.Index, assignment.TaskId])
				{
					return true;
				}
			}
			if (second != null)
			{
				foreach (Assignment assignment in second.Tasks)
				{
					if (assignment.Length > 0 && this.TasksInRules[assignment.TaskId] && this.Allowed[context.Employee.Index, assignment.TaskId])
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Same short-circuit on group rules as HasConflict. Otherwise it is true when a non-empty
		/// rule task of first or second also has a positive duration in neighbor. Unlike
		/// HasConflict, second must not be null here.
		/// </summary>
		private bool HasAdjacentConflict(EvaluationContext context, Block first, Block second, Block neighbor)
		{
			if (this.HasGroupRules)
			{
				return true;
			}
			foreach (Assignment assignment in first.Tasks)
			{
				if (assignment.Length > 0 && this.TasksInRules[assignment.TaskId] && neighbor.DurationOf(assignment.TaskId) > 0)
				{
					return true;
				}
			}
			foreach (Assignment assignment in second.Tasks)
			{
				if (assignment.Length > 0 && this.TasksInRules[assignment.TaskId] && neighbor.DurationOf(assignment.TaskId) > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when any task listed for the first employee is a rule task that the second employee
		/// is allowed to do, or when the break slot qualifies for both.
		/// </summary>
		private bool ConflictsBetween(EvaluationContext first, EvaluationContext second)
		{
			Task2[] tasks = this.TasksByEmployee[first.Employee.Index];
			foreach (Task2 task in tasks)
			{
				int taskId = task.Id;
				if (this.TasksInRules[taskId] && this.Allowed[second.Employee.Index, taskId])
				{
					return true;
				}
			}
			// Index BreakTaskId is used as an extra task slot beyond the real task ids, and it
			// must be dirty and allowed for both employees.
			return this.TasksInRules[this.BreakTaskId] && this.Allowed[first.Employee.Index, this.BreakTaskId] && this.Allowed[second.Employee.Index, this.BreakTaskId];
		}

		/// <summary>
		/// Picks the task with the longest duration, ignoring the BreakTaskId slot. If that task
		/// lies more than two distinct tasks in from both ends, the end task with the longer
		/// duration is used instead. Event windows or fixed dependencies override the choice with
		/// the first unblocked task.
		/// </summary>
		private Choice ChooseTask(Block block, EvaluationContext context, int day, bool matchOrder, int order)
		{
			// Starting from BreakTaskId means a block made only of breaks returns BreakTaskId,
			// unless the event or dependency override below applies.
			int chosen = this.BreakTaskId;
			int longest = -1;
			foreach (Assignment assignment in block.Tasks)
			{
				if (assignment.TaskId != this.BreakTaskId && assignment.TaskId != chosen)
				{
					int duration = block.DurationOf(assignment.TaskId);
					if (duration > longest)
					{
						longest = duration;
						chosen = assignment.TaskId;
					}
				}
			}
			bool atEdge = true;
			int distinct = 0;
			int lastTask = -1;
			// Scans from the end and counts runs of consecutive equal task ids, not unique ids,
			// until the chosen task is reached. A count above 2 means it is at least the third run
			// from that end. For A,B,C,D,E with C chosen, the count is E 1, D 2, C 3.
			for (int i = block.Tasks.Count - 1; i >= 0; i--)
			{
				Assignment assignment = block.Tasks[i];
				if (assignment.TaskId != this.BreakTaskId)
				{
					if (assignment.TaskId != lastTask)
					{
						distinct++;
						lastTask = assignment.TaskId;
					}
					if (assignment.TaskId == chosen)
					{
						if (distinct > 2)
						{
							atEdge = false;
						}
						break;
					}
				}
			}
			if (!atEdge)
			{
				distinct = 0;
				lastTask = -1;
				// The same run count from the front. The chosen task is kept if it is within two
				// runs of either end, so in A,B,C,D,E a chosen C fails both checks.
				for (int j = 0; j < block.Tasks.Count; j++)
				{
					Assignment assignment = block.Tasks[j];
					if (assignment.TaskId != this.BreakTaskId)
					{
						if (assignment.TaskId != lastTask)
						{
							distinct++;
							lastTask = assignment.TaskId;
						}
						if (assignment.TaskId == chosen)
						{
							if (distinct <= 2)
							{
								atEdge = true;
							}
							break;
						}
					}
				}
			}
			if (!atEdge)
			{
				int lastId = 0;
				int lastDuration = 0;
				for (int k = block.Tasks.Count - 1; k >= 0; k--)
				{
					Assignment assignment = block.Tasks[k];
					if (assignment.TaskId != this.BreakTaskId)
					{
						lastId = assignment.TaskId;
						lastDuration = block.DurationOf(assignment.TaskId);
						break;
					}
				}
				int firstId = 0;
				int firstDuration = 0;
				for (int n = 0; n < block.Tasks.Count; n++)
				{
					Assignment assignment = block.Tasks[n];
					if (assignment.TaskId != this.BreakTaskId)
					{
						firstId = assignment.TaskId;
						firstDuration = block.DurationOf(assignment.TaskId);
						break;
					}
				}
				// A tie in duration goes to the last task, because only a strictly longer first
				// task wins.
				chosen = ((firstDuration > lastDuration) ? firstId : lastId);
			}
			bool hasEvents = this.HasEventsOnDay(context, day, matchOrder, order);
			if (hasEvents || context.Employee.GetFixedDependencies() != null)
			{
				chosen = this.FindFirstUnblockedTask(block, context, day, matchOrder, order);
			}
			return new Choice(chosen, hasEvents);
		}

		/// <summary>
		/// With matchOrder, it looks for an event bound to the given segment index. Without it, it
		/// looks for an event with a negative SegmentIndex, that is, one not bound to any segment.
		/// A missing EventsByDay table or day entry means no events.
		/// </summary>
		private bool HasEventsOnDay(EvaluationContext context, int day, bool matchOrder, int order)
		{
			if (context.Employee.EventsByDay == null)
			{
				return false;
			}
			SortableEvent[] events = context.Employee.EventsByDay[day];
			if (events == null)
			{
				return false;
			}
			if (matchOrder)
			{
				for (int i = 0; i < events.Length; i++)
				{
					SortableEvent sortableEvent = events[i];
					if (sortableEvent.SegmentIndex == order)
					{
						return true;
					}
				}
			}
			else
			{
				for (int j = 0; j < events.Length; j++)
				{
					SortableEvent sortableEvent = events[j];
					if (sortableEvent.SegmentIndex < 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Marks slots that event windows and fixed dependency successors occupy, then returns the
		/// first task, walking in block order, with an unmarked slot; BreakTaskId entries are
		/// skipped. If every slot is marked, the first task is returned.
		/// </summary>
		private int FindFirstUnblockedTask(Block block, EvaluationContext context, int day, bool matchOrder, int order)
		{
			bool[] blocked = new bool[block.Length];
			if (context.Employee.EventsByDay != null)
			{
				SortableEvent[] events = context.Employee.EventsByDay[day];
				if (events != null)
				{
					for (int i = 0; i < events.Length; i++)
					{
						SortableEvent sortableEvent = events[i];
						if ((matchOrder && sortableEvent.SegmentIndex == order) || (!matchOrder && sortableEvent.SegmentIndex < 0))
						{
							// The event's slot is turned into an offset inside the block. Marking
							// stops at the block's end, so an event running past the block marks
							// only the slots inside it.
							int slot = sortableEvent.FindFreeSlot(block.Length, block.Start);
							if (slot >= 0)
							{
								int offset = slot - block.Start;
								for (int j = offset; j < offset + sortableEvent.Duration && j < blocked.Length; j++)
								{
									blocked[j] = true;
								}
							}
						}
					}
				}
			}
			if (context.Employee.GetFixedDependencies() != null)
			{
				int position = 0;
				List<Assignment> tasks = block.Tasks;
				for (int k = 0; k < tasks.Count; k++)
				{
					Assignment assignment = tasks[k];
					// position is advanced before the lookup, so it is the offset just past
					// assignment k. Zero-length assignments between k and the successor add
					// nothing, so the successor's first slot is still at position.
					position += assignment.Length;
					FixedDependency dependency;
					if (assignment.Length > 0 && context.Employee.GetFixedDependencies().ByTask.TryGetValue(assignment.TaskId, out dependency))
					{
						for (int n = k + 1; n < block.Tasks.Count; n++)
						{
							Assignment next = tasks[n];
							if (next.Length > 0)
							{
								// Only the first non-empty task after k is examined. If it is not
								// the dependency's second task, or is shorter than MinSlots,
								// nothing is marked for this dependency.
								if (next.TaskId != dependency.SecondTask.Id || next.Length < dependency.MinSlots)
								{
									break;
								}
								for (int p = 0; p < next.Length; p++)
								{
									blocked[position + p] = true;
								}
								break;
							}
						}
					}
				}
			}
			int index = 0;
			foreach (Assignment current in block.Tasks)
			{
				if (current.TaskId == this.BreakTaskId)
				{
					index += current.Length;
				}
				else
				{
					for (int q = 0; q < current.Length; q++)
					{
						if (!blocked[index])
						{
							return current.TaskId;
						}
						index++;
					}
				}
			}
			return block.Tasks[0].TaskId;
		}

		/// <summary>
		/// Checks length against the employee's break patterns for the day. Returns true if any
		/// fitting pattern allows the length, and false if some patterns fit but none allows it.
		/// When no pattern fits at all, or there are no patterns, it also returns true. For
		/// example, a fitting pattern allowing 8 to 16 slots rejects length 20 unless another
		/// fitting pattern allows it.
		/// </summary>
		private bool PassesConstraints(EvaluationContext context, int start, int length, int day, DaySlot days)
		{
			BreaksConstraint breaks = context.Employee.GetBreaksConstraint();
			if (breaks == null)
			{
				return true;
			}
			ShiftPattern[] patterns = breaks.BreaksForDay(day);
			if (patterns == null || patterns.Length == 0)
			{
				return true;
			}
			int end = start + length - 1;
			bool matched = false;
			for (int i = 0; i < patterns.Length; i++)
			{
				ShiftPattern pattern = patterns[i];
				if (pattern.Fits(start, end, length, day, days))
				{
					matched = true;
					if (length <= pattern.MaxLengthSlots && length >= pattern.MinLengthSlots)
					{
						return true;
					}
				}
			}
			return !matched;
		}

		/// <summary>
		/// Math.Round rounds midpoints to the even integer. For example, a value of 95 with
		/// slotMinutes 15 gives 6.33 and so 6, while 97.5 gives 6.5 and so 6.
		/// </summary>
		private int RoundedCost(Sequence sequence, int slotMinutes, EvaluationContext context)
		{
			// The value in minutes over slotMinutes, rounded to nearest; slotMinutes must be nonzero.
			return (int)System.Math.Round(sequence.ComputeValue(slotMinutes, context.Employee) / slotMinutes);
		}

		/// <summary>
		/// Like the spacing part of CanPlaceSegment, but for a whole sequence. The sequence's own
		/// start and length are used, and the final decision is left to the context's CanHold.
		/// </summary>
		private bool CanAssign(EvaluationContext context, int day, Sequence sequence)
		{
			if (this.EnforceSpacing)
			{
				if (context.PreviousOccupied(day, sequence.Start()) >= 0 || context.NextOccupied(day, sequence.Start() + sequence.Length() - 1) >= 0)
				{
					return false;
				}
			}
			return context.CanHold(day, sequence);
		}

		/// <summary>
		/// Slot-level check only for pattern groups. Any fixed, day-off or shift request on the day
		/// counts as blocked, whatever slots are asked about.
		/// </summary>
		private bool HasBlockedCell(EvaluationContext context, int day, int start, int length)
		{
			PatternGroup[] groups = context.Employee.PatternGroups[day];
			if (groups != null && groups.Length != 0)
			{
				int end = start + length;
				for (int i = 0; i < groups.Length; i++)
				{
					PatternGroup group = groups[i];
					for (int slot = start; slot < end; slot++)
					{
						if (group.Slots[slot] != null)
						{
							return true;
						}
					}
				}
			}
			if (context.FixedRequests != null && context.FixedRequests[day] != null)
			{
				return true;
			}
			if (context.DayOffRequests != null && context.DayOffRequests[day] != null)
			{
				return true;
			}
			if (context.ShiftRequests != null && context.ShiftRequests[day] != null)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// True when the block has a task that is neither the problem's break task nor marked
		/// internal.
		/// </summary>
		private bool HasExternalTask(Schedule problem, Block block)
		{
			for (int i = 0; i < block.Tasks.Count; i++)
			{
				Assignment assignment = block.Tasks[i];
				Task2 task = problem.GetTask(assignment.TaskId);
				if (task != problem.BreakTask && !task.IsInternal)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Picks up to count employees and restores their fixed routes, keeping a history of picked
		/// sets so a set is not repeated. Attempt 0 resets the history to the first count employees
		/// after SortEmployees. Later attempts draw at random, with up to 64 tries of up to 64
		/// misses each. Returns false when every try ends incomplete or repeats a seen set.
		/// </summary>
		private bool TryRandomSubset(Schedule2 solution, int attempt, int count)
		{
			int maxTries = 64;
			int employeeCount = solution.Employees.Length;
			if (count > employeeCount)
			{
				count = employeeCount;
			}
			if (this.SeenPatterns == null)
			{
				this.SeenPatterns = new List<int[]>();
			}
			solution.SortEmployees();
			if (attempt == 0)
			{
				int[] pattern = new int[count];
				for (int i = 0; i < count; i++)
				{
					EvaluationContext context = solution.Employees[i];
					this.RestoreFixedRoutes(context);
					context.Reevaluate();
					pattern[i] = context.Employee.Index;
				}
				this.SeenPatterns.Clear();
				this.SeenPatterns.Add(pattern);
				return true;
			}
			int tries = 0;
			List<int> selected = new List<int>(count);
			while (tries < maxTries)
			{
				bool[] chosen = new bool[employeeCount];
				int picked = 0;
				int misses = 0;
				selected.Clear();
				while (picked < count && misses < maxTries)
				{
					int candidate = this.random.Next(employeeCount);
					// Acceptance probability is min((n - c) / n, 0.5) for position c, so later
					// positions in the sorted order are picked less often. For example, with n =
					// 10, position 8 is accepted with probability 0.2, while position 3 (0.7) is
					// capped at 0.5.
					if (!chosen[candidate] && System.Math.Min((double)(employeeCount - candidate) / employeeCount, 0.5) >= this.random.NextDouble())
					{
						EvaluationContext context = solution.Employees[candidate];
						selected.Add(context.Employee.Index);
						chosen[candidate] = true;
						picked++;
					}
					else
					{
						misses++;
					}
				}
				if (picked == count)
				{
					bool seen = false;
					for (int j = 0; j < this.SeenPatterns.Count; j++)
					{
						int[] pattern = this.SeenPatterns[j];
						// Equal length plus containment means the same set of employees, so order
						// does not matter when detecting repeats.
						if (pattern.Length == count)
						{
							bool containsAll = true;
							for (int k = 0; k < pattern.Length; k++)
							{
								if (!selected.Contains(pattern[k]))
								{
									containsAll = false;
									break;
								}
							}
							if (containsAll)
							{
								seen = true;
								break;
							}
						}
					}
					if (!seen)
					{
						for (int n = 0; n < chosen.Length; n++)
						{
							if (chosen[n])
							{
								EvaluationContext context = solution.Employees[n];
								this.RestoreFixedRoutes(context);
								context.Reevaluate();
							}
						}
						this.SeenPatterns.Add(selected.ToArray());
						return true;
					}
				}
				tries++;
			}
			return false;
		}

		/// <summary>
		/// Removes a random 20 to 40 percent of the routes that are neither fixed nor default,
		/// invalidating each emptied day. For example, 50 removable routes with a fraction of 0.3
		/// give a target of 15. Random picks that hit a protected or empty day count as failures,
		/// and 1000 failures end the loop early.
		/// </summary>
		private bool TryRemoveRandomSegments(Schedule2 solution)
		{
			double fraction = this.random.NextDouble() * 0.2 + 0.2;
			int dayCount = solution.GetProblem().DayCount;
			int removable = 0;
			for (int i = 0; i < solution.Employees.Length; i++)
			{
				EvaluationContext context = solution.Employees[i];
				for (int day = 0; day < dayCount; day++)
				{
					if (context.DaySequences[day] != null && context.Employee.FixedSequences[day] == null && context.Employee.DefaultSequences[day] == null)
					{
						removable++;
					}
				}
			}
			// Truncation means fewer than about 3 to 5 removable routes can give a target of 0,
			// and the method then returns false without changing anything.
			int target = (int)(removable * fraction);
			if (target == 0)
			{
				return false;
			}
			int removed = 0;
			int employeeCount = solution.Employees.Length;
			int failures = 0;
			while (failures < 1000 && removed < target)
			{
				EvaluationContext context = solution.Employees[this.random.Next(employeeCount)];
				int day = this.random.Next(dayCount);
				if (context.Employee.FixedSequences[day] != null || context.Employee.DefaultSequences[day] != null)
				{
					failures++;
				}
				else
				{
					Sequence sequence = context.DaySequences[day];
					if (sequence == null)
					{
						failures++;
					}
					else
					{
						removed++;
						this.RemoveRoute(sequence, context, true);
						context.InvalidateDays(day, day, true);
					}
				}
			}
			return removed > 0;
		}

		/// <summary>
		/// Temporarily overrides soft-constraint weights on the problem, runs one search step, then
		/// restores every weight and recomputes costs. When SecondaryCost is above zero, only the
		/// side with a positive cost (First for Minimum rules, Second for the others) is scaled to
		/// MaxRuleWeight*100; when it is zero, both sides get MinRuleWeight/10.
		/// </summary>
		private void SearchWithRuleWeightsScaled(Schedule2 solution, SearchMode mode)
		{
			// First and Second of the cost pair decide which side is scaled. When SecondaryCost is
			// positive but neither side is, no weight changes, yet the search step still runs.
			double cost = solution.SecondaryCost;
			bool scaleFirst = false;
			bool scaleSecond = false;
			double firstWeight = 0.0;
			double secondWeight = 0.0;
			if (Tolerance.IsGreater(cost, 0.0))
			{
				Pair<double, double> costs = solution.ComputeCostPair();
				if (costs.First > 0.0)
				{
					scaleFirst = true;
					firstWeight = this.MaxRuleWeight * 100.0;
				}
				if (costs.Second > 0.0)
				{
					scaleSecond = true;
					secondWeight = this.MaxRuleWeight * 100.0;
				}
			}
			else
			{
				firstWeight = this.MinRuleWeight / 10.0;
				secondWeight = this.MinRuleWeight / 10.0;
				scaleFirst = true;
				scaleSecond = true;
			}
			Schedule problem = solution.GetProblem();
			// OverrideWeights is paired with RestoreWeights after the step. The three rule arrays
			// below are saved and restored by hand in the same way.
			problem.Constraints.OverrideWeights(scaleFirst, firstWeight, scaleSecond, secondWeight);
			double[] assignmentWeights = new double[problem.IndexSpanRules.Length];
			for (int i = 0; i < problem.IndexSpanRules.Length; i++)
			{
				IndexSpanConstraint rule = problem.IndexSpanRules[i];
				assignmentWeights[i] = rule.Weight;
				if (rule.Objective == LimitKind.Minimum)
				{
					if (scaleFirst)
					{
						rule.Weight = firstWeight;
					}
				}
				else if (scaleSecond)
				{
					rule.Weight = secondWeight;
				}
			}
			double[] dependencyWeights = new double[problem.DaySpanRules.Length];
			for (int j = 0; j < problem.DaySpanRules.Length; j++)
			{
				DaySpanConstraint rule = problem.DaySpanRules[j];
				dependencyWeights[j] = rule.Weight;
				if (rule.Objective == LimitKind.Minimum)
				{
					if (scaleFirst)
					{
						rule.Weight = firstWeight;
					}
				}
				else if (scaleSecond)
				{
					rule.Weight = secondWeight;
				}
			}
			double[] dayWeights = new double[problem.ConsecutiveRules.Length];
			for (int k = 0; k < problem.ConsecutiveRules.Length; k++)
			{
				ConsecutiveTasksConstraint rule = problem.ConsecutiveRules[k];
				dayWeights[k] = rule.Weight;
				if (rule.Objective == LimitKind.Minimum)
				{
					if (scaleFirst)
					{
						rule.Weight = firstWeight;
					}
				}
				else if (scaleSecond)
				{
					rule.Weight = secondWeight;
				}
			}
			// Costs are recomputed before the step so it searches under the overridden weights.
			// They are recomputed again after restoring so the solution's costs are back under the
			// real weights.
			solution.ComputeCosts();
			this.RunSearchStep(solution, 0.0, false, mode, false);
			problem.Constraints.RestoreWeights();
			for (int n = 0; n < problem.IndexSpanRules.Length; n++)
			{
				problem.IndexSpanRules[n].Weight = assignmentWeights[n];
			}
			for (int p = 0; p < problem.DaySpanRules.Length; p++)
			{
				problem.DaySpanRules[p].Weight = dependencyWeights[p];
			}
			for (int q = 0; q < problem.ConsecutiveRules.Length; q++)
			{
				problem.ConsecutiveRules[q].Weight = dayWeights[q];
			}
			solution.ComputeCosts();
		}

		/// <summary>
		/// Multiplies by 100 the weight of every workload rule its employee currently violates,
		/// runs one search step, then restores the weights and recomputes cost. For example, a
		/// Maximum rule with limit 40, value 42 and weight 2 gets weight 200 for the step. Returns
		/// false without searching if no employee has a workload constraint. Otherwise it returns
		/// whether the grand total changed.
		/// </summary>
		private bool SearchWithWorkloadReweighted(Schedule2 solution, SearchMode mode)
		{
			bool hasWorkload = false;
			EvaluationContext[] employees = solution.Employees;
			for (int i = 0; i < employees.Length; i++)
			{
				EvaluationContext context = employees[i];
				if (context.Employee.GetWorkloadConstraint() != null)
				{
					hasWorkload = true;
					break;
				}
			}
			if (!hasWorkload)
			{
				return false;
			}
			double before = solution.GrandTotal();
			double[][] savedWeights = new double[solution.GetProblem().EmployeeCount()][];
			for (int j = 0; j < employees.Length; j++)
			{
				EvaluationContext context = employees[j];
				if (context.Employee.GetWorkloadConstraint() != null)
				{
					// ComputeCost runs first so the period values read below are current for this
					// employee.
					context.Employee.GetWorkloadConstraint().ComputeCost(context);
					double[] weights = new double[context.Employee.GetWorkloadConstraint().Rules.Length];
					int index = 0;
					for (int k = 0; k < context.Workload.Periods.Length; k++)
					{
						WorkloadConstraint.WorkloadPeriod period = context.Workload.Periods[k];
						double value = context.Workload.Values[k];
						foreach (WorkloadRule rule in period.Rules)
						{
							bool violated = false;
							if (rule.Comparison == LimitKind.Maximum)
							{
								if (Tolerance.IsGreater(value, rule.Limit))
								{
									violated = true;
								}
							}
							else if (rule.Comparison == LimitKind.Minimum && Tolerance.IsLess(value, rule.Limit))
							{
								violated = true;
							}
							// Weights are saved flat, in period-then-rule order, and the restore
							// loop walks the periods and rules in the same order to match each one
							// to its saved value.
							weights[index] = rule.Weight;
							index++;
							if (violated)
							{
								rule.Weight *= 100.0;
							}
						}
					}
					// Saved arrays are indexed by Employee.Index, not by position in Employees,
					// and the restore loop uses the same key.
					savedWeights[context.Employee.Index] = weights;
				}
			}
			solution.RecalculateCost();
			this.RunSearchStep(solution, 0.0, false, mode, false);
			for (int n = 0; n < employees.Length; n++)
			{
				EvaluationContext context = employees[n];
				if (context.Employee.GetWorkloadConstraint() != null)
				{
					double[] weights = savedWeights[context.Employee.Index];
					int index = 0;
					for (int p = 0; p < context.Workload.Periods.Length; p++)
					{
						foreach (WorkloadRule rule in context.Workload.Periods[p].Rules)
						{
							rule.Weight = weights[index];
							index++;
						}
					}
				}
			}
			solution.RecalculateCost();
			return !Tolerance.AreEqual(before, solution.GrandTotal());
		}

		/// <summary>
		/// Same pattern as SearchWithWorkloadReweighted but for start-time rules: when an employee's
		/// deviation is positive, all of that employee's start-time rules get MaxRuleWeight*100,
		/// otherwise MinRuleWeight/10. For example, MaxRuleWeight 3 gives 300 and MinRuleWeight 50
		/// gives 5.
		/// </summary>
		private bool SearchWithStartTimesReweighted(Schedule2 solution, SearchMode mode)
		{
			bool hasStartTimes = false;
			EvaluationContext[] employees = solution.Employees;
			for (int i = 0; i < employees.Length; i++)
			{
				EvaluationContext context = employees[i];
				if (context.Employee.GetStartTimeConstraint() != null)
				{
					hasStartTimes = true;
					break;
				}
			}
			if (!hasStartTimes)
			{
				return false;
			}
			double before = solution.GrandTotal();
			double[][][] savedWeights = new double[solution.GetProblem().EmployeeCount()][][];
			double strongWeight = this.MaxRuleWeight * 100.0;
			double weakWeight = this.MinRuleWeight / 10.0;
			for (int j = 0; j < employees.Length; j++)
			{
				EvaluationContext context = employees[j];
				if (context.Employee.GetStartTimeConstraint() != null)
				{
					// ComputeCost runs first so the deviation read next reflects the current
					// schedule.
					context.Employee.GetStartTimeConstraint().ComputeCost(context);
					StartTimeConstraint[][] rules = context.StartTimes.Rules;
					bool positive = Tolerance.IsGreater(context.StartTimes.Deviation, 0.0);
					// Weights are saved per day in the same jagged shape as the rules. Days
					// without rules stay null and are skipped again on restore.
					double[][] weights = new double[rules.Length][];
					for (int k = 0; k < rules.Length; k++)
					{
						StartTimeConstraint[] dayRules = rules[k];
						if (dayRules != null)
						{
							weights[k] = new double[dayRules.Length];
							for (int n = 0; n < dayRules.Length; n++)
							{
								StartTimeConstraint rule = dayRules[n];
								weights[k][n] = rule.Weight;
								if (positive)
								{
									rule.Weight = strongWeight;
								}
								else
								{
									rule.Weight = weakWeight;
								}
							}
						}
					}
					savedWeights[context.Employee.Index] = weights;
				}
			}
			// Recomputes the cost under the temporary weights so the search step sees them. The
			// second RecalculateCost after restoring brings the total back to the real weights
			// before it is compared with the starting total.
			solution.RecalculateCost();
			this.RunSearchStep(solution, 0.0, false, mode, false);
			for (int p = 0; p < employees.Length; p++)
			{
				EvaluationContext context = employees[p];
				if (context.Employee.GetStartTimeConstraint() != null)
				{
					StartTimeConstraint[][] rules = context.StartTimes.Rules;
					double[][] weights = savedWeights[context.Employee.Index];
					for (int q = 0; q < rules.Length; q++)
					{
						StartTimeConstraint[] dayRules = rules[q];
						if (dayRules != null)
						{
							for (int r = 0; r < dayRules.Length; r++)
							{
								dayRules[r].Weight = weights[q][r];
							}
						}
					}
				}
			}
			solution.RecalculateCost();
			return !Tolerance.AreEqual(before, solution.GrandTotal());
		}
	}
}
