/*
 * Local search over the blocks of work that make up each employee's day. RunBasicSearch adds
 * employees one at a time: it marks one as included, rebuilds the schedule around it and calls
 * RunOperators. RunOperators cycles through the configured Operators until each one in turn fails
 * to lower schedule.GrandTotal(). ImproveWithShifts, ImproveWithInsertions and
 * ImproveWithExchanges each walk the employees from GetCandidates day by day and keep a move only
 * when it lowers the total. A rejected move restores the block, employee.Vz and
 * schedule.PrimaryCost. The Included array, indexed by employee.Vy.vq, is shared state that
 * InitializeInclusions must fill before GetCandidates or RunBasicSearch read it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ConstraintModel;
using Constraints;
namespace Scheduling
{
    public partial class EmployeeScheduler : IOptimizer, ISolver
    {
        /// <summary>
        /// Returns false at once when no employee has a non-null Vy.f(). Otherwise it overwrites
        /// every work-time constraint weight: highWeight for employees whose vc.su is above zero,
        /// lowWeight for the rest. It recalculates cost, runs one RunSearchStep under those
        /// weights, puts every original weight back and recalculates again. The result is true
        /// whenever the total under the original weights differs from penaltyBefore, in either
        /// direction.
        /// </summary>
        private bool SearchWithWorkTimeReweighted(Schedule2 schedule, SearchMode mode)
        {
            bool hasWorkTime = false;
            foreach (EvaluationContext employee in schedule.Employees)
            {
                if (employee.Vy.f() != null)
                {
                    hasWorkTime = true;
                    break;
                }
            }
            if (!hasWorkTime)
            {
                return false;
            }
            // Read before any weight changes, so the final comparison is between two totals under
            // the original weights.
            double penaltyBefore = schedule.GrandTotal();
            // Indexed by Vy.vq. Entries for employees without f() stay null, and the restore loop
            // never reads them because it applies the same f() test.
            double[][][] savedWeights = new double[schedule.GetProblem().a()][][];
            // For example, MaxRuleWeight 3 gives highWeight 300, and MinRuleWeight 50 gives
            // lowWeight 5.
            double highWeight = this.MaxRuleWeight * 100.0;
            double lowWeight = this.MinRuleWeight / 10.0;
            foreach (EvaluationContext employee in schedule.Employees)
            {
                if (employee.Vy.f() != null)
                {
                    employee.Vy.f().a(employee);
                    WorkTimeConstraint[][] constraints = employee.vc.sv;
                    // Decided once per employee, so all of one employee's constraints get the same
                    // new weight, either highWeight or lowWeight.
                    bool exceeded = Tolerance.IsGreater(employee.vc.su, 0.0);
                    double[][] weights = new double[constraints.Length][];
                    for (int group = 0; group < constraints.Length; group++)
                    {
                        WorkTimeConstraint[] row = constraints[group];
                        // Null rows are skipped here and in the restore loop, which leaves
                        // weights[group] null. Both loops must keep the same skip rule, or the
                        // restore would index a null row.
                        if (row != null)
                        {
                            weights[group] = new double[row.Length];
                            for (int item = 0; item < row.Length; item++)
                            {
                                WorkTimeConstraint constraint = row[item];
                                // The old weight is saved before it is overwritten so that the
                                // loop after the search can put back exactly this value.
                                weights[group][item] = constraint.Weight;
                                if (exceeded)
                                {
                                    constraint.Weight = highWeight;
                                }
                                else
                                {
                                    constraint.Weight = lowWeight;
                                }
                            }
                        }
                    }
                    savedWeights[employee.Vy.vq] = weights;
                }
            }
            // The cost is recalculated so that the search step scores moves under the temporary
            // weights.
            schedule.RecalculateCost();
            // One search step with limit 0.0 and all flags false. Its return value is not used;
            // only the changes it makes to the schedule matter.
            this.RunSearchStep(schedule, 0.0, false, mode, false);
            foreach (EvaluationContext employee in schedule.Employees)
            {
                if (employee.Vy.f() != null)
                {
                    WorkTimeConstraint[][] constraints = employee.vc.sv;
                    double[][] weights = savedWeights[employee.Vy.vq];
                    for (int group = 0; group < constraints.Length; group++)
                    {
                        WorkTimeConstraint[] row = constraints[group];
                        if (row != null)
                        {
                            for (int item = 0; item < row.Length; item++)
                            {
                                row[item].Weight = weights[group][item];
                            }
                        }
                    }
                }
            }
            // The cost is recalculated again under the restored weights, which makes GrandTotal
            // comparable with penaltyBefore.
            schedule.RecalculateCost();
            if (Tolerance.AreEqual(penaltyBefore, schedule.GrandTotal()))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the employees for which IsIncluded is true, in an order set by the mode. Restart
        /// sorts by availability, yP sorts by employee order, and any other mode shuffles. A new
        /// array is built on every call.
        /// </summary>
        private EvaluationContext[] GetCandidates(SearchMode mode, Schedule2 schedule)
        {
            List<EvaluationContext> selected = new List<EvaluationContext>(schedule.Employees.Length);
            foreach (EvaluationContext employee in schedule.Employees)
            {
                if (this.IsIncluded(employee))
                {
                    selected.Add(employee);
                }
            }
            EvaluationContext[] candidates = selected.ToArray();
            if (mode == SearchMode.Restart)
            {
                Array.Sort(candidates, new AvailabilityComparer(this.RankedTasks, this.Allowed));
            }
            else if (mode == SearchMode.yP)
            {
                Array.Sort(candidates, new EmployeeOrderComparer());
            }
            else
            {
                // Each call draws a fresh order, so successive operator passes in this mode visit
                // employees in different orders.
                this.Shuffle(candidates);
            }
            return candidates;
        }
        /// <summary>
        /// Greedy inclusion. Each employee that is not included is tried once, in PenaltyComparer
        /// order. The employee is marked included, the schedule is rebuilt around it, and the
        /// operators run. If the total did not drop strictly, the mark is cleared again.
        /// </summary>
        private void RunBasicSearch(Schedule2 schedule, double limit, bool report, SearchMode mode)
        {
            // IsIncluded reads Included by Vy.vq, so InitializeInclusions must have run before
            // this method.
            List<EvaluationContext> pending = new List<EvaluationContext>();
            foreach (EvaluationContext employee in schedule.Employees)
            {
                if (!this.IsIncluded(employee))
                {
                    pending.Add(employee);
                }
            }
            while (pending.Count > 0)
            {
                // SelectBestCandidate sorts pending in place on every pass and takes its first
                // element.
                EvaluationContext candidate = this.SelectBestCandidate(schedule, pending);
                if (this.Verbose)
                {
                    ConstraintModel.Logger.A("Attempting to include " + candidate);
                }
                // The candidate is removed before the attempt, so each employee is tried at most
                // once, whether or not it stays included.
                pending.Remove(candidate);
                this.SetIncluded(candidate, true);
                // Read after the flag is set but before the rebuild, so the comparison measures
                // RebuildSchedule and the operators together.
                double penaltyBefore = schedule.GrandTotal();
                this.RebuildSchedule(schedule, candidate, mode);
                this.RunOperators(schedule, limit, report, mode);
                // A tie counts as failure: a total of 100 before and 100 after undoes the
                // inclusion. Only the flag is cleared here and the schedule is not rolled back, so
                // a total that rose strictly above penaltyBefore is left in place and the warning
                // below is logged.
                if (Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), penaltyBefore))
                {
                    this.ReleaseCandidate(pending, candidate);
                    this.SetIncluded(candidate, false);
                    if (Tolerance.AreNotEqual(schedule.GrandTotal(), penaltyBefore))
                    {
                        ConstraintModel.Logger.A("Warning: solution.Penalty != penPre at BasicSearch()");
                    }
                    if (this.Verbose)
                    {
                        ConstraintModel.Logger.A("Not included new employee : " + candidate);
                    }
                }
                else if (this.Verbose)
                {
                    ConstraintModel.Logger.A("Included new employee : " + candidate);
                }
                // Checked after each candidate, so a cancellation, a timeout or reaching the limit
                // leaves the remaining employees untried.
                if (this.Cancelled || this.IsTimeUp() || this.IsWithinBounds(schedule, limit))
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Sorts the caller's list in place. pending must be non-empty, and the loop condition in
        /// RunBasicSearch guarantees that.
        /// </summary>
        private EvaluationContext SelectBestCandidate(Schedule2 schedule, List<EvaluationContext> pending)
        {
            pending.Sort(new PenaltyComparer());
            return pending[0];
        }
        private void SetIncluded(EvaluationContext employee, bool value)
        {
            this.Included[employee.Vy.vq] = value;
        }
        private bool IsIncluded(EvaluationContext employee)
        {
            return this.Included[employee.Vy.vq];
        }
        /// <summary>
        /// Included is sized from the problem and indexed by employee.Vy.vq, the same index used
        /// everywhere else in this class.
        /// </summary>
        private void InitializeInclusions(Schedule2 schedule)
        {
            // A new array replaces any earlier one, so every flag is recomputed from the schedule
            // on each call.
            this.Included = new bool[schedule.GetProblem().a()];
            foreach (EvaluationContext employee in schedule.Employees)
            {
                // free starts as true only when I() is null or its ZD is empty; the vL check below
                // can then only clear it.
                bool free = employee.Vy.I() == null || employee.Vy.I().ZD.Count == 0;
                // When HasLinks is set, any non-null vL entry clears the flag, so the employee is
                // not marked included.
                if (free && this.HasLinks)
                {
                    for (int day = 0; day < employee.Vy.vL.Length; day++)
                    {
                        if (employee.Vy.vL[day] != null)
                        {
                            free = false;
                            break;
                        }
                    }
                }
                this.SetIncluded(employee, free);
            }
        }
        private void ReleaseCandidate(List<EvaluationContext> pending, EvaluationContext candidate)
        {
        }
        /// <summary>
        /// failures counts consecutive operator runs that did not improve the total, and the method
        /// returns when that count reaches Operators.Length. An improvement resets the count to 1,
        /// not 0. With three operators, if operator 0 improves, failures becomes 1; operators 1 and
        /// 2 then fail and push it to 3, and the method returns. Right after an improvement, only
        /// the next Length - 1 failures are needed to stop.
        /// </summary>
        private void RunOperators(Schedule2 schedule, double limit, bool report, SearchMode mode)
        {
            int failures = 0;
            Stopwatch watch = new Stopwatch();
            // The total is fully re-evaluated before the first operator and again after every
            // operator, because each operator can change the schedule.
            this.CheckIncrementalTotal(schedule, true);
            this.RestartCount++;
            while (true)
            {
                for (int index = 0; index < this.Operators.Length; index++)
                {
                    // The watch is started before each operator and reset after it, so Yy collects
                    // that operator's time, including the CheckIncrementalTotal call that follows
                    // it.
                    watch.Start();
                    double penaltyBefore = schedule.GrandTotal();
                    HeuristicOperator op = this.Operators[index];
                    // Each operator gets its own yl value as the last argument.
                    int moves = op.yL(schedule, limit, report, mode, op.yl);
                    this.CheckIncrementalTotal(schedule, true);
                    bool improved = Tolerance.IsLess(schedule.GrandTotal(), penaltyBefore);
                    // Statistics are keyed by the delegate's method name. OperatorStatistics must
                    // already hold an entry for that name, and operators that share one method
                    // also share one entry.
                    OperatorStats stats = this.OperatorStatistics[op.yL.Method.Name];
                    stats.Yy += watch.ElapsedMilliseconds;
                    // Moves are credited only when the run lowered the total. A run that did not
                    // improve it adds 0 to both counters.
                    stats.YZ += (improved ? moves : 0);
                    op.yM += (improved ? moves : 0);
                    watch.Reset();
                    if (improved)
                    {
                        failures = 1;
                    }
                    else if (++failures == this.Operators.Length)
                    {
                        return;
                    }
                    if (this.Cancelled || this.IsTimeUp() || this.IsWithinBounds(schedule, limit))
                    {
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Tries every start and length inside a window around each block and keeps the first
        /// placement that brings GrandTotal below penaltyBefore minus the new slot's cost. Only
        /// days with a null Vy.vk entry and a sequence not in mode Ve are searched. If no placement
        /// of any segment works, TryCommit is the fallback. Returns the number of accepted moves
        /// across all passes.
        /// </summary>
        private int ImproveWithShifts(Schedule2 schedule, double limit, bool report, SearchMode mode, int index)
        {
            int moves = 0;
            if (this.Cancelled || this.IsTimeUp() || this.IsWithinBounds(schedule, limit))
            {
                return moves;
            }
            this.WaitIfPaused();
            // stalled, lastEmployee and lastDay detect a full cycle with no progress. When the
            // search returns to the employee and day of the last accepted move and that day yields
            // nothing, the pass stops.
            bool stalled = false;
            int lastEmployee = -1;
            int lastDay = -1;
            int iteration = 0;
            int dayCount = schedule.GetProblem().uQ;
            // The candidates are fetched once, so every pass of this call visits employees in the
            // same order.
            EvaluationContext[] candidates = this.GetCandidates(mode, schedule);
            string label = "M" + index.ToString();
            bool stop = false;
            double penaltyStart;
            // Passes repeat only while a pass ends with GrandTotal strictly below its starting
            // value. An unchanged or higher total ends the loop.
            do
            {
                this.ReportProgress("Stage : Searching for improvements (" + label + ", s=" + this.RunCount.ToString() + ", h=" + this.HeuristicLevel.ToString() + ")", schedule, report);
                penaltyStart = schedule.GrandTotal();
                for (int candidateIndex = 0; candidateIndex < candidates.Length; candidateIndex++)
                {
                    EvaluationContext employee = candidates[candidateIndex];
                    bool[] options;
                    bool scoresExtension;
                    // An employee with ScoreExtensions set tries option true, and also false when
                    // G() is non-null. Setting scoresExtension also lets the unchanged start and
                    // length be re-evaluated.
                    if (this.ScoreExtensions[employee.Vy.vq])
                    {
                        scoresExtension = true;
                        if (employee.Vy.G() != null)
                        {
                            options = new[] { true, false };
                        }
                        else
                        {
                            options = new[] { true };
                        }
                    }
                    else
                    {
                        scoresExtension = false;
                        options = new[] { true };
                    }
                    // Called with false before each employee, while RunOperators passes true.
                    this.CheckIncrementalTotal(schedule, false);
                    int maxLeft, maxRight, maxShorter, maxLonger;
                    // Employees with ScoreExtensions set get a window of 8 cells in each direction;
                    // all others get 10.
                    if (scoresExtension)
                    {
                        maxLeft = 8;
                        maxRight = 8;
                        maxShorter = 8;
                        maxLonger = 8;
                    }
                    else
                    {
                        maxLeft = 10;
                        maxRight = 10;
                        maxShorter = 10;
                        maxLonger = 10;
                    }
                    for (int day = 0; day < dayCount; day++)
                    {
                        if (employee.Vy.vk[day] == null)
                        {
                            Sequence sequence = employee.Vu[day];
                            if (sequence != null && sequence.Mode != CoverMode.Ve)
                            {
                                Limits limits = new Limits(employee, sequence);
                                bool multiple = sequence.Segments.Count > 1;
                                bool moved = false;
                                for (int segment = 0; segment < sequence.Segments.Count; segment++)
                                {
                                    // These three values are the segment-level snapshot. They are
                                    // restored after all placements of the segment fail, so the
                                    // next segment starts from the same state.
                                    double penaltyBefore = schedule.GrandTotal();
                                    double contextBefore = employee.Vz;
                                    double primaryBefore = schedule.PrimaryCost;
                                    Block block = sequence.Segments[segment];
                                    int length = block.Wi;
                                    int start = block.WI;
                                    Bounds bounds = this.GetBounds(employee, sequence, segment, false);
                                    // YU and Yu limit the start and YT and Yt limit the length,
                                    // each clamped to the window only where the window is tighter.
                                    // For example, WI 20, maxLeft 10 and YU 5 raise YU to 10; with
                                    // Yu 40 and maxRight 10, Yu drops to 30.
                                    if (block.WI - maxLeft > bounds.YU)
                                    {
                                        bounds.YU = block.WI - maxLeft;
                                    }
                                    if (block.WI + maxRight < bounds.Yu)
                                    {
                                        bounds.Yu = block.WI + maxRight;
                                    }
                                    if (block.Wi - maxShorter > bounds.YT)
                                    {
                                        bounds.YT = block.Wi - maxShorter;
                                    }
                                    if (block.Wi + maxLonger < bounds.Yt)
                                    {
                                        bounds.Yt = block.Wi + maxLonger;
                                    }
                                    // The task choice is made once per segment from the current
                                    // block, before any placement is tried.
                                    Choice choice = this.ChooseTask(block, employee, day, multiple, segment);
                                    for (int newLength = bounds.YT; newLength <= bounds.Yt; newLength++)
                                    {
                                        // bounds.a and bounds.A give the first and last start for
                                        // each length. A length whose first start lies beyond its
                                        // last start has no starts to test.
                                        for (int lastStart = bounds.A(newLength), newStart = bounds.a(newLength); newStart <= lastStart; newStart++)
                                        {
                                            // Skips the current placement unless scoresExtension
                                            // is set, so only a real change is tested.
                                            if (scoresExtension || newStart != start || newLength != length)
                                            {
                                                DaySlot slot = this.BuildShiftBounds(schedule, sequence, segment, newStart, newLength);
                                                double slotCost = limits.A(slot);
                                                // Example: penaltyBefore 100 and slotCost 4 give
                                                // target 96, so a placement is kept only if
                                                // GrandTotal falls below 96.
                                                double target = penaltyBefore - slotCost;
                                                foreach (bool option in options)
                                                {
                                                    // A non-null result means the placement was applied.
                                                    // The options loop tries each flag value until one
                                                    // passes.
                                                    if (this.TryAddAssignment(employee, newLength, newStart, choice.Yz, sequence, segment, option, scoresExtension, newLength, true, target, schedule, multiple, choice.yA, false) != null)
                                                    {
                                                        double contextAfter = employee.Vz;
                                                        double primaryAfter = schedule.PrimaryCost;
                                                        // The day is evaluated with a(day, day, false)
                                                        // before the total is tested, and a is called again
                                                        // with true only when the move is kept.
                                                        employee.a(day, day, false);
                                                        if (Tolerance.IsLess(schedule.GrandTotal(), target))
                                                        {
                                                            employee.a(day, day, true);
                                                            lastEmployee = employee.VZ;
                                                            lastDay = day;
                                                            moves++;
                                                            // ReplaceDaySlot gets the old sequence.ShiftType, so it
                                                            // must run before ShiftType is replaced with the new
                                                            // slot.
                                                            this.ReplaceDaySlot(employee, day, sequence.ShiftType, slot);
                                                            sequence.ShiftType = slot;
                                                            moved = true;
                                                            break;
                                                        }
                                                        // On rejection, Vz and PrimaryCost go back to their
                                                        // values right after TryAddAssignment, not to the
                                                        // segment snapshot. The snapshot is restored only
                                                        // once every placement has failed.
                                                        employee.Vz = contextAfter;
                                                        schedule.PrimaryCost = primaryAfter;
                                                    }
                                                }
                                                if (moved)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        if (moved)
                                        {
                                            break;
                                        }
                                    }
                                    if (moved)
                                    {
                                        break;
                                    }
                                    // Every placement of this segment failed, so the original
                                    // block is reapplied and both costs restored before the next
                                    // segment.
                                    this.ApplyRearrangement(sequence, segment, block, employee);
                                    employee.Vz = contextBefore;
                                    schedule.PrimaryCost = primaryBefore;
                                }
                                if (moved)
                                {
                                    // A day whose segment moved skips TryCommit and the stall
                                    // check.
                                    continue;
                                }
                                // TryCommit is the fallback for a day that no segment move
                                // improved. A success is counted as a move, just like a kept
                                // shift.
                                if (this.TryCommit(schedule, sequence, employee))
                                {
                                    lastEmployee = employee.VZ;
                                    lastDay = day;
                                    moves++;
                                }
                                else if (lastEmployee == employee.VZ && lastDay == day)
                                {
                                    stalled = true;
                                    break;
                                }
                            }
                        }
                    }
                    this.ReportProgress("Stage : Searching for improvements (" + label + ", s=" + this.RunCount.ToString() + ", h=" + this.HeuristicLevel.ToString() + ")", schedule, report);
                    // Checked once per employee, after all of that employee's days.
                    if (this.Cancelled | stalled || this.IsTimeUp() || this.IsWithinBounds(schedule, limit))
                    {
                        stop = true;
                        break;
                    }
                    this.WaitIfPaused();
                }
                if (stop)
                {
                    break;
                }
                iteration++;
                if (this.Verbose)
                {
                    ConstraintModel.Logger.A(" " + label + " S=" + this.RunCount.ToString() + " H=" + this.HeuristicLevel.ToString() + " Iter " + iteration.ToString() + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            } while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), penaltyStart));
            if (this.Verbose)
            {
                ConstraintModel.Logger.A(label + " finished. Total moves tested=" + this.GetMovesTested().ToString());
            }
            return moves;
        }
        /// <summary>
        /// Follows the pass structure of ImproveWithShifts, but each segment goes to TryShiftBlock
        /// with a start window of 16 to each side and spans 8 and 8. Because the stall check sits
        /// outside the sequence test, days with no usable sequence can also end a pass.
        /// </summary>
        private int ImproveWithInsertions(Schedule2 schedule, double limit, bool report, SearchMode mode, int index)
        {
            if (this.Cancelled || this.IsTimeUp() || this.IsWithinBounds(schedule, limit))
            {
                return 0;
            }
            this.WaitIfPaused();
            bool stalled = false;
            int lastEmployee = -1;
            int lastDay = -1;
            int iteration = 0;
            int dayCount = schedule.GetProblem().uQ;
            int moves = 0;
            EvaluationContext[] candidates = this.GetCandidates(mode, schedule);
            string label = "M" + index.ToString();
            bool stop = false;
            double penaltyStart;
            // A new pass runs only if the previous one lowered GrandTotal strictly.
            do
            {
                this.ReportProgress("Stage : Searching for improvements (" + label + ", s=" + this.RunCount.ToString() + ", h=" + this.HeuristicLevel.ToString() + ")", schedule, report);
                penaltyStart = schedule.GrandTotal();
                for (int candidateIndex = 0; candidateIndex < candidates.Length; candidateIndex++)
                {
                    EvaluationContext employee = candidates[candidateIndex];
                    this.CheckIncrementalTotal(schedule, false);
                    for (int day = 0; day < dayCount; day++)
                    {
                        if (employee.Vy.vk[day] == null)
                        {
                            bool moved = false;
                            Sequence sequence = employee.Vu[day];
                            if (sequence != null && sequence.Mode != CoverMode.Ve)
                            {
                                Limits limits = new Limits(employee, sequence);
                                for (int segment = 0; segment < sequence.Segments.Count; segment++)
                                {
                                    // The penalty passed is the current total, read fresh for each
                                    // segment. The first segment that moves ends the segment loop.
                                    moved = this.TryShiftBlock(schedule, sequence, segment, employee, schedule.GrandTotal(), limits, 16, 16, 8, 8);
                                    if (moved)
                                    {
                                        break;
                                    }
                                }
                                // TryCommit runs only when no segment moved, and only for days
                                // with a usable sequence.
                                if (!moved && this.TryCommit(schedule, sequence, employee))
                                {
                                    moved = true;
                                }
                            }
                            // For a day with a null sequence or mode Ve, moved stays false, so
                            // that day can still trigger the stall check.
                            if (moved)
                            {
                                lastEmployee = employee.VZ;
                                lastDay = day;
                                moves++;
                            }
                            else if (lastEmployee == employee.VZ && lastDay == day)
                            {
                                stalled = true;
                                break;
                            }
                        }
                    }
                    this.ReportProgress("Stage : Searching for improvements (" + label + ", s=" + this.RunCount.ToString() + ", h=" + this.HeuristicLevel.ToString() + ")", schedule, report);
                    if (this.Cancelled | stalled || this.IsTimeUp() || this.IsWithinBounds(schedule, limit))
                    {
                        stop = true;
                        break;
                    }
                    this.WaitIfPaused();
                }
                if (stop)
                {
                    break;
                }
                iteration++;
                if (this.Verbose)
                {
                    ConstraintModel.Logger.A(" " + label + " S=" + this.RunCount.ToString() + " H=" + this.HeuristicLevel.ToString() + " Iter " + iteration.ToString() + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            } while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), penaltyStart));
            if (this.Verbose)
            {
                ConstraintModel.Logger.A(label + " finished. Total moves tested=" + this.GetMovesTested().ToString());
            }
            return moves;
        }
        /// <summary>
        /// Reshapes one block by trying SearchAllRuns first, then insertions on the left together
        /// with growing or shrinking the right end, then removals from the left with the same
        /// right-end tests. The first success is committed with CommitBlockMove and returns true.
        /// If nothing works, the left insertions are removed, the saved cells go back, day shifts
        /// are undone, and the method returns false.
        /// </summary>
        private bool TryShiftBlock(Schedule2 schedule, Sequence sequence, int segment, EvaluationContext employee, double penalty, Limits limits, int maxLeft, int maxRight, int leftSpan, int rightSpan)
        {
            Block block = sequence.Segments[segment];
            // Blocks that hold an external task are left alone.
            if (this.HasExternalTask(schedule.GetProblem(), block))
            {
                return false;
            }
            // WH must hold at least one part here, because the first and last parts are indexed
            // directly.
            int firstTaskId = block.WH[0].Wj;
            int lastTaskId = block.WH[block.WH.Count - 1].Wj;
            // unconstrained holds only for a single-segment sequence whose day has no vL entry,
            // and it changes what GetBounds returns.
            bool unconstrained = !sequence.HasMultipleSegments() && employee.Vy.vL[sequence.Day] == null;
            Bounds bounds = this.GetBounds(employee, sequence, segment, unconstrained);
            // Only the start range is clamped to the window. The length limits from GetBounds stay
            // as given.
            if (block.WI - maxLeft > bounds.YU)
            {
                bounds.YU = block.WI - maxLeft;
            }
            if (block.WI + maxRight < bounds.Yu)
            {
                bounds.Yu = block.WI + maxRight;
            }
            // The parts, pattern and start are saved so the block can be rebuilt after the left
            // phase and restored at the end.
            List<Assignment> parts = block.b();
            ShiftPattern pattern = block.Wh;
            int originalStart = block.WI;
            if (this.SearchAllRuns(employee, block, schedule, sequence, penalty, limits, segment))
            {
                this.CommitBlockMove(schedule, employee, sequence, segment, block);
                return true;
            }
            // Compared below to detect whether the helpers moved the sequence's day.
            int originalOffset = sequence.Day;
            // Step 0 tests only the right end of the block as it stands. Each later step first
            // inserts one more cell on the left, and the phase stops once WI - 1 would fall below
            // YU. The grow span shrinks with step and the shrink span widens: with both spans 8,
            // step 2 gives 7 and 10.
            for (int step = 0; step <= maxLeft; step++)
            {
                if (step > 0)
                {
                    if (block.WI - 1 < bounds.YU)
                    {
                        break;
                    }
                    bool inserted = this.TryInsertLeft(employee, block, firstTaskId, schedule, sequence, penalty, limits, segment);
                    // If Vy.A reports the new start on this day, the step skips the acceptance
                    // test and both right-end tests.
                    if (employee.Vy.A(block.WI, sequence.Day))
                    {
                        continue;
                    }
                    // An insertion alone is kept only when the length stays at or below Yt and
                    // Vy.A accepts the block.
                    if (inserted && block.Wi <= bounds.Yt && employee.Vy.A(sequence.Day, block, sequence))
                    {
                        this.CommitBlockMove(schedule, employee, sequence, segment, block);
                        return true;
                    }
                }
                int span = leftSpan - step + 1;
                if (this.TryGrowRight(schedule, employee, block, bounds, lastTaskId, span, sequence, penalty, limits, segment))
                {
                    this.CommitBlockMove(schedule, employee, sequence, segment, block);
                    return true;
                }
                span = rightSpan + step;
                if (this.TryShrinkRight(schedule, employee, block, bounds, lastTaskId, span, sequence, penalty, limits, segment))
                {
                    this.CommitBlockMove(schedule, employee, sequence, segment, block);
                    return true;
                }
            }
            // shifted is how far the left phase moved the start. Example: a start moved from 20 to
            // 17 gives 3.
            int shifted = originalStart - block.WI;
            if (shifted > 0)
            {
                // The inserted cells are removed part by part from the new start until shifted
                // cells are gone, and each removal's EvaluateShift is added to SecondaryCost. With
                // shifted 3 and parts of length 2 and 4, this removes 2 cells and then 1.
                int remaining = shifted;
                int position = block.WI;
                foreach (Assignment part in block.WH)
                {
                    if (part.WK >= remaining)
                    {
                        employee.A(position, remaining, sequence.Day);
                        schedule.SecondaryCost += schedule.EvaluateShift(part.Wj, remaining, position, employee, sequence.Day, true);
                        break;
                    }
                    employee.A(position, part.WK, sequence.Day);
                    schedule.SecondaryCost += schedule.EvaluateShift(part.Wj, part.WK, position, employee, sequence.Day, true);
                    remaining -= part.WK;
                    position += part.WK;
                }
                // WI moves right by shifted and Wi shrinks by the same amount, which brings the
                // example back to start 20 before the saved parts and pattern are reapplied.
                block.WI += shifted;
                block.Wi -= shifted;
                block.Wh = pattern;
                block.A(parts);
                this.RefreshPositions(employee, block, sequence.Day);
            }
            // If the day changed, the route is shifted forward by the difference and limits is
            // refreshed with limits.A().
            if (sequence.Day != originalOffset)
            {
                int delta = originalOffset - sequence.Day;
                this.ShiftRouteForward(delta, employee, sequence, segment, block);
                limits.A();
            }
            parts = block.b();
            // count is the most cells the second phase may remove from the left: the smallest of
            // maxRight, the room up to Yu, and the block length. Example: maxRight 16, Yu - WI 5
            // and length 7 give 5.
            int count = System.Math.Min(System.Math.Min(maxRight, bounds.Yu - block.WI), block.Wi);
            // The cell values are saved before removal so the restore block below can put them back.
            int[] removed = new int[count];
            for (int i = 0; i < count; i++)
            {
                removed[i] = employee.VU[block.WI + i];
            }
            // Each step removes one more cell from the left and then runs three tests. Here the
            // spans move the other way: with both spans 8, step 1 gives 9 and 8, and step 2 gives
            // 10 and 7.
            for (int step = 1; step <= count; step++)
            {
                bool removedOne = this.TryRemoveLeft(employee, block, schedule, sequence, penalty, limits, segment);
                // Steps where Vy.A reports the new start skip all three tests but still use up one
                // of the count steps.
                if (!employee.Vy.A(block.WI, sequence.Day))
                {
                    // A plain removal counts as success only if the length stays at or above
                    // bounds.YT and the employee accepts the block.
                    if (removedOne && block.Wi >= bounds.YT && employee.Vy.A(sequence.Day, block, sequence))
                    {
                        this.CommitBlockMove(schedule, employee, sequence, segment, block);
                        return true;
                    }
                    int span = leftSpan + step;
                    if (this.TryGrowRight(schedule, employee, block, bounds, lastTaskId, span, sequence, penalty, limits, segment))
                    {
                        this.CommitBlockMove(schedule, employee, sequence, segment, block);
                        return true;
                    }
                    span = rightSpan - step + 1;
                    if (this.TryShrinkRight(schedule, employee, block, bounds, lastTaskId, span, sequence, penalty, limits, segment))
                    {
                        this.CommitBlockMove(schedule, employee, sequence, segment, block);
                        return true;
                    }
                }
            }
            // Runs only when count was above zero. The saved cells go back at originalStart, their
            // cost is added to SecondaryCost, and the start, length, parts and pattern are reset.
            if (removed.Length != 0)
            {
                employee.A(removed, originalStart, sequence.Day);
                schedule.SecondaryCost += schedule.EvaluateSequence(removed, originalStart, employee, sequence.Day, true);
                block.WI = originalStart;
                block.Wi += removed.Length;
                block.WH = parts;
                block.Wh = pattern;
                this.RefreshPositions(employee, block, sequence.Day);
            }
            // delta is measured the other way from the forward case, as the current day minus the
            // original day.
            if (sequence.Day != originalOffset)
            {
                int delta = sequence.Day - originalOffset;
                this.ShiftRouteBackward(delta, employee, sequence, segment, block);
                limits.A();
            }
            return false;
        }
        /// <summary>
        /// Tries the non-null cells in array order as a new start and length for one segment, and
        /// keeps the first cell that makes GrandTotal plus its slot cost lower than penalty. Null
        /// entries are skipped; the array built in ImproveWithExchanges can end with slots it never
        /// filled.
        /// </summary>
        private bool TryAssignCells(Cell[] cells, Schedule2 schedule, EvaluationContext employee, Sequence sequence, int segment, double penalty)
        {
            Block block = sequence.Segments[segment];
            bool multiple = sequence.Segments.Count > 1;
            int offset = sequence.Day;
            // The costs are saved from owner, the schedule returned by employee.A(), while the
            // totals are read from the schedule argument.
            Schedule2 owner = employee.A();
            double contextBefore = employee.Vz;
            double primaryBefore = owner.PrimaryCost;
            bool scoresExtension = this.ScoreExtensions[employee.Vy.vq];
            Choice choice = this.ChooseTask(block, employee, offset, multiple, segment);
            Limits limits = new Limits(employee, sequence);
            foreach (Cell cell in cells)
            {
                if (cell != null)
                {
                    int start = cell.YS;
                    int length = cell.Ys;
                    DaySlot slot = this.BuildShiftBounds(owner, sequence, segment, start, length);
                    double slotCost = limits.A(slot);
                    double target = penalty - slotCost;
                    if (this.TryAddAssignment(employee, length, start, choice.Yz, sequence, segment, false, scoresExtension, length, true, target, schedule, multiple, choice.yA, false) != null)
                    {
                        double contextAfter = employee.Vz;
                        double primaryAfter = owner.PrimaryCost;
                        // budget is owner's CostTotal plus the margin by which the current total
                        // plus slot cost stays under penalty. Example: CostTotal 50, penalty 100,
                        // GrandTotal 97 and slotCost 2 give 50 + (100 - 99) = 51.
                        double budget = owner.CostTotal() + (penalty - (schedule.GrandTotal() + slotCost));
                        employee.A(budget, offset, offset, false);
                        if (Tolerance.IsLess(schedule.GrandTotal() + slotCost, penalty))
                        {
                            employee.a(offset, offset, true);
                            this.ReplaceDaySlot(employee, offset, sequence.ShiftType, slot);
                            sequence.ShiftType = slot;
                            return true;
                        }
                        // The cell was rejected, so the costs go back to their values right after
                        // TryAddAssignment and the next cell is tried.
                        employee.Vz = contextAfter;
                        owner.PrimaryCost = primaryAfter;
                    }
                }
            }
            // No cell passed, so the original block is reapplied and both costs go back to their
            // values at entry.
            this.ApplyRearrangement(sequence, segment, block, employee);
            employee.Vz = contextBefore;
            owner.PrimaryCost = primaryBefore;
            return false;
        }
        /// <summary>
        /// Pairs a change on one day with a change on another day of the same employee. For each
        /// length it scores every start by CostTotal plus slot cost and applies the cheapest. It
        /// then asks TryAssignCells for a placement on some other day that brings the combined
        /// total below the total measured before the first change. If none is found, the first
        /// change is undone.
        /// </summary>
        private int ImproveWithExchanges(Schedule2 schedule, double limit, bool report, SearchMode mode, int index)
        {
            int moves = 0;
            if (this.Cancelled || this.IsTimeUp() || this.IsWithinBounds(schedule, limit))
            {
                return moves;
            }
            this.WaitIfPaused();
            bool stalled = false;
            int lastEmployee = -1;
            int lastDay = -1;
            int iteration = 0;
            int dayCount = schedule.GetProblem().uQ;
            EvaluationContext[] candidates = this.GetCandidates(mode, schedule);
            string label = "M" + index.ToString();
            bool stop = false;
            double penaltyStart;
            // A new pass runs only if the previous one lowered GrandTotal strictly.
            do
            {
                this.ReportProgress("Stage : Searching for improvements (" + label + ", s=" + this.RunCount.ToString() + ", h=" + this.HeuristicLevel.ToString() + ")", schedule, report);
                penaltyStart = schedule.GrandTotal();
                for (int candidateIndex = 0; candidateIndex < candidates.Length; candidateIndex++)
                {
                    EvaluationContext employee = candidates[candidateIndex];
                    this.CheckIncrementalTotal(schedule, false);
                    for (int day = 0; day < dayCount; day++)
                    {
                        if (employee.Vy.vk[day] == null)
                        {
                            Sequence sequence = employee.Vu[day];
                            if (sequence != null && sequence.Mode != CoverMode.Ve)
                            {
                                bool multiple = sequence.Segments.Count > 1;
                                Limits limits = new Limits(employee, sequence);
                                bool moved = false;
                                for (int segment = 0; segment < sequence.Segments.Count; segment++)
                                {
                                    double penaltyBefore = schedule.GrandTotal();
                                    Block block = sequence.Segments[segment];
                                    Bounds bounds = this.GetBounds(employee, sequence, segment, false);
                                    // The first day's window keeps the start within 2 of WI and
                                    // the length between Wi - 2 and Wi, so this day can only keep
                                    // or shorten its block. Example: WI 10 and Wi 6 give starts 8
                                    // to 12 and lengths 4 to 6, where GetBounds allows them.
                                    if (block.WI - 2 > bounds.YU)
                                    {
                                        bounds.YU = block.WI - 2;
                                    }
                                    if (block.WI + 2 < bounds.Yu)
                                    {
                                        bounds.Yu = block.WI + 2;
                                    }
                                    if (block.Wi - 2 > bounds.YT)
                                    {
                                        bounds.YT = block.Wi - 2;
                                    }
                                    if (block.Wi < bounds.Yt)
                                    {
                                        bounds.Yt = block.Wi;
                                    }
                                    Choice choice = this.ChooseTask(block, employee, day, multiple, segment);
                                    for (int length = bounds.YT; length <= bounds.Yt; length++)
                                    {
                                        int lastStart = bounds.A(length);
                                        int firstStart = bounds.a(length);
                                        Block best = null;
                                        double bestPenalty = 0.0;
                                        DaySlot bestSlot = sequence.ShiftType;
                                        DaySlot previousSlot;
                                        for (int start = firstStart; start <= lastStart; start++)
                                        {
                                            if (start != block.WI || length != block.Wi)
                                            {
                                                // Called with the tenth argument false and a 0.0
                                                // target, unlike the shift and cell paths, which
                                                // pass true and a real target.
                                                Block candidate = this.TryAddAssignment(employee, length, start, choice.Yz, sequence, segment, false, this.ScoreExtensions[employee.Vy.vq], length, false, 0.0, schedule, multiple, choice.yA, false);
                                                if (candidate != null)
                                                {
                                                    DaySlot slot = schedule.GetProblem().A(sequence.Start(), sequence.Length(), sequence.Day);
                                                    double slotCost = limits.A(slot);
                                                    double contextAfter = employee.Vz;
                                                    double primaryAfter = schedule.PrimaryCost;
                                                    employee.a(day, day, false);
                                                    // The best start for this length has the lowest
                                                    // CostTotal plus slot cost. The comparison is
                                                    // strict, so a tie keeps the earlier start.
                                                    double total = schedule.CostTotal() + slotCost;
                                                    if (best == null || Tolerance.IsLess(total, bestPenalty))
                                                    {
                                                        best = candidate;
                                                        bestPenalty = total;
                                                        bestSlot = slot;
                                                    }
                                                    // The costs are reset after each trial so that every
                                                    // start is scored from the same state.
                                                    employee.Vz = contextAfter;
                                                    schedule.PrimaryCost = primaryAfter;
                                                }
                                            }
                                        }
                                        if (best != null)
                                        {
                                            // The best candidate is applied and its slot
                                            // installed. previousSlot is kept so the slot can be
                                            // swapped back if no second day helps.
                                            this.ApplyRearrangement(sequence, segment, best, employee);
                                            employee.a(day, day, true);
                                            previousSlot = sequence.ShiftType;
                                            this.ReplaceDaySlot(employee, day, previousSlot, bestSlot);
                                            sequence.ShiftType = bestSlot;
                                            for (int otherDay = 0; otherDay < dayCount; otherDay++)
                                            {
                                                if (day != otherDay && employee.Vy.vk[otherDay] == null)
                                                {
                                                    Sequence otherSequence = employee.Vu[otherDay];
                                                    if (otherSequence != null && otherSequence.Mode != CoverMode.Ve)
                                                    {
                                                        for (int otherSegment = 0; otherSegment < otherSequence.Segments.Count; otherSegment++)
                                                        {
                                                            Block otherBlock = otherSequence.Segments[otherSegment];
                                                            Bounds otherBounds = this.GetBounds(employee, otherSequence, otherSegment, false);
                                                            // The second day's window is the mirror of the
                                                            // first: the start stays within 2 of WI and the
                                                            // length runs from Wi to Wi + 2, so that day can
                                                            // only keep or lengthen its block.
                                                            if (otherBlock.WI - 2 > otherBounds.YU)
                                                            {
                                                                otherBounds.YU = otherBlock.WI - 2;
                                                            }
                                                            if (otherBlock.WI + 2 < otherBounds.Yu)
                                                            {
                                                                otherBounds.Yu = otherBlock.WI + 2;
                                                            }
                                                            if (otherBlock.Wi > otherBounds.YT)
                                                            {
                                                                otherBounds.YT = otherBlock.Wi;
                                                            }
                                                            if (otherBlock.Wi + 2 < otherBounds.Yt)
                                                            {
                                                                otherBounds.Yt = otherBlock.Wi + 2;
                                                            }
                                                            // The size of the full grid of lengths times starts.
                                                            // Example: lengths 6 to 8 and starts 8 to 12 give 3
                                                            // × 5 = 15 cells.
                                                            int cellCount = (otherBounds.Yt - otherBounds.YT + 1) * (otherBounds.Yu - otherBounds.YU + 1);
                                                            if (cellCount > 0)
                                                            {
                                                                Cell[] cells = new Cell[cellCount];
                                                                int next = 0;
                                                                for (int otherLength = otherBounds.YT; otherLength <= otherBounds.Yt; otherLength++)
                                                                {
                                                                    for (int otherLastStart = otherBounds.A(otherLength), otherStart = otherBounds.a(otherLength); otherStart <= otherLastStart; otherStart++)
                                                                    {
                                                                        if (otherStart != otherBlock.WI || otherLength != otherBlock.Wi)
                                                                        {
                                                                            cells[next++] = new Cell(otherStart, otherLength);
                                                                        }
                                                                    }
                                                                }
                                                                // penaltyBefore is the total before the first day's
                                                                // change, so the pair is kept only when both changes
                                                                // together lower it.
                                                                if (this.TryAssignCells(cells, schedule, employee, otherSequence, otherSegment, penaltyBefore))
                                                                {
                                                                    employee.a(day, day, true);
                                                                    lastEmployee = employee.VZ;
                                                                    lastDay = day;
                                                                    moves++;
                                                                    moved = true;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                if (moved)
                                                {
                                                    break;
                                                }
                                            }
                                            if (moved)
                                            {
                                                break;
                                            }
                                            // No second day worked, so the first day's slot is
                                            // swapped back here and its block is restored by
                                            // ApplyRearrangement below.
                                            this.ReplaceDaySlot(employee, day, bestSlot, previousSlot);
                                            sequence.ShiftType = previousSlot;
                                        }
                                        // Reached for each length that ends without a kept pair,
                                        // so every length starts again from the original block.
                                        this.ApplyRearrangement(sequence, segment, block, employee);
                                        employee.a(day, day, true);
                                    }
                                    if (moved)
                                    {
                                        break;
                                    }
                                }
                                if (moved)
                                {
                                    continue;
                                }
                                // A day where no pair worked goes straight to the stall check;
                                // there is no TryCommit fallback here.
                                if (lastEmployee == employee.VZ && lastDay == day)
                                {
                                    stalled = true;
                                    break;
                                }
                            }
                        }
                    }
                    this.ReportProgress("Stage : Searching for improvements (" + label + ", s=" + this.RunCount.ToString() + ", h=" + this.HeuristicLevel.ToString() + ")", schedule, report);
                    if (this.Cancelled | stalled || this.IsTimeUp() || this.IsWithinBounds(schedule, limit))
                    {
                        stop = true;
                        break;
                    }
                    this.WaitIfPaused();
                }
                if (stop)
                {
                    break;
                }
                iteration++;
                if (this.Verbose)
                {
                    ConstraintModel.Logger.A(" " + label + " S=" + this.RunCount.ToString() + " H=" + this.HeuristicLevel.ToString() + " Iter " + iteration.ToString() + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            } while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), penaltyStart));
            if (this.Verbose)
            {
                ConstraintModel.Logger.A(label + " finished. Total moves tested=" + this.GetMovesTested().ToString());
            }
            return moves;
        }
    }
}
