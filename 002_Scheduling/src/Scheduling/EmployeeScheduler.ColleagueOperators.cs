/*
 * Four local-search neighbourhoods that change one employee's working time on a day and, where
 * needed, adjust a colleague's overlapping work, keeping a change only when the schedule's grand
 * total falls below its value before the attempt. All four share one skeleton: return at once on
 * cancellation, timeout or a reached penalty bound, then run passes over the candidate employees
 * and their days until a pass fails to lower the total or a stop condition fires. Each attempt
 * snapshots the employee cost and the schedule's primary cost and evaluates tentatively with
 * EvaluateRange(..., false). It then either commits with EvaluateRange(..., true) or restores
 * those snapshots, the day slots and the sequences. Each method returns how many moves it kept.
 */
using ConstraintModel;
using System;

namespace Scheduling
{
    public partial class EmployeeScheduler : IOptimizer, ISolver
    {
        /// <summary>
        /// Moves each segment of an employee's day by up to two periods in start and one in length.
        /// A candidate that lowers the grand total on its own is kept at once. Otherwise the
        /// candidate stays in place while a later employee in the candidate list has one of its
        /// segments on the same or a neighbouring day reshaped through TryAssignCells, and the pair
        /// is kept if that succeeds. Returns the number of kept moves.
        /// </summary>
        private int SearchShiftMoves(Schedule2 schedule, double penaltyBound, bool showProgress, SearchMode mode, int moveNumber)
        {
            // Zero is returned without touching the schedule when the run is cancelled, out of
            // time or already within penaltyBound.
            if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, penaltyBound))
            {
                return 0;
            }
            // Pausing is honoured only at checkpoints: here and after each employee in the pass
            // loop.
            WaitIfPaused();

            // stalled is set when the scan returns to the last (employee, day) that produced a
            // kept move without finding another one there; finished ends both the employee loop
            // and the pass loop, even in a pass that improved.
            bool stalled = false;
            bool finished = false;

            // Last (employee, day) that produced a kept move
            int lastMoveEmployee = -1;
            int lastMoveDay = -1;

            // Counts completed passes; it is used only in the verbose log line.
            int iteration = 0;
            // Incremented once per kept move, whether the move came from the employee alone or
            // from an employee and colleague pair; this is the return value.
            int moveCount = 0;
            int dayCount = schedule.GetProblem().DayCount;

            // The order of this array fixes the scan order, and the colleague search below looks
            // only at employees after the current one in it, so each pair of employees is tried
            // from the earlier one's side.
            Employee[] workers = GetCandidates(mode, schedule);
            var label = "M" + moveNumber;
            // Grand total at the start of each pass; the do-while repeats only while a pass ends
            // strictly below it under Tolerance.
            double startPen;
            do
            {
                // Report back to the user what we're doing.
                ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, showProgress);
                // Refreshed at the top of every pass, so each pass is judged against the schedule
                // as the previous pass left it.
                startPen = schedule.GrandTotal();
                for (int worker_it = 0; worker_it < workers.Length; worker_it++)
                {
                    Employee worker = workers[worker_it];
                    // Read from ScoreExtensions by contract. When true, the unchanged start and length
                    // are also tried (see the check below).
                    bool scoresExtension = ScoreExtensions[worker.Profile.ContractIndex];

                    CheckIncrementalTotal(schedule, false);
                    var sw = worker.Sequences;
                    for (int day = 0; day < dayCount; day++)
                    {
                        // Days holding a fixed shift in the employee's profile are never changed
                        // by this search.
                        if (worker.Profile.FixedShifts[day] == null)
                        {
                            Sequence ic_a = sw[day];

                            // A null sequence means the employee has no work that day, so there is
                            // no segment to move.
                            if (ic_a == null)
                            {
                                continue;
                            }

                            // Sequences in CoverMode.Fixed are left as they are.
                            if (ic_a.Mode == CoverMode.Fixed)
                            {
                                continue;
                            }

                            int firstDay;
                            int lastDay;
                            // With spacing enforced, colleagues are also searched on the
                            // neighbouring days, clamped to the horizon: with dayCount 7, day 0
                            // searches days 0..1, day 3 searches 2..4 and day 6 searches 5..6.
                            if (EnforceSpacing)
                            {
                                firstDay = day == 0 ? 0 : day - 1;
                                lastDay = day + 1 < dayCount ? day + 1 : dayCount - 1;
                            }
                            else
                            {
                                firstDay = day;
                                lastDay = day;
                            }

                            // Passed to ChooseTask and TryAddAssignment so a segment in a
                            // multi-segment day is handled differently from a day's single block.
                            var multiNode = ic_a.Segments.Count > 1;
                            bool moved = false;
                            for (int nodeIdx = 0; nodeIdx < ic_a.Segments.Count; nodeIdx++)
                            {
                                // Snapshots are taken per segment. oldPen is the acceptance
                                // threshold for every candidate of this segment, including
                                // colleague repairs. oldCost and primaryBefore are restored once
                                // all candidates for the segment have failed.
                                double oldPen = schedule.GrandTotal();
                                double oldCost = worker.Cost;
                                double primaryBefore = schedule.PrimaryCost;

                                Assignment node = ic_a.Segments[nodeIdx];

                                // The bounds from GetBounds are narrowed to the current start ±2
                                // and length ±1. Example: Start 10, Length 8 with bounds start
                                // 9..20 and length 4..12 gives start 9..12 (8 is not above 9) and
                                // length 7..9.
                                EmployeeScheduler.Bounds anchorLU = GetBounds(worker, ic_a, nodeIdx, false);

                                if ((node.Start - 2) > anchorLU.MinStart)
                                {
                                    anchorLU.MinStart = node.Start - 2;
                                }

                                if ((node.Start + 2) < anchorLU.MaxStart)
                                {
                                    anchorLU.MaxStart = node.Start + 2;
                                }

                                if ((node.Length - 1) > anchorLU.MinLength)
                                {
                                    anchorLU.MinLength = node.Length - 1;
                                }

                                if ((node.Length + 1) < anchorLU.MaxLength)
                                {
                                    anchorLU.MaxLength = node.Length + 1;
                                }

                                // The reach of the moving segment, used to skip colleague segments
                                // far from it; in the example above it is 9 to 12 + 9 = 21.
                                int startTimeIdx = anchorLU.MinStart;
                                int endTimeIdx = anchorLU.MaxStart + anchorLU.MaxLength;

                                // Computed once from the original node, so every candidate start
                                // and length reuses the same Gap and Split.
                                EmployeeScheduler.Choice choice = ChooseTask(node, worker, day, multiNode, nodeIdx);

                                // Try each new start and length for this segment.
                                for (int length = anchorLU.MinLength; length <= anchorLU.MaxLength; length++)
                                {
                                    // The start range for each length comes from the Bounds
                                    // methods, not from MinStart and MaxStart directly.
                                    int ub = anchorLU.UpperStart(length);
                                    int lb = anchorLU.LowerStart(length);

                                    for (int startIdx = lb; startIdx <= ub; startIdx++)
                                    {
                                        // Invalid move.
                                        if (!scoresExtension && (startIdx == node.Start && length == node.Length))
                                        {
                                            continue;
                                        }

                                        // A null result means the candidate could not be placed.
                                        // Otherwise the returned assignment is the candidate now
                                        // held in the sequence, and it is compared with the
                                        // original node in the colleague conflict test.
                                        Assignment added = TryAddAssignment(worker, length, startIdx, choice.Gap, ic_a, nodeIdx, false, scoresExtension, length, false, 0d, schedule, multiNode, choice.Split, false);
                                        if (added == null)
                                        {
                                            continue;
                                        }

                                        // Derived from the sequence's overall start and length
                                        // after TryAddAssignment, so it already reflects the
                                        // candidate.
                                        DaySlot newDays = schedule.GetProblem().GetSlot(ic_a.Start(), ic_a.Length(), ic_a.Day);
                                        DaySlot oldDays = ic_a.ShiftType;

                                        // The employee's slot bookkeeping and the sequence's
                                        // ShiftType are changed together here, and they are
                                        // reverted together if the candidate is dropped.
                                        ReplaceDaySlot(worker, day, oldDays, newDays);
                                        ic_a.ShiftType = newDays;

                                        // Values after placement but before evaluation; a dropped
                                        // candidate resets to these, while the reset to oldCost
                                        // happens only after all candidates for the segment fail.
                                        double addedCost = worker.Cost;
                                        double primaryAfter = schedule.PrimaryCost;

                                        // Tentative evaluation of this single day; only the
                                        // committing call with true makes the change final.
                                        worker.EvaluateRange(day, day, false);

                                        // Kept only if strictly lower than before the segment was
                                        // touched; the commit is followed by breaks that skip the
                                        // remaining candidates and all colleague work for this
                                        // segment.
                                        if (Tolerance.IsLess(schedule.GrandTotal(), oldPen))
                                        {
                                            worker.EvaluateRange(day, day, true);
                                            lastMoveEmployee = worker.Index;
                                            lastMoveDay = day;
                                            moveCount++;
                                            moved = true;
                                            break;
                                        }

                                        // Only employees after the current one in the candidate
                                        // list are searched as colleagues.
                                        for (int gc = worker_it + 1; gc < workers.Length; gc++)
                                        {
                                            Employee anchor = workers[gc];

                                            // A single day unless spacing is enforced, in which
                                            // case the neighbouring days are included as well.
                                            for (int d = firstDay; d <= lastDay; d++)
                                            {
                                                if (anchor.Profile.FixedShifts[d] != null)
                                                {
                                                    continue;
                                                }

                                                Sequence anchor_ic = anchor.Sequences[d];
                                                if (ReferenceEquals(anchor_ic, null))
                                                {
                                                    continue;
                                                }

                                                if (anchor_ic.Mode == CoverMode.Fixed)
                                                {
                                                    continue;
                                                }

                                                for (int j = 0; j < anchor_ic.Segments.Count; j++)
                                                {
                                                    Assignment adjacent = anchor_ic.Segments[j];

                                                    // The arguments do not include j or adjacent, so the
                                                    // test gives the same answer for every segment of
                                                    // this colleague's day; when it holds, each segment
                                                    // is tried in turn.
                                                    if (HasConflict(node, added, anchor))
                                                    {
                                                        // The colleague's segment gets the same ±2 start and
                                                        // ±1 length window as the moving segment.
                                                        EmployeeScheduler.Bounds adjacentLU = GetBounds(anchor, anchor_ic, j, false);

                                                        if ((adjacent.Start - 2) > adjacentLU.MinStart)
                                                        {
                                                            adjacentLU.MinStart = (adjacent.Start - 2);
                                                        }

                                                        if ((adjacent.Start + 2) < adjacentLU.MaxStart)
                                                        {
                                                            adjacentLU.MaxStart = (adjacent.Start + 2);
                                                        }

                                                        if ((adjacent.Length - 1) > adjacentLU.MinLength)
                                                        {
                                                            adjacentLU.MinLength = (adjacent.Length - 1);
                                                        }

                                                        if ((adjacent.Length + 1) < adjacentLU.MaxLength)
                                                        {
                                                            adjacentLU.MaxLength = (adjacent.Length + 1);
                                                        }

                                                        int lowStart = adjacentLU.MinStart;
                                                        int highEnd = adjacentLU.MaxStart + adjacentLU.MaxLength;

                                                        // A colleague segment is skipped when its reachable
                                                        // span lies wholly before the moving segment's
                                                        // reach. Example: lowStart 2 and highEnd 8 against
                                                        // startTimeIdx 9.
                                                        if ((lowStart < startTimeIdx) && (highEnd < startTimeIdx))
                                                        {
                                                            continue;
                                                        }

                                                        // Likewise it is skipped when both ends lie past
                                                        // endTimeIdx, for example 22 and 30 against 21.
                                                        if ((lowStart > endTimeIdx) && (highEnd > endTimeIdx))
                                                        {
                                                            continue;
                                                        }

                                                        // Sized as the product of the two ranges. Example:
                                                        // lengths 7..9 and starts 9..12 give 3 × 4 = 12
                                                        // cells, filled length by length using each length's
                                                        // own start range.
                                                        int cellCount = (adjacentLU.MaxLength - adjacentLU.MinLength + 1) * (adjacentLU.MaxStart - adjacentLU.MinStart + 1);
                                                        if (cellCount > 0)
                                                        {
                                                            var cells = new EmployeeScheduler.Cell[cellCount];
                                                            int cellIdx = 0;
                                                            for (int cellLength = adjacentLU.MinLength; cellLength <= adjacentLU.MaxLength; cellLength++)
                                                            {
                                                                int upper = adjacentLU.UpperStart(cellLength);
                                                                int lower = adjacentLU.LowerStart(cellLength);
                                                                for (int cellStart = lower; cellStart <= upper; cellStart++)
                                                                {
                                                                    cells[cellIdx++] = new EmployeeScheduler.Cell(cellStart, cellLength);
                                                                }
                                                            }

                                                            // Judged against oldPen, the total before this
                                                            // employee's segment changed, so the employee and
                                                            // colleague changes must together beat the starting
                                                            // total. A true result counts as a kept move and
                                                            // commits the employee's day.
                                                            if (TryAssignCells(cells, schedule, anchor, anchor_ic, j, oldPen))
                                                            {
                                                                worker.EvaluateRange(day, day, true);
                                                                lastMoveEmployee = worker.Index;
                                                                lastMoveDay = day;
                                                                moveCount++;
                                                                moved = true;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }

                                                // Once a move is kept, these checks unwind the day,
                                                // colleague and candidate loops in turn.
                                                if (moved)
                                                {
                                                    break;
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

                                        // The candidate failed both on its own and with every
                                        // colleague, so the cost figures return to their
                                        // post-placement values before the next candidate is
                                        // placed.
                                        worker.Cost = addedCost;
                                        schedule.PrimaryCost = primaryAfter;

                                        // Reverting the slot and ShiftType keeps the next
                                        // candidate's newDays and oldDays pair consistent.
                                        ReplaceDaySlot(worker, day, newDays, oldDays);
                                        ic_a.ShiftType = oldDays;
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

                                // Called with the original node after every candidate for this
                                // segment has been dropped, then the costs return to the snapshot
                                // taken before the segment was touched.
                                ApplyRearrangement(ic_a, nodeIdx, node, worker);
                                worker.Cost = oldCost;
                                schedule.PrimaryCost = primaryBefore;
                            }

                            // After a kept move the remaining segments of this day wait for the
                            // next pass, and the scan moves to the next day.
                            if (moved)
                            {
                                continue;
                            }

                            // Example: the last kept move was at employee index 3 on day 2. If a
                            // later scan reaches that same spot and again keeps nothing, every
                            // position since then has offered nothing, so the employee scan stops.
                            if (lastMoveEmployee == worker.Index && lastMoveDay == day)
                            {
                                stalled = true;
                                break;
                            }
                        }
                    }

                    ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, showProgress);
                    // Checked after every employee, so a stop or a stall ends the run in the
                    // middle of a pass without the final pass-level comparison.
                    if (Cancelled || stalled || IsTimeUp() || IsWithinBounds(schedule, penaltyBound))
                    {
                        finished = true;
                        break;
                    }

                    WaitIfPaused();
                    // Per-employee trace with the current grand total, formatted with the loader's
                    // culture.
                    if (DebugOutput)
                    {
                        Console.WriteLine("  " + label + ":  Employee " + worker.Profile.GetId() + " finished (Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + ").");
                    }
                }

                // Leaves the do-while without the iteration count or log line for the unfinished
                // pass.
                if (finished)
                {
                    break;
                }

                // Move to next iteration.
                iteration++;

                // Logs the pass number together with the grand, primary and secondary penalties.
                if (Verbose)
                {
                    ConstraintModel.Logger.Log(" " + label + " S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            } while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), startPen));
            // GetMovesTested is shared state, so the count it reports is not limited to this call.
            if (Verbose)
            {
                ConstraintModel.Logger.Log(label + " finished. Total moves tested=" + GetMovesTested());
            }

            // Number of kept moves, not the number of candidates tried.
            return moveCount;
        }

        /// <summary>
        /// A wider variant of the shift search: each segment may move up to four periods in start
        /// and one in length. Unlike SearchShiftMoves, a candidate is never kept on its own. It
        /// stays only if TryShiftBlock succeeds for a later employee's segment that
        /// HasAdjacentConflict reports against it on the same or a neighbouring day. Returns the
        /// number of kept moves.
        /// </summary>
        private int SearchWideShiftMoves(Schedule2 schedule, double penaltyBound, bool showProgress, SearchMode mode, int moveNumber)
        {
            // The same early exit as the other searches: nothing is changed and zero is returned.
            if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, penaltyBound))
            {
                return 0;
            }
            WaitIfPaused();

            // Same roles as in SearchShiftMoves: stalled marks a return to the last productive
            // (employee, day), and finished stops all loops.
            bool stalled = false;
            bool finished = false;

            // Last (employee, day) that produced a kept move
            int lastMoveEmployee = -1;
            int lastMoveDay = -1;

            int iteration = 0;
            int moveCount = 0;
            int dayCount = schedule.GetProblem().DayCount;

            // Colleagues are drawn only from positions after the current employee in this array.
            Employee[] workers = GetCandidates(mode, schedule);
            var label = "M" + moveNumber;
            double startPen;
            do
            {
                // Report back to the user what we're doing.
                ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, showProgress);
                // The pass loop repeats only while the total ends a pass strictly below this
                // value.
                startPen = schedule.GrandTotal();
                for (int worker_it = 0; worker_it < workers.Length; worker_it++)
                {
                    Employee worker = workers[worker_it];
                    // When true for the employee's contract, the unchanged start and length are
                    // also offered as a candidate.
                    bool scoresExtension = ScoreExtensions[worker.Profile.ContractIndex];

                    CheckIncrementalTotal(schedule, false);
                    var sw = worker.Sequences;
                    for (int day = 0; day < dayCount; day++)
                    {
                        // Fixed-shift days in the profile are skipped, as are days with no
                        // sequence or a CoverMode.Fixed sequence.
                        if (worker.Profile.FixedShifts[day] == null)
                        {
                            Sequence ic_a = sw[day];

                            if (ic_a == null)
                            {
                                continue;
                            }

                            if (ic_a.Mode == CoverMode.Fixed)
                            {
                                continue;
                            }

                            int firstDay;
                            int lastDay;
                            // Spacing widens the colleague search to the neighbouring days,
                            // clamped at 0 and dayCount - 1.
                            if (EnforceSpacing)
                            {
                                firstDay = day == 0 ? 0 : day - 1;
                                lastDay = day + 1 < dayCount ? day + 1 : dayCount - 1;
                            }
                            else
                            {
                                firstDay = day;
                                lastDay = day;
                            }

                            var multiNode = ic_a.Segments.Count > 1;
                            bool moved = false;
                            for (int nodeIdx = 0; nodeIdx < ic_a.Segments.Count; nodeIdx++)
                            {
                                // Per-segment snapshots; oldPen is the threshold that
                                // TryShiftBlock has to beat for any candidate of this segment.
                                double oldPen = schedule.GrandTotal();
                                double oldCost = worker.Cost;
                                double primaryBefore = schedule.PrimaryCost;

                                Assignment node = ic_a.Segments[nodeIdx];

                                // Bounds narrowed to start ±4 and length ±1. Example: Start 10,
                                // Length 6 with bounds 3..20 and 2..9 gives start 6..14 and length
                                // 5..7.
                                EmployeeScheduler.Bounds anchorLU = GetBounds(worker, ic_a, nodeIdx, false);

                                if ((node.Start - 4) > anchorLU.MinStart)
                                {
                                    anchorLU.MinStart = node.Start - 4;
                                }

                                if ((node.Start + 4) < anchorLU.MaxStart)
                                {
                                    anchorLU.MaxStart = node.Start + 4;
                                }

                                if ((node.Length - 1) > anchorLU.MinLength)
                                {
                                    anchorLU.MinLength = node.Length - 1;
                                }

                                if ((node.Length + 1) < anchorLU.MaxLength)
                                {
                                    anchorLU.MaxLength = node.Length + 1;
                                }

                                // With the example bounds, the reach runs from 6 to 14 + 7 = 21.
                                int startTimeIdx = anchorLU.MinStart;
                                int endTimeIdx = anchorLU.MaxStart + anchorLU.MaxLength;

                                // Gap and Split come from the original node and are reused for
                                // every candidate.
                                EmployeeScheduler.Choice choice = ChooseTask(node, worker, day, multiNode, nodeIdx);

                                // Try each new start and length for this segment.
                                for (int length = anchorLU.MinLength; length <= anchorLU.MaxLength; length++)
                                {
                                    int ub = anchorLU.UpperStart(length);
                                    int lb = anchorLU.LowerStart(length);

                                    for (int startIdx = lb; startIdx <= ub; startIdx++)
                                    {
                                        // Invalid move.
                                        if (!scoresExtension && (startIdx == node.Start && length == node.Length))
                                        {
                                            continue;
                                        }

                                        // A null result drops the candidate before any slot or
                                        // cost bookkeeping is changed.
                                        Assignment added = TryAddAssignment(worker, length, startIdx, choice.Gap, ic_a, nodeIdx, false, scoresExtension, length, false, 0d, schedule, multiNode, choice.Split, false);
                                        if (added == null)
                                        {
                                            continue;
                                        }

                                        // Reflects the sequence's start and length after placing
                                        // the candidate.
                                        DaySlot newDays = schedule.GetProblem().GetSlot(ic_a.Start(), ic_a.Length(), ic_a.Day);
                                        DaySlot oldDays = ic_a.ShiftType;

                                        ReplaceDaySlot(worker, day, oldDays, newDays);
                                        ic_a.ShiftType = newDays;

                                        // Post-placement figures; a candidate that no colleague
                                        // can pair with is reset to these.
                                        double addedCost = worker.Cost;
                                        double primaryAfter = schedule.PrimaryCost;

                                        // Tentative evaluation only. There is no acceptance test
                                        // here, so an improvement from this candidate alone is not
                                        // kept.
                                        worker.EvaluateRange(day, day, false);

                                        for (int gc = worker_it + 1; gc < workers.Length; gc++)
                                        {
                                            Employee anchor = workers[gc];

                                            for (int d = firstDay; d <= lastDay; d++)
                                            {
                                                if (anchor.Profile.FixedShifts[d] != null)
                                                {
                                                    continue;
                                                }

                                                Sequence anchor_ic = anchor.Sequences[d];
                                                if (ReferenceEquals(anchor_ic, null))
                                                {
                                                    continue;
                                                }

                                                if (anchor_ic.Mode == CoverMode.Fixed)
                                                {
                                                    continue;
                                                }

                                                // Built once per colleague day and handed to
                                                // TryShiftBlock for each of that day's segments.
                                                EmployeeScheduler.Limits searchInfo = new EmployeeScheduler.Limits(anchor, anchor_ic);
                                                // True when the colleague works a single segment
                                                // that day and has no request on it; it changes the
                                                // bounds GetBounds returns.
                                                bool noWorkAfter = !anchor_ic.HasMultipleSegments() && anchor.Profile.Requests[d] == null;

                                                for (int j = 0; j < anchor_ic.Segments.Count; j++)
                                                {
                                                    Assignment nextNode = anchor_ic.Segments[j];

                                                    // Unlike the test in SearchShiftMoves, this one
                                                    // includes the colleague's segment, so the filter
                                                    // applies segment by segment.
                                                    if (HasAdjacentConflict(worker, node, added, nextNode))
                                                    {
                                                        EmployeeScheduler.Bounds nextLU = GetBounds(anchor, anchor_ic, j, noWorkAfter);

                                                        // The colleague's segment gets the same ±4 start and
                                                        // ±1 length window.
                                                        if ((nextNode.Start - 4) > nextLU.MinStart)
                                                        {
                                                            nextLU.MinStart = (nextNode.Start - 4);
                                                        }

                                                        if ((nextNode.Start + 4) < nextLU.MaxStart)
                                                        {
                                                            nextLU.MaxStart = (nextNode.Start + 4);
                                                        }

                                                        if ((nextNode.Length - 1) > nextLU.MinLength)
                                                        {
                                                            nextLU.MinLength = (nextNode.Length - 1);
                                                        }

                                                        if ((nextNode.Length + 1) < nextLU.MaxLength)
                                                        {
                                                            nextLU.MaxLength = (nextNode.Length + 1);
                                                        }

                                                        int lowStart = nextLU.MinStart;
                                                        int highEnd = nextLU.MaxStart + nextLU.MaxLength;

                                                        // Colleague segments whose span lies wholly before
                                                        // or wholly after the moving segment's reach are
                                                        // skipped.
                                                        if ((lowStart < startTimeIdx) && (highEnd < startTimeIdx))
                                                        {
                                                            continue;
                                                        }

                                                        if ((lowStart > endTimeIdx) && (highEnd > endTimeIdx))
                                                        {
                                                            continue;
                                                        }

                                                        // After narrowing, the window may be empty, for
                                                        // example MinStart 12 with MaxStart 10; such a
                                                        // segment is skipped.
                                                        if (nextLU.MinLength > nextLU.MaxLength || nextLU.MinStart > nextLU.MaxStart)
                                                            continue;

                                                        // The four numbers equal the ±4 start and ±1 length
                                                        // window applied above. oldPen is the total before
                                                        // the employee's change, so the pair must improve on
                                                        // it together. A true result commits the employee's
                                                        // day.
                                                        if (TryShiftBlock(schedule, anchor_ic, j, anchor, oldPen, searchInfo, 4, 4, 1, 1))
                                                        {
                                                            worker.EvaluateRange(day, day, true);
                                                            lastMoveEmployee = worker.Index;
                                                            lastMoveDay = day;
                                                            moveCount++;
                                                            moved = true;
                                                            break;
                                                        }
                                                    }
                                                }

                                                // Unwinds the day and colleague loops once a pair
                                                // has been kept.
                                                if (moved)
                                                {
                                                    break;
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

                                        // No colleague paired with this candidate: costs return to
                                        // post-placement values, and the slot and ShiftType revert
                                        // before the next candidate.
                                        worker.Cost = addedCost;
                                        schedule.PrimaryCost = primaryAfter;

                                        ReplaceDaySlot(worker, day, newDays, oldDays);
                                        ic_a.ShiftType = oldDays;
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

                                // Reached only when every candidate failed: the original node is
                                // passed back for its index and the pre-segment costs are
                                // restored.
                                ApplyRearrangement(ic_a, nodeIdx, node, worker);
                                worker.Cost = oldCost;
                                schedule.PrimaryCost = primaryBefore;
                            }

                            // A kept move moves the scan to the next day and leaves this day's
                            // other segments for the next pass.
                            if (moved)
                            {
                                continue;
                            }

                            // Returning to the last productive (employee, day) without a new move
                            // means a full cycle found nothing, so the scan stops.
                            if (lastMoveEmployee == worker.Index && lastMoveDay == day)
                            {
                                stalled = true;
                                break;
                            }
                        }
                    }

                    ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, showProgress);
                    // Stop conditions are checked after each employee; finished also leaves the
                    // pass loop.
                    if (Cancelled || stalled || IsTimeUp() || IsWithinBounds(schedule, penaltyBound))
                    {
                        finished = true;
                        break;
                    }

                    WaitIfPaused();
                }

                if (finished)
                {
                    break;
                }

                // Move to next iteration.
                iteration++;

                if (Verbose)
                {
                    // Same per-pass log as the other searches: grand, primary and secondary
                    // penalties.
                    ConstraintModel.Logger.Log(" " + label + " S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            } while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), startPen));
            if (Verbose)
            {
                ConstraintModel.Logger.Log(label + " finished. Total moves tested=" + GetMovesTested());
            }

            // Number of kept employee and colleague pairs.
            return moveCount;
        }

        /// <summary>
        /// Takes one segment out of an employee's day and lets another employee stretch a segment
        /// forward or backward into the vacated time, on the same or a neighbouring day. A stretch
        /// is kept if TryAssignCells succeeds against the total taken before the removal. Otherwise
        /// the segment, slot and costs are put back. Returns the number of kept moves.
        /// </summary>
        private int SearchInsertMoves(Schedule2 schedule, double penaltyBound, bool showProgress, SearchMode mode, int moveNumber)
        {
            // Early exit with zero and no changes, as in the other searches.
            if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, penaltyBound))
            {
                return 0;
            }
            WaitIfPaused();

            bool stalled = false;
            bool finished = false;

            // Last (employee, day) that produced a kept move
            int lastMoveEmployee = -1;
            int lastMoveDay = -1;

            int moveCount = 0;
            int iteration = 0;
            // Number of days in the planning horizon; every day index used below lies in
            // 0..dayCount - 1.
            int dayCount = schedule.GetProblem().DayCount;

            // Unlike the shift searches, colleagues here come from the whole array, before and
            // after the current employee.
            Employee[] workers = GetCandidates(mode, schedule);
            var label = "M" + moveNumber;
            double startPen;
            do
            {
                // Report back to the user what we're doing.
                ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, showProgress);
                // The pass loop continues only while a pass lowers the total below this value.
                startPen = schedule.GrandTotal();
                for (int worker_it = 0; worker_it < workers.Length; worker_it++)
                {
                    Employee worker = workers[worker_it];

                    CheckIncrementalTotal(schedule, false);
                    var sw = worker.Sequences;
                    for (int day = 0; day < dayCount; day++)
                    {
                        // Unlike the other searches, days carrying a request are skipped too, and
                        // the sequence's CoverMode is not tested.
                        if (worker.Profile.FixedShifts[day] == null && worker.Profile.Requests[day] == null)
                        {
                            Sequence ic_a = sw[day];

                            if (ic_a == null)
                            {
                                continue;
                            }

                            int firstDay;
                            int lastDay;
                            // Spacing extends the search for a colleague to take over the time to
                            // the neighbouring days.
                            if (EnforceSpacing)
                            {
                                firstDay = day == 0 ? 0 : day - 1;
                                lastDay = day + 1 < dayCount ? day + 1 : dayCount - 1;
                            }
                            else
                            {
                                firstDay = day;
                                lastDay = day;
                            }

                            var multiNode = ic_a.Segments.Count > 1;
                            // The day's slot before any removal, captured once per day; each
                            // failed segment restores the slot to it.
                            var anchorData = ic_a.ShiftType;
                            bool moved = false;

                            // Each segment is tried in turn.
                            for (int nodeIdx = 0; nodeIdx < ic_a.Segments.Count; nodeIdx++)
                            {
                                Sequence ic_a2;
                                DaySlot remainderDays;

                                // With a single segment, removing it leaves the day empty: the
                                // sequence becomes null and the slot DaySlot.Empty.
                                if (!multiNode)
                                {
                                    remainderDays = DaySlot.Empty;
                                    ic_a2 = null;
                                }
                                else
                                {
                                    // The day's sequence without this segment; a null result skips
                                    // the segment before anything has been changed.
                                    ic_a2 = BuildRouteWithout(ic_a, nodeIdx, worker);
                                    if (ic_a2 == null)
                                    {
                                        continue;
                                    }

                                    remainderDays = ic_a2.ShiftType;
                                }

                                // Save certain values so that we can restore the schedule if the move search failed.
                                double oldPen = schedule.GrandTotal();
                                double oldCost = worker.Cost;
                                double primaryBefore = schedule.PrimaryCost;

                                Assignment node = ic_a.Segments[nodeIdx];

                                // Take the node out of the worker's schedule.
                                worker.UpdateShift(node.Start, node.Length, ic_a.Day);
                                // SecondaryCost has no snapshot; it is adjusted through
                                // EvaluateSequence both when the node is removed and when it is
                                // put back.
                                schedule.SecondaryCost += schedule.EvaluateSequence(node.Pattern, node.Start, worker, ic_a.Day, true);
                                // Holds the remainder, or null for a single-segment day, while
                                // colleagues are tried.
                                worker.Sequences[day] = ic_a2;
                                ReplaceDaySlot(worker, day, anchorData, remainderDays);
                                // Tentative evaluation of the day without the node; it is
                                // committed with true only when a stretch is kept.
                                worker.EvaluateRange(day, day, false);

                                for (int other_it = 0; other_it < workers.Length; other_it++)
                                {
                                    // The employee who gave up the segment is not its own taker.
                                    if (other_it == worker_it)
                                    {
                                        continue;
                                    }

                                    Employee anchor = workers[other_it];

                                    for (int d = firstDay; d <= lastDay; d++)
                                    {
                                        // Colleague days with a fixed shift, no sequence or a
                                        // CoverMode.Fixed sequence are left untouched.
                                        if (anchor.Profile.FixedShifts[d] != null)
                                        {
                                            continue;
                                        }

                                        Sequence anchor_ic = anchor.Sequences[d];
                                        if (ReferenceEquals(anchor_ic, null))
                                        {
                                            continue;
                                        }

                                        if (anchor_ic.Mode == CoverMode.Fixed)
                                        {
                                            continue;
                                        }

                                        for (int j = 0; j < anchor_ic.Segments.Count; j++)
                                        {
                                            Assignment adjNode = anchor_ic.Segments[j];

                                            // The test gets no new assignment and no colleague
                                            // segment, so it gives one answer for all of this
                                            // colleague's segments on the day.
                                            if (!HasConflict(node, null, anchor))
                                            {
                                                continue;
                                            }

                                            EmployeeScheduler.Bounds adjacentLU = GetBounds(anchor, anchor_ic, j, false);
                                            // Ends are inclusive: Start 10 with Length 6 ends at
                                            // 15.
                                            int nodeStart = node.Start;
                                            int nodeEnd = node.Start + node.Length - 1;
                                            int adjStart = adjNode.Start;
                                            int adjEnd = adjNode.Start + adjNode.Length - 1;

                                            // Extend the adjacent work forward over the removed node.
                                            if (nodeStart < adjEnd + 8 + 1 && nodeEnd > adjEnd)
                                            {
                                                // Example: adjacent segment 10..15 and removed node
                                                // 18..22. The node starts within 8 periods after 15
                                                // and ends past it. With MinEnd 12, MaxEnd 30 and
                                                // MaxLength 10, ends run from 15 to min(22, 30, 19)
                                                // = 19, giving lengths 6..10 with the start kept at
                                                // 10.
                                                int firstEnd = Math.Max(adjEnd, adjacentLU.MinEnd);
                                                int lastEnd = Math.Min(nodeEnd, adjacentLU.MaxEnd);
                                                lastEnd = Math.Min(lastEnd, adjStart + adjacentLU.MaxLength - 1);
                                                // Zero or fewer cells when the bounds leave no room
                                                // to grow toward the node.
                                                int cellCount = lastEnd - firstEnd + 1;
                                                if (cellCount > 0)
                                                {
                                                    var cells = new EmployeeScheduler.Cell[cellCount];
                                                    int cellIdx = 0;
                                                    for (int end = firstEnd; end <= lastEnd; end++)
                                                    {
                                                        int length = end - adjStart + 1;
                                                        // Every cell keeps the colleague's start and varies
                                                        // only the end.
                                                        cells[cellIdx++] = new EmployeeScheduler.Cell(adjStart, length);
                                                    }

                                                    // A kept stretch commits the employee's day; the
                                                    // break leaves the colleague's segment loop, so a
                                                    // backward stretch is not also tried.
                                                    if (TryAssignCells(cells, schedule, anchor, anchor_ic, j, oldPen))
                                                    {
                                                        worker.EvaluateRange(day, day, true);
                                                        lastMoveEmployee = worker.Index;
                                                        lastMoveDay = day;
                                                        moveCount++;
                                                        moved = true;
                                                        break;
                                                    }
                                                }
                                            }

                                            // Extend the adjacent work backward over the removed node.
                                            if (nodeStart < adjStart && nodeEnd + 8 + 1 > adjStart)
                                            {
                                                // Example: adjacent segment 20..27 and removed node
                                                // 12..16. The node ends within 8 periods before 20.
                                                // With MinStart 5, MaxStart 25 and MaxLength 12,
                                                // starts run from max(12, 5, 16) = 16 to min(20, 25)
                                                // = 20, giving lengths 12..8 with the end kept at
                                                // 27.
                                                int firstStart = Math.Max(nodeStart, adjacentLU.MinStart);
                                                int lastStart = Math.Min(adjStart, adjacentLU.MaxStart);
                                                firstStart = Math.Max(firstStart, adjEnd - adjacentLU.MaxLength + 1);
                                                int cellCount = lastStart - firstStart + 1;
                                                if (cellCount > 0)
                                                {
                                                    var cells = new EmployeeScheduler.Cell[cellCount];
                                                    int cellIdx = 0;
                                                    for (int start = firstStart; start <= lastStart; start++)
                                                    {
                                                        // Every cell keeps the colleague's end and varies
                                                        // the start.
                                                        int length = adjEnd - start + 1;
                                                        cells[cellIdx++] = new EmployeeScheduler.Cell(start, length);
                                                    }

                                                    // Same threshold as the forward case: the total
                                                    // before the node was removed.
                                                    if (TryAssignCells(cells, schedule, anchor, anchor_ic, j, oldPen))
                                                    {
                                                        worker.EvaluateRange(day, day, true);
                                                        lastMoveEmployee = worker.Index;
                                                        lastMoveDay = day;
                                                        moveCount++;
                                                        moved = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        // These checks unwind the day and colleague loops after a
                                        // kept stretch, which also skips restoring the node.
                                        if (moved)
                                        {
                                            break;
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

                                // Restore changes to the rosters and associated metrics.
                                worker.Sequences[day] = ic_a;
                                ReplaceDaySlot(worker, day, remainderDays, anchorData);
                                // The node is put back through the pattern overload of
                                // UpdateShift, and SecondaryCost is corrected through
                                // EvaluateSequence again. The two cost figures that do have
                                // snapshots are then restored.
                                worker.UpdateShift(node.Pattern, node.Start, ic_a.Day);
                                schedule.SecondaryCost += schedule.EvaluateSequence(node.Pattern, node.Start, worker, ic_a.Day, true);
                                worker.Cost = oldCost;
                                schedule.PrimaryCost = primaryBefore;
                            }

                            // After a kept move, the day's other segments are left for the next
                            // pass.
                            if (moved)
                            {
                                continue;
                            }

                            // Stall check: coming back to the last productive (employee, day)
                            // without a new move ends the employee scan.
                            if (lastMoveEmployee == worker.Index && lastMoveDay == day)
                            {
                                stalled = true;
                                break;
                            }
                        }
                    }

                    ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, showProgress);
                    // A stop condition ends the pass at once; otherwise the next employee is
                    // scanned after the pause check.
                    if (Cancelled || stalled || IsTimeUp() || IsWithinBounds(schedule, penaltyBound))
                    {
                        finished = true;
                        break;
                    }

                    WaitIfPaused();
                    if (DebugOutput)
                    {
                        Console.WriteLine("  " + label + ":  Employee " + worker.Profile.GetId() + " finished (Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + ").");
                    }
                }

                if (finished)
                {
                    break;
                }

                // Move to next iteration.
                iteration++;
                // Per-pass log with the grand, primary and secondary penalties.
                if (Verbose)
                {
                    ConstraintModel.Logger.Log(" " + label + " S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            } while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), startPen));
            if (Verbose)
            {
                ConstraintModel.Logger.Log(label + " finished. Total moves tested=" + GetMovesTested());
            }

            // Number of stretches kept.
            return moveCount;
        }

        /// <summary>
        /// Swaps start times between two employees who work the same day. Each one's segments are
        /// shifted by the difference between the two sequences' starts, and their lengths are kept.
        /// Both are rebuilt into temporary sequences and placed, then evaluated tentatively. The
        /// pair is kept if the total falls below its value from before the first employee's day was
        /// removed, and otherwise both originals are restored.
        /// </summary>
        private int TrySwapPairs(Schedule2 schedule, double penaltyBound, bool showProgress, SearchMode mode, int moveNumber)
        {
            // Early exit with zero when cancelled, out of time or within penaltyBound.
            if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, penaltyBound))
            {
                return 0;
            }
            WaitIfPaused();

            bool stalled = false;
            bool finished = false;

            // Last (employee, day) that produced a kept move
            int lastMoveEmployee = -1;
            int lastMoveDay = -1;

            // Pass counter for the verbose log only.
            int iteration = 0;
            int moveCount = 0;
            int dayCount = schedule.GetProblem().DayCount;

            // Partners are taken only from positions after the current employee.
            Employee[] workers = GetCandidates(mode, schedule);
            var label = "M" + moveNumber;
            double startPen;
            do
            {
                // Report back to the user what we're doing.
                ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, showProgress);
                // The pass loop repeats while each pass ends strictly below this value.
                startPen = schedule.GrandTotal();
                for (int worker_it = 0; worker_it < workers.Length; worker_it++)
                {
                    Employee worker = workers[worker_it];

                    CheckIncrementalTotal(schedule, false);
                    var sw = worker.Sequences;
                    for (int day = 0; day < dayCount; day++)
                    {
                        // Only days without a fixed shift in the profile, with a sequence whose
                        // CoverMode is not Fixed, take part.
                        if (worker.Profile.FixedShifts[day] == null)
                        {
                            Sequence ic_a = sw[day];

                            if (ic_a == null)
                            {
                                continue;
                            }

                            if (ic_a.Mode == CoverMode.Fixed)
                            {
                                continue;
                            }

                            // The day's window bounds every shifted start. Example: StartIndex 4
                            // and Length() 20 give a last allowed start of 23.
                            PeriodWindow window = schedule.GetProblem().Windows[day];
                            int limit = window.StartIndex + window.Length() - 1;     // Last possible start.

                            // Passed on to ChooseTask and TryAddAssignment for each of this
                            // employee's segments.
                            bool ic_a_useTimesetOnly = ic_a.Segments.Count > 1;

                            // Read before the removal, so it is the total with both employees'
                            // original days in place and the threshold for every partner.
                            double oldPen = schedule.GrandTotal();
                            // The employee's original sequence stays out of the schedule while all
                            // partners are tried. It is reinserted once after the partner loop if
                            // no swap is kept; after a kept swap it stays out, replaced by tic_a.
                            RemoveRoute(ic_a, worker, false);
                            bool moved = false;

                            for (int work_it = worker_it + 1; work_it < workers.Length; work_it++)
                            {
                                Employee undisturber = workers[work_it];

                                // A partner's fixed shift on this day rules it out.
                                if (!(undisturber.Profile.FixedShifts[day] == null))
                                {
                                    continue;
                                }

                                Sequence undisturber_ic = undisturber.Sequences[day];
                                if (undisturber_ic == null)
                                    continue;
                                if (undisturber_ic.Mode == CoverMode.Fixed)
                                    continue;

                                // Only pairs for which ConflictsBetween holds are tried.
                                if (!(ConflictsBetween(worker, undisturber)))
                                {
                                    continue;
                                }

                                // Store flag for next move, save on a few calls.
                                bool undisturber_ic_useTimesetOnly = undisturber_ic.Segments.Count > 1;

                                // Every failure path below reinserts the partner's original
                                // sequence, so it is out of the schedule only during this attempt.
                                RemoveRoute(undisturber_ic, undisturber, false);

                                // Calculate a shift for ic_a and undisturber_ic (start time differences)
                                int diffOne = undisturber_ic.Start() - ic_a.Start();
                                // Example: starts 12 and 20 give diffOne 8, so the employee's
                                // segments move +8 and the partner's move -8.
                                int diffTwo = (-diffOne);

                                // A temporary sequence with ShiftType copied from the original; it
                                // receives the new slot only if the swap is kept.
                                Sequence tic_a = new Sequence(day, 0d, ic_a.ShiftType, ic_a.Segments.Count, CoverMode.Temporary, true, null);
                                bool failed = false;

                                for (int workIdx = 0; workIdx < ic_a.Segments.Count; workIdx++)
                                {
                                    Assignment segment = ic_a.Segments[workIdx];

                                    // Simulate the change.
                                    int newStart = segment.Start + diffOne;
                                    int segLength = segment.Length;
                                    // A null placeholder so that index workIdx exists for
                                    // TryAddAssignment to fill.
                                    tic_a.Segments.Add(null);

                                    // The shifted segment must start within StartIndex..limit,
                                    // must not end past window.Lead (newStart + segLength), and
                                    // must pass CanPlaceSegment. Example: Lead 24 rejects start 20
                                    // with length 6.
                                    if (newStart < window.StartIndex || newStart > limit || (newStart + segLength) > window.Lead || !CanPlaceSegment(worker, day, segLength, newStart, segment.Start, segment.Length))
                                    {
                                        // Removes whatever was placed so far for the employee and
                                        // puts the partner's original back; the employee's
                                        // original stays out until the partner loop ends.
                                        UnplaceRoute(tic_a, worker);
                                        InsertRoute(undisturber_ic, undisturber, false);
                                        failed = true;
                                        break;
                                    }

                                    // Gap and Split come from the original segment.
                                    var result = ChooseTask(segment, worker, day, ic_a_useTimesetOnly, workIdx);

                                    // The last argument is true here, whereas the shift searches
                                    // pass false.
                                    if (TryAddAssignment(
                                            worker,
                                            segLength,
                                            newStart,
                                            result.Gap,
                                            tic_a,
                                            workIdx,
                                            false,
                                            ScoreExtensions[worker.Profile.ContractIndex],
                                            segLength,
                                            false,
                                            0,
                                            schedule,
                                            ic_a_useTimesetOnly,
                                            result.Split,
                                            true
                                        ) == null
                                    )
                                    {
                                        UnplaceRoute(tic_a, worker);
                                        InsertRoute(undisturber_ic, undisturber, false);
                                        failed = true;
                                        break;
                                    }
                                }

                                if (failed)
                                {
                                    continue;
                                }

                                // Built only once all of the employee's shifted segments have been
                                // placed.
                                Sequence tic_b = new Sequence(day, 0d, undisturber_ic.ShiftType, undisturber_ic.Segments.Count, CoverMode.Temporary, true, null);

                                // Do the same simulation for undisturber ...
                                for (int workIdx = 0; workIdx < undisturber_ic.Segments.Count; workIdx++)
                                {
                                    Assignment segment = undisturber_ic.Segments[workIdx];

                                    // Simulate the change.
                                    int newStart = segment.Start + diffTwo;
                                    int segLength = segment.Length;
                                    tic_b.Segments.Add(null);

                                    if (newStart < window.StartIndex || newStart > limit || (newStart + segLength) > window.Lead || !CanPlaceSegment(undisturber, day, segLength, newStart, segment.Start, segment.Length))
                                    {
                                        // On failure both temporary sequences are undone before
                                        // the partner's original is reinserted.
                                        UnplaceRoute(tic_a, worker);
                                        UnplaceRoute(tic_b, undisturber);
                                        InsertRoute(undisturber_ic, undisturber, false);
                                        failed = true;
                                        break;
                                    }

                                    var result = ChooseTask(segment, undisturber, day, undisturber_ic_useTimesetOnly, workIdx);
                                    // Uses the partner's own ScoreExtensions flag and
                                    // multi-segment flag.
                                    if (TryAddAssignment(
                                            undisturber,
                                            segLength,
                                            newStart,
                                            result.Gap,
                                            tic_b,
                                            workIdx,
                                            false,
                                            ScoreExtensions[undisturber.Profile.ContractIndex],
                                            segLength,
                                            false,
                                            0,
                                            schedule,
                                            undisturber_ic_useTimesetOnly,
                                            result.Split,
                                            true
                                        ) == null
                                    )
                                    {
                                        UnplaceRoute(tic_a, worker);
                                        UnplaceRoute(tic_b, undisturber);
                                        InsertRoute(undisturber_ic, undisturber, false);
                                        failed = true;
                                        break;
                                    }
                                }

                                if (failed)
                                {
                                    continue;
                                }

                                // Both temporary sequences are installed before either slot change
                                // and before evaluation.
                                worker.Sequences[day] = tic_a;
                                undisturber.Sequences[day] = tic_b;

                                // The slot is derived from the rebuilt sequence's start and
                                // length.
                                DaySlot newDays = schedule.GetProblem().GetSlot(tic_a.Start(), tic_a.Length(), day);
                                DaySlot oldDays = ic_a.ShiftType;
                                ReplaceDaySlot(worker, day, oldDays, newDays);

                                // Snapshots taken after placement and after the employee's slot
                                // change but before evaluation; a rejected swap is reset to them.
                                double primaryBefore = schedule.PrimaryCost;
                                double oldWorkerCost = worker.Cost;
                                double oldUndisturberCost = undisturber.Cost;

                                worker.EvaluateRange(day, day, false);

                                DaySlot undisturberNewDays = schedule.GetProblem().GetSlot(tic_b.Start(), tic_b.Length(), day);
                                DaySlot undisturberOldDays = undisturber_ic.ShiftType;
                                ReplaceDaySlot(undisturber, day, undisturberOldDays, undisturberNewDays);

                                // Both days are now evaluated tentatively, so the grand total
                                // reflects the whole swap.
                                undisturber.EvaluateRange(day, day, false);

                                // Kept only if strictly below the total from before the employee's
                                // removal; only then do the temporary sequences receive their new
                                // ShiftType.
                                if (Tolerance.IsLess(schedule.GrandTotal(), oldPen))
                                {
                                    worker.EvaluateRange(day, day, true);
                                    undisturber.EvaluateRange(day, day, true);
                                    tic_a.ShiftType = newDays;
                                    tic_b.ShiftType = undisturberNewDays;
                                    lastMoveEmployee = worker.Index;
                                    lastMoveDay = day;
                                    moveCount++;
                                    moved = true;
                                    break;
                                }

                                // Undo order: the partner's temporary sequence comes out and its
                                // original goes back, then the employee's temporary sequence comes
                                // out. The employee's original waits for the reinsertion after the
                                // partner loop.
                                RemoveRoute(tic_b, undisturber, false);
                                InsertRoute(undisturber_ic, undisturber, false);

                                RemoveRoute(tic_a, worker, false);
                                // Both slots revert to the originals before the costs are
                                // restored.
                                ReplaceDaySlot(worker, day, newDays, oldDays);
                                ReplaceDaySlot(undisturber, day, undisturberNewDays, undisturberOldDays);
                                worker.Cost = oldWorkerCost;
                                undisturber.Cost = oldUndisturberCost;
                                schedule.PrimaryCost = primaryBefore;
                            }

                            // After a kept swap the employee's original is not reinserted, because
                            // tic_a has taken its place.
                            if (moved)
                            {
                                continue;
                            }

                            // No partner produced a kept swap, so the employee's original day goes
                            // back in place.
                            InsertRoute(ic_a, worker, false);

                            // Reaching the last productive (employee, day) again without a move
                            // marks the search as stalled.
                            if (lastMoveEmployee == worker.Index && lastMoveDay == day)
                            {
                                stalled = true;
                                break;
                            }
                        }
                    }

                    ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, showProgress);
                    // Any stop condition ends the pass and the run after this employee.
                    if (Cancelled || stalled || IsTimeUp() || IsWithinBounds(schedule, penaltyBound))
                    {
                        finished = true;
                        break;
                    }

                    WaitIfPaused();
                }

                if (finished)
                {
                    break;
                }

                // Move to next iteration.
                iteration++;

                if (Verbose)
                {
                    ConstraintModel.Logger.Log(" " + label + " S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            } while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), startPen));

            // Logs the move-test counter from GetMovesTested, which is not limited to this call.
            if (Verbose)
            {
                ConstraintModel.Logger.Log(label + " finished. Total moves tested=" + GetMovesTested());
            }

            // Number of kept swaps.
            return moveCount;
        }
    }
}
