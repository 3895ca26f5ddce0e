/*
 * Local-search move operators for the employee scheduler, plus two helpers: one places a
 * single-task block and one fits breaks into a block. Each search method walks the candidate
 * employees from GetCandidates and tries a move in place on the shared Schedule2 and
 * EvaluationContext state. It keeps the move when GrandTotal (CostTotal in SearchFlipMoves) drops
 * under Tolerance, and otherwise undoes it. A pass repeats while it lowered GrandTotal, and it
 * stops early on cancellation, timeout or IsWithinBounds, or when the scan returns to the last
 * improving position without improving again. TryAddAssignment and FitBreaks write slot values and
 * SecondaryCost directly, and FitBreaks also refits breaks for the fixed-shift and flip operators.
 */
using System;
using System.Collections.Generic;

namespace Scheduling
{
    using ConstraintModel;

    public partial class EmployeeScheduler : IOptimizer, ISolver
    {
        /// <summary>
        /// Tries exchanging runs of one to five consecutive days of shifts between pairs of
        /// employees, first-improvement style: the first partner j that lowers GrandTotal is kept,
        /// and the scan moves on to the next start day. The first employee's run is lifted out once
        /// per start day and reused for every partner after it. Returns the number of accepted
        /// swaps over all passes.
        /// </summary>
        int TrySwapPairs(Schedule2 schedule, double bound, bool report, SearchMode mode, int operatorId) {
            // No work is done if the search was cancelled, the time limit is reached, or
            // IsWithinBounds already reports true for the bound.
            if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                return 0;
            }
            WaitIfPaused();
            // lastEmployee, lastDay and lastLength mark the most recent accepted swap, and -1
            // means none yet. When the scan reaches that same position again without improving, a
            // full cycle has produced nothing and the search stops.
            int lastEmployee = -1;
            int lastDay = -1;
            int lastLength = -1;
            int iteration = 0;
            int dayCount = schedule.GetProblem().DayCount;
            int improvements = 0;
            // The array order from GetCandidates is the scan order and decides which employee is
            // the first member of each pair.
            EvaluationContext[] employees = GetCandidates(mode, schedule);
            var label = "M" + operatorId;
            // previousTotal holds GrandTotal at the start of each pass; the do-while repeats a
            // pass only when that pass ended below it.
            double previousTotal;
            bool stop = false;
            do {
                ReportProgress("Stage : Searching for improvements (" + label + ", s=" +
                RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                previousTotal = schedule.GrandTotal();
                for (int i = 0; i < employees.Length; i++) {
                    EvaluationContext first = employees[i];
                    CheckIncrementalTotal(schedule, false);
                    // Run lengths go from 1 to 5, and the start day stops at dayCount - length so
                    // a run never passes the last day; with 7 days and length 5 the start days are
                    // 0, 1 and 2. The four arrays are reused for every start day and partner of
                    // this length.
                    for (int length = 1; length <= 5; length++) {
                        Sequence[] firstShifts = new Sequence[length];
                        Sequence[] secondShifts = new Sequence[length];
                        DaySlot[] firstSlots = new DaySlot[length];
                        DaySlot[] secondSlots = new DaySlot[length];
                        for (int day = 0; day < dayCount - length + 1; day++) {
                            // A run is skipped when any of its days has, for the first employee, a
                            // locked shift in the profile or a current shift in Fixed mode.
                            bool blocked = false;
                            for (int k = 0; k < length; k++) {
                                if (first.Profile.LockedShifts[day + k] != null ||
                                    (first.Shifts[day + k] != null &&
                                    first.Shifts[day + k].Mode == CoverMode.Fixed)) {
                                    blocked = true;
                                    break;
                                }
                            }
                            if (blocked) {
                                continue;
                            }
                            // Shifts are copied by reference, while each slot list is copied into
                            // a new list, so the snapshot is a separate list from the employee's
                            // own.
                            for (int k = 0; k < length; k++) {
                                firstShifts[k] = first.Shifts[day + k];
                                firstSlots[k] = new DaySlot(new List<int>(first.SlotLists[day + k]));
                            }
                            // These five values are what the schedule and the first employee had
                            // before the run was lifted; if no partner is accepted, they are
                            // written back directly instead of being recomputed.
                            var total = schedule.GrandTotal();
                            var firstCost = first.Cost;
                            var primaryPenalty = schedule.PrimaryPenalty;
                            var primaryCost = schedule.PrimaryCost;
                            var firstPenalty = first.Penalty;
                            // The first employee's run is taken out once here, before the partner
                            // loop, and stays out while each partner is tried; it is put back only
                            // if no partner was accepted.
                            schedule.RemoveAssignments(first, day, firstSlots);
                            schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(firstSlots, day, first, true);
                            RemoveRoutes(firstShifts, first, day);
                            bool improved = false;
                            // Only partners after i are tried, so each pair is tried only from its
                            // earlier member in the array.
                            for (int j = i + 1; j < employees.Length; j++) {
                                EvaluationContext second = employees[j];
                                bool excluded = false;
                                // A partner is excluded when any day of the run is locked or
                                // Fixed-mode for it. It is also excluded when a preset fixed shift
                                // of one employee would receive an empty day from the other: the
                                // first employee has a FixedShifts entry where the partner has no
                                // shift, or the reverse.
                                for (int k = 0; k < length; k++) {
                                    if (second.Profile.LockedShifts[day + k] != null
                                        || (second.Shifts[day + k] != null && second.Shifts[day + k].Mode == CoverMode.Fixed)
                                        || (first.Profile.FixedShifts[day + k] != null && second.Shifts[day + k] == null)
                                        || (second.Profile.FixedShifts[day + k] != null && firstShifts[k] == null)) {
                                        excluded = true;
                                        break;
                                    }
                                }
                                if (excluded) {
                                    continue;
                                }
                                for (int k = 0; k < length; k++) {
                                    secondShifts[k] = second.Shifts[day + k];
                                    secondSlots[k] = new DaySlot(new List<int>(second.SlotLists[day + k]));
                                }
                                // At least one of the two must work on the run's first day, and
                                // for runs longer than one day also on its last day. A run whose
                                // first or last day is empty for both employees is not tried.
                                if (firstShifts[0] != null || secondShifts[0] != null) {
                                    if (length <= 1 || firstShifts[length - 1] != null || secondShifts[length - 1] != null) {
                                        // AdaptShifts is asked for each direction, using the
                                        // giving employee's contract tasks, and both must return
                                        // non-null. A null result skips this partner before
                                        // anything of the partner's is changed.
                                        var forFirst = first.AdaptShifts(day, secondShifts, second, TasksByEmployee[second.Profile.ContractIndex], EnforceSpacing, HasUnassignable);
                                        if (forFirst != null) {
                                            var forSecond = second.AdaptShifts(day, firstShifts, first, TasksByEmployee[first.Profile.ContractIndex], EnforceSpacing, HasUnassignable);
                                            if (forSecond != null) {
                                                // The partner's run is lifted out only after both
                                                // AdaptShifts calls succeed, so a skipped partner is
                                                // left untouched.
                                                schedule.RemoveAssignments(second, day, secondSlots);
                                                RemoveRoutes(secondShifts, second, day);
                                                schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(secondSlots, day, second, true);
                                                // Costs are saved after both runs are lifted and
                                                // before the swapped assignments are added. The
                                                // rollback restores these values, not the ones from
                                                // before the first lift, because the first
                                                // employee's run stays out for the next partner.
                                                var savedFirstCost = first.Cost;
                                                var savedSecondCost = second.Cost;
                                                var savedPrimaryPenalty = schedule.PrimaryPenalty;
                                                // The slot snapshots are exchanged: the partner
                                                // receives the first employee's slots, and the first
                                                // employee receives the partner's.
                                                schedule.AddAssignments(second, firstSlots, day);
                                                schedule.AddAssignments(first, secondSlots, day);
                                                schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(secondSlots, day, first, true);
                                                // The partner's placeholder delta is evaluated with
                                                // false and kept in secondDelta, so the rollback can
                                                // subtract exactly this amount; on acceptance the
                                                // call is repeated with true and its result
                                                // discarded.
                                                var secondDelta = schedule.EvaluatePlaceholder(firstSlots, day, second, false);
                                                schedule.SecondaryPenalty += secondDelta;
                                                // Costs for the run's days, day through day + length
                                                // - 1, are updated with false here; on acceptance
                                                // the same ranges are updated again with true for
                                                // both employees.
                                                first.UpdateCosts(day, day + length - 1, false);
                                                second.UpdateCosts(day, day + length - 1, false);
                                                // PrimaryCost and the two penalties are saved
                                                // between the cost update and the route insertion,
                                                // and the rollback writes these values back.
                                                var savedPrimaryCost = schedule.PrimaryCost;
                                                var savedFirstPenalty = first.Penalty;
                                                var savedSecondPenalty = second.Penalty;
                                                InsertRoutes(forFirst, first, day);
                                                InsertRoutes(forSecond, second, day);
                                                first.UpdatePenalties(day, day + length - 1, false);
                                                second.UpdatePenalties(day, day + length - 1, false);
                                                // MovesTested counts every swap that was fully
                                                // applied and evaluated, whether it is kept or not.
                                                MovesTested += 1;
                                                // A swap is kept only when GrandTotal falls below
                                                // the total taken before the first run was lifted,
                                                // as judged by Tolerance, so a tie is rejected.
                                                if (Tolerance.IsLess(schedule.GrandTotal(), total)) {
                                                    schedule.EvaluatePlaceholder(firstSlots, day, second, true);
                                                    first.UpdateCosts(day, day + length - 1, true);
                                                    second.UpdateCosts(day, day + length - 1, true);
                                                    first.UpdatePenalties(day, day + length - 1, true);
                                                    second.UpdatePenalties(day, day + length - 1, true);
                                                    // Records this swap as the latest improvement and
                                                    // leaves the partner loop. The first employee now
                                                    // holds the partner's run, so the restore below is
                                                    // skipped.
                                                    lastEmployee = first.Index;
                                                    lastDay = day;
                                                    lastLength = length;
                                                    improvements += 1;
                                                    improved = true;
                                                    break;
                                                }
                                                else {
                                                    // Rollback in reverse: the swapped assignments come
                                                    // off, the partner's placeholder delta is
                                                    // subtracted, and the saved costs and penalties are
                                                    // written back. The partner's own slots and routes
                                                    // return and the adapted routes are removed from
                                                    // both. The first employee's run stays out so the
                                                    // next partner can be tried.
                                                    schedule.RemoveAssignments(second, day, firstSlots);
                                                    schedule.RemoveAssignments(first, day, secondSlots);
                                                    schedule.SecondaryPenalty -= secondDelta;
                                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(secondSlots, day, first, true);
                                                    first.Cost = savedFirstCost;
                                                    second.Cost = savedSecondCost;
                                                    schedule.PrimaryPenalty = savedPrimaryPenalty;
                                                    schedule.AddAssignments(second, secondSlots, day);
                                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(secondSlots, day, second, true);
                                                    RemoveRoutes(forSecond, second, day);
                                                    RemoveRoutes(forFirst, first, day);
                                                    InsertRoutes(secondShifts, second, day);
                                                    first.Penalty = savedFirstPenalty;
                                                    second.Penalty = savedSecondPenalty;
                                                    schedule.PrimaryCost = savedPrimaryCost;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // After an accepted swap the next start day is tried at once; the stop
                            // check below is skipped because this position has just improved.
                            if (improved) {
                                continue;
                            }
                            // No partner was accepted, so the first employee's run is put back and
                            // the totals saved before the lift are restored.
                            InsertRoutes(firstShifts, first, day);
                            first.Penalty = firstPenalty;
                            schedule.PrimaryCost = primaryCost;
                            schedule.AddAssignments(first, firstSlots, day);
                            schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(firstSlots, day, first, true);
                            first.Cost = firstCost;
                            schedule.PrimaryPenalty = primaryPenalty;
                            // Reaching the last improving position again without improving means
                            // every run position since then was tried and failed, so the whole
                            // search stops, not only this pass.
                            if (lastEmployee == first.Index && lastLength == length && lastDay == day) {
                                stop = true;
                                break;
                            }
                        }
                        if (stop) {
                            break;
                        }
                        // Progress reporting and the cancel, time and bound checks run after each
                        // run length of each employee, not after each move.
                        ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                        if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                            stop = true;
                            break;
                        }
                        WaitIfPaused();
                    }
                    if (stop) {
                        break;
                    }
                }
                if (stop) {
                    break;
                }
                // iteration is incremented only when Verbose is set, so it counts logged passes
                // only.
                if (Verbose) {
                    iteration += 1;
                    Logger.Log(" " + label + " S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration.ToString() + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            }
            while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), previousTotal));
            if (Verbose) {
                Logger.Log(label + " finished. Total moves tested=" + GetMovesTested());
            }
            return improvements;
        }
        /// <summary>
        /// Tries removing a run of one to five consecutive days of shifts from a single employee,
        /// leaving those days unassigned, and keeps the removal when GrandTotal falls. It uses the
        /// same pass loop, stop marker and checks as TrySwapPairs, and returns the number of runs
        /// removed.
        /// </summary>
        int SearchDropRuns(Schedule2 schedule, double bound, bool report, SearchMode mode, int operatorId) {
            if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                return 0;
            }
            WaitIfPaused();
            int lastEmployee = -1;
            int lastDay = -1;
            int lastLength = -1;
            int iteration = 0;
            int dayCount = schedule.GetProblem().DayCount;
            int improvements = 0;
            EvaluationContext[] employees = GetCandidates(mode, schedule);
            var label = "M" + operatorId;
            double previousTotal;
            bool stop = false;
            do {
                ReportProgress("Stage : Searching for improvements (" + label + ", s=" +
                RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                previousTotal = schedule.GrandTotal();
                for (int i = 0; i < employees.Length; i++) {
                    EvaluationContext employee = employees[i];
                    CheckIncrementalTotal(schedule, false);
                    for (int length = 1; length <= 5; length++) {
                        Sequence[] shifts = new Sequence[length];
                        DaySlot[] slots = new DaySlot[length];
                        for (int day = 0; day < dayCount - length + 1; day++) {
                            bool blocked = false;
                            for (int k = 0; k < length; k++) {
                                // Unlike in TrySwapPairs, a day with a preset FixedShifts entry
                                // also blocks the run, so this operator never drops a day that has
                                // a preset fixed shift.
                                if (employee.Profile.LockedShifts[day + k] != null ||
                                    (employee.Shifts[day + k] != null &&
                                    employee.Shifts[day + k].Mode == CoverMode.Fixed) || employee.Profile.FixedShifts[day + k] != null) {
                                    blocked = true;
                                    break;
                                }
                            }
                            if (blocked) {
                                continue;
                            }
                            for (int k = 0; k < length; k++) {
                                shifts[k] = employee.Shifts[day + k];
                                slots[k] = new DaySlot(new List<int>(employee.SlotLists[day + k]));
                            }
                            // The run must start with a worked day, and for a length above one it
                            // must also end with one; days inside the run may be empty.
                            if (shifts[0] != null) {
                                if (length <= 1 || shifts[length - 1] != null) {
                                    var total = schedule.GrandTotal();
                                    var cost = employee.Cost;
                                    var primaryPenalty = schedule.PrimaryPenalty;
                                    var primaryCost = schedule.PrimaryCost;
                                    var penalty = employee.Penalty;
                                    // The removal is applied before it is judged: assignments,
                                    // placeholder slots and routes are taken out, and then costs
                                    // and penalties for the run's days are updated with false.
                                    schedule.RemoveAssignments(employee, day, slots);
                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(slots, day, employee, true);
                                    RemoveRoutes(shifts, employee, day);
                                    employee.UpdateCosts(day, day + length - 1, false);
                                    employee.UpdatePenalties(day, day + length - 1, false);
                                    MovesTested += 1;
                                    // The removal is kept when the total falls under Tolerance.
                                    // The run's costs and penalties are then updated again with
                                    // true, and this position becomes the stop marker.
                                    if (Tolerance.IsLess(schedule.GrandTotal(), total)) {
                                        employee.UpdateCosts(day, day + length - 1, true);
                                        employee.UpdatePenalties(day, day + length - 1, true);
                                        lastEmployee = employee.Index;
                                        lastDay = day;
                                        lastLength = length;
                                        improvements += 1;
                                    }
                                    else {
                                        // Rejected: routes, penalty, PrimaryCost, assignments,
                                        // placeholder slots, cost and PrimaryPenalty are put back
                                        // using the values saved before the removal.
                                        InsertRoutes(shifts, employee, day);
                                        employee.Penalty = penalty;
                                        schedule.PrimaryCost = primaryCost;
                                        schedule.AddAssignments(employee, slots, day);
                                        schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(slots, day, employee, true);
                                        employee.Cost = cost;
                                        schedule.PrimaryPenalty = primaryPenalty;
                                        // As in TrySwapPairs, coming back to the last accepted
                                        // position without improving ends the whole search.
                                        if (lastEmployee == employee.Index && lastLength == length && lastDay == day) {
                                            stop = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        if (stop) {
                            break;
                        }
                        ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                        if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                            stop = true;
                            break;
                        }
                        WaitIfPaused();
                    }
                    if (stop) {
                        break;
                    }
                }
                if (stop) {
                    break;
                }
                if (this.Verbose) {
                    iteration += 1;
                    Logger.Log(" " + label + " S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration.ToString() + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            }
            while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), previousTotal));
            if (Verbose) {
                Logger.Log(label + " finished. Total moves tested=" + GetMovesTested());
            }
            return improvements;
        }
        /// <summary>
        /// Tries handing a single day's shift from one employee to another who is free that day,
        /// and keeps the transfer when GrandTotal falls. When a plain transfer does not help,
        /// TryShiftBlock is tried on each segment of the adapted shift before that receiver is
        /// given up. Returns the number of accepted transfers.
        /// </summary>
        int SearchReassignMoves(Schedule2 schedule, double bound, bool report, SearchMode mode, int operatorId) {
            if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                return 0;
            }
            WaitIfPaused();
            int lastEmployee = -1;
            int lastDay = -1;
            int iteration = 0;
            int dayCount = schedule.GetProblem().DayCount;
            int improvements = 0;
            EvaluationContext[] employees = GetCandidates(mode, schedule);
            var label = "M" + operatorId;
            double previousTotal;
            bool stop = false;
            do {
                ReportProgress("Stage : Searching for improvements (" + label + ", s=" +
                RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                previousTotal = schedule.GrandTotal();
                for (int i = 0; i < employees.Length; i++) {
                    EvaluationContext employee = employees[i];
                    CheckIncrementalTotal(schedule, false);
                    Sequence[] moved = new Sequence[1];
                    DaySlot[] slots = new DaySlot[1];
                    for (int day = 0; day < dayCount; day++) {
                        Sequence shift = employee.Shifts[day];
                        // Only days with a shift that is neither locked nor preset fixed in the
                        // giver's profile are moved; the shift's Mode is not checked here.
                        if (shift != null && employee.Profile.LockedShifts[day] == null && employee.Profile.FixedShifts[day] == null) {
                            moved[0] = shift;
                            slots[0] = new DaySlot(new List<int>(employee.SlotLists[day]));
                            double total = schedule.GrandTotal();
                            double cost = employee.Cost;
                            double primaryPenalty = schedule.PrimaryPenalty;
                            double primaryCost = schedule.PrimaryCost;
                            double penalty = employee.Penalty;
                            // The route is removed first, and only the giver's penalty for the day
                            // is updated with false, as a screen before any slot assignments
                            // change.
                            RemoveRoutes(moved, employee, day);
                            employee.UpdatePenalties(day, day, false);
                            // If losing the shift raises the giver's penalty beyond Tolerance, the
                            // move is dropped at once: the route goes back and penalty and
                            // PrimaryCost are restored. This path does not check the stop marker.
                            if (Tolerance.IsGreater(employee.Penalty, penalty)) {
                                InsertRoutes(moved, employee, day);
                                employee.Penalty = penalty;
                                schedule.PrimaryCost = primaryCost;
                            }
                            else {
                                // Past the screen, the giver's slot assignments and costs for the
                                // day are removed as well.
                                schedule.RemoveAssignments(employee, day, slots);
                                schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(slots, day, employee, true);
                                employee.UpdateCosts(day, day, false);
                                bool improved = false;
                                // Every other employee is a possible receiver, in array order, but
                                // only one who has no shift on this day.
                                for (int j = 0; j < employees.Length; j++) {
                                    if (j != i) {
                                        EvaluationContext other = employees[j];
                                        if (other.Shifts[day] == null) {
                                            // AdaptShifts gives the receiver's version of the
                                            // moved shift, built with the giver's contract tasks;
                                            // null skips this receiver.
                                            var adapted = other.AdaptShifts(day, moved, employee, TasksByEmployee[employee.Profile.ContractIndex], EnforceSpacing, HasUnassignable);
                                            if (adapted != null) {
                                                // The receiver's side is applied with true updates.
                                                // On rejection it is undone by removing the slots
                                                // and routes again and updating with true once more,
                                                // rather than by restoring saved values.
                                                schedule.AddAssignments(other, slots, day);
                                                schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(slots, day, other, true);
                                                other.UpdateCosts(day, day, true);
                                                InsertRoutes(adapted, other, day);
                                                other.UpdatePenalties(day, day, true);
                                                MovesTested += 1;
                                                // The comparison is against the total taken before
                                                // the giver's route was removed, so the transfer
                                                // must beat the schedule as it stood with the giver
                                                // still working.
                                                if (Tolerance.IsLess(schedule.GrandTotal(), total)) {
                                                    employee.UpdateCosts(day, day, true);
                                                    employee.UpdatePenalties(day, day, true);
                                                    lastEmployee = employee.Index;
                                                    lastDay = day;
                                                    improvements += 1;
                                                    improved = true;
                                                    break;
                                                }
                                                else {
                                                    // Before this receiver is rejected, TryShiftBlock is
                                                    // tried on each segment of the first adapted shift,
                                                    // within Limits built from the receiver and that
                                                    // shift. The first segment for which it returns true
                                                    // counts as an accepted transfer.
                                                    var adaptedShift = adapted[0];
                                                    Limits limits = new Limits(other, adaptedShift);
                                                    for (int k = 0; k < adaptedShift.Segments.Count; k++) {
                                                        if (TryShiftBlock(schedule, adaptedShift, k, other, total, limits, 16, 16, 8, 8)) {
                                                            employee.UpdateCosts(day, day, true);
                                                            employee.UpdatePenalties(day, day, true);
                                                            lastEmployee = employee.Index;
                                                            lastDay = day;
                                                            improvements += 1;
                                                            improved = true;
                                                            break;
                                                        }
                                                    }
                                                    // Leaves the receiver loop when a segment shift
                                                    // succeeded.
                                                    if (improved) {
                                                        break;
                                                    }
                                                    // Neither the plain transfer nor any segment shift
                                                    // helped, so the receiver's slots, placeholder cost,
                                                    // routes and penalties for the day are taken away
                                                    // again.
                                                    schedule.RemoveAssignments(other, day, slots);
                                                    schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(slots, day, other, true);
                                                    other.UpdateCosts(day, day, true);
                                                    RemoveRoutes(adapted, other, day);
                                                    other.UpdatePenalties(day, day, true);
                                                }
                                            }
                                        }
                                    }
                                }
                                // After a successful transfer the next day is tried, and the
                                // giver's day now stays empty.
                                if (improved) {
                                    continue;
                                }
                                // No receiver lowered the total, so the giver gets the shift back
                                // and the values saved before removal are restored; the stop
                                // marker check follows.
                                InsertRoutes(moved, employee, day);
                                employee.Penalty = penalty;
                                schedule.PrimaryCost = primaryCost;
                                schedule.AddAssignments(employee, slots, day);
                                schedule.SecondaryPenalty += schedule.EvaluatePlaceholder(slots, day, employee, true);
                                employee.Cost = cost;
                                schedule.PrimaryPenalty = primaryPenalty;
                                if (lastEmployee == employee.Index && lastDay == day) {
                                    stop = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (stop) {
                        break;
                    }
                    ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                    if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                        stop = true;
                        break;
                    }
                    WaitIfPaused();
                }
                if (stop) {
                    break;
                }
                if (Verbose) {
                    iteration += 1;
                    Logger.Log(" " + label + " S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration.ToString() + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            }
            while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), previousTotal));
            if (Verbose) {
                Logger.Log(label + " finished. ImproveMoves=" + improvements + " Total moves tested=" + GetMovesTested());
            }
            return improvements;
        }
        /// <summary>
        /// Tries replacing an employee's current shift with the preset fixed shift from the profile
        /// on days that have one. If that alone does not lower GrandTotal, it also tries handing
        /// the displaced shift to another employee. Runs only when HasLinks is set, and returns the
        /// number of accepted moves.
        /// </summary>
        int SearchFixedSwaps(Schedule2 schedule, double bound, bool report, SearchMode mode, int operatorId) {
            if (!HasLinks) {
                return 0;
            }
            if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                return 0;
            }
            WaitIfPaused();
            int lastEmployee = -1;
            int lastDay = -1;
            int iteration = 0;
            int dayCount = schedule.GetProblem().DayCount;
            int improvements = 0;
            EvaluationContext[] employees = GetCandidates(mode, schedule);
            var label = "M" + operatorId;
            double previousTotal;
            bool stop = false;
            do {
                ReportProgress("Stage : Searching for improvements (" + label + ", s=" +
                RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                previousTotal = schedule.GrandTotal();
                for (int i = 0; i < employees.Length; i++) {
                    EvaluationContext employee = employees[i];
                    CheckIncrementalTotal(schedule, false);
                    Sequence[] moved = new Sequence[1];
                    for (int day = 0; day < dayCount; day++) {
                        // Candidate days have no locked shift but do have a preset fixed shift,
                        // and the current shift must exist and not already be in Fixed mode.
                        if (employee.Profile.LockedShifts[day] == null && employee.Profile.FixedShifts[day] != null) {
                            Sequence current = employee.Shifts[day];
                            if (current != null && current.Mode != CoverMode.Fixed) {
                                moved[0] = current;
                                double total = schedule.GrandTotal();
                                double primaryCost = schedule.PrimaryCost;
                                double penalty = employee.Penalty;
                                // The current route is removed before CanAssign is asked about the
                                // replacement.
                                RemoveRoute(current, employee, true);
                                Sequence fixedShift = employee.Profile.FixedShifts[day];
                                // A locked preset shift is cloned, so the profile's own instance
                                // is not inserted, while an unlocked one is inserted as is. A
                                // locked replacement then has its breaks refitted segment by
                                // segment, with keep set.
                                Sequence replacement = fixedShift.IsLocked ? fixedShift.Clone() : fixedShift;
                                if (CanAssign(employee, day, replacement)) {
                                    InsertRoute(replacement, employee, true);
                                    if (replacement.IsLocked) {
                                        foreach (var segment in replacement.Segments) {
                                            FitBreaks(employee, replacement, segment, true, false);
                                        }
                                    }
                                    employee.UpdatePenalties(day, day, false);
                                    // The replacement alone is kept if it lowers GrandTotal, and
                                    // penalties for the day are then updated with true.
                                    if (Tolerance.IsLess(schedule.GrandTotal(), total)) {
                                        employee.UpdatePenalties(day, day, true);
                                        lastEmployee = employee.Index;
                                        lastDay = day;
                                        improvements += 1;
                                    }
                                    else {
                                        // Otherwise the displaced shift is offered to every other
                                        // employee whose day is not locked and who has either no
                                        // shift or a Fixed-mode shift. A receiver's existing shift
                                        // is removed for the trial and reinserted on rejection.
                                        bool improved = false;
                                        for (int j = 0; j < employees.Length; j++) {
                                            if (j != i) {
                                                EvaluationContext other = employees[j];
                                                if (other.Profile.LockedShifts[day] == null) {
                                                    var otherShift = other.Shifts[day];
                                                    if (otherShift == null || otherShift.Mode == CoverMode.Fixed) {
                                                        var adapted = other.AdaptShifts(day, moved, employee, TasksByEmployee[employee.Profile.ContractIndex], EnforceSpacing, HasUnassignable);
                                                        if (adapted != null) {
                                                            if (otherShift != null) {
                                                                RemoveRoute(otherShift, other, true);
                                                            }
                                                            var adaptedShift = adapted[0];
                                                            InsertRoute(adaptedShift, other, true);
                                                            var otherPrimaryCost = schedule.PrimaryCost;
                                                            var otherPenalty = other.Penalty;
                                                            other.UpdatePenalties(day, day, false);
                                                            MovesTested += 1;
                                                            // The pair of changes, the replacement for this
                                                            // employee and the adapted shift for the receiver,
                                                            // is kept only if together they lower GrandTotal
                                                            // below the total before any change.
                                                            if (Tolerance.IsLess(schedule.GrandTotal(), total)) {
                                                                employee.UpdatePenalties(day, day, true);
                                                                other.UpdatePenalties(day, day, true);
                                                                lastEmployee = employee.Index;
                                                                lastDay = day;
                                                                improvements += 1;
                                                                improved = true;
                                                                break;
                                                            }
                                                            else {
                                                                RemoveRoute(adaptedShift, other, true);
                                                                if (otherShift != null) {
                                                                    InsertRoute(otherShift, other, true);
                                                                }
                                                                // The receiver's penalty and PrimaryCost return to
                                                                // the values saved after its shift was exchanged but
                                                                // before its penalty update.
                                                                other.Penalty = otherPenalty;
                                                                schedule.PrimaryCost = otherPrimaryCost;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        if (improved) {
                                            continue;
                                        }
                                        // No receiver helped, so the replacement comes out, the
                                        // original shift goes back, and the employee's penalty and
                                        // PrimaryCost return to their values from before the move.
                                        RemoveRoute(replacement, employee, true);
                                        InsertRoute(current, employee, true);
                                        employee.Penalty = penalty;
                                        schedule.PrimaryCost = primaryCost;
                                        if (lastEmployee == employee.Index && lastDay == day) {
                                            stop = true;
                                            break;
                                        }
                                    }
                                }
                                else {
                                    // CanAssign refused the replacement, so only the original
                                    // route is reinserted. No penalties were updated on this path,
                                    // and the stop marker is not checked.
                                    InsertRoute(current, employee, true);
                                }
                            }
                        }
                    }
                    if (stop) {
                        break;
                    }
                    ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                    if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                        stop = true;
                        break;
                    }
                    WaitIfPaused();
                }
                if (stop) {
                    break;
                }
                if (Verbose) {
                    iteration += 1;
                    Logger.Log(" " + label + " S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration.ToString() + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            }
            while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), previousTotal));
            if (Verbose) {
                Logger.Log(label + " finished. Total moves tested=" + GetMovesTested());
            }
            return improvements;
        }
        /// <summary>
        /// Only runs when a shift is locked. Replaces a locked Primary or Fixed shift with a
        /// fresh clone of its profile template (the locked shift first, otherwise the preset fixed
        /// shift) with breaks refitted, and keeps it when CostTotal falls.
        /// </summary>
        int SearchFlipMoves(Schedule2 schedule, double bound, bool report, SearchMode mode, int operatorId) {
            // Returns 0 at once when there are no locked shifts.
            if (!HasLockedShifts) {
                return 0;
            }
            if (Cancelled || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                return 0;
            }
            WaitIfPaused();
            int improvements = 0;
            var label = "M" + operatorId;
            bool stop = false;
            int lastEmployee = -1;
            int lastDay = -1;
            int iteration = 0;
            int dayCount = schedule.GetProblem().DayCount;
            EvaluationContext[] employees = GetCandidates(mode, schedule);
            double previousTotal;
            do {
                ReportProgress("Stage : Searching for improvements (" + label + ", s=" +
                RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                previousTotal = schedule.GrandTotal();
                for (int i = 0; i < employees.Length; i++) {
                    EvaluationContext employee = employees[i];
                    CheckIncrementalTotal(schedule, false);
                    for (int day = 0; day < dayCount; day++) {
                        // improved is reset for each day. The stop marker below is checked for
                        // every day that did not improve, including days with no shift or with an
                        // unlocked one.
                        bool improved = false;
                        Sequence current = employee.Shifts[day];
                        if (current != null) {
                            if (current.Mode == CoverMode.Primary || current.Mode == CoverMode.Fixed) {
                                if (current.IsLocked) {
                                    Sequence original = null;
                                    // The template comes from the profile's LockedShifts entry if
                                    // present, otherwise from FixedShifts. When neither exists, a
                                    // warning is logged and the day is left as is.
                                    if (employee.Profile.LockedShifts[day] != null) {
                                        original = employee.Profile.LockedShifts[day].Clone();
                                    }
                                    else {
                                        if (employee.Profile.FixedShifts[day] != null) {
                                            original = employee.Profile.FixedShifts[day].Clone();
                                        }
                                        else {
                                            Logger.Log("Warning: Assigned fixed shift not found in original array.");
                                        }
                                    }
                                    if (original != null) {
                                        // Acceptance here compares CostTotal, while the pass loop
                                        // below still repeats on GrandTotal.
                                        var cost = schedule.CostTotal();
                                        // Routes are exchanged with false, and breaks on the clone
                                        // are refitted and kept. Penalties for the day are updated
                                        // with true both when trying and when undoing, so the
                                        // rollback recomputes values instead of restoring saved
                                        // ones.
                                        RemoveRoute(current, employee, false);
                                        InsertRoute(original, employee, false);
                                        foreach (var segment in original.Segments) {
                                            FitBreaks(employee, original, segment, true, false);
                                        }
                                        employee.UpdatePenalties(day, day, true);
                                        if (Tolerance.IsLess(schedule.CostTotal(), cost)) {
                                            improved = true;
                                        }
                                        else {
                                            RemoveRoute(original, employee, false);
                                            InsertRoute(current, employee, false);
                                            employee.UpdatePenalties(day, day, true);
                                        }
                                    }
                                }
                            }
                        }
                        if (improved) {
                            lastEmployee = employee.Index;
                            lastDay = day;
                            improvements += 1;
                        }
                        else {
                            {
                                if (lastEmployee == employee.Index && lastDay == day) {
                                    stop = true;
                                    break;
                                }
                            }
                        }
                    }
                    ReportProgress("Stage : Searching for improvements (" + label + ", s=" + RunCount + ", h=" + HeuristicLevel + ")", schedule, report);
                    // stop is part of this test so that leaving the day loop also leaves the
                    // employee loop; in this operator the cancel, time and bound checks run once
                    // per employee.
                    if (Cancelled | stop || IsTimeUp() || IsWithinBounds(schedule, bound)) {
                        stop = true;
                        break;
                    }
                    WaitIfPaused();
                }
                if (stop) {
                    break;
                }
                // Unlike in the other operators, iteration counts every pass, whether it is logged
                // or not.
                iteration += 1;
                if (Verbose) {
                    Logger.Log(" " + label + " S=" + RunCount + " H=" + HeuristicLevel + " Iter " + iteration.ToString() + ": Pen=" + schedule.GrandTotal().ToString("G", ScheduleXmlLoader.Culture) + " TR.E-Pen=" + schedule.PrimaryCost.ToString("G", ScheduleXmlLoader.Culture) + " TR.V-Pen=" + schedule.SecondaryCost.ToString("G", ScheduleXmlLoader.Culture));
                }
            }
            while (!Tolerance.IsGreaterOrEqual(schedule.GrandTotal(), previousTotal));
            if (Verbose) {
                Logger.Log(label + " finished. Total moves tested=" + GetMovesTested());
            }
            return improvements;
        }
        /// <summary>
        /// Places a block of length slots at start, holding one assignment of taskId, as segment
        /// position of sequence, and returns it if every check passes, or null otherwise. With
        /// applySlots the segment and slot values are written directly and SecondaryCost is
        /// updated; without it ApplyRearrangement places the block. With withBreaks, breaks are
        /// fitted before the bound, adjacency and slot-rule checks; without it, after them.
        /// </summary>
        Block TryAddAssignment(EvaluationContext employee, int length, int start, int taskId, Sequence sequence, int position, bool withBreaks, bool scoreExtension, int extensionLimit, bool checkBound, double bound, Schedule2 schedule,
        bool strict, bool checkAdjacent, bool applySlots) {
            // Availability is checked up front only for profiles without slot rules; profiles with
            // slot rules go through CheckSlotRules, AllowsBlock and the accept calls further down.
            if (!employee.Profile.HasSlotRules() && !employee.Profile.IsAvailable(start, length, sequence.Day)) {
                return null;
            }
            int day = sequence.Day;
            var owner = employee.GetSchedule();
            var block = new Block(start, length, 0);
            block.Add(new Assignment(taskId, length));
            // With applySlots the change is made in place and its cost is added now; the same
            // three effects are reversed at the end if any check fails.
            if (applySlots) {
                sequence.SetSegment(position, block);
                employee.FillSlots(taskId, length, start, day);
                owner.SecondaryCost += owner.EvaluateShift(taskId, length, start, employee, day, true);
            }
            else {
                // Without applySlots, nothing is reversed here on failure; the block is only not
                // returned.
                ApplyRearrangement(sequence, position, block, employee);
            }
            // MovesTested is incremented for every placed block, before any check can reject it.
            MovesTested += 1;
            if (withBreaks) {
                // Breaks are fitted first with keep set, so the break slots stay in place for the
                // later checks.
                if (FitBreaks(employee, sequence, block, true, false).IsFeasible) {
                    bool rejected = false;
                    // Bound check: penalties are updated with false only so GrandTotal can be
                    // read, and then Penalty and PrimaryCost are written back. The remainder is
                    // total minus SecondaryCost minus this day's ComputeTotalPenalty. For a total
                    // of 120, SecondaryCost 30 and day penalty 15 the remainder is 75, so a bound
                    // of 70 rejects the block.
                    if (checkBound) {
                        var penalty = employee.Penalty;
                        var primaryCost = owner.PrimaryCost;
                        employee.UpdatePenalties(day, day, false);
                        var total = schedule.GrandTotal();
                        employee.Penalty = penalty;
                        owner.PrimaryCost = primaryCost;
                        var secondaryCost = owner.SecondaryCost;
                        var remainder = total - secondaryCost;
                        var dayPenalty = ComputeTotalPenalty(employee, day);
                        if (Tolerance.IsGreaterOrEqual(remainder - dayPenalty, bound)) {
                            rejected = true;
                        }
                    }
                    if (!rejected) {
                        // checkAdjacent and scoreExtension are alternatives: adjacent segments are
                        // checked when requested; otherwise ScoreRightExtension runs when
                        // scoreExtension is set, and its result does not reject the block.
                        if (checkAdjacent) {
                            if (!CheckAdjacent(position, strict, employee, block, day, true, true).IsFeasible) {
                                rejected = true;
                            }
                        }
                        else {
                            if (scoreExtension) {
                                ScoreRightExtension(employee, day, block, extensionLimit, sequence, true);
                            }
                        }
                    }
                    // Slot rules are checked only when the profile has them. AllowsBlock,
                    // AcceptsAt, Accepts and ShiftPattern.CanAssign against BreakTaskId must then
                    // all agree; the last of these is made only on this break-first path.
                    if (!rejected && (employee.Profile.GetSlotRules() == null || CheckSlotRules(employee, position, sequence, block, true, true).IsFeasible)) {
                        if (employee.Profile.HasSlotRules()) {
                            if (employee.Profile.AllowsBlock(sequence.Day, block, sequence)) {
                                if (employee.AcceptsAt(sequence.Day, sequence)) {
                                    if (employee.Accepts(sequence)) {
                                        if (ShiftPattern.CanAssign(employee, day, block, BreakTaskId, false, false)) {
                                            return block;
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            return block;
                        }
                    }
                }
            }
            else {
                bool rejected = false;
                // This is the same bound check as above, but because breaks are not yet fitted,
                // the day's direct and link penalties are also subtracted. With total 120,
                // SecondaryCost 30, day penalty 15 and 10 of direct plus link penalty, 65 stays
                // under a bound of 70, so the block passes.
                if (checkBound) {
                    var penalty = employee.Penalty;
                    var primaryCost = owner.PrimaryCost;
                    employee.UpdatePenalties(day, day, false);
                    var total = schedule.GrandTotal();
                    employee.Penalty = penalty;
                    owner.PrimaryCost = primaryCost;
                    var secondaryCost = owner.SecondaryCost;
                    var remainder = total - secondaryCost;
                    var dayPenalty = ComputeTotalPenalty(employee, day);
                    var reduced = remainder - dayPenalty;
                    var extraPenalty = ComputeDirectPenalty(employee, day) + ComputeLinkPenalty(employee, day);
                    if (Tolerance.IsGreaterOrEqual(reduced - extraPenalty, bound)) {
                        rejected = true;
                    }
                }
                if (!rejected) {
                    if (checkAdjacent) {
                        if (!CheckAdjacent(position, strict, employee, block, day, true, false).IsFeasible) {
                            rejected = true;
                        }
                    }
                    else {
                        if (scoreExtension) {
                            ScoreRightExtension(employee, day, block, extensionLimit, sequence, false);
                        }
                    }
                }
                // Breaks are fitted only after the bound and adjacency checks pass, and a failed
                // fit rejects the block.
                if (!rejected && FitBreaks(employee, sequence, block, true, false).IsFeasible) {
                    if (employee.Profile.GetSlotRules() == null || CheckSlotRules(employee, position, sequence, block, true, true).IsFeasible) {
                        if (employee.Profile.HasSlotRules()) {
                            if (employee.Profile.AllowsBlock(sequence.Day, block, sequence)) {
                                if (employee.AcceptsAt(sequence.Day, sequence)) {
                                    if (employee.Accepts(sequence)) {
                                        return block;
                                    }
                                }
                            }
                        }
                        else {
                            return block;
                        }
                    }
                }
            }
            // Every rejection reaches this point. With applySlots the block's slots are cleared,
            // their cost is re-evaluated and the segment is set to null.
            if (applySlots) {
                employee.ClearSlots(block.Start, block.Length, day);
                owner.SecondaryCost += owner.EvaluateTaskList(block.Items, block.Start, employee, day, true);
                sequence.SetSegment(position, null);
            }
            return null;
        }
        /// <summary>
        /// Chooses a break pattern for the day and a position for each of its break segments around
        /// block, writes BreakTaskId into those slots, and returns whether the fit is feasible
        /// together with a cost delta. keep leaves the breaks in place; without it the slots,
        /// pattern and items are restored afterwards. The delta is computed only when measure is
        /// set.
        /// </summary>
        MoveResult FitBreaks(EvaluationContext employee, Sequence sequence, Block block, bool keep, bool measure) {
            // With no sequence, no break definition or no patterns for the day there is nothing to
            // fit, and the result is feasible with zero delta.
            if (sequence == null) {
                return new MoveResult(true, 0);
            }
            var breaks = employee.Profile.GetBreaks();
            if (breaks == null) {
                return new MoveResult(true, 0);
            }
            int day = sequence.Day;
            var patterns = breaks.BreaksForDay(day);
            if (patterns == null || patterns.Length == 0) {
                return new MoveResult(true, 0);
            }
            var owner = employee.GetSchedule();
            // initialCost and initialPenalty are the baselines for the returned delta; initialCost
            // also feeds ScoreBreakPattern.
            var initialCost = owner.SecondaryCost;
            double initialPenalty = 0;
            if (measure) {
                initialPenalty = ComputeLinkPenalty(employee, day) + ComputeTotalPenalty(employee, day);
            }
            // With slot rules the window is widened by the profile's padding around the block; for
            // a block at 40 of length 32 with padding 2 before and 3 after, the window starts at
            // 38, is 37 long and ends at 74. Without slot rules the window is the block itself.
            int paddingBefore = 0;
            int paddingAfter = 0;
            if (employee.Profile.HasSlotRules()) {
                bool notPrimary = sequence.Mode != CoverMode.Primary;
                paddingBefore = employee.Profile.PaddingBefore(block, notPrimary);
                paddingAfter = employee.Profile.PaddingAfter(block, notPrimary);
            }
            int blockStart = block.Start;
            int windowStart = block.Start - paddingBefore;
            int windowLength = block.Length + paddingBefore + paddingAfter;
            int windowEnd = windowStart + windowLength - 1;
            double bestScore = 0d;
            var options = new List<FitOption>();
            var windowSlot = employee.GetSchedule().GetProblem().GetSlot(windowStart, windowLength, day);
            // Only patterns that Fits accepts for the window are tried; if none fit, the call ends
            // as feasible without placing breaks.
            var fitting = new List<ShiftPattern>(patterns.Length);
            for (int p = 0; p < patterns.Length; p++) {
                var candidate = patterns[p];
                if (candidate.Fits(windowStart, windowEnd, windowLength, day, windowSlot)) {
                    fitting.Add(candidate);
                }
            }
            // The shared basePenalty for ScoreBreakPattern is computed only when there is a choice
            // between patterns.
            double basePenalty = 0d;
            if (fitting.Count > 1) {
                basePenalty = ComputeLinkPenalty(employee, day) + ComputeTotalPenalty(employee, day) + ComputeDirectPenalty(employee, day);
            }
            for (int p = 0; p < fitting.Count; p++) {
                var pattern = fitting[p];
                // The segments of a pattern are placed left to right. cursor is the slot after the
                // previous break, starting at windowStart, and each segment's MinStartSlot and
                // MaxStartSlot are offsets from it.
                int cursor = windowStart;
                double score = 0d;
                int[] positions = new int[pattern.Segments.Length];
                bool fitted = true;
                for (int s = 0; s < pattern.Segments.Length; s++) {
                    var segment = pattern.Segments[s];
                    int slots = segment.Slots;
                    int earliest = segment.MinStartSlot + cursor;
                    int latest = segment.MaxStartSlot + cursor;
                    // minRest and maxRest are the fewest and most slots this segment and all later
                    // ones still need, each counting its Slots plus its end offset. They cap
                    // latest so the remaining breaks fit before windowEnd, and raise earliest.
                    // Example: windowEnd 74 and a 2-slot segment with MinEndSlot 10, followed by a
                    // 3-slot segment with MinEndSlot 5, give minRest 20, so latest is at most 55.
                    int minRest = slots + segment.MinEndSlot;
                    int maxRest = slots + segment.MaxEndSlot;
                    for (int t = pattern.Segments.Length - 1; t > s; t--) {
                        var next = pattern.Segments[t];
                        minRest += next.MinEndSlot + next.Slots;
                        maxRest += next.MaxEndSlot + next.Slots;
                    }
                    int latestByRest = windowEnd - minRest + 1;
                    if (latest > latestByRest) {
                        latest = latestByRest;
                    }
                    int earliestByRest = windowEnd - maxRest + 1;
                    if (earliest < earliestByRest) {
                        earliest = earliestByRest;
                    }
                    // The segment's per-day LatestStarts and EarliestStarts narrow the range
                    // further.
                    if (segment.LatestStarts[day] < latest) {
                        latest = segment.LatestStarts[day];
                    }
                    if (segment.EarliestStarts[day] > earliest) {
                        earliest = segment.EarliestStarts[day];
                    }
                    // With slot rules the break must lie strictly inside the block, starting at
                    // least one slot after the block's start and ending at least one slot before
                    // its end. For a block at 40 of length 32 and a 2-slot break, starts run from
                    // 41 to 69.
                    if (employee.Profile.HasSlotRules()) {
                        int lastStart = (block.Start + block.Length) - (slots + 1);
                        if (earliest < block.Start + 1) {
                            earliest = block.Start + 1;
                        }
                        if (latest > lastStart) {
                            latest = lastStart;
                        }
                    }
                    // PickBestPosition chooses the start within the narrowed range, and a null
                    // result drops the whole pattern.
                    var span = PickBestPosition(employee, earliest, latest, slots, day);
                    if (span != null) {
                        // The next segment is measured from the slot right after this break, and
                        // each position's cost is summed into score.
                        cursor = span.Position + slots;
                        score += span.Cost;
                        positions[s] = span.Position;
                    }
                    else {
                        if (WarnOnBreakFailure) {
                            Logger.Log("Warning: Could not fit break (1).");
                        }
                        fitted = false;
                        break;
                    }
                }
                if (!fitted) {
                    continue;
                }
                // With a single fitting pattern the summed position costs stand; with several,
                // ScoreBreakPattern's result replaces them.
                if (fitting.Count > 1) {
                    score = ScoreBreakPattern(employee, sequence, block, pattern, positions, basePenalty, initialCost, blockStart);
                }
                // options keeps every pattern scoring within Tolerance of the best so far. A
                // strictly lower score clears the list first, so options that tied with the old
                // best are discarded.
                if (options.Count == 0 || Tolerance.IsLessOrEqual(score, bestScore)) {
                    if (options.Count == 0 || score < bestScore) {
                        options.Clear();
                        bestScore = score;
                    }
                    int[] copy = new int[positions.Length];
                    for (int x = 0; x < positions.Length; x++) {
                        copy[x] = positions[x];
                    }
                    options.Add(new FitOption(pattern, copy, score));
                }
            }
            if (options.Count != 0) {
                // Ties among the kept options are broken at random.
                int choice = options.Count == 1 ? 0 : random.Next(options.Count);
                var chosen = options[choice];
                var chosenPattern = chosen.Pattern;
                var chosenPositions = chosen.Positions;
                var previousPattern = block.Pattern;
                block.Pattern = chosenPattern;
                List<Assignment> savedItems = null;
                int[] savedValues = null;
                // Without keep, the block's items and the slot values under the breaks are saved,
                // indexed from blockStart, so they can be written back after measuring.
                if (!keep) {
                    savedValues = new int[block.Length];
                    savedItems = block.CopyItems();
                }
                for (int s = 0; s < chosenPattern.Segments.Length; s++) {
                    int slots = chosenPattern.Segments[s].Slots;
                    int start = chosenPositions[s];
                    int[] values = new int[slots];
                    for (int x = 0; x < values.Length; x++) {
                        int index = start + x;
                        int value = employee.SlotValues[index];
                        if (!keep) {
                            savedValues[index - blockStart] = value;
                        }
                        values[x] = value;
                    }
                    // Each break range is cleared and re-evaluated, then filled with BreakTaskId,
                    // keeping SecondaryCost in step with every slot change.
                    employee.ClearSlots(start, slots, day);
                    owner.SecondaryCost += owner.EvaluateSequence(values, start, employee, day, true);
                    employee.FillSlots(BreakTaskId, slots, start, day);
                    owner.SecondaryCost += owner.EvaluateShift(BreakTaskId, slots, start, employee, day, true);
                }
                block.Apply(employee.SlotValues, block.Start, block.Start + block.Length, BreakTaskId);
                double delta = 0d;
                // delta is the change in SecondaryCost plus the change in link and total penalty
                // for the day, measured while the breaks are in place.
                if (measure) {
                    double penalty = ComputeLinkPenalty(employee, day) + ComputeTotalPenalty(employee, day);
                    delta = owner.SecondaryCost - initialCost + (penalty - initialPenalty);
                }
                // Without keep, the break slots are cleared and their cost is taken back, then the
                // saved values and their cost are restored, the previous pattern is set back and
                // the saved items are reassigned.
                if (!keep) {
                    block.Pattern = previousPattern;
                    for (int s = 0; s < chosenPattern.Segments.Length; s++) {
                        int slots = chosenPattern.Segments[s].Slots;
                        int start = chosenPositions[s];
                        int[] values = new int[slots];
                        for (int x = 0; x < values.Length; x++) {
                            int index = start + x;
                            int value = savedValues[index - blockStart];
                            values[x] = value;
                        }
                        employee.ClearSlots(start, slots, day);
                        owner.SecondaryCost += owner.EvaluateShift(BreakTaskId, slots, start, employee, day, true);
                        employee.SetSlots(values, start, day);
                        owner.SecondaryCost += owner.EvaluateSequence(values, start, employee, day, true);
                    }
                    block.Items = savedItems;
                }
                // Any placed option makes the result feasible; delta is 0 unless measure was set.
                return new MoveResult(true, delta);
            }
            else {
                if (WarnOnBreakFailure) {
                    Logger.Log("Warning: (2) Could not fit break. (Shift Length=" +
                    windowLength + ").");
                }
                // When patterns fitted the window but none could be placed, the result is
                // infeasible; when no pattern fitted at all, it is feasible with zero delta.
                if (fitting.Count > 0) {
                    return new MoveResult(false, 0d);
                }
                else {
                    return new MoveResult(true, 0d);
                }
            }
        }
    }
}
