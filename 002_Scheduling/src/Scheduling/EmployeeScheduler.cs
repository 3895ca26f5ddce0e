/*
 * Improves an employee schedule by local search, rebuilding one employee's shifts at a time.
 * RunSearchStage sweeps the candidate contexts and calls RebuildSchedule on each. RebuildSchedule
 * empties every day that has no fixed sequence and uses BuildCandidateTable to build, per day, the
 * cheapest candidate shift for each slot and rank. It may run PerturbDays, then alternates
 * TryRelocateDays (one day at a time) and TrySwapDays (two days together), and finally keeps the
 * new shifts or reinserts the saved ones by comparing grand totals. Trial moves change the shared
 * schedule and context totals in place, so each temporary change is undone by restoring saved
 * values before the next trial.
 */
namespace Scheduling
{
    using ConstraintModel;
    using Constraints;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    public partial class EmployeeScheduler : IOptimizer, ISolver
    {
        internal const string VersionTag = "1.16";
        [Obsolete("This field obsolete. Use MaxIterations instead.")]
        internal bool DeprecatedFlag;
        internal bool Verbose;
        internal bool DebugOutput;
        public double MinSpanLimit;
        /// <summary>
        /// Lower bound on shift length handed to BuildCandidateTable. For single shifts a value
        /// below 1 counts as 1. Candidates whose rank falls below it are dropped, and it also
        /// raises the shortest total tried for split shifts.
        /// </summary>
        private int MinSpanSteps;
        /// <summary>
        /// Upper bound on shift length. RebuildSchedule caps it at the day window's width (Lead
        /// minus StartIndex), and the capped value sizes each rank array in the candidate tables as
        /// maxLength + 1 entries.
        /// </summary>
        private int MaxSpanSteps;
        /// <summary>
        /// Source of the day-order shuffle in TryRelocateDays and of the coin flips in
        /// RebuildSchedule and PerturbDays.
        /// </summary>
        private Random random = new Random();
        private DateTime StartTime;
        private DateTime Deadline;
        private Schedule2 BestSolution;
        /// <summary>
        /// Incremented once for every trial move evaluated by the relocation, swap and perturbation
        /// passes. RunSearchStage reports the count through GetMovesTested when Verbose is set.
        /// </summary>
        private long MovesTested = 0L;
        private IProgressListener Monitor;
        private ManualResetEvent PauseEvent;
        /// <summary>
        /// Appears only in progress and log text in this code, together with HeuristicLevel.
        /// </summary>
        private int RunCount;
        private int RestartCount;
        /// <summary>
        /// Set when RebuildSchedule restores the saved shifts and the full recheck gives a total
        /// that matches neither the start total nor the restored one.
        /// </summary>
        internal bool AccuracyCorrected = false;
        private double MinRuleWeight;
        private double MaxRuleWeight;
        /// <summary>
        /// A negative value lets RebuildSchedule run PerturbDays, in default search mode only; it
        /// is also shown in progress text.
        /// </summary>
        private int HeuristicLevel;
        private List<int[]> SeenPatterns;
        private bool WarnOnBreakFailure;
        private Labeler HeuristicStats;
        internal long ElapsedMs;
        internal HeuristicOperator[] Operators;
        private int BreakTaskId;
        private CandidateRank[] RankedTasks;
        private bool[ , ] Allowed;
        private int[] AllowedTaskCounts;
        /// <summary>
        /// Tasks grouped by employee type. BuildCandidateTable reads the row at the owner's
        /// TypeIndex when it precomputes one-step shift values.
        /// </summary>
        private Task2[][] TasksByEmployee;
        /// <summary>
        /// When set, BuildCandidateTable starts a day's window after the end of the nearest earlier
        /// non-empty day and records the next later start. TrySwapDays also checks for conflicts
        /// before and after a candidate on neighbouring days.
        /// </summary>
        internal bool EnforceSpacing;
        private bool HasUnassignable;
        private DateTime LastProgressReport;
        private long MovesAtLastCheck;
        internal bool[] ScoreExtensions;
        private bool HasGroupRules = false;
        private bool[] Included;
        private bool[] TasksInRules;
        /// <summary>
        /// When set, RebuildSchedule offers each day's linked sequence as an extra table entry,
        /// ranked by the cost change its insertion causes.
        /// </summary>
        private bool HasLinks = false;
        /// <summary>
        /// When set, RebuildSchedule rechecks locked fixed and flexible days and re-clones locked
        /// fixed sequences. On a worse result it also removes and reinserts the fixed days.
        /// </summary>
        private bool HasLockedShifts = false;
        private EventHandler<ProgressEventArgs> ProgressChanged;
        /// <summary>
        /// Polled between moves by every search loop in this class, so a cancel takes effect at the
        /// next move boundary.
        /// </summary>
        private bool Cancelled;
        /// <summary>
        /// Runs one improvement stage over all candidate contexts. It returns at once if the stage
        /// is cancelled, out of time or already within bound. Each sweep calls RebuildSchedule for
        /// every candidate in turn. Progress is reported before the sweep and after each candidate.
        /// </summary>
        private void RunSearchStage(Schedule2 schedule, double bound, bool report, SearchMode mode)
        {
            if (this.Cancelled || this.IsTimeUp() || this.IsWithinBounds(schedule, bound)) return;
            this.WaitIfPaused();
            // Holds the Index of the last candidate whose rebuild reported a change. When a later
            // rebuild of that same candidate reports none, every other candidate has had a turn
            // since the last change, so the stage ends.
            int lastImproved = -1;
            int iteration = 0;
            EvaluationContext[] candidates = this.GetCandidates(mode, schedule);
            // Counts rebuilds that report a change but leave the total equal. Only a rebuild that
            // alters the total resets it, because false returns leave it untouched. With 5
            // candidates the stage ends at the 40th such rebuild, since the limit is Length
            // shifted left by 3.
            int unchanged = 0;
            double startPenalty;
            bool finished = false;
            // Another sweep runs only while the total at the end of a sweep is strictly below the
            // total at its start, within Tolerance. A sweep that gains nothing ends the stage, and
            // so does a break from the inner checks.
            do
            {
                this.ReportProgress("Stage : Searching for improvements (B1, s=" + this.RunCount + ", h=" + this.HeuristicLevel + ", i=" + iteration + ")", schedule, report);
                // The total at the start of the sweep, used by the loop condition to decide
                // whether another sweep is worthwhile.
                startPenalty = schedule.GrandTotal();
                for (int index = 0; index < candidates.Length; index++)
                {
                    EvaluationContext candidate = candidates[index];
                    // Taken per candidate so that an equal-total rebuild can be told apart from
                    // one that changed the total.
                    double before = schedule.GrandTotal();
                    if (this.DebugOutput) Console.WriteLine("Rebuilding : " + candidate.Owner.GetName() + " (idx=" + index + ") sol.pen=" + schedule.GrandTotal());
                    if (this.RebuildSchedule(schedule, candidate, mode))
                    {
                        lastImproved = candidate.Index;
                        // A true return with an unchanged total means the shifts were rearranged
                        // at equal cost, or the lock check failed. Such rebuilds are counted so
                        // that endless equal-cost churn still ends.
                        if (Tolerance.AreEqual(before, schedule.GrandTotal()))
                        {
                            if ((++unchanged) >= ((candidates.Length << 3)))
                            {
                                finished = true;
                                break;
                            }
                        }
                        else
                        {
                            unchanged = 0;
                        }
                    }
                    else if (lastImproved == candidate.Index)
                    {
                        finished = true;
                        break;
                    }
                    // Checked after every candidate as well as at entry, so the stage stops at the
                    // next candidate boundary once cancelled, out of time or within bound.
                    if (this.Cancelled || this.IsTimeUp() || this.IsWithinBounds(schedule, bound))
                    {
                        finished = true;
                        break;
                    }
                    this.WaitIfPaused();
                    this.ReportProgress("Stage : Searching for improvements (B1, s=" + this.RunCount + ", h=" + this.HeuristicLevel + ", i=" + iteration + ")", schedule, report);
                }
                // A break from the inner loop also skips the iteration count, the sweep log line
                // and the while test.
                if (finished) break;
                iteration++;
                if (this.Verbose)
                {
                    ConstraintModel.Logger.Log
                (
                    "B1 S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture)
                );
                }
            } while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), startPenalty));
            // Final log line of the stage, showing the running count of evaluated moves.
            if (this.Verbose)
            {
                ConstraintModel.Logger.Log
                (
                    "BldSchds finished. Total moves tested=" + this.GetMovesTested()
                );
            }
        }
        /// <summary>
        /// Rebuilds one employee's shifts and reports whether they should count as changed. It
        /// saves the current sequences, empties the days that have no fixed sequence, builds
        /// candidate tables and runs the relocation and swap passes. It then returns true for an
        /// inconsistent lock check or a strictly lower total. On a higher total it restores the
        /// saved shifts and returns false. On an equal total it returns true only if the sequences
        /// differ from the saved ones.
        /// </summary>
        private bool RebuildSchedule(Schedule2 schedule, EvaluationContext context, SearchMode mode)
        {
            int dayCount = schedule.GetProblem().DayCount;
            this.CheckIncrementalTotal(schedule, false);
            bool consistent = true;
            double startPenalty = schedule.GrandTotal();
            // Snapshot of the employee's sequence per day. It is used to restore the shifts when
            // the total gets worse and compared with RoutesEqual when the total ends up equal.
            Sequence[] original = new Sequence[dayCount];
            for (int day = 0; day < dayCount; day++)
            {
                original[day] = context.Sequences[day];
            }
            // With HasLockedShifts set, locked fixed or flexible days are checked first; any block
            // without resources marks the schedule inconsistent, which later forces a true return.
            if (this.HasLockedShifts)
            {
                // The loop also tests consistent, so it stops scanning at the first locked day
                // with a block that has no resources.
                for (int day = 0; day < dayCount && consistent; day++)
                {
                    Sequence current = context.Sequences[day];
                    if (current != null && (current.Mode == CoverMode.Fixed || current.Mode == CoverMode.Flexible))
                    {
                        if (current.IsLocked)
                        {
                            foreach (Block block in current.Segments)
                            {
                                if (block.Resource == null || block.Resource.Items.Length == 0)
                                {
                                    consistent = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Each locked fixed sequence is replaced by a fresh clone. If breaks cannot be
                // fitted into a block, or a block lacks resources, both the fixed sequence and its
                // clone lose their lock. That day's costs are then refreshed so the totals reflect
                // the clone.
                for (int day = 0; day < dayCount; day++)
                {
                    Sequence fixedSequence = context.Owner.FixedSequences[day];
                    if (fixedSequence != null && fixedSequence.IsLocked)
                    {
                        Sequence current = context.Sequences[day];
                        this.RemoveRoute(current, context, true);
                        Sequence copy = fixedSequence.Clone();
                        this.InsertRoute(copy, context, true);
                        foreach (Block block in copy.Segments)
                        {
                            if (this.FitBreaks(context, copy, block, true, false).Success == false || block.Resource == null || block.Resource.Items.Length == 0)
                            {
                                fixedSequence.IsLocked = false;
                                copy.IsLocked = false;
                            }
                        }
                        context.RefreshCosts(day, day, true);
                    }
                }
            }
            // Days without a fixed sequence are emptied before any table is built, so candidates
            // for those days are scored against a day with no shift for this employee. Fixed days
            // keep theirs.
            for (int day = 0; day < dayCount; day++)
            {
                if (context.Owner.FixedSequences[day] == null)
                {
                    this.RemoveRoute(context.Sequences[day], context, true);
                }
            }
            // Special penalties for the whole horizon are recomputed once the removals are done,
            // because the emptied days change them.
            this.RecomputeSpecialPenalties(context, 0, dayCount - 1, true);
            Dictionary<DaySlot, Sequence[]>[] tables = new Dictionary<DaySlot, Sequence[]>[dayCount];
            for (int day = 0; day < dayCount; day++)
            {
                if (context.Owner.FixedSequences[day] == null)
                {
                    // Window example: StartIndex 8, Lead 20 and MaxSpanSteps 16 give span 12, so
                    // maxLength is capped at 12. If Length() is 24, lastIndex is 31.
                    PeriodWindow window = schedule.GetProblem().Periods[day];
                    int earliest = window.StartIndex;
                    int latest = window.Lead;
                    int maxLength = MaxSpanSteps;
                    int span = latest - earliest;
                    if (maxLength > span) maxLength = span;
                    int lastIndex = window.StartIndex + window.Length() - 1;
                    int minLength = MinSpanSteps;
                    if (this.DebugOutput) Console.WriteLine("  Day=" + day + " Rebuilding : " + context.Owner.GetName() + " sol.pen=" + schedule.GrandTotal());
                    // Only days without a fixed sequence get a table. Fixed days keep a null
                    // entry, and every later pass skips those days.
                    tables[day] = BuildCandidateTable(context, earliest, latest, day, maxLength, minLength, lastIndex);
                }
            }
            if (this.HasLinks)
            {
                this.RecomputeSpecialPenalties(context, 0, dayCount - 1, true);
                for (int day = 0; day < dayCount; day++)
                {
                    Sequence linked = context.Owner.LinkedSequences[day];
                    if (linked != null
                        && this.CanAssign(context, day, linked))
                    {
                        // A locked linked sequence is cloned, so the table entry and any later
                        // insertion work on a separate object. An unlocked one is used as it is.
                        Sequence candidate = linked.IsLocked ? linked.Clone() : linked;
                        double costBefore = schedule.CostTotal();
                        this.InsertRoute(candidate, context, true);
                        if (candidate.IsLocked)
                        {
                            foreach (Block block in candidate.Segments)
                            {
                                if (this.FitBreaks(context, candidate, block, true, false).Success == false || block.Resource == null || block.Resource.Items.Length == 0)
                                {
                                    linked.IsLocked = false;
                                }
                            }
                        }
                        this.RecomputeSpecialPenalties(context, day, day, true);
                        // Weight is the change in CostTotal that inserting this sequence caused.
                        // For example, CostTotal 100 before and 112 after give a weight of 12.
                        candidate.Weight = (schedule.CostTotal() - costBefore);
                        int rank = this.RoundedCost(candidate, schedule.GetProblem().CostScale, context);
                        if (rank > 0)
                        {
                            // The rank array grows when the linked sequence's rank lies beyond
                            // maxLength. The entry is replaced when the slot is empty or the new
                            // weight is lower or equal, so a linked sequence wins ties with a
                            // built candidate.
                            Sequence[] slots = tables[day][candidate.ShiftType];
                            if (rank >= slots.Length)
                            {
                                Array.Resize<Sequence>(ref slots, rank + 1);
                                tables[day][candidate.ShiftType] = slots;
                            }
                            Sequence existing = slots[rank];
                            if (existing == null || Tolerance.IsLessOrEqual(candidate.Weight, existing.Weight))
                            {
                                slots[rank] = candidate;
                            }
                        }
                    }
                }
            }
            // A full penalty recompute over all days gives the relocation and swap passes a
            // consistent starting Penalty to measure deltas against.
            this.RecomputePenalties(context, 0, dayCount - 1, true);
            // In the default mode with a negative heuristic level, half the time a random
            // perturbation pass runs first to shake the schedule out of its current state.
            if (mode == default(SearchMode) && this.HeuristicLevel < 0 && this.random.NextDouble() > 0.5) this.PerturbDays(tables, context);
            // A success sets failures to 1 and a failure adds 1, and the loop stops at 2. From the
            // start both passes must fail; after any success the next failing pass ends the loop.
            // For example: relocate succeeds (1), swap fails (2), stop.
            int failures = 0;
            do
            {
                if (this.TryRelocateDays(tables, context, mode)) failures = 1;
                else if ((++failures) == 2) break;
                if (this.TrySwapDays(tables, context)) failures = 1;
                else if ((++failures) == 2) break;
            } while (!this.Cancelled && !this.IsTimeUp());
            // Commits the context's changes before totals are compared. Everything after this
            // point reads the committed schedule.
            context.Commit();
            this.CheckIncrementalTotal(schedule, false);
            // An inconsistent lock check counts as a change even when the total did not improve,
            // so the caller will not treat this rebuild as a dead end.
            if (!consistent || Tolerance.IsLess(schedule.GrandTotal(), startPenalty))
            {
                return true;
            }
            // On a worse total, every rebuilt day is removed and the saved shifts reinserted; with
            // HasLockedShifts set, fixed days are also reset because they were re-cloned above.
            if (Tolerance.IsGreater(schedule.GrandTotal(), startPenalty))
            {
                for (int day = 0; day < dayCount; day++)
                {
                    // Removes the rebuilt shift of every day that was emptied earlier. With
                    // HasLockedShifts set, it also removes the fixed days, whose shifts were
                    // replaced by clones.
                    if (this.HasLockedShifts || context.Owner.FixedSequences[day] == null) this.RemoveRoute(context.Sequences[day], context, true);
                }
                context.RefreshCosts(0, dayCount - 1, true);
                // Reinserts the saved sequences for the same days, skipping days that had no
                // shift. Costs are refreshed afterwards so the restored total can be compared with
                // the start total.
                for (int day = 0; day < original.Length; day++)
                {
                    if (this.HasLockedShifts || context.Owner.FixedSequences[day] == null)
                    {
                        Sequence previous = original[day];
                        if (previous != null) this.InsertRoute(previous, context, true);
                    }
                }
                context.RefreshCosts(0, dayCount - 1, true);
                // If restoring does not reproduce the start total, the total is fully re-evaluated;
                // a further change from both totals is logged as floating-point drift.
                if (Tolerance.AreNotEqual(schedule.GrandTotal(), startPenalty))
                {
                    double restored = schedule.GrandTotal();
                    this.CheckIncrementalTotal(schedule, true);
                    if (Tolerance.AreNotEqual(schedule.GrandTotal(), restored) && Tolerance.AreNotEqual(schedule.GrandTotal(), startPenalty))
                    {
                        ConstraintModel.Logger.Log("Corrected possible accuracy loss");
                        this.AccuracyCorrected = true;
                    }
                }
                return false;
            }
            // Equal total: the rebuild counts as a change only if some day now holds a different
            // sequence from the snapshot. RunSearchStage then adds it to its unchanged counter
            // instead of ending the stage.
            if (!RoutesEqual(original, context.Sequences))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// First-improvement style pass over single days. For each day without a fixed sequence it
        /// tries every slot and every ranked option from the day's table, and also tries emptying
        /// the day. It keeps the one move with the most negative delta and applies it through
        /// RemoveRoute and InsertRoute. Passes repeat while some day changes. It returns whether
        /// any move was applied.
        /// </summary>
        private bool TryRelocateDays(Dictionary<DaySlot, Sequence[]>[] tables, EvaluationContext context, SearchMode mode)
        {
            Schedule2 schedule = context.GetSchedule();
            int dayCount = schedule.GetProblem().DayCount;
            int slotCount = schedule.GetProblem().SlotCount();
            bool improved = false;
            bool changed = true;
            int lastChanged = -1;
            DaySlot[] currentSlot = new DaySlot[1];
            DaySlot[] trialSlot = new DaySlot[1];
            // Days are visited in shuffled order in default mode and in day order otherwise.
            int[] order = new int[dayCount];
            for (int index = 0; index < order.Length; index++)
            {
                order[index] = index;
            }
            if (mode == default(SearchMode)) Shuffle<int>(order);
            while (changed)
            {
                changed = false;
                for (int position = 0; position < order.Length; position++)
                {
                    int day = order[position];
                    if (context.Owner.FixedSequences[day] == null)
                    {
                        bool found = false;
                        double bestDelta = 0.0;
                        Sequence best = null;
                        Dictionary<DaySlot, Sequence[]> table = tables[day];
                        Sequence current = context.Sequences[day];
                        DaySlot slot;
                        // A day without a shift keeps rank 0. Options are scanned from rank 1, so
                        // that rank excludes nothing.
                        int currentRank = 0;
                        double currentWeight;
                        if (current == null)
                        {
                            currentWeight = 0.0;
                            slot = DaySlot.Empty;
                        }
                        else
                        {
                            slot = current.ShiftType;
                            currentWeight = current.Weight;
                            currentRank = this.RoundedCost(current, schedule.GetProblem().CostScale, context);
                        }
                        currentSlot[0] = slot;
                        // Snapshot of the four running totals. Each trial overwrites them, and
                        // they are restored before the next trial so that every delta is measured
                        // from the same base.
                        double penalty = context.Penalty;
                        double primaryCost = schedule.PrimaryCost;
                        double slotPenalty = context.SlotPenalty;
                        double primaryPenalty = schedule.PrimaryPenalty;
                        for (int index = 0; index < slotCount; index++)
                        {
                            DaySlot trial = new DaySlot(index);
                            Sequence[] options = table[trial];
                            bool switched = false;
                            double placeholder = 0.0;
                            double slotDelta = 0.0;
                            // For a slot other than the current one, the day's slot assignments
                            // are moved there for the duration of this slot's trials. slotDelta
                            // records how much PenaltyTotal changed because of that move alone.
                            if (DaySlot.SameIndex(slot, trial) == false)
                            {
                                double penaltyBefore = schedule.PenaltyTotal();
                                trialSlot[0] = trial;
                                switched = true;
                                if (slot.IsSet > 0)
                                {
                                    schedule.RemoveAssignments(context, day, currentSlot);
                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(currentSlot, day, context, true);
                                }
                                schedule.AddAssignments(context, trialSlot, day);
                                placeholder = schedule.EvaluatePlaceholder(trialSlot, day, context, false);
                                schedule.SecondaryPenalty += placeholder;
                                context.RefreshPenalties(day, day, false);
                                slotDelta = schedule.PenaltyTotal() - penaltyBefore;
                            }
                            int optionCount = options.Length;
                            // Index 0 holds the empty sequence, so it is skipped here. Emptying
                            // the day is tested separately below. An option with the same rank as
                            // the current shift is skipped in every slot, not only in the current
                            // one.
                            for (int rank = 1; rank < optionCount; rank++)
                            {
                                if (rank != currentRank)
                                {
                                    Sequence option = options[rank];
                                    if (option != null && this.CanAssign(context, day, option))
                                    {
                                        context.Sequences[day] = option;
                                        double delta = option.Weight - currentWeight + slotDelta;
                                        // limit is the context penalty below which this option
                                        // would beat the best move so far.
                                        // RecomputePenaltiesBounded receives it as its bound. For
                                        // example, bestDelta -5, delta 3 and penalty 20 give limit
                                        // 12, because 3 + (P - 20) < -5 only when P < 12.
                                        double limit = bestDelta - delta + penalty;
                                        this.RecomputePenaltiesBounded(context, day, day, false, limit);
                                        delta += context.Penalty - penalty;
                                        this.MovesTested++;
                                        // bestDelta starts at 0, so only a strict improvement over
                                        // the current shift is ever recorded.
                                        if (Tolerance.IsLess(delta, bestDelta))
                                        {
                                            found = true;
                                            bestDelta = delta;
                                            best = option;
                                        }
                                        // Puts the current sequence back and resets Penalty and
                                        // PrimaryCost before the next option is tried.
                                        context.Sequences[day] = current;
                                        context.Penalty = penalty;
                                        schedule.PrimaryCost = primaryCost;
                                    }
                                }
                            }
                            // Undoes the slot move. The trial placeholder is subtracted and, when
                            // the day had a slot, the current assignments and their placeholder
                            // value are re-added. The slot and primary penalties are then restored
                            // from the snapshot.
                            if (switched)
                            {
                                schedule.RemoveAssignments(context, day, trialSlot);
                                schedule.SecondaryPenalty -= placeholder;
                                if (slot.IsSet > 0)
                                {
                                    schedule.AddAssignments(context, currentSlot, day);
                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(currentSlot, day, context, true);
                                }
                                context.SlotPenalty = slotPenalty;
                                schedule.PrimaryPenalty = primaryPenalty;
                            }
                        }

                        // Emptying the day is tried only when it has a shift and no linked
                        // sequence. The delta is minus the current weight, plus the
                        // slot-assignment change, plus the penalty change, and it uses the same
                        // bounded recompute as the options above.
                        if (slot.IsSet > 0 && context.Owner.LinkedSequences[day] == null)
                        {
                            double removalBefore = schedule.PenaltyTotal();
                            schedule.RemoveAssignments(context, day, currentSlot);
                            double removalPlaceholder = schedule.EvaluatePlaceholder(currentSlot, day, context, false);
                            schedule.SecondaryPenalty += removalPlaceholder;
                            context.RefreshPenalties(day, day, false);
                            double removalSlotDelta = (schedule.PenaltyTotal() - removalBefore);
                            double removalDelta = 0.0 - currentWeight + removalSlotDelta;
                            double removalLimit = bestDelta - removalDelta + penalty;
                            context.Sequences[day] = null;
                            this.RecomputePenaltiesBounded(context, day, day, false, removalLimit);
                            removalDelta += context.Penalty - penalty;
                            this.MovesTested++;
                            if (Tolerance.IsLess(removalDelta, bestDelta))
                            {
                                found = true;
                                bestDelta = removalDelta;
                                best = null;
                            }
                            schedule.AddAssignments(context, currentSlot, day);
                            schedule.SecondaryPenalty -= removalPlaceholder;
                            context.SlotPenalty = slotPenalty;
                            schedule.PrimaryPenalty = primaryPenalty;
                            context.Sequences[day] = current;
                            context.Penalty = penalty;
                            schedule.PrimaryCost = primaryCost;
                        }
                        // Applies the best move, where a null best means the day becomes empty.
                        // The pass stops early once it returns to the last changed day without
                        // finding an improvement, because every day has then been tried since that
                        // change.
                        if (found)
                        {
                            lastChanged = day;
                            changed = true;
                            improved = true;
                            this.RemoveRoute(current, context, true);
                            if (best != null) this.InsertRoute(best, context, true);
                            this.RecomputePenalties(context, day, day, true);
                        }
                        else if (day == lastChanged) return improved;
                    }
                }
                // Cancellation and time are checked after each full pass over the days, not after
                // each day.
                if (this.Cancelled || this.IsTimeUp()) break;
            }
            return improved;
        }
        /// <summary>
        /// Paired move pass. It lowers one day's shift rank by some step and raises another day's
        /// rank by about the same step, allowing ±6. A pair is accepted at once when its combined
        /// delta is negative. Sequences are assigned directly during the search, and routes are
        /// synced at the end only for the days touched. Passes repeat while a pair is accepted. It
        /// returns whether any pair was accepted.
        /// </summary>
        private bool TrySwapDays(Dictionary<DaySlot, Sequence[]>[] tables, EvaluationContext context)
        {
            Schedule2 schedule = context.GetSchedule();
            int dayCount = schedule.GetProblem().DayCount;
            int slotCount = context.GetSchedule().GetProblem().SlotCount();
            // Snapshot of each day's sequence, so that the final route sync can remove the old
            // shifts of the touched days.
            Sequence[] original = new Sequence[dayCount];
            for (int day = 0; day < dayCount; day++)
            {
                original[day] = context.Sequences[day];
            }
            bool improved = false;
            bool[] touched = new bool[dayCount];
            bool changed = true;
            DaySlot[] currentSlot = new DaySlot[1];
            DaySlot[] trialSlot = new DaySlot[1];
            // Prepared once per first day and begun once per trial slot. It supplies the
            // slot-assignment delta for a pair of day and slot choices relative to basePenalty.
            DeltaCache cache = new DeltaCache(context);
            while (changed)
            {
                changed = false;
                for (int day = 0; day < dayCount; day++)
                {
                    if (context.Owner.FixedSequences[day] == null)
                    {
                        Dictionary<DaySlot, Sequence[]> table = tables[day];
                        Sequence current = context.Sequences[day];
                        // Only a day that has a shift can act as the first day, because its rank
                        // must be lowered.
                        if (current != null)
                        {
                            DaySlot slot = current.ShiftType;
                            int currentRank = this.RoundedCost(current, schedule.GetProblem().CostScale, context);
                            double currentWeight = current.Weight;
                            currentSlot[0] = slot;
                            double penalty = context.Penalty;
                            // The empty option is the same in every slot, so it is evaluated at
                            // most once per first day.
                            bool emptyTried = false;
                            double basePenalty = schedule.PenaltyTotal();
                            cache.Prepare();
                            bool moved = false;
                            for (int index = 0; index < slotCount; index++)
                            {
                                DaySlot trial = new DaySlot(index);
                                if (DaySlot.SameIndex(slot, trial) == false)
                                {
                                    trialSlot[0] = trial;
                                    schedule.RemoveAssignments(context, day, currentSlot);
                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(currentSlot, day, context, true);
                                    schedule.AddAssignments(context, trialSlot, day);
                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(trialSlot, day, context, true);
                                    context.RefreshPenalties(day, day, true);
                                }
                                cache.BeginSlot();
                                Sequence[] options = table[trial];
                                // Steps go down from the current rank to 0. For example, current
                                // rank 8 tries ranks 7, 6, and so on down to 0, with step 1 to 8.
                                for (int step = 1; step <= currentRank; step++)
                                {
                                    int rank = currentRank - step;
                                    if (rank < options.Length)
                                    {
                                        Sequence option = options[rank];
                                        if (option != null)
                                        {
                                            double weight = option.Weight;
                                            // Rank 0 stands for emptying the day, so the option
                                            // becomes null with weight 0. Once emptying has been
                                            // tried, later slots skip it.
                                            if (rank == 0)
                                            {
                                                if (emptyTried)
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    option = null;
                                                    weight = 0.0;
                                                }
                                            }
                                            int conflictBefore = -1;
                                            int conflictAfter = -1;
                                            // With spacing enforced, an option that conflicts on
                                            // both sides cannot be cleared by changing a single
                                            // other day, so it is skipped.
                                            if (this.EnforceSpacing && rank != 0)
                                            {
                                                conflictBefore = context.FindConflictBefore(day, option.Start());
                                                conflictAfter = context.FindConflictAfter(day, option.Start() + option.Length() - 1);
                                                if (conflictBefore >= 0 && conflictAfter >= 0)
                                                {
                                                    continue;
                                                }
                                            }
                                            // The first day's change is evaluated fully.
                                            // firstDelta, firstPenalty and firstCost become the
                                            // base that every partner trial is measured and
                                            // restored against.
                                            double weightDelta = weight - currentWeight;
                                            context.Sequences[day] = option;
                                            this.RecomputePenalties(context, day, day, true);
                                            double firstDelta = weightDelta + (context.Penalty - penalty);
                                            double firstPenalty = context.Penalty;
                                            double firstCost = schedule.PrimaryCost;
                                            if (rank == 0)
                                            {
                                                emptyTried = true;
                                            }
                                            for (int other = 0; other < dayCount; other++)
                                            {
                                                if (day != other && context.Owner.FixedSequences[other] == null)
                                                {
                                                    // With spacing enforced and a conflict on one side,
                                                    // only the conflicting day is tried as the partner,
                                                    // since only changing it can clear the conflict.
                                                    if (!this.EnforceSpacing || ((conflictBefore < 0 || conflictBefore == other) && (conflictAfter < 0 || conflictAfter == other)))
                                                    {
                                                        Sequence otherCurrent = context.Sequences[other];
                                                        int targetRank;
                                                        double otherWeight = 0.0;
                                                        DaySlot otherSlot;
                                                        if (otherCurrent != null)
                                                        {
                                                            // Target rank is the partner's current rank plus the
                                                            // step. For example, step 3 and partner rank 4 give
                                                            // target 7, and offsets -6 to 6 try ranks 1 to 13
                                                            // where the table has them.
                                                            targetRank = step + this.RoundedCost(otherCurrent, schedule.GetProblem().CostScale, context);
                                                            otherWeight = otherCurrent.Weight;
                                                            otherSlot = otherCurrent.ShiftType;
                                                        }
                                                        else
                                                        {
                                                            targetRank = step;
                                                            otherSlot = DaySlot.Empty;
                                                        }
                                                        for (int otherIndex = 0; otherIndex < slotCount; otherIndex++)
                                                        {
                                                            DaySlot otherTrial = new DaySlot(otherIndex);
                                                            Sequence[] otherOptions = (tables[other])[otherTrial];
                                                            for (int offset = -6; offset <= 6; offset++)
                                                            {
                                                                int otherRank = targetRank + offset;
                                                                // Rank 0, the empty option, is never used for the
                                                                // partner day. Ranks past the array end are skipped.
                                                                if (otherRank > 0 && otherRank < otherOptions.Length)
                                                                {
                                                                    Sequence replacement = otherOptions[otherRank];
                                                                    if (replacement != null)
                                                                    {
                                                                        double slotDelta = cache.Delta(day, trial, (rank == 0), other, otherTrial, basePenalty);
                                                                        double otherDelta = replacement.Weight - otherWeight;
                                                                        // The total comes out below zero only if the
                                                                        // partner's new penalty is below remaining, so a
                                                                        // pair is evaluated only when remaining is positive.
                                                                        // remaining is also passed as the bound of the
                                                                        // recompute.
                                                                        double remaining = firstPenalty - (firstDelta + otherDelta + slotDelta);
                                                                        if (!Tolerance.IsLessOrEqual(remaining, 0))
                                                                        {
                                                                            if (this.EnforceSpacing)
                                                                            {
                                                                                // A replacement that conflicts with its own
                                                                                // neighbours is rejected. When the first day's
                                                                                // option had a conflict, the replacement is placed
                                                                                // briefly to check whether it clears that conflict,
                                                                                // and is then reverted.
                                                                                if (context.FindConflictBefore(other, replacement.Start()) >= 0 || context.FindConflictAfter(other, replacement.Start() + replacement.Length() - 1) >= 0)
                                                                                {
                                                                                    continue;
                                                                                }
                                                                                else if (conflictBefore >= 0 || conflictAfter >= 0)
                                                                                {
                                                                                    bool stillBlocked = false;
                                                                                    context.Sequences[other] = replacement;
                                                                                    if (conflictBefore >= 0)
                                                                                    {
                                                                                        if (context.FindConflictBefore(day, option.Start()) >= 0) stillBlocked = true;
                                                                                    }
                                                                                    else if (context.FindConflictAfter(day, option.Start() + option.Length() - 1) >= 0) stillBlocked = true;
                                                                                    context.Sequences[other] = otherCurrent;
                                                                                    if (stillBlocked)
                                                                                    {
                                                                                        continue;
                                                                                    }
                                                                                }
                                                                            }
                                                                            // With a sequence rule on the owner, the replacement
                                                                            // must be compatible on its day. For a non-empty
                                                                            // first option, that option must also stay
                                                                            // compatible once the replacement is in place.
                                                                            if (context.Owner.GetSequenceRule() != null)
                                                                            {
                                                                                if (context.IsCompatible(other, replacement) == false)
                                                                                {
                                                                                    continue;
                                                                                }
                                                                                if (rank != 0)
                                                                                {
                                                                                    context.Sequences[other] = replacement;
                                                                                    if (context.IsCompatible(day, option) == false)
                                                                                    {
                                                                                        context.Sequences[other] = otherCurrent;
                                                                                        continue;
                                                                                    }
                                                                                    context.Sequences[other] = otherCurrent;
                                                                                }
                                                                            }
                                                                            context.Sequences[other] = replacement;
                                                                            this.RecomputePenaltiesBounded(context, other, other, false, remaining);
                                                                            // Combined delta of both days: the two weight
                                                                            // changes, the penalty change on each day and the
                                                                            // pair's slot delta from the cache.
                                                                            double total = firstDelta + otherDelta + (context.Penalty - firstPenalty) + slotDelta;
                                                                            this.MovesTested++;
                                                                            // An accepted pair commits the partner's penalties.
                                                                            // If the first day was emptied, its trial-slot
                                                                            // assignments are removed. The partner's slot is
                                                                            // then switched and the flags are set so that every
                                                                            // loop exits.
                                                                            if (Tolerance.IsLess(total, 0))
                                                                            {
                                                                                this.RecomputePenalties(context, other, other, true);
                                                                                if (rank == 0)
                                                                                {
                                                                                    DaySlot[] chosen = new DaySlot[] { trial };
                                                                                    schedule.RemoveAssignments(context, day, chosen);
                                                                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(chosen, day, context, true);
                                                                                    context.RefreshPenalties(day, day, true);
                                                                                }
                                                                                this.ReplaceDaySlot(context, other, otherSlot, otherTrial);
                                                                                touched[day] = true;
                                                                                touched[other] = true;
                                                                                changed = true;
                                                                                improved = true;
                                                                                moved = true;
                                                                                break;
                                                                            }
                                                                            else
                                                                            {
                                                                                // A rejected partner is reverted to its sequence and
                                                                                // to the totals after the first change, so the next
                                                                                // partner starts from the same state.
                                                                                context.Sequences[other] = otherCurrent;
                                                                                context.Penalty = firstPenalty;
                                                                                schedule.PrimaryCost = firstCost;
                                                                            }
                                                                        }

                                                                    }
                                                                }
                                                            }
                                                            if (moved) break;
                                                        }
                                                        if (moved) break;
                                                    }
                                                }
                                            }
                                            if (moved) break;
                                        }
                                    }
                                }
                                // On acceptance the first day keeps the trial slot it was moved
                                // to, so the slot is not moved back.
                                if (moved) break;
                                if (DaySlot.SameIndex(slot, trial) == false)
                                {
                                    schedule.RemoveAssignments(context, day, trialSlot);
                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(trialSlot, day, context, true);
                                    schedule.AddAssignments(context, currentSlot, day);
                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(currentSlot, day, context, true);
                                    context.RefreshPenalties(day, day, true);
                                }
                            }
                            // No pair was accepted for this day, so its original sequence and
                            // penalties are restored before the next day.
                            if (!moved)
                            {
                                context.Sequences[day] = current;
                                this.RecomputePenalties(context, day, day, true);
                            }
                        }

                    }
                }
                if (this.Cancelled || this.IsTimeUp()) break;
            }
            // Route sync. The old shifts of the touched days are removed and their new sequences
            // inserted. Untouched days keep their routes.
            Sequence[] updated = new Sequence[context.Sequences.Length];
            for (int day = 0; day < updated.Length; day++)
            {
                updated[day] = context.Sequences[day];
            }
            for (int day = 0; day < touched.Length; day++)
            {
                if (touched[day])
                {
                    Sequence previous = original[day];
                    this.RemoveRoute(previous, context, false);
                }
            }
            for (int day = 0; day < touched.Length; day++)
            {
                if (touched[day])
                {
                    Sequence next = updated[day];
                    if (next != null) this.InsertRoute(next, context, false);
                }
            }
            return improved;
        }
        /// <summary>
        /// Random shake-up of single days. Each day without a fixed sequence is skipped with
        /// probability one half. The others are moved to the best alternative slot and rank, or
        /// emptied, even when that raises the penalty. It returns whether any day was changed.
        /// </summary>
        private bool PerturbDays(Dictionary<DaySlot, Sequence[]>[] tables, EvaluationContext context)
        {
            Schedule2 schedule = context.GetSchedule();
            int dayCount = schedule.GetProblem().DayCount;
            bool improved = false;
            DaySlot[] currentSlot = new DaySlot[1];
            DaySlot[] trialSlot = new DaySlot[1];
            int slotCount = schedule.GetProblem().SlotCount();
            for (int day = 0; day < dayCount; day++)
            {
                // Roughly half of the days are left alone, so that each call perturbs a different
                // subset.
                if (this.random.NextDouble() < 0.5) continue;
                if (context.Owner.FixedSequences[day] == null)
                {
                    double bestDelta = 0.0;
                    bool found = false;
                    Sequence best = null;
                    Dictionary<DaySlot, Sequence[]> table = tables[day];
                    Sequence current = context.Sequences[day];
                    DaySlot slot;
                    int currentRank = 0;
                    double currentWeight;
                    if (current == null)
                    {
                        currentWeight = 0.0;
                        slot = DaySlot.Empty;
                    }
                    else
                    {
                        slot = current.ShiftType;
                        currentWeight = current.Weight;
                        currentRank = this.RoundedCost(current, schedule.GetProblem().CostScale, context);
                    }
                    currentSlot[0] = slot;
                    double penalty = context.Penalty;
                    double primaryCost = schedule.PrimaryCost;
                    double slotPenalty = context.SlotPenalty;
                    double primaryPenalty = schedule.PrimaryPenalty;
                    for (int index = 0; index < slotCount; index++)
                    {
                        DaySlot trial = new DaySlot(index);
                        Sequence[] options = table[trial];
                        bool switched = false;
                        double placeholder = 0.0;
                        double slotDelta = 0.0;
                        if (DaySlot.SameIndex(slot, trial) == false)
                        {
                            double penaltyBefore = schedule.PenaltyTotal();
                            trialSlot[0] = trial;
                            switched = true;
                            if (slot.IsSet > 0)
                            {
                                schedule.RemoveAssignments(context, day, currentSlot);
                                schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(currentSlot, day, context, true);
                            }
                            schedule.AddAssignments(context, trialSlot, day);
                            placeholder = schedule.EvaluatePlaceholder(trialSlot, day, context, false);
                            schedule.SecondaryPenalty += placeholder;
                            context.RefreshPenalties(day, day, false);
                            slotDelta = schedule.PenaltyTotal() - penaltyBefore;
                        }
                        int optionCount = options.Length;
                        // Same trial loop as TryRelocateDays, except that the current rank is
                        // excluded and the recompute is unbounded, because any move may be chosen,
                        // not only one that improves.
                        for (int rank = 1; rank < optionCount; rank++)
                        {
                            if (rank != currentRank)
                            {
                                Sequence option = options[rank];
                                if (option != null && this.CanAssign(context, day, option))
                                {
                                    context.Sequences[day] = option;
                                    double delta = option.Weight - currentWeight + slotDelta;
                                    this.RecomputePenalties(context, day, day, false);
                                    delta += context.Penalty - penalty;
                                    this.MovesTested++;
                                    // The first option evaluated is always taken as the best, so
                                    // the day changes whenever at least one option is available,
                                    // even at a positive delta.
                                    if (Tolerance.IsLess(delta, bestDelta) || !found)
                                    {
                                        bestDelta = delta;
                                        best = option;
                                        found = true;
                                    }
                                    context.Sequences[day] = current;
                                    context.Penalty = penalty;
                                    schedule.PrimaryCost = primaryCost;
                                }
                            }
                        }
                        if (switched)
                        {
                            schedule.RemoveAssignments(context, day, trialSlot);
                            schedule.SecondaryPenalty -= placeholder;
                            if (slot.IsSet > 0)
                            {
                                schedule.AddAssignments(context, currentSlot, day);
                                schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(currentSlot, day, context, true);
                            }
                            context.SlotPenalty = slotPenalty;
                            schedule.PrimaryPenalty = primaryPenalty;
                        }
                    }
                    if (slot.IsSet > 0 && context.Owner.LinkedSequences[day] == null)
                    {
                        double removalBefore = schedule.PenaltyTotal();
                        schedule.RemoveAssignments(context, day, currentSlot);
                        double removalPlaceholder = schedule.EvaluatePlaceholder(currentSlot, day, context, false);
                        schedule.SecondaryPenalty += removalPlaceholder;
                        context.RefreshPenalties(day, day, false);
                        double removalSlotDelta = (schedule.PenaltyTotal() - removalBefore);
                        double removalDelta = 0.0 - currentWeight + removalSlotDelta;
                        context.Sequences[day] = null;
                        this.RecomputePenalties(context, day, day, false);
                        removalDelta += context.Penalty - penalty;
                        this.MovesTested++;
                        // Emptying is compared in the same way, so it can win even when every
                        // option raises the penalty.
                        if (Tolerance.IsLess(removalDelta, bestDelta) || !found)
                        {
                            bestDelta = removalDelta;
                            best = null;
                            found = true;
                        }
                        schedule.AddAssignments(context, currentSlot, day);
                        schedule.SecondaryPenalty -= removalPlaceholder;
                        context.SlotPenalty = slotPenalty;
                        schedule.PrimaryPenalty = primaryPenalty;
                        context.Sequences[day] = current;
                        context.Penalty = penalty;
                        schedule.PrimaryCost = primaryCost;
                    }
                    // Applies the chosen move without comparing it to zero. This is what lets a
                    // perturbation make the schedule worse.
                    if (found)
                    {
                        improved = true;
                        this.RemoveRoute(current, context, true);
                        if (best != null) this.InsertRoute(best, context, true);
                        this.RecomputePenalties(context, day, day, true);
                    }
                }
            }
            return improved;
        }
        /// <summary>
        /// Builds the candidate table for one day: for each slot, an array indexed by rank that
        /// holds the lowest-weight sequence of that rank. Each candidate is placed into the day by
        /// TryInsertAssignment, scored, stored and then removed again. Weights are measured
        /// relative to the day's penalty with no shift. When the owner's split rule is enabled,
        /// two-part sequences are added to the same arrays.
        /// </summary>
        private Dictionary<DaySlot, Sequence[]> BuildCandidateTable(EvaluationContext context, int earliest, int latest, int day, int maxLength, int minLength, int lastIndex)
        {
            Schedule2 schedule = context.GetSchedule();
            int costScale = schedule.GetProblem().CostScale;
            double secondaryCost = schedule.SecondaryCost;
            int slotCount = context.GetSchedule().GetProblem().SlotCount();
            Dictionary<DaySlot, Sequence[]> table = new Dictionary<DaySlot, Sequence[]>(slotCount);
            Sequence empty = null;
            // Index 0 of every rank array holds this empty sequence, a single zero-length block. A
            // day with a linked sequence gets a null entry instead, so it is never emptied.
            if (context.Owner.LinkedSequences[day] == null)
            {
                empty = new Sequence(day, 0.0, DaySlot.Empty, 1, CoverMode.Normal, true, null);
                Block block = new Block(0, 0, 0.0);
                List<Block> blocks = new List<Block>();
                blocks.Add(block);
                empty.SetSegments(blocks);
            }
            // Penalty of the day with no shift for this employee. Each candidate's weight is
            // reduced by it, so a weight of 0 would mean no change from leaving the day empty.
            double basePenalty = (this.ComputeFirstTermPenalty(context, day) + this.ComputeSecondPenalty(context, day) + this.ComputeTotalPenalty(context, day) + ComputeLinkPenalty(context, day) + ComputeFlatPenalty(context, day));
            int nextStart = -1;
            // With spacing, the nearest earlier non-empty day pushes earliest past its end. For
            // example, a shift starting at 2 with length 10 ends at 11, so an earliest of 8
            // becomes 12. nextStart takes the start of the nearest later non-empty day, or -1 if
            // there is none.
            if (this.EnforceSpacing)
            {
                for (int previous = day - 1; previous >= 0; previous--)
                {
                    Sequence sequence = context.Sequences[previous];
                    if (sequence != null)
                    {
                        int end = sequence.Start() + sequence.Length() - 1;
                        if (earliest > end)
                        {
                            break;
                        }
                        else
                        {
                            earliest = end + 1;
                        }
                        break;
                    }
                }
                for (int next = day + 1; next < context.Sequences.Length; next++)
                {
                    Sequence sequence = context.Sequences[next];
                    if (sequence != null)
                    {
                        nextStart = sequence.Start();
                        break;
                    }
                }
            }
            bool hasEvents = this.HasEventsOnDay(context, day, false, 0);
            // Ranks run from 0 to maxLength, so every array has maxLength + 1 entries.
            int tableLength = maxLength + 1;
            int shortest = minLength < 1 ? 1 : minLength;
            double[][] precomputed = null;
            // One-step values are precomputed only when nothing day-specific affects them: no
            // events, no workload rule, and no overrides, requests or preferences. Otherwise
            // precomputed stays null.
            if (hasEvents == false && context.Owner.GetWorkloadRule() == null && context.Overrides == null && context.Requests == null && context.Preferences == null)
            {
                // range covers every time a shift of up to maxLength steps can reach, starting
                // from earliest. Each task gets one value per time offset, found by placing a
                // one-step shift there, evaluating it and removing it again.
                int range = (this.ClampLength(latest, maxLength, lastIndex, nextStart) + maxLength) - earliest;
                if (range > 0)
                {
                    Task2[] tasks = this.TasksByEmployee[context.Owner.TypeIndex];
                    precomputed = new double[tasks.Length][];
                    for (int taskIndex = 0; taskIndex < tasks.Length; taskIndex++)
                    {
                        double[] values = new double[range];
                        int taskId = tasks[taskIndex].Id;
                        for (int offset = 0; offset < range; offset++)
                        {
                            int time = offset + earliest;
                            context.Place(taskId, 1, time, day);
                            double value = schedule.EvaluateShift(taskId, 1, time, context, day, false);
                            context.Unplace(time, 1, day);
                            values[offset] = value;
                        }
                        precomputed[taskIndex] = values;
                    }
                }
            }
            for (int index = 0; index < slotCount; index++)
            {
                DaySlot slot = new DaySlot(index);
                Sequence[] options = new Sequence[tableLength];
                options[0] = empty;
                int fromLength, toLength, latestStart, firstStart;
                Constraints.CoveredShift cover = schedule.GetProblem().CoverFor(index);
                // The default cover allows any length from shortest to maxLength and any start
                // from earliest. Any other cover narrows both ranges with its count limits and its
                // start limits for this day.
                if (schedule.GetProblem().DefaultCover() == cover)
                {
                    fromLength = shortest;
                    toLength = maxLength;
                    latestStart = int.MaxValue;
                    firstStart = earliest;
                }
                else
                {
                    int minCount = cover.MinCount();
                    int maxCount = cover.MaxCount();
                    fromLength = System.Math.Max(shortest, minCount);
                    toLength = System.Math.Min(maxLength, maxCount);
                    int minStart = cover.MinStartAt(day);
                    firstStart = System.Math.Max(earliest, minStart);
                    latestStart = cover.MaxStartAt(day);
                }
                for (int length = fromLength; length <= toLength; length++)
                {
                    // The latest start is the clamped position for this length, further capped by
                    // the cover's latest start.
                    int lastStart = System.Math.Min(this.ClampLength(latest, length, lastIndex, nextStart), latestStart);
                    Sequence candidate = new Sequence(day, 0.0, slot, 1, CoverMode.Normal, true, null);
                    // The candidate is placed into the day before insertion, because
                    // TryInsertAssignment works through the context's sequence for this day.
                    context.Sequences[day] = candidate;
                    if (this.TryInsertAssignment(context, length, firstStart, lastStart, false, candidate, MoveMode.Whole, hasEvents, secondaryCost, precomputed, earliest) != null)
                    {
                        candidate.Weight -= basePenalty;
                        int rank = this.RoundedCost(candidate, costScale, context);
                        // A candidate is kept only if its rank is at least 1, at least minLength
                        // and within the array. On an equal rank the lower weight wins, and an
                        // existing entry stays on a tie.
                        if (rank > 0 && rank >= minLength && rank < options.Length)
                        {
                            if (options[rank] != null)
                            {
                                if (Tolerance.IsLess(candidate.Weight, options[rank].Weight))
                                {
                                    options[rank] = candidate;
                                }
                            }
                            else
                            {
                                options[rank] = candidate;
                            }
                        }
                        // Only the candidate's route is removed. The sequence object stays in the
                        // table for the later passes.
                        this.RemoveRoute(candidate, context, false);
                    }
                }
                if (table.ContainsKey(slot))
                {
                    table[slot] = options;
                }
                else
                {
                    table.Add(slot, options);
                }
            }
            // Split shifts use the rule's MinLength and MaxLength for both parts, and a gap
            // between MinGap and MaxGap. Whether each part is covered by events on this day is
            // passed to its insertion.
            if (context.Owner.GetSplitRule().Enabled)
            {
                int minFirst = context.Owner.GetSplitRule().MinLength;
                int maxFirst = context.Owner.GetSplitRule().MaxLength;
                int minSecond = context.Owner.GetSplitRule().MinLength;
                int maxSecond = context.Owner.GetSplitRule().MaxLength;
                int minGap = context.Owner.GetSplitRule().MinGap;
                int maxGap = context.Owner.GetSplitRule().MaxGap;
                int firstEarliest = earliest;
                bool firstSatisfied = this.HasEventsOnDay(context, day, true, 0);
                bool secondSatisfied = this.HasEventsOnDay(context, day, true, 1);
                int shortestSplit = 2;
                if (minLength > shortestSplit) shortestSplit = minLength;
                // The total length runs from the larger of 2 and minLength up to maxLength. For
                // each total, the first part takes each length the rule allows.
                for (int total = shortestSplit; total <= maxLength; total++)
                {
                    for (int first = minFirst; first <= maxFirst; first++)
                    {
                        // The second part shrinks as the first part grows, so once it drops below
                        // its minimum no longer first part can work, and the loop breaks.
                        int second = total - first;
                        if (second <= 0 || second < minSecond)
                            break;
                        if (second <= maxSecond)
                        {
                            int secondLatest = this.ClampLength(latest, second, lastIndex, nextStart);
                            // The latest start for the first part leaves room for the first part,
                            // the minimum gap and the second part before the second part's latest
                            // start.
                            int firstLatest = secondLatest - (first + minGap);
                            Sequence split = new Sequence(day, 0.0, DaySlot.Empty, 2, CoverMode.Normal, true, null);
                            context.Sequences[day] = split;
                            Block head = this.TryInsertAssignment(context, first, firstEarliest, firstLatest, true, split, MoveMode.First, firstSatisfied, secondaryCost, precomputed, earliest);
                            if (head != null)
                            {
                                // The second part starts between minGap and maxGap after the first
                                // part ends. For example, a head at 10 with length 4, minGap 1 and
                                // maxGap 3 gives starts 15 to 17, further capped by secondLatest.
                                int secondEarliest = head.Start + first + minGap;
                                int secondLimit = head.Start + first + maxGap;
                                if (secondLimit < secondLatest)
                                {
                                    secondLatest = secondLimit;
                                }
                                if (this.TryInsertAssignment(context, second, secondEarliest, secondLatest, true, split, MoveMode.Shift, secondSatisfied, secondaryCost, precomputed, earliest) != null)
                                {
                                    split.Weight -= basePenalty;
                                    // The slot of a split sequence is looked up from its overall
                                    // start and length. It is stored under that slot, with the
                                    // same rank filter and weight rule as single shifts.
                                    DaySlot splitSlot = schedule.GetProblem().SlotAt(split.Start(), split.Length(), day);
                                    split.ShiftType = splitSlot;
                                    Sequence[] splitOptions = table[splitSlot];
                                    int rank = this.RoundedCost(split, costScale, context);
                                    if (rank > 0 && rank >= minLength && rank < splitOptions.Length)
                                    {
                                        if (splitOptions[rank] != null)
                                        {
                                            if (Tolerance.IsLess(split.Weight, splitOptions[rank].Weight))
                                            {
                                                splitOptions[rank] = split;
                                            }
                                        }
                                        else
                                        {
                                            splitOptions[rank] = split;
                                        }
                                    }
                                    this.RemoveRoute(split, context, false);
                                }
                            }
                        }
                    }
                }
            }
            return table;
        }
    }
}
