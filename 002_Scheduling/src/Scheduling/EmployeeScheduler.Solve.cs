/*
 * Searches for an employee schedule with a low total penalty. SolveWithBound sets the time and
 * span limits and calls Initialize to build per-employee task lists and rule flags. It runs a
 * first search step, then loops through numbered perturbation levels until the bound, the
 * deadline, the iteration limit or cancellation stops it. At each level the working solution is
 * changed and RunSearchStep re-optimizes it; TryAcceptSolution moves a backup and BestSolution
 * only to better results, preferring schedules that pass HasFeasibleAssignments.
 * TryInsertAssignment places one block by scoring every allowed task at every admissible start
 * with incremental cost updates and the single-slot penalty helpers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ConstraintModel;
using System.Diagnostics;
using System.Text;

namespace Scheduling
{
	public partial class EmployeeScheduler : IOptimizer, ISolver
	{
        /// <summary>
        /// Adds a new block of length slots to the sequence and picks the task and start in
        /// firstStart..lastStart with the lowest score. It returns null after RemoveRoute when no
        /// start qualifies or a later check on the winner fails. When costTable is given, each
        /// task's row is indexed by slot minus tableOffset and replaces the direct EvaluateShift
        /// path. baseCost is subtracted so sequence.Weight holds the SecondaryCost gained since
        /// that point plus the penalties.
        /// </summary>
        private Block TryInsertAssignment(EvaluationContext context, int length, int firstStart, int lastStart, bool extend, Sequence sequence, MoveMode mode, bool checkAdjacent, double baseCost, double[][] costTable, int tableOffset)
		{
			int startRange = lastStart - firstStart + 1;
			// An empty or reversed range, such as firstStart 10 with lastStart 9, leaves no start
			// to try, so the route is dropped before any block is added.
			if (startRange <= 0)
			{
				RemoveRoute(sequence, context, false);
				return null;
			}
			int bestTieBreak = -1;
			int offset = sequence.Day;
			DaySlot days = sequence.ShiftType;
			Schedule2 schedule = context.A();
			double bestScore = 0;
			double bestExtra = 0;
			bool found = false;
			int bestStart = 0;
			int bestTask = 0;
			// linked mirrors Vy.M(). When it is true, the helpers gated on !M() return 0, so C and
			// c reach the score per task through ComputeCostPenalty, and f reaches it through
			// ComputeDeltaPenalty.
			bool linked = context.Vy.M();
			bool hasSlotRules = context.Vy.e() != null;
			bool hasWindowRule = context.Vy.G() != null;

			// The block is added to Segments before scoring; it is removed again at the end when
			// no start is found.
			Block block = new Block(0, length, 0);
			sequence.Segments.Add(block);

			// basePenalty is computed once per call: the link term always, plus the flat term when
			// not extending. In Shift-mode extension the flat term is charged per start instead.
			double basePenalty = ComputeLinkPenalty(context, offset);
			if (!extend)
			{
				basePenalty += ComputeFlatPenalty(context, offset);
			}
			// position stays 0 unless adjacency is checked while extending in Shift mode.
			int position = 0;
			if (checkAdjacent & extend)
			{
				if (mode == MoveMode.Insert)
				{
					position = 0;
				}
				else
				{
					if (mode == MoveMode.Shift)
					{
						position = 1;
					}
				}
			}
			// starts collects only the admissible starts, in ascending order, with startCount of
			// them. startPenalties is indexed by start - firstStart, so it spans the whole range.
			double[] startPenalties = new double[startRange];
			int[] starts = new int[startRange];
			int startCount = 0;
			// windowBlocked starts true, so the first start scans all length entries of vK. When
			// the previous start was clear, entries start-1 to start+length-2 were all false, so
			// only the newly entered entry start+length-1 needs a look. For length 3, a clear
			// start 5 means 5, 6 and 7 are false, and start 6 checks only 8. After a blocked
			// start, the next start rescans in full.
			bool windowBlocked = true;
			for (int start = firstStart; start <= lastStart; start++)
			{
				if (context.Vy.vK != null)
				{
					bool blocked = false;
					if (windowBlocked)
					{
						for (int k = 0; k < length; k++)
						{
							if (context.Vy.vK[start + k])
							{
								blocked = true;
								break;
							}
						}
					}
					else
					{
						blocked = context.Vy.vK[start + length - 1];
					}
					windowBlocked = blocked;
					if (blocked)
					{
						continue;
					}
				}
				// A start must pass Vy.A for this offset. Outside extension, the pattern from
				// MatchShiftPattern must also match the sequence's ShiftType under
				// DaySlot.SameIndex.
				if (context.Vy.A(start, length, offset))
				{
					if (extend || DaySlot.SameIndex(schedule.GetProblem().MatchShiftPattern(start, length, offset), days))
					{
						int index = start - firstStart;
						starts[startCount++] = start;
						// block.WI is moved to each candidate start before its penalties are
						// taken; the helpers receive only the day offset, not the start.
						block.WI = start;
						double penalty = 0;
						// The per-start penalty depends on the case. Insert extension takes the
						// first term, Shift extension takes the second and flat terms, and a new
						// block takes the first and second terms. Any other extension mode scores
						// 0 here.
						if (extend)
						{
							if (mode == MoveMode.Insert)
							{
								penalty = ComputeFirstTermPenalty(context, offset);
							}
							else
							{
								if (mode == MoveMode.Shift)
								{
									penalty = ComputeSecondPenalty(context, offset) + ComputeFlatPenalty(context, offset);
								}
							}
						}
						else
						{
							penalty = ComputeFirstTermPenalty(context, offset) + ComputeSecondPenalty(context, offset);
						}
						startPenalties[index] = penalty;
					}
				}
			}
			// Without costTable, each task's cost comes from EvaluateShift calls that change
			// schedule.SecondaryCost in place. With a table, tableCost is summed from the task's
			// row instead.
			bool evaluateDirectly = costTable == null;
			Task2[] tasks = TasksByEmployee[context.Vy.vq];
			long leadTicks = 0;
			long trailTicks = 0;
			for (int taskIndex = 0; taskIndex < tasks.Length; taskIndex++)
			{
				int taskId = tasks[taskIndex].vu;
				// The block holds one assignment of the current task for the whole scan, paired
				// with block.B() at the end of each pass.
				block.A(new Assignment(taskId, length));
				double deltaPenalty = ComputeDeltaPenalty(context, offset);
				double costPenalty = 0;
				bool timed = false;
				// For a linked employee, a task whose TaskLink has a nonzero MinutesBefore or
				// MinutesAfter is timed. Its cost penalty is recomputed at each passing start, and
				// the start must also pass the time-window check. Other tasks take
				// ComputeCostPenalty once here.
				if (linked)
				{
					TaskLink link = context.Vy.vo.A(taskId);
					if (link != null)
					{
						if (link.MinutesBefore != 0 || link.MinutesAfter != 0)
						{
							timed = true;
							// 600,000,000 ticks of 100 ns each make 60 seconds, so MinutesBefore and
							// MinutesAfter are taken as minutes. For example, MinutesBefore 0.5 gives a
							// lead of 300,000,000 ticks, which is 30 seconds.
							leadTicks = (long)(link.MinutesBefore * TimeSpan.TicksPerMinute);
							trailTicks = (long)(link.MinutesAfter * TimeSpan.TicksPerMinute);
						}
					}
					if (!timed)
					{
						costPenalty = this.ComputeCostPenalty(context, offset);
					}
				}
				// fixedPenalty holds the part of the score that does not vary with the start for
				// this task, except for timed tasks, where it is rebuilt per start.
				double fixedPenalty = deltaPenalty + basePenalty + costPenalty;
				int previousStart = -1;
				double tableCost = 0;
				double[] row = costTable != null ? costTable[taskIndex] : null;
                // Starts are visited in ascending order so the cost can be moved rather than
                // rebuilt. The first start adds the whole block, a gap removes the old block and
                // adds the new one, and a one-slot step touches only the two end slots.
                for (int i = 0; i < startCount; i++)
				{
					int start = starts[i];
					if (previousStart < 0)
					{
						if (evaluateDirectly)
						{
							context.A(taskId, length, start, offset);
							schedule.SecondaryCost += schedule.EvaluateShift(taskId, length, start, context, offset, true);
						}
						else
						{
							for (int k = 0; k < length; k++)
							{
								tableCost += row[k + (start - tableOffset)];
							}
						}
					}
					else
					{
						if (previousStart + 1 != start)
						{
							if (evaluateDirectly)
							{
								context.A(previousStart, length, offset);
								schedule.SecondaryCost += schedule.EvaluateShift(taskId, length, previousStart, context, offset, true);
								context.A(taskId, length, start, offset);
								schedule.SecondaryCost += schedule.EvaluateShift(taskId, length, start, context, offset, true);
							}
							else
							{
								for (int k = 0; k < length; k++)
								{
									tableCost -= row[k + (previousStart - tableOffset)];
								}
								for (int k = 0; k < length; k++)
								{
									tableCost += row[k + (start - tableOffset)];
								}
							}
						}
						else
						{
							// A one-slot step drops the first slot and adds the slot after the old
							// end. For length 4 moving from 10 to 11, slot 10 leaves and slot 14 =
							// 10 + 4 joins, so tableCost changes by row[14 - tableOffset] - row[10
							// - tableOffset].
							int next = previousStart + length;
							if (evaluateDirectly)
							{
								context.A(previousStart, 1, offset);
								schedule.SecondaryCost += schedule.EvaluateShift(taskId, 1, previousStart, context, offset, true);
								context.A(taskId, 1, next, offset);
								schedule.SecondaryCost += schedule.EvaluateShift(taskId, 1, next, context, offset, true);
							}
							else
							{
								tableCost -= row[previousStart - tableOffset];
								tableCost += row[next - tableOffset];
							}
						}
					}
					previousStart = start;
					block.WI = start;
					// MovesTested counts every candidate start of every task, including those the
					// checks below reject.
					MovesTested += 1;
					// PassesConstraints runs only when a window rule exists and the task is not
					// timed; timed tasks rely on the time-window check further down.
					if ((!hasWindowRule || timed) || PassesConstraints(context, block.WI, length, offset, days))
					{
						if (timed)
						{
							costPenalty = this.ComputeCostPenalty(context, offset);
							fixedPenalty = deltaPenalty + basePenalty + costPenalty;
						}
						bool valid = true;
						int index = start - firstStart;
						double startPenalty = startPenalties[index];
						// The score adds SecondaryCost (direct path) or tableCost (table path) to
						// the start's penalty and the task's fixed penalty. Adjacency or slot-rule
						// results then add their Yp, and a false YQ drops the candidate.
						double score = schedule.SecondaryCost + startPenalty + fixedPenalty + tableCost;
						if (checkAdjacent)
						{
							MoveResult runResult = CheckAdjacent(position, extend, context, block, offset, false, false);
							if (runResult.YQ)
							{
								score += runResult.Yp;
							}
							else
							{
								valid = false;
							}
						}
						else
						{
							if (hasSlotRules)
							{
								MoveResult sequenceResult = CheckSlotRules(context, position, sequence, block, false, false);
								if (sequenceResult.YQ)
								{
									score += sequenceResult.Yp;
								}
								else
								{
									valid = false;
								}
							}
						}
						// For a timed task, the window runs from the slot time at block.WI minus
						// the lead to the slot time at block.WI + block.Wi plus the trail. With
						// MinutesBefore 15 and a start at 08:00, it begins at 07:45.
						if (valid & timed)
						{
							long fromTicks = schedule.GetProblem().GetSlotTime(block.WI).Ticks - leadTicks;
							long toTicks = schedule.GetProblem().GetSlotTime(block.WI + block.Wi).Ticks + trailTicks;
							if (!context.Vy.A(fromTicks, toTicks, offset) || !context.A(sequence))
							{
								valid = false;
							}
						}
						if (valid)
						{
							// A strictly lower score, by Tolerance, wins and resets bestTieBreak
							// to -1. An equal score draws random.Next(), which is never negative,
							// so the first tie always replaces the incumbent and later ties do so
							// only with a larger draw. With draws of 500 and then 200, the 500
							// candidate stays.
							if (!found || Tolerance.IsLess(score, bestScore))
							{
								found = true;
								bestScore = score;
								bestStart = start;
								bestTask = taskId;
								bestExtra = startPenalty + fixedPenalty;
								bestTieBreak = -1;
							}
							else
							{
								if (Tolerance.AreEqual(score, bestScore))
								{
									int tieBreak = random.Next();
									if (tieBreak > bestTieBreak)
									{
										found = true;
										bestScore = score;
										bestStart = start;
										bestTask = taskId;
										bestExtra = startPenalty + fixedPenalty;
										bestTieBreak = tieBreak;
									}
								}
							}
						}
					}
				}
				// After the last start of a task, the direct path applies the three-argument
				// context.A and EvaluateShift to that final start. This is the same step used to
				// leave an old position during the scan, and it runs before the next task begins.
				if (evaluateDirectly && previousStart >= 0)
				{
					context.A(previousStart, length, offset);
					schedule.SecondaryCost += schedule.EvaluateShift(taskId, length, previousStart, context, offset, true);
				}
				block.B();
			}
			// The winner is re-applied with the four-argument context.A and EvaluateShift.
			// sequence.Weight becomes the SecondaryCost gained since baseCost plus extra. extra is
			// bestExtra plus the first term for Shift extension, bestExtra for a new block, and 0
			// for Insert extension.
			if (found)
			{
				context.A(bestTask, length, bestStart, offset);
				block.A(new Assignment(bestTask, length));
				block.WI = bestStart;
				double extra = 0;
				if (extend)
				{
					if (mode == MoveMode.Shift)
					{
						extra = bestExtra + ComputeFirstTermPenalty(context, offset);
					}
				}
				else
				{
					extra = bestExtra;
				}
				schedule.SecondaryCost += schedule.EvaluateShift(bestTask, length, bestStart, context, offset, true);
				sequence.Weight = schedule.SecondaryCost - baseCost + extra;
				// The post-placement checks run in a fixed order: FitBreaks, then adjacency or
				// right-extension scoring, then slot rules, then the linked checks. Each adds its
				// Yp to Weight, and the first failure removes the route and returns null.
				MoveResult breakResult = FitBreaks(context, sequence, block, true, true);
				if (!breakResult.YQ)
				{
					RemoveRoute(sequence, context, false);
					return null;
				}
				sequence.Weight = sequence.Weight + breakResult.Yp;
				if (checkAdjacent)
				{
					MoveResult runResult = CheckAdjacent(position, extend, context, block, offset, true, true);
					if (!runResult.YQ)
					{
						RemoveRoute(sequence, context, false);
						return null;
					}
					sequence.Weight = sequence.Weight + runResult.Yp;
				}
				else
				{
					// Without adjacency checking, employees flagged in ScoreExtensions get
					// ScoreRightExtension added to the weight.
					if (ScoreExtensions[context.Vy.vq])
					{
						sequence.Weight += ScoreRightExtension(context, offset, block, length, sequence, true);
					}
				}
				if (hasSlotRules)
				{
					MoveResult sequenceResult = CheckSlotRules(context, position, sequence, block, true, true);
					if (!sequenceResult.YQ)
					{
						RemoveRoute(sequence, context, false);
						return null;
					}
					sequence.Weight = sequence.Weight + sequenceResult.Yp;
				}
				if (linked)
				{
					if (!context.Vy.A(sequence.Day, block, sequence) || !context.A(sequence))
					{
						RemoveRoute(sequence, context, false);
						return null;
					}
				}
				return block;
			}
			// With no valid candidate, the block added at the start is taken back out of Segments
			// before the route is removed.
			sequence.Segments.Remove(block);
			RemoveRoute(sequence, context, false);
			return null;
		}
        /// <summary>
        /// context.Vz holds the context's last contribution to PrimaryCost, and this swaps it for
        /// the new sum over all ve entries for slots from to to. With PrimaryCost 50, Vz 8 and a
        /// new total of 5, PrimaryCost becomes 47 and Vz becomes 5.
        /// </summary>
        private void RecomputePenalties(EvaluationContext context, int from, int to, bool full)
		{
			double previous = context.Vz;
			double total = 0;
			for (int i = 0; i < context.ve.Length; i++)
			{
				total += context.ve[i].ComputeCostRange(context, from, to, full);
			}
			context.A().PrimaryCost = context.A().PrimaryCost - previous + total;
			context.Vz = total;
		}
        /// <summary>
        /// Works like RecomputePenalties but stops once the running total reaches limit, giving
        /// each constraint the remaining budget limit - total. With limit 10, a first cost of 4
        /// leaves 6 for the next; if that one returns 7, the total is 11 and the loop ends. A limit
        /// of 0 or less adds nothing, so Vz becomes 0.
        /// </summary>
        private void RecomputePenaltiesBounded(EvaluationContext context, int from, int to, bool full, double limit)
		{
			double previous = context.Vz;
			double total = 0;
			if (Tolerance.IsGreater(limit, 0))
			{
				for (int i = 0; i < context.ve.Length; i++)
				{
					ConstraintCostBase constraint = context.ve[i];
					total += constraint.ComputeCostRangeLimited(context, from, to, full, true, limit - total);
					if (Tolerance.IsGreaterOrEqual(total, limit))
					{
						break;
					}
				}
			}
			context.A().PrimaryCost = context.A().PrimaryCost - previous + total;
			context.Vz = total;
		}
        /// <summary>
        /// Rebuilds the context's stored total from the optional terms F, f, C, c, vO, vo and g,
        /// skipping null ones, and swaps it into PrimaryCost the same way.
        /// </summary>
        private void RecomputeSpecialPenalties(EvaluationContext context, int from, int to, bool full)
		{
			double previous = context.Vz;
			double total = 0;
			if (context.Vy.F() != null)
			{
				total += context.Vy.F().ComputeCostRange(context, from, to, full);
			}
			if (context.Vy.f() != null)
			{
				total += context.Vy.f().ComputeCostRange(context, from, to, full);
			}
			if (context.Vy.C() != null)
			{
				total += context.Vy.C().ComputeCostRange(context, from, to, full);
			}
			if (context.Vy.c() != null)
			{
				total += context.Vy.c().ComputeCostRange(context, from, to, full);
			}
			if (context.Vy.vO != null)
			{
				total += context.Vy.vO.ComputeCostRange(context, from, to, full);
			}
			if (context.Vy.vo != null)
			{
				total += context.Vy.vo.ComputeCostRange(context, from, to, full);
			}
			if (context.Vy.g() != null)
			{
				total += context.Vy.g().ComputeCostRange(context, from, to, full);
			}
			context.A().PrimaryCost = context.A().PrimaryCost - previous + total;
			context.Vz = total;
		}
        /// <summary>
        /// Each single-slot helper below sums ComputeCostRange(slot, slot) over a set of optional
        /// terms. Those gated on !M() return 0 when Vy.M() is true. ComputeTotalPenalty equals
        /// ComputeDeltaPenalty plus the C and c terms when M() is true.
        /// </summary>
        private double ComputeFirstTermPenalty(EvaluationContext context, int slot)
		{
			double penalty = 0;
			if (!context.Vy.M())
			{
				if (context.Vy.C() != null)
				{
					penalty += context.Vy.C().ComputeCostRange(context, slot, slot, false);
				}
			}
			return penalty;
		}
        private double ComputeSecondPenalty(EvaluationContext context, int slot)
		{
			double penalty = 0;
			if (!context.Vy.M())
			{
				if (context.Vy.c() != null)
				{
					penalty += context.Vy.c().ComputeCostRange(context, slot, slot, false);
				}
			}
			return penalty;
		}
		private double ComputeFlatPenalty(EvaluationContext context, int slot)
		{
			double penalty = 0;
			if (context.Vy.F() != null)
			{
				penalty += context.Vy.F().ComputeCostRange(context, slot, slot, false);
			}
			return penalty;
		}
        private double ComputeLinkPenalty(EvaluationContext context, int slot)
		{
			double penalty = 0;
			if (!context.Vy.M())
			{
				if (context.Vy.f() != null)
				{
					penalty += context.Vy.f().ComputeCostRange(context, slot, slot, false);
				}
			}
			return penalty;
		}
		private double ComputeDirectPenalty(EvaluationContext context, int slot)
		{
			double penalty = 0;
			if (context.Vy.B() != null)
			{
				penalty += context.Vy.B().ComputeCostRange(context, slot, slot, false);
			}
			if (context.Vy.b() != null)
			{
				penalty += context.Vy.b().ComputeCostRange(context, slot, slot, false);
			}
			return penalty;
		}
        /// <summary>
        /// Adds terms in the order vO, then C and f when M() is true, then vo, then g, returning as
        /// soon as the sum reaches limit. A limit of 0 or less returns 0 before any term, and c is
        /// never included.
        /// </summary>
        private double ComputePenaltyUpTo(EvaluationContext context, int slot, double limit)
		{
			double penalty = 0;
			if (Tolerance.IsGreaterOrEqual(penalty, limit))
			{
				return penalty;
			}
			if (context.Vy.vO != null)
			{
				penalty += context.Vy.vO.ComputeCostRange(context, slot, slot, false);
				if (Tolerance.IsGreaterOrEqual(penalty, limit))
				{
					return penalty;
				}
			}
			if (context.Vy.M())
			{
				if (context.Vy.C() != null)
				{
					penalty += context.Vy.C().ComputeCostRange(context, slot, slot, false);
				}
				if (Tolerance.IsGreaterOrEqual(penalty, limit))
				{
					return penalty;
				}
				if (context.Vy.f() != null)
				{
					penalty += context.Vy.f().ComputeCostRange(context, slot, slot, false);
				}
				if (Tolerance.IsGreaterOrEqual(penalty, limit))
				{
					return penalty;
				}
			}
			if (context.Vy.vo != null)
			{
				penalty += context.Vy.vo.ComputeCostRange(context, slot, slot, false);
				if (Tolerance.IsGreaterOrEqual(penalty, limit))
				{
					return penalty;
				}
			}
			if (context.Vy.g() != null)
			{
				penalty += context.Vy.g().ComputeCostRange(context, slot, slot, false);
			}
			return penalty;
		}
        /// <summary>
        /// TryInsertAssignment uses this as the per-task part of the fixed penalty.
        /// </summary>
        private double ComputeDeltaPenalty(EvaluationContext context, int slot)
		{
			double penalty = 0;
			if (context.Vy.vO != null)
			{
				penalty += context.Vy.vO.ComputeCostRange(context, slot, slot, false);
			}
			if (context.Vy.vo != null)
			{
				penalty += context.Vy.vo.ComputeCostRange(context, slot, slot, false);
			}
			if (context.Vy.g() != null)
			{
				penalty += context.Vy.g().ComputeCostRange(context, slot, slot, false);
			}
			if (context.Vy.M())
			{
				if (context.Vy.f() != null)
				{
					penalty += context.Vy.f().ComputeCostRange(context, slot, slot, false);
				}
			}
			return penalty;
		}
        /// <summary>
        /// Unlike the first- and second-term helpers, this is not gated on M(), so it charges C and
        /// c even when M() is true.
        /// </summary>
        private double ComputeCostPenalty(EvaluationContext context, int slot)
		{
			double penalty = 0;
			if (context.Vy.C() != null)
			{
				penalty += context.Vy.C().ComputeCostRange(context, slot, slot, false);
			}
			if (context.Vy.c() != null)
			{
				penalty += context.Vy.c().ComputeCostRange(context, slot, slot, false);
			}
			return penalty;
		}
        private double ComputeTotalPenalty(EvaluationContext context, int slot)
		{
			double penalty = 0;
			if (context.Vy.vO != null)
			{
				penalty += context.Vy.vO.ComputeCostRange(context, slot, slot, false);
			}
			if (context.Vy.vo != null)
			{
				penalty += context.Vy.vo.ComputeCostRange(context, slot, slot, false);
			}
			if (context.Vy.M())
			{
				if (context.Vy.C() != null)
				{
					penalty += context.Vy.C().ComputeCostRange(context, slot, slot, false);
				}
				if (context.Vy.c() != null)
				{
					penalty += context.Vy.c().ComputeCostRange(context, slot, slot, false);
				}
				if (context.Vy.f() != null)
				{
					penalty += context.Vy.f().ComputeCostRange(context, slot, slot, false);
				}
			}
			if (context.Vy.g() != null)
			{
				penalty += context.Vy.g().ComputeCostRange(context, slot, slot, false);
			}
			return penalty;
		}
        /// <summary>
        /// Measures the change in PenaltyTotal from replacing removedSlot by addedSlot at one slot,
        /// then reverses the trial step by step. The added entry and its penalty come out,
        /// context.vf and PrimaryPenalty are restored from saved copies, and the removed entry
        /// returns with its placeholder penalty re-added. A total of 120 before and 115 during the
        /// trial returns -5.
        /// </summary>
        private static double EvaluateSwapDelta(EvaluationContext context, int slot, DaySlot removedSlot, DaySlot addedSlot)
		{
			Schedule2 schedule = context.A();
			double before = schedule.PenaltyTotal();
			DaySlot[] removed = new DaySlot[] { removedSlot };
			DaySlot[] added = new DaySlot[] { addedSlot };
			double savedPenalty = context.vf;
			double savedPrimary = schedule.PrimaryPenalty;
			schedule.RemoveAssignments(context, slot, removed);
			schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(removed, slot, context, true);
			schedule.AddAssignments(context, added, slot);
			double addedPenalty = schedule.EvaluatePlaceholder(added, slot, context, false);
			schedule.SecondaryPenalty += addedPenalty;
			context.b(slot, slot, false);
			double delta = schedule.PenaltyTotal() - before;
			schedule.RemoveAssignments(context, slot, added);
			schedule.SecondaryPenalty -= addedPenalty;
			context.vf = savedPenalty;
			schedule.PrimaryPenalty = savedPrimary;
			schedule.AddAssignments(context, removed, slot);
			schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(removed, slot, context, true);
			return delta;
		}
		public int GetMaxIterations()
		{
			return MaxIterations;
		}
        public void SetMaxIterations(int value)
		{
			MaxIterations = value;
		}
		public bool GetStopped()
		{
			return Cancelled;
		}
		public void SetStopped(bool value)
		{
			Cancelled = value;
		}
		internal override bool IsStopped()
		{
			return Cancelled;
		}
		public string Describe()
		{
			// MaxSL and MinSL report MaxSpanLimit and MinSpanLimit, which are converted to slot counts
			// in SolveWithBound.
			return VersionTag + " (" + global::Version.A() + ") MaxSL=" + MaxSpanLimit + " MinSL=" + MinSpanLimit;
		}
		public long GetMovesTested()
		{
			return MovesTested;
		}
		public int GetParallelism()
		{
			return Parallelism;
		}
        public void SetParallelism(int value)
		{
			Parallelism = value;
		}
		public IProgressListener GetMonitor()
		{
			return Monitor;
		}
        public void SetMonitor(IProgressListener value)
		{
			Monitor = value;
		}
        /// <summary>
        /// Adds the handler without a lock. It combines onto the delegate last read and publishes
        /// the result with CompareExchange, retrying with the newer value whenever another thread
        /// changed ProgressChanged in between, so concurrent adds and removes are not lost.
        /// </summary>
        public void AddProgressHandler(EventHandler<ProgressEventArgs> handler)
		{
			EventHandler<ProgressEventArgs> current = ProgressChanged;
			EventHandler<ProgressEventArgs> original;
			do
			{
				original = current;
				EventHandler<ProgressEventArgs> combined = (EventHandler<ProgressEventArgs>)System.Delegate.Combine(original, handler);
				current = Interlocked.CompareExchange<EventHandler<ProgressEventArgs>>(ref this.ProgressChanged, combined, original);
			}
			while (current != original);
		}
        /// <summary>
        /// Mirrors AddProgressHandler using Delegate.Remove; removing a handler that is not
        /// attached leaves the delegate as it was.
        /// </summary>
        public void RemoveProgressHandler(EventHandler<ProgressEventArgs> handler)
		{
			EventHandler<ProgressEventArgs> current = ProgressChanged;
			EventHandler<ProgressEventArgs> original;
			do
			{
				original = current;
				EventHandler<ProgressEventArgs> remaining = (EventHandler<ProgressEventArgs>)System.Delegate.Remove(original, handler);
				current = Interlocked.CompareExchange<EventHandler<ProgressEventArgs>>(ref this.ProgressChanged, remaining, original);
			}
			while (current != original);
		}
        public ManualResetEvent GetPauseEvent()
		{
			return PauseEvent;
		}
        public void SetPauseEvent(ManualResetEvent value)
		{
			PauseEvent = value;
		}
		/// <summary>
		/// Gates the ScoreExtensions flags set in Initialize.
		/// </summary>
		internal bool UseShuffle = true;
		/// <summary>
		/// -1 means no iteration limit; 0 makes SolveWithBound return right after Initialize and
		/// the early optimality check.
		/// </summary>
		private int MaxIterations = -1;
		/// <summary>
		/// 180000 ms is three minutes; SolveWithBound turns it into Deadline.
		/// </summary>
		public int TimeLimitMs = 180000;
		/// <summary>
		/// In minutes; SolveWithBound divides it by the problem's SlotMinutes.
		/// </summary>
		public double MaxSpanLimit = 1440;
		private int Parallelism = 1;
        /// <summary>
        /// Starts true and is cleared by Initialize. Setting it during a run ends the main loop at
        /// its next check, and the report then says the run was stopped by the user.
        /// </summary>
        private bool Cancelled = true;
        internal Dictionary<string, OperatorStats> OperatorStatistics = new Dictionary<string, OperatorStats>();
		/// <summary>
		/// Initialize resets it to this same value.
		/// </summary>
		private long CheckInterval = 100000;
		public EmployeeScheduler()
		{
		}
		internal Task<string> SolveAsync(ScheduleAnalyzer analyzer, CancellationToken token)
		{
			return this.SolveAsync(analyzer, 0, token);
		}
		/// <summary>
		/// Runs request.a on the thread pool. Cancelling token invokes request.A.
		/// </summary>
		internal Task<string> SolveAsync(ScheduleAnalyzer analyzer, double lowerBound, CancellationToken token)
		{
			SolveRequest request = new SolveRequest();
			request.yp = this;
			request.yQ = analyzer;
			request.yq = lowerBound;
			token.Register(request.A);
			return Task.Run<string>(request.a);
		}
		public string Solve(ScheduleAnalyzer analyzer)
		{
			return this.SolveWithBound(analyzer, 0);
		}
        /// <summary>
        /// Returns early with a fixed message in three cases: there is nothing to schedule, the
        /// start is feasible and already within lowerBound, or MaxIterations is 0. Otherwise the
        /// first RunSearchStep counts as iteration 1, the level loop follows, and BuildReport
        /// produces the returned text.
        /// </summary>
        public string SolveWithBound(ScheduleAnalyzer analyzer, double lowerBound)
		{
			Schedule2 solution = analyzer.Solution();
			// StartTime and Deadline use UTC, so elapsed time and IsTimeUp are not shifted by
			// local clock changes.
			StartTime = DateTime.UtcNow;
			Deadline = DateTime.UtcNow.AddMilliseconds(TimeLimitMs);
			// LastProgressReport is set one second in the past so the first periodic check runs at once.
			LastProgressReport = DateTime.UtcNow.Subtract(new TimeSpan(0, 0, 1));
			// MaxSpanSteps is the longest span in slots. For example, 1440 minutes with 15-minute
			// slots gives 96, capped at the number of slots.
			MaxSpanSteps = (int)(MaxSpanLimit / solution.GetProblem().SlotMinutes);
			MaxSpanSteps = Math.Min(MaxSpanSteps, solution.GetProblem().SlotCount);
			// The minimum span is rounded up to whole slots. For example, a MinSpanLimit of 100 with
			// 15-minute slots gives 7.
			MinSpanSteps = (int)Math.Ceiling(MinSpanLimit / solution.GetProblem().SlotMinutes);
			this.Initialize(solution);
			if (solution.Employees.Length == 0 || solution.GetProblem().TaskCount() == 0 || (HasFeasibleAssignments(solution) && Tolerance.IsLessOrEqual(solution.EvaluateFull(), lowerBound)))
			{
				ResetState();
				return "Optimal solution found.";
			}
			if (GetMaxIterations() == 0)
			{
				ResetState();
				return "MaxIterations (0) limit reached.";
			}
			// BestSolution starts as a copy of the initial state, so every later TryAcceptSolution
			// call has a target to compare against.
			BestSolution = solution.Clone();
			SearchMode mode = SearchMode.Restart;
			SearchMode restartMode = mode;
			this.RunSearchStep(solution, lowerBound, true, mode, true);
			TryAcceptSolution(BestSolution, solution, false);
			int iteration = 1;
			// With MaxIterations 1, the single search step is the whole run and the loop is
			// skipped.
			if (GetMaxIterations() < 0 || iteration < GetMaxIterations())
			{
				if (DateTime.UtcNow < Deadline && Tolerance.IsGreater(solution.GrandTotal(), lowerBound))
				{
					this.TryAcceptSolution(BestSolution, solution, false);
					double previousTotal = 0;
					HeuristicLevel = 0;
					// backup is the accepted working point. Levels 1 to 3 and 7 restart from it,
					// and it changes only through TryAcceptSolution or the reset branch.
					Schedule2 backup = solution.Clone();
					// subsetSize is 3 but kept below the employee count and at least 1: 3
					// employees give 2, and a single employee gives 1.
					int subsetSize = 3;
					if (subsetSize >= solution.GetProblem().EmployeeCount())
					{
						subsetSize = Math.Max(solution.GetProblem().EmployeeCount() - 1, 1);
					}
					// The loop ends on cancellation, when BestSolution reaches lowerBound, at the
					// deadline, or at MaxIterations. Iterations where a level could not be applied
					// still count.
					while (!Cancelled && Tolerance.IsGreater(BestSolution.GrandTotal(), lowerBound) && !IsTimeUp() && (GetMaxIterations() < 0 || iteration < GetMaxIterations()))
					{
						bool applied = true;
						// Levels escalate by one after each step that brings no improvement. Level
						// 0 reweights and continues from the current solution, 1 to 3 reset to
						// backup and perturb a random subset using HeuristicLevel - 1, 4 to 6 try
						// other reweightings, and 7 resets and removes random segments. A level
						// that reports nothing applied jumps to the next without a search step.
						if (HeuristicLevel == 0)
						{
							SearchWithRuleWeightsScaled(solution, restartMode);
							mode = restartMode;
							HeuristicStats.yb++;
						}
						else if (HeuristicLevel == 4)
						{
							applied = SearchWithWorkloadReweighted(solution, restartMode);
							mode = restartMode;
							if (!applied)
							{
								HeuristicLevel = 5;
							}
							else
							{
								HeuristicStats.yc++;
							}
						}
						else if (HeuristicLevel == 5)
						{
							applied = SearchWithStartTimesReweighted(solution, restartMode);
							mode = restartMode;
							if (!applied)
							{
								HeuristicLevel = 6;
							}
							else
							{
								HeuristicStats.yd++;
							}
						}
						else if (HeuristicLevel == 6)
						{
							applied = SearchWithWorkTimeReweighted(solution, restartMode);
							mode = restartMode;
							if (!applied)
							{
								HeuristicLevel = 7;
							}
							else
							{
								HeuristicStats.ye++;
							}
						}
						else if (HeuristicLevel == 1 || HeuristicLevel == 2 || HeuristicLevel == 3)
						{
							TrySetSolution(solution, backup);
							applied = TryRandomSubset(solution, HeuristicLevel - 1, subsetSize);
							mode = SearchMode.Resume;
							if (!applied)
							{
								HeuristicLevel = 4;
							}
							else
							{
								HeuristicStats.ya++;
							}
						}
						else if (HeuristicLevel == 7)
						{
							TrySetSolution(solution, backup);
							applied = TryRemoveRandomSegments(solution);
							mode = SearchMode.Resume;
							if (!applied)
							{
								HeuristicLevel = 8;
							}
							else
							{
								HeuristicStats.yg++;
							}
						}
						else
						{
							// Any level of 8 or more is a full reset: backup takes the current
							// solution after RestoreAllFixedRoutes, and inclusions are rebuilt.
							// HeuristicLevel is set to -1 so both outcomes end at 0: success sets
							// 0 directly, and failure increments -1 to 0.
							previousTotal = solution.GrandTotal();
							RestoreAllFixedRoutes(solution);
							TrySetSolution(backup, solution);
							HeuristicLevel = -1;
							InitializeInclusions(solution);
							restartMode = SearchMode.Restart;
							mode = SearchMode.Resume;
							HeuristicStats.yf++;
						}
						if (applied)
						{
							RunSearchStep(solution, lowerBound, true, mode, true);
							CheckIncrementalTotal(solution, true);
							// An improvement over backup resets the level to 0 and is offered to
							// BestSolution. The reset-branch counter is bumped only when the total
							// fell below previousTotal.
							if (TryAcceptSolution(backup, solution, false))
							{
								if (HeuristicLevel == 0)
								{
									HeuristicStats.yC++;
								}
								else if (HeuristicLevel == 4)
								{
									HeuristicStats.yD++;
								}
								else if (HeuristicLevel == 5)
								{
									HeuristicStats.yE++;
								}
								else if (HeuristicLevel == 6)
								{
									HeuristicStats.yF++;
								}
								else if (HeuristicLevel == 1 || HeuristicLevel == 2 || HeuristicLevel == 3)
								{
									HeuristicStats.yB++;
								}
								else if (HeuristicLevel == 7)
								{
									HeuristicStats.yH++;
								}
								else if (Tolerance.IsLess(solution.GrandTotal(), previousTotal))
								{
									HeuristicStats.yG++;
								}
								HeuristicLevel = 0;
								this.TryAcceptSolution(BestSolution, backup, false);
							}
							else
							{
								HeuristicLevel++;
							}
						}
						iteration++;
					}
					this.TryAcceptSolution(BestSolution, solution, false);
				}
			}
			return BuildReport(analyzer, lowerBound);
		}
        /// <summary>
        /// Feasibility under HasFeasibleAssignments comes first. A feasible candidate always
        /// replaces an infeasible target, and an infeasible one never replaces a feasible target.
        /// Otherwise the lower GrandTotal wins, and equal totals are accepted only when acceptEqual
        /// is set.
        /// </summary>
        private bool TryAcceptSolution(Schedule2 target, Schedule2 candidate, bool acceptEqual)
		{
			bool targetFeasible = HasFeasibleAssignments(target);
			if (!HasFeasibleAssignments(candidate))
			{
				if (targetFeasible)
				{
					return false;
				}
				if (Tolerance.IsLess(candidate.GrandTotal(), target.GrandTotal()) || (acceptEqual && Tolerance.AreEqual(candidate.GrandTotal(), target.GrandTotal())))
				{
					TrySetSolution(target, candidate);
					return true;
				}
				return false;
			}
			else
			{
				if (!targetFeasible || Tolerance.IsLess(candidate.GrandTotal(), target.GrandTotal()) || (acceptEqual && Tolerance.AreEqual(candidate.GrandTotal(), target.GrandTotal())))
				{
					TrySetSolution(target, candidate);
					return true;
				}
				return false;
			}
		}
        /// <summary>
        /// Offers BestSolution to the analyzer's solution through TryAcceptSolution, then builds
        /// the text. The status suffix checks Cancelled before the time limit, so a stop after the
        /// deadline reads as stopped by the user.
        /// </summary>
        private string BuildReport(ScheduleAnalyzer analyzer, double lowerBound)
		{
			ResetState();
			AcceptIfBest(analyzer.Solution());
			TryAcceptSolution(analyzer.Solution(), BestSolution, false);
			if (DebugOutput || Verbose)
			{
				global::ConstraintModel.Logger.A("Search finished. Total moves tested = " + MovesTested + " solution.Penalty = " + analyzer.TotalCost());
			}
			StringBuilder report = new StringBuilder("Solver finished");
			if (Cancelled)
			{
				report.AppendLine(" (stopped by user)");
			}
			else
			{
				if (IsTimeUp())
				{
					report.AppendLine(" (time limit reached)");
				}
				else
				{
					report.AppendLine();
				}
			}
			// The optimal line depends only on the final cost equalling lowerBound within
			// Tolerance, not on why the search stopped.
			if (Tolerance.AreEqual(analyzer.TotalCost(), lowerBound))
			{
				report.AppendLine("Optimal solution found");
			}
			report.AppendLine("Total penalty      : " + Schedule.FormatNumber(analyzer.TotalCost()));
			// rate stays 0 when no time has elapsed, avoiding a division by zero. Otherwise 50,000
			// moves in 4 seconds give 12,500 per second.
			double rate = 0;
			TimeSpan elapsed = DateTime.UtcNow - StartTime;
			double seconds = elapsed.TotalSeconds;
			if (seconds > 0)
			{
				rate = MovesTested / seconds;
			}
			report.Append("Solutions examined : ");
			report.AppendLine(MovesTested.ToString("#,#", ScheduleXmlLoader.Culture));
			report.Append("Time elapsed       : ");
			// Days, hours and minutes are printed only when nonzero, and seconds always: 65
			// seconds prints "1 minutes, 5 seconds".
			if (elapsed.Days != 0)
			{
				report.Append(elapsed.Days + " days, ");
			}
			if (elapsed.Hours != 0)
			{
				report.Append(elapsed.Hours + " hours, ");
			}
			if (elapsed.Minutes != 0)
			{
				report.Append(elapsed.Minutes + " minutes, ");
			}
			report.Append(elapsed.Seconds + " seconds" + Environment.NewLine);
			report.Append("Solutions/sec      : ");
			report.AppendLine(rate.ToString("#,#", ScheduleXmlLoader.Culture));
			report.Append("Local optimum      : ");
			// The local-optimum line is taken from analyzer.IsFeasible().
			if (analyzer.IsFeasible())
			{
				report.AppendLine("Is a local optimum");
			}
			else
			{
				report.AppendLine("May not be a local optimum");
			}
			report.AppendLine();
			if (DebugOutput)
			{
				global::ConstraintModel.Logger.A(report.ToString());
				global::ConstraintModel.Logger.A(GetLabel());
			}
			return report.ToString();
		}
		/// <summary>
		/// Must run before any search. It resets counters and flags, seeds random, builds the
		/// operator table, and derives the per-employee task lists and rule flags that
		/// TryInsertAssignment and HasFeasibleAssignments read.
		/// </summary>
		private void Initialize(Schedule2 solution)
		{
			this.HeuristicStats = new Labeler();
			// Twelve operators, numbered 0 to 11 by their second constructor argument.
			Operators = new HeuristicOperator[]
			{
				new HeuristicOperator(new OperatorDelegate(ImproveWithInsertions), 0),
				new HeuristicOperator(new OperatorDelegate(ImproveWithShifts), 1),
				new HeuristicOperator(new OperatorDelegate(ImproveWithExchanges), 2),
				new HeuristicOperator(new OperatorDelegate(SearchInsertMoves), 3),
				new HeuristicOperator(new OperatorDelegate(TrySwapPairs), 4),
				new HeuristicOperator(new OperatorDelegate(SearchPairMoves), 5),
				new HeuristicOperator(new OperatorDelegate(SearchReassignMoves), 6),
				new HeuristicOperator(new OperatorDelegate(SearchWideShiftMoves), 7),
				new HeuristicOperator(new OperatorDelegate(SearchShiftMoves), 8),
				new HeuristicOperator(new OperatorDelegate(SearchFlipMoves), 9),
				new HeuristicOperator(new OperatorDelegate(SearchFixedSwaps), 10),
				new HeuristicOperator(new OperatorDelegate(SearchDropRuns), 11)
			};
			OperatorStatistics.Clear();
			HeuristicOperator[] operators = Operators;
			for (int i = 0; i < operators.Length; i++)
			{
				HeuristicOperator heuristic = operators[i];
				// OperatorStatistics is keyed by each delegate's method name, so every operator
				// must use a distinct method or Dictionary.Add throws.
				this.OperatorStatistics.Add(heuristic.yL.Method.Name, new OperatorStats());
			}
			this.ElapsedMs = 0L;
			int taskCount = solution.GetProblem().TaskCount();
			this.BreakTaskId = solution.GetProblem().BreakTask.vu;
			this.MinRuleWeight = solution.GetProblem().MinWeight();
			this.MaxRuleWeight = solution.GetProblem().MaxWeight();
			// Seeding with the parallelism value makes runs with the same setting draw the same
			// random sequence, so tie breaks and shuffles repeat.
			this.random = new Random(GetParallelism());
			this.Cancelled = false;
			this.MovesTested = 0L;
			this.RunCount = 0;
			this.RestartCount = 0;
			this.AccuracyCorrected = false;
			this.MovesAtLastCheck = 0L;
			this.CheckInterval = 100000L;
			int[] candidateCounts = new int[taskCount];
			this.AllowedTaskCounts = new int[solution.GetProblem().EmployeeCount()];
			this.Allowed = new bool[solution.GetProblem().EmployeeCount(), taskCount];
			for (int j = 0; j < solution.Employees.Length; j++)
			{
				EvaluationContext context = solution.Employees[j];
				for (int task = 0; task < taskCount; task++)
				{
					if (context.Vy.A(task))
					{
						// Allowed is indexed by the employee id vq and the task id. AllowedTaskCounts
						// counts how many tasks each employee may do.
						this.Allowed[context.Vy.vq, task] = true;
						candidateCounts[task]++;
						this.AllowedTaskCounts[context.Vy.vq]++;
					}
				}
			}
			this.HasUnassignable = false;
			// Ranking skips the break task. A task whose vV is false sets HasUnassignable instead
			// of being ranked. Each CandidateRank carries the number of employees allowed that
			// task.
			List<CandidateRank> ranks = new List<CandidateRank>(taskCount - 1);
			for (int task = 0; task < taskCount; task++)
			{
				if (task != this.BreakTaskId)
				{
					Task2 candidate = solution.GetProblem().GetTask(task);
					if (!candidate.vV)
					{
						this.HasUnassignable = true;
					}
					else
					{
						ranks.Add(new CandidateRank(candidate, candidateCounts[task]));
					}
				}
			}
			// The order from CandidateRank's comparison is kept in every TasksByEmployee list,
			// so TryInsertAssignment tries tasks in that order.
			ranks.Sort();
			// orderedTasks keeps the sorted Task2 values, and RankedTasks keeps the ranks
			// themselves.
			Task2[] orderedTasks = new Task2[ranks.Count];
			for (int k = 0; k < ranks.Count; k++)
			{
				orderedTasks[k] = ranks[k].Yo;
			}
			this.RankedTasks = ranks.ToArray();
			this.TasksByEmployee = new Task2[solution.GetProblem().EmployeeCount()][];
			// Each employee's list is orderedTasks filtered by Allowed. It keeps the ranked order
			// and leaves out the break task and tasks with vV false.
			for (int n = 0; n < solution.Employees.Length; n++)
			{
				EvaluationContext context = solution.Employees[n];
				List<Task2> allowedTasks = new List<Task2>(8);
				for (int p = 0; p < orderedTasks.Length; p++)
				{
					Task2 candidate = orderedTasks[p];
					if (this.Allowed[context.Vy.vq, candidate.vu])
					{
						allowedTasks.Add(candidate);
					}
				}
				this.TasksByEmployee[context.Vy.vq] = allowedTasks.ToArray();
			}
			this.EnforceSpacing = false;
			// EnforceSpacing turns on when any day window's Lead differs from StartIndex +
			// Length(). With StartIndex 32 and Length() 40, a Lead of 72 leaves it off and a Lead
			// of 76 turns it on.
			for (int r = 0; r < solution.GetProblem().Days.Length; r++)
			{
				PeriodWindow window = solution.GetProblem().Days[r];
				if (window.Lead != window.StartIndex + window.Length())
				{
					this.EnforceSpacing = true;
					break;
				}
			}
			// TasksInRules marks every task named by a pattern, assignment, dependency or
			// consecutive rule, either directly or through its group.
			this.TasksInRules = new bool[taskCount];
			this.HasGroupRules = false;
			// The same marking is repeated for pattern groups and for index-span, day-span and
			// consecutive rules. A group marks every member task and sets HasGroupRules, a single
			// task marks just itself, and other kinds are ignored.
			for (int s = 0; s < solution.GetProblem().Constraints.tU.Length; s++)
			{
				PatternGroup group = solution.GetProblem().Constraints.tU[s];
				if (group.Kind == PatternGroup.GroupKind.Group)
				{
					this.HasGroupRules = true;
					SkillSet skills = solution.GetProblem().GetTaskGroup(group.Id);
					for (int u = 0; u < skills.vw.Length; u++)
					{
						Task2 member = skills.vw[u];
						this.TasksInRules[member.vu] = true;
					}
				}
				else
				{
					if (group.Kind == PatternGroup.GroupKind.Task)
					{
						this.TasksInRules[group.Id] = true;
					}
				}
			}
			foreach (Constraints.IndexSpanConstraint rule in solution.GetProblem().IndexSpanRules)
			{
				if (rule.TaskKind == PatternGroup.GroupKind.Group)
				{
					this.HasGroupRules = true;
					SkillSet skills = solution.GetProblem().GetTaskGroup(rule.Target);
					for (int x = 0; x < skills.vw.Length; x++)
					{
						Task2 member = skills.vw[x];
						this.TasksInRules[member.vu] = true;
					}
				}
				else
				{
					if (rule.TaskKind == PatternGroup.GroupKind.Task)
					{
						this.TasksInRules[rule.Target] = true;
					}
				}
			}
			foreach (Constraints.DaySpanConstraint rule in solution.GetProblem().DaySpanRules)
			{
				if (rule.TaskKind == PatternGroup.GroupKind.Group)
				{
					this.HasGroupRules = true;
					SkillSet skills = solution.GetProblem().GetTaskGroup(rule.Target);
					for (int y = 0; y < skills.vw.Length; y++)
					{
						Task2 member = skills.vw[y];
						this.TasksInRules[member.vu] = true;
					}
				}
				else
				{
					if (rule.TaskKind == PatternGroup.GroupKind.Task)
					{
						this.TasksInRules[rule.Target] = true;
					}
				}
			}
			foreach (Constraints.ConsecutiveTasksConstraint rule in solution.GetProblem().ConsecutiveRules)
			{
				if (rule.TaskKind == PatternGroup.GroupKind.Group)
				{
					this.HasGroupRules = true;
					SkillSet skills = solution.GetProblem().GetTaskGroup(rule.Target);
					for (int z = 0; z < skills.vw.Length; z++)
					{
						Task2 member = skills.vw[z];
						this.TasksInRules[member.vu] = true;
					}
				}
				else
				{
					if (rule.TaskKind == PatternGroup.GroupKind.Task)
					{
						this.TasksInRules[rule.Target] = true;
					}
				}
			}
			this.ScoreExtensions = new bool[solution.GetProblem().EmployeeCount()];
			// ScoreExtensions is set only for employees flagged by xC who can do more than two tasks,
			// and only when shuffling is on and there are more than two tasks.
			if (this.UseShuffle && solution.GetProblem().TaskCount() > 2)
			{
				foreach (EvaluationContext context in solution.Employees)
				{
					if (context.Vy.H().xC)
					{
						if (this.AllowedTaskCounts[context.Vy.vq] > 2)
						{
							this.ScoreExtensions[context.Vy.vq] = true;
						}
					}
				}
			}
			this.HasLinks = false;
			// HasLinks becomes true when any employee has a non-null vL entry on any day; the
			// break only leaves the day loop.
			for (int e = 0; e < solution.Employees.Length; e++)
			{
				Employee employee = solution.Employees[e].Vy;
				for (int day = 0; day < solution.GetProblem().DayCount; day++)
				{
					if (employee.vL[day] != null)
					{
						this.HasLinks = true;
						break;
					}
				}
			}
			this.HasLockedShifts = false;
			for (int e = 0; e < solution.Employees.Length; e++)
			{
				Employee employee = solution.Employees[e].Vy;
				for (int day = 0; day < solution.GetProblem().DayCount; day++)
				{
					// HasLockedShifts is true when any employee has a locked entry. Only then does
					// HasFeasibleAssignments need to inspect the blocks.
					if ((employee.vL[day] != null && employee.vL[day].IsLocked) || (employee.vk[day] != null && employee.vk[day].IsLocked))
					{
						this.HasLockedShifts = true;
						break;
					}
				}
			}
			this.InitializeInclusions(solution);
		}
        /// <summary>
        /// Returns false when a locked sequence in mode VE or Ve holds a block whose Wh is null or
        /// has an empty TN. When HasLockedShifts is false, every solution counts as feasible.
        /// </summary>
        private bool HasFeasibleAssignments(Schedule2 solution)
		{
			if (HasLockedShifts)
			{
				foreach (EvaluationContext context in solution.Employees)
				{
					Sequence[] sequences = context.Vu;
					for (int i = 0; i < sequences.Length; i++)
					{
						Sequence sequence = sequences[i];
						if (sequence != null)
						{
							if (sequence.Mode == CoverMode.VE || sequence.Mode == CoverMode.Ve)
							{
								if (sequence.IsLocked)
								{
									foreach (Block block in sequence.Segments)
									{
										if (block.Wh == null || block.Wh.TN.Length == 0)
										{
											return false;
										}
									}
								}
							}
						}
					}
				}
			}
			return true;
		}
        /// <summary>
        /// Runs RunSearchStage and adds its time to ElapsedMs. When full is set, it then tries
        /// RunOperators and RunBasicSearch in turn, stopping after any stage on cancellation or
        /// timeout. Reaching lowerBound while feasible calls SetLocked(true) and offers the
        /// solution to BestSolution with equal totals accepted; after the basic search, that
        /// happens only when accept is set.
        /// </summary>
        private void RunSearchStep(Schedule2 solution, double lowerBound, bool accept, SearchMode mode, bool full)
		{
			this.RunCount++;
			solution.SetLocked(false);
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			RunSearchStage(solution, lowerBound, accept, mode);
			this.ElapsedMs += stopwatch.ElapsedMilliseconds;
			stopwatch.Reset();
			if (!full || this.Cancelled || IsTimeUp())
			{
				return;
			}
			if (IsWithinBounds(solution, lowerBound))
			{
				solution.SetLocked(true);
				TryAcceptSolution(BestSolution, solution, true);
				return;
			}
			RunOperators(solution, lowerBound, accept, mode);
			if (this.Cancelled || IsTimeUp())
			{
				return;
			}
			if (IsWithinBounds(solution, lowerBound))
			{
				solution.SetLocked(true);
				TryAcceptSolution(BestSolution, solution, true);
				return;
			}
			RunBasicSearch(solution, lowerBound, accept, mode);
			if (this.Cancelled || IsTimeUp())
			{
				return;
			}
			if (accept)
			{
				solution.SetLocked(true);
				TryAcceptSolution(BestSolution, solution, true);
			}
		}
        private bool IsWithinBounds(Schedule2 solution, double lowerBound)
		{
			return Tolerance.IsLessOrEqual(solution.GrandTotal(), lowerBound) && HasFeasibleAssignments(solution);
		}
		/// <summary>
		/// Fisher-Yates shuffle: each step swaps the last unshuffled item with one chosen uniformly
		/// among the first count. For three items, the draws are Next(3) and then Next(2).
		/// </summary>
		internal void Shuffle<T>(T[] items)
		{
			int count = items.Length;
			while (count > 1)
			{
				int index = this.random.Next(count--);
				T item = items[count];
				items[count] = items[index];
				items[index] = item;
			}
		}
		private void ResetState()
		{
		}
		private void ClearSearchCache(Schedule2 solution)
		{
		}
		/// <summary>
		/// Deadline is set in SolveWithBound, so the result only tracks the current run once a
		/// solve has started.
		/// </summary>
		internal override bool IsTimeUp()
		{
			return DateTime.UtcNow > Deadline;
		}
		/// <summary>
		/// Blocks the caller while PauseEvent is reset; a null event means pausing is off.
		/// </summary>
		public void WaitIfPaused()
		{
			if (PauseEvent != null)
			{
				PauseEvent.WaitOne();
			}
		}
    }
}
