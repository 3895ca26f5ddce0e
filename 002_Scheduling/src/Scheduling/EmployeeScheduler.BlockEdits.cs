using System.Collections.Generic;
using ConstraintModel;

namespace Scheduling
{
    public partial class EmployeeScheduler : IOptimizer, ISolver
    {
        /// <summary>
        /// Scores the block under the given pattern without keeping it: each new segment is
        /// written, the penalties are read, and then every change is undone in the reverse order
        /// before returning.
        /// </summary>
        private double ScoreBreakPattern(EvaluationContext employee, Sequence sequence, Block block, ShiftPattern pattern, int[] positions, double basePenalty, double baseCost, int blockStart)
        {
            int day = sequence.Day;
            Schedule2 schedule = employee.A();
            ShiftPattern previousPattern = block.Wh;
            block.Wh = pattern;

            // savedValues is indexed from blockStart, so every positions[i] + TC - 1 must fall inside
            // [blockStart, blockStart + block.Wi) or the saved values would be written outside the
            // array.
            int[] savedValues = new int[block.Wi];
            List<Assignment> savedParts = block.b();

            for (int i = 0; i < pattern.Segments.Length; i++)
            {
                int numShift = pattern.Segments[i].TC;
                int pos = positions[i];
                int[] values = new int[numShift];
                for (int j = 0; j < values.Length; j++)
                {
                    int index = pos + j;
                    int value = employee.VU[index];
                    savedValues[index - blockStart] = value;
                    values[j] = value;
                }
                employee.A(pos, numShift, day);
                schedule.SecondaryCost += schedule.EvaluateSequence(values, pos, employee, day, true);

                employee.A(BreakTaskId, numShift, pos, day);
                schedule.SecondaryCost += schedule.EvaluateShift(BreakTaskId, numShift, pos, employee, day, true);
            }
            block.A(employee.VU, block.WI, block.WI + block.Wi, BreakTaskId);

            // The difference is taken against the caller's basePenalty and baseCost, so both must have
            // been measured on this same employee and offset just before the call.
            double penalty = ComputeLinkPenalty(employee, day) + ComputeTotalPenalty(employee, day) + ComputeDirectPenalty(employee, day);
            double delta = schedule.SecondaryCost - baseCost + (penalty - basePenalty);

            // Restoring reverses the two writes per segment: the BreakTaskId run is removed and
            // then the saved shifts are put back.
            block.Wh = previousPattern;
            for (int i = 0; i < pattern.Segments.Length; i++)
            {
                int numShift = pattern.Segments[i].TC;
                int pos = positions[i];
                int[] values = new int[numShift];
                for (int j = 0; j < values.Length; j++)
                {
                    int index = pos + j;
                    int saved = savedValues[index - blockStart];
                    values[j] = saved;
                }
                employee.A(pos, numShift, day);
                schedule.SecondaryCost += schedule.EvaluateShift(BreakTaskId, numShift, pos, employee, day, true);

                employee.A(values, pos, day);
                schedule.SecondaryCost += schedule.EvaluateSequence(values, pos, employee, day, true);
            }
            // The assignment list is put back from the copy taken before block.A rebuilt it from
            // VU.
            block.WH = savedParts;
            return delta;
        }


        private FitSpan PickBestPosition(EvaluationContext employee, int earliest, int latest, int breakLength, int day)
        {
            int nPossibilities = latest + breakLength - earliest;
            // Fewer possible positions than leave slots means the window is too short to slide the
            // leaves through, so no position is offered and the schedule is left untouched.
            if (nPossibilities < breakLength) { return null; }

            Schedule2 schedule = employee.A();

            // The shifts array holds every value from earliest onward; slot k of it is the original
            // value at earliest + k, and it drives both sliding the leaves and restoring the tail.
            int[] shifts = new int[nPossibilities];
            for (int i = 0; i < shifts.Length; i++)
            {
                shifts[i] = employee.VU[earliest + i];
            }
            int[] savedValues = new int[breakLength];
            for (int j = 0; j < savedValues.Length; j++)
            {
                savedValues[j] = employee.VU[earliest + j];
            }

            // Places the leave run at earliest first; its cost is the baseline bestCost that every later
            // position must match or beat.
            employee.A(earliest, breakLength, day);
            schedule.SecondaryCost += schedule.EvaluateSequence(savedValues, earliest, employee, day, true);
            employee.A(BreakTaskId, breakLength, earliest, day);
            schedule.SecondaryCost += schedule.EvaluateShift(BreakTaskId, breakLength, earliest, employee, day, true);
            MovesTested++;
            double bestCost = schedule.CostTotal();

            List<int> bestPositions = new List<int>() { earliest };

            int shiftIndex = 0;
            // Each step moves the leave run one cell later: the cell it leaves gets its original
            // shift back and the cell it enters becomes BreakTaskId, so only two cells are re-scored
            // per step.
            for (int position = earliest + 1; position <= latest; position++)
            {
                employee.A(position - 1, 1, day);
                schedule.SecondaryCost += schedule.EvaluateShift(BreakTaskId, 1, position - 1, employee, day, true);

                int shift = shifts[shiftIndex];
                employee.A(shift, 1, position - 1, day);
                schedule.SecondaryCost += schedule.EvaluateShift(shift, 1, position - 1, employee, day, true);

                int leavePos = position + breakLength - 1;
                // The cell the run now covers held shifts[shiftIndex + breakLength] before the move,
                // which is taken back off before BreakTaskId is laid there.
                shift = shifts[shiftIndex + breakLength];
                employee.A(leavePos, 1, day);
                schedule.SecondaryCost += schedule.EvaluateShift(shift, 1, leavePos, employee, day, true);
                employee.A(BreakTaskId, 1, leavePos, day);
                schedule.SecondaryCost += schedule.EvaluateShift(BreakTaskId, 1, leavePos, employee, day, true);

                shiftIndex++;
                MovesTested++;

                double cost = schedule.CostTotal();
                // Equal-cost positions are collected and one is drawn at random below; a strictly
                // cheaper one clears the earlier ties first.
                if (Tolerance.IsLessOrEqual(cost, bestCost))
                {
                    if (Tolerance.IsLess(cost, bestCost))
                    {
                        bestCost = cost;
                        bestPositions.Clear();
                    }
                    bestPositions.Add(position);
                }
            }

            // Undo: the run ends at latest, so those breakLength cells are cleared and reloaded from the
            // last breakLength entries of shifts, leaving the schedule as it was found.
            employee.A(latest, breakLength, day);
            schedule.SecondaryCost += schedule.EvaluateShift(BreakTaskId, breakLength, latest, employee, day, true);

            for (int i = 0; i < savedValues.Length; i++)
            {
                savedValues[i] = shifts[shifts.Length - breakLength + i];
            }

            employee.A(savedValues, latest, day);
            schedule.SecondaryCost += schedule.EvaluateSequence(savedValues, latest, employee, day, true);

            int bestIndex = bestPositions.Count == 1 ? 0 : random.Next(bestPositions.Count);
            // The gain is the best cost seen minus the cost after restoring, so a negative value
            // means the chosen position improves the schedule. For example bestCost = 95 against a
            // restored 100 gives -5.
            return new FitSpan(bestPositions[bestIndex], bestCost - schedule.CostTotal());
        }

        /// <summary>
        /// Tries, for every allowed shift type, turning the block's leading cells from their current
        /// task into that type one cell at a time, and keeps the best improving length. It then runs
        /// the left-hand pass and adds the two gains.
        /// </summary>
        private double ScoreRightExtension(EvaluationContext employee, int day, Block block, int maxLength, Sequence sequence, bool withBreaks)
        {
            Schedule2 schedule = employee.A();
            int taskCount = schedule.GetProblem().TaskCount();
            int length = block.Wi;
            int pos = block.WI;

            double basePenalty = ComputeTotalPenalty(employee, day);
            double baseCost = schedule.SecondaryCost;
            double bestGain = 0;


            bool found = false;
            int bestTask = 0;
            int bestLength = 0;

            List<Assignment> ch = new List<Assignment>();
            ch.AddRange(block.WH);
            int[] cgt = new int[maxLength];
            int[] newArr = new int[maxLength];

            for (int i = 0; i < maxLength; i++)
            {
                int x = employee.VU[pos + i];
                // Original values are saved with BreakTaskId mapped to NoneIndex, so the restore
                // step rewrites only working cells.
                if (x != BreakTaskId) { newArr[i] = x; } else { newArr[i] = schedule.NoneIndex; }
            }

            // front is the first working cell's value, or VU[pos] if the first length cells are all
            // BreakTaskId; the candidate type must differ from it and be allowed to follow it.
            int front = employee.VU[pos];
            for (int i = 0; i < length; i++)
            {
                int x = employee.VU[pos + i];
                if (x != BreakTaskId) { front = x; break; }
            }

            for (int shiftType = 0; shiftType < taskCount; shiftType++)
            {
                if (shiftType == BreakTaskId) { continue; }
                if (shiftType == front) { continue; }
                if (!Allowed[employee.Vy.vq, shiftType]) { continue; }
                if (!schedule.GetProblem().GetTask(shiftType).vV) { continue; }
                if (employee.Vy.vP != null && !employee.Vy.vP.A(shiftType, front)) { continue; }

                List<Assignment> newChanges = new List<Assignment>(ch.Count * 2);
                foreach (Assignment o in ch)
                {
                    // Each original run is given a zero-length partner of the candidate type in
                    // front of it; cells move from the run into that partner as it grows.
                    newChanges.Add(new Assignment(shiftType, 0));
                    newChanges.Add(o.A());
                }
                block.A(newChanges);

                int rlength = 0;
                bool exceeded = false;
                for (int i = 1; i < newChanges.Count && !exceeded; i += 2)
                {

                    Assignment wt = newChanges[i];
                    // BreakTaskId runs are skipped over but still count toward rlength, so the
                    // conversion only ever reaches working cells, up to maxLength cells from pos.
                    if (wt.Wj == BreakTaskId) { rlength += wt.WK; continue; }

                    Assignment prn = newChanges[i - 1];

                    for (int j = wt.WK, y = 0; y < j; y++)
                    {
                        rlength++;
                        if (rlength > maxLength)
                        {
                            exceeded = true;
                            break;
                        }
                        int nPos = pos + rlength - 1;

                        employee.A(nPos, 1, day);
                        schedule.SecondaryCost += schedule.EvaluateShift(wt.Wj, 1, nPos, employee, day, true);
                        employee.A(shiftType, 1, nPos, day);
                        schedule.SecondaryCost += schedule.EvaluateShift(shiftType, 1, nPos, employee, day, true);


                        wt.WK--;
                        prn.WK++;
                        MovesTested++;

                        // A candidate is scored only when the day rules pass, or when the employee
                        // has no such rules (Vy.M false).
                        if (!employee.Vy.M() || employee.Vy.A(day, block, sequence) && employee.A(sequence)
                            && (!withBreaks || ShiftPattern.CanAssign(employee, day, block, BreakTaskId, false, false)))
                        {

                            double costDelta = schedule.SecondaryCost - baseCost;
                            // limit is the ceiling handed to ComputePenaltyUpTo, which
                            // lets it stop early once a trial cannot beat the best gain
                            // so far.
                            double limit = bestGain + basePenalty - costDelta;
                            double nScore = ComputePenaltyUpTo(employee, day, limit);
                            double gain = costDelta + (nScore - basePenalty);

                            // Only a strictly better gain is kept, so the first type and length
                            // reaching a given gain stays recorded.
                            if (Tolerance.IsLess(gain, bestGain))
                            {
                                found = true;
                                bestGain = gain;
                                bestTask = shiftType;
                                bestLength = rlength;
                            }
                        }
                    }
                }

                // Every working cell in the maxLength-cell window is cleared and the saved originals
                // rewritten before the next shift type is tried, so each type starts from the same
                // schedule.
                for (int i = 0; i < maxLength; i++)
                {
                    int x = employee.VU[pos + i];
                    if (x != BreakTaskId) { cgt[i] = x; employee.A(pos + i, 1, day); }
                    else { cgt[i] = schedule.NoneIndex; }
                }
                schedule.SecondaryCost += schedule.EvaluateSequence(cgt, pos, employee, day, true);
                employee.A(newArr, pos, day);
                schedule.SecondaryCost += schedule.EvaluateSequence(newArr, pos, employee, day, true);
                block.A(ch);

            }

            // The best change is reapplied for real: bestLength cells from pos, working cells only, then
            // the block's runs are rebuilt from VU.
            if (found)
            {
                int[] arr = new int[bestLength];
                int[] nds = new int[bestLength];
                for (int i = 0; i < nds.Length; i++)
                {
                    int x = employee.VU[pos + i];
                    if (x != BreakTaskId) { nds[i] = x; arr[i] = bestTask; employee.A(pos + i, 1, day); }
                    else { nds[i] = schedule.NoneIndex; arr[i] = schedule.NoneIndex; }
                }
                schedule.SecondaryCost += schedule.EvaluateSequence(nds, pos, employee, day, true);
                employee.A(arr, pos, day);
                schedule.SecondaryCost += schedule.EvaluateSequence(arr, pos, employee, day, true);
                block.A(employee.VU, pos, pos + length, BreakTaskId);
            }

            double leftGain = ScoreLeftExtension(employee, day, block, sequence, withBreaks);
            return bestGain + leftGain;
        }

        /// <summary>
        /// Mirror of the right-hand pass: converts the block's trailing cells backward from its last
        /// cell. The window is the whole block, length cells ending at pos.
        /// </summary>
        private double ScoreLeftExtension(EvaluationContext employee, int day, Block block, Sequence sequence, bool withBreaks)
        {
            Schedule2 schedule = employee.A();
            int taskCount = schedule.GetProblem().TaskCount();
            int length = block.Wi;
            int oldpos = block.WI;
            int pos = block.WI + block.Wi - 1;

            double basePenalty = ComputeTotalPenalty(employee, day);
            double baseCost = schedule.SecondaryCost;
            double bestGain = 0;

            bool found = false;
            int bestTask = 0;
            int bestLength = 0;

            List<Assignment> ch = new List<Assignment>();
            ch.AddRange(block.WH);
            int v = length;
            int prlength = pos - v + 1;
            int[] cgt = new int[v];
            int[] newArr = new int[v];

            for (int i = 0; i < v; i++)
            {
                int x = employee.VU[prlength + i];
                if (x != BreakTaskId) { newArr[i] = x; } else { newArr[i] = schedule.NoneIndex; }
            }

            for (int shiftType = 0; shiftType < taskCount; shiftType++)
            {
                if (shiftType == BreakTaskId) { continue; }
                if (!Allowed[employee.Vy.vq, shiftType]) { continue; }
                if (!schedule.GetProblem().GetTask(shiftType).vV) { continue; }

                List<Assignment> newChanges = new List<Assignment>(ch.Count * 2);
                foreach (Assignment o in ch)
                {
                    newChanges.Add(o.A());
                    newChanges.Add(new Assignment(shiftType, 0));
                }
                block.A(newChanges);

                bool valid = false;
                int rlength = 0;
                bool exceeded = false;
                for (int i = newChanges.Count - 2; i >= 0 && !exceeded; i -= 2)
                {
                    Assignment t = newChanges[i];
                    // Runs that are breaks, already the candidate type, or followed by a run of
                    // that type are passed over but still counted toward rlength.
                    if (t.Wj == BreakTaskId || t.Wj == shiftType || (i + 2 < newChanges.Count && shiftType == newChanges[i + 2].Wj))
                    {
                        rlength += t.WK;
                        continue;
                    }


                    Assignment nxt = newChanges[i + 1];

                    for (int j = t.WK, y = 0; y < j; y++)
                    {
                        rlength++;
                        if (rlength > v)
                        {
                            exceeded = true;
                            break;
                        }
                        int nPos = pos - rlength + 1;
                        valid = true;

                        employee.A(nPos, 1, day);
                        schedule.SecondaryCost += schedule.EvaluateShift(t.Wj, 1, nPos, employee, day, true);
                        employee.A(shiftType, 1, nPos, day);
                        schedule.SecondaryCost += schedule.EvaluateShift(shiftType, 1, nPos, employee, day, true);


                        nxt.WK += 1;
                        t.WK -= 1;


                        // When a run is emptied and the run before it has the same type as nxt,
                        // the two are merged and the absorbed cells are counted as covered.
                        if (t.WK == 0 && i - 2 >= 0)
                        {
                            Assignment rts = newChanges[i - 2];
                            if (rts.Wj == nxt.Wj)
                            {
                                nxt.WK += rts.WK;
                                rlength += rts.WK;
                                rts.WK = 0;
                            }

                        }
                        MovesTested++;

                        // If the candidate cannot follow the previous cell's shift under vP, the
                        // trial is left in place but not scored, so later cells can still be tried.
                        if (employee.Vy.vP != null)
                        {
                            int prv = nPos - 1;
                            if (prv >= oldpos && employee.VU[prv] != shiftType && !employee.Vy.vP.A(employee.VU[prv], shiftType))
                            {
                                continue;
                            }
                        }


                        if (!employee.Vy.M() || employee.Vy.A(day, block, sequence) && employee.A(sequence)
                            && (!withBreaks || ShiftPattern.CanAssign(employee, day, block, BreakTaskId, false, false)))
                        {


                            double costDelta = schedule.SecondaryCost - baseCost;
                            double limit = bestGain + basePenalty - costDelta;
                            double nScore = ComputePenaltyUpTo(employee, day, limit);
                            double gain = costDelta + (nScore - basePenalty);

                            if (Tolerance.IsLess(gain, bestGain))
                            {
                                found = true;
                                bestGain = gain;
                                bestTask = shiftType;
                                bestLength = rlength;
                            }

                        }

                    }

                }

                block.A(ch);
                // The schedule is restored only when some cell was actually changed for this type;
                // the runs are always reset from ch.
                if (valid)
                {
                    for (int i = 0; i < v; i++)
                    {
                        int x = employee.VU[prlength + i];
                        if (x != BreakTaskId) { cgt[i] = x; employee.A(prlength + i, 1, day); }
                        else { cgt[i] = schedule.NoneIndex; }
                    }
                    schedule.SecondaryCost += schedule.EvaluateSequence(cgt, prlength, employee, day, true);
                    employee.A(newArr, prlength, day);
                    schedule.SecondaryCost += schedule.EvaluateSequence(newArr, prlength, employee, day, true);
                }
            }
            block.A(ch);

            if (found)
            {
                int[] arr = new int[bestLength];
                int[] nds = new int[bestLength];
                int prlength2 = pos - bestLength + 1;
                for (int i = 0; i < nds.Length; i++)
                {
                    int x = employee.VU[prlength2 + i];
                    if (x != BreakTaskId) { nds[i] = x; arr[i] = bestTask; employee.A(prlength2 + i, 1, day); }
                    else { nds[i] = schedule.NoneIndex; arr[i] = schedule.NoneIndex; }
                }
                schedule.SecondaryCost += schedule.EvaluateSequence(nds, prlength2, employee, day, true);
                employee.A(arr, prlength2, day);
                schedule.SecondaryCost += schedule.EvaluateSequence(arr, prlength2, employee, day, true);
                block.A(employee.VU, oldpos, oldpos + length, BreakTaskId);
            }

            return bestGain;
        }

        /// <summary>
        /// Accepts the employee's changes at this offset only when the grand total drops strictly;
        /// otherwise the primary cost and Vz are restored and the route is reinserted. Nothing is
        /// done when vL already holds an entry for the offset.
        /// </summary>
        private bool TryCommit(Schedule2 schedule, Sequence param, EvaluationContext employee)
        {
            if (employee.Vy.vL[param.Day] != null)
            { return false; }

            double oldTotal = schedule.GrandTotal();
            RemoveRoute(param, employee, true);

            double oldPrimary = schedule.PrimaryCost;
            double oldVz = employee.Vz;
            employee.a(param.Day, param.Day, false);
            MovesTested++;
            if (Tolerance.IsLess(schedule.GrandTotal(), oldTotal))
            {
                employee.a(param.Day, param.Day, true);
                return true;
            }
            else
            {
                employee.Vz = oldVz;
                schedule.PrimaryCost = oldPrimary;
                InsertRoute(param, employee, true);
                return false;
            }
        }

        private bool TryShrinkRight(Schedule2 cor, EvaluationContext con, Block me, Bounds bounds, int taskId, int maxSteps, Sequence param, double penalty, Limits limits, int segmentIndex)
        {
            // maxSteps is clipped so the block never shrinks below bounds.YT cells and its last cell
            // never passes bounds.YV; zero or less means no move.
            if (me.Wi - bounds.YT < maxSteps)
            {
                maxSteps = me.Wi - bounds.YT;
            }
            int max = me.WI + me.Wi - 1;
            if (max - bounds.YV < maxSteps)
            {
                maxSteps = max - bounds.YV;
            }
            if (maxSteps <= 0) { return false; }


            List<Assignment> challenges = me.b();
            ShiftPattern oldD = me.Wh;
            int rightMost = me.Wi;
            int[] test5 = new int[maxSteps];
            Schedule2 r;

            // The last maxSteps values are saved before removal so they can be rewritten if no step
            // succeeds.
            for (int i2 = 0; i2 < maxSteps; i2++) { test5[i2] = con.VU[me.WI + me.Wi + i2 - (maxSteps)]; }

            // Up to maxSteps trailing cells are removed one at a time, and it stops at the first
            // result that improves, is no longer than Yt, and passes the day check.
            for (int i = 0; i < maxSteps; i++)
            {
                if (TryRemoveRight(con, me, cor, param, penalty, limits, segmentIndex))
                {
                    if (me.Wi <= bounds.Yt && con.Vy.A(param.Day, me, param))
                    {
                        return true;
                    }
                }
            }

            r = con.A();
            con.A(test5, me.WI + me.Wi, param.Day);
            r.SecondaryCost += r.EvaluateSequence(test5, me.WI + me.Wi, con, param.Day, true);

            me.Wi = rightMost;
            me.A(challenges);
            RefreshPositions(con, me, param.Day);
            me.Wh = oldD;

            return false;
        }

        private bool TryGrowRight(Schedule2 cor, EvaluationContext con, Block block, Bounds bounds, int taskId, int maxSteps, Sequence param, double penalty, Limits limits, int segmentIndex)
        {
            // Clipped so the block stays within Yt cells and its end stays before Yv.
            if (bounds.Yt - block.Wi < maxSteps)
            {
                maxSteps = bounds.Yt - block.Wi;
            }
            int max = block.WI + block.Wi - 1;
            if (bounds.Yv - max < maxSteps)
            {
                maxSteps = bounds.Yv - max;
            }
            if (maxSteps <= 0) { return false; }

            ShiftPattern before = block.Wh;
            int rightMost = block.Wi;
            List<Assignment> challenges = block.b();

            for (int i = 0; i < maxSteps; i++)
            {
                if (TryInsertRight(con, block, taskId, cor, param, penalty, limits, segmentIndex) && block.Wi >= bounds.YT && con.Vy.A(param.Day, block, param))
                {
                    return true;
                }
            }

            Schedule2 schedule = con.A();

            // On failure, exactly the cells added since rightMost are cleared from the end of the
            // runs list, run by run, before the runs are restored.
            int nxtr = block.Wi - rightMost;
            int oldEdge = block.WI + block.Wi;

            for (int i = block.WH.Count - 1; i >= 0; i--)
            {
                Assignment o = block.WH[i];
                if (o.WK >= nxtr)//This is the last one we want
                {
                    con.A(oldEdge - nxtr, nxtr, param.Day);
                    schedule.SecondaryCost += schedule.EvaluateShift(o.Wj, nxtr, oldEdge - nxtr, con, param.Day, true);

                    break;
                }
                else
                {
                    nxtr -= o.WK;
                    oldEdge -= o.WK;
                    con.A(oldEdge, o.WK, param.Day);
                    schedule.SecondaryCost += schedule.EvaluateShift(o.Wj, o.WK, oldEdge, con, param.Day, true);
                }
            }

            block.Wi = rightMost;
            block.A(challenges);
            RefreshPositions(con, block, param.Day);
            block.Wh = before;

            return false;
        }

        private bool TryInsertRight(EvaluationContext con, Block us, int taskId, Schedule2 core, Sequence param, double penalty, Limits limits, int segmentIndex)
        {
            Schedule2 cor = con.A();
            int max = us.WI + us.Wi;

            us.Wi++;
            con.A(taskId, 1, max, param.Day);
            cor.SecondaryCost += cor.EvaluateShift(taskId, 1, max, con, param.Day, true);

            if (us.WH.Count == 0)
            {
                us.WH.Add(new Assignment(taskId, 1));
            }
            else
            {
                Assignment last = us.WH[us.WH.Count - 1];

                if (last.Wj == taskId)
                {
                    last.WK++;
                }
                else
                {
                    us.WH.Add(new Assignment(taskId, 1));
                }
            }

            // Each edit is scored as it stands and again with the last break run moved one cell;
            // the better of the two is kept, the first when tied.
            MoveResult first = EvaluateCandidate(core, param, us, con, penalty, limits, segmentIndex);

            if (first.YQ && Tolerance.IsLess(first.Yp, 0))
            {
                return true;
            }
            RunCursor run = FindLastRun(con, us);
            if (run == null || !ShiftRunRight(con, us, run, param.Day))
            {
                return false;
            }
            ShiftPattern oldD = us.Wh;
            MoveResult second = EvaluateCandidate(core, param, us, con, penalty, limits, segmentIndex);
            if (second.YQ && Tolerance.IsLess(second.Yp, 0))
            {
                return true;
            }
            // If the move did not help, meaning the first was valid with a lower cost or only the
            // first was valid, the break run is moved back.
            if ((first.YQ == second.YQ && Tolerance.IsLess(first.Yp, second.Yp)) || (first.YQ && !second.YQ))
            {
                ShiftRunLeft(con, us, run, param.Day);
                us.Wh = oldD;
            }
            return false;
        }

        private bool TryInsertLeft(EvaluationContext con, Block us, int taskId, Schedule2 core, Sequence param, double penalty, Limits limits, int segmentIndex)
        {
            Schedule2 cor = con.A();
            int min = us.WI - 1;

            us.WI = min;
            us.Wi++;
            con.A(taskId, 1, min, param.Day);
            cor.SecondaryCost += cor.EvaluateShift(taskId, 1, min, con, param.Day, true);

            if (us.WH.Count == 0)
            {
                us.WH.Add(new Assignment(taskId, 1));
            }
            else
            {

                Assignment head = us.WH[0];

                if (head.Wj == taskId)
                {
                    head.WK++;
                }
                else if (head.WK == 0)
                {
                    head.Wj = taskId;
                    head.WK = 1;
                }
                else
                {
                    us.WH.Insert(0, new Assignment(taskId, 1));
                }

            }
            // Stepping before the day's earliest allowed slot moves the route one day earlier and
            // refreshes the limits.
            int minimum = cor.GetProblem().Days[param.Day].UA;
            if (min < minimum)
            {
                ShiftRouteBackward(1, con, param, segmentIndex, us);
                limits.A();
            }
            MoveResult first = EvaluateCandidate(core, param, us, con, penalty, limits, segmentIndex);

            if (first.YQ && Tolerance.IsLess(first.Yp, 0))
            {
                return true;
            }
            RunCursor run = FindFirstRun(con, us);
            if (run == null || !ShiftRunLeft(con, us, run, param.Day))
            {
                return false;
            }
            ShiftPattern oldD = us.Wh;
            MoveResult second = EvaluateCandidate(core, param, us, con, penalty, limits, segmentIndex);
            if (second.YQ && Tolerance.IsLess(second.Yp, 0))
            {
                return true;
            }
            if ((first.YQ == second.YQ && Tolerance.IsLess(first.Yp, second.Yp)) || (first.YQ && !second.YQ))
            {
                ShiftRunRight(con, us, run, param.Day);
                us.Wh = oldD;
            }
            return false;
        }

        private bool TryRemoveRight(EvaluationContext con, Block et, Schedule2 core, Sequence param, double penalty, Limits limits, int segmentIndex)
        {
            Schedule2 cor = con.A();
            int max = et.WI + et.Wi - 1;
            int val = con.VU[max];

            et.Wi--;

            con.A(max, 1, param.Day);
            cor.SecondaryCost += cor.EvaluateShift(val, 1, max, con, param.Day, true);

            Assignment last = et.WH[et.WH.Count - 1];

            last.WK--;
            if (last.WK == 0)
            {
                et.WH.RemoveAt(et.WH.Count - 1);
            }


            MoveResult first = EvaluateCandidate(core, param, et, con, penalty, limits, segmentIndex);

            if (first.YQ && Tolerance.IsLess(first.Yp, 0))
            {
                return true;
            }

            RunCursor run = FindLastRun(con, et);
            if (run == null || !ShiftRunLeft(con, et, run, param.Day))
            {
                return false;
            }

            ShiftPattern oldD = et.Wh;
            MoveResult second = EvaluateCandidate(core, param, et, con, penalty, limits, segmentIndex);
            if(second.YQ && Tolerance.IsLess(second.Yp, 0))
            {
                return true;
            }
            if ((first.YQ == second.YQ && Tolerance.IsLess(first.Yp, second.Yp)) || (first.YQ && !second.YQ))
            {
                ShiftRunRight(con, et, run, param.Day);
                et.Wh = oldD;
            }
            return false;
        }

        private bool TryRemoveLeft(EvaluationContext con, Block us, Schedule2 core, Sequence param, double penalty, Limits limits, int segmentIndex)
        {
            Schedule2 cor = con.A();
            int memb = con.VU[us.WI];
            con.A(us.WI, 1, param.Day);
            cor.SecondaryCost += cor.EvaluateShift(memb, 1, us.WI, con, param.Day, true);

            us.WI++;
            us.Wi--;

            Assignment ye = us.WH[0];
            ye.WK--;

            if (ye.WK == 0)
            {
                us.WH.RemoveAt(0);
            }

            int minimum = cor.GetProblem().Days[param.Day].C();
            // Mirror case for a start moved past the latest allowed day: the route moves one day
            // later.
            if (us.WI > minimum)
            {
                ShiftRouteForward(1, con, param, segmentIndex, us);
                limits.A();
            }


            MoveResult first = EvaluateCandidate(core, param, us, con, penalty, limits, segmentIndex);

            if (first.YQ && Tolerance.IsLess(first.Yp, 0))
            {
                return true;
            }

            RunCursor run = FindFirstRun(con, us);
            if (run == null || !ShiftRunRight(con, us, run, param.Day))
            {
                return false;
            }

            ShiftPattern oldD = us.Wh;
            MoveResult second = EvaluateCandidate(core, param, us, con, penalty, limits, segmentIndex);
            if(second.YQ && Tolerance.IsLess(second.Yp, 0))
            {
                return true;
            }
            if ((first.YQ == second.YQ && Tolerance.IsLess(first.Yp, second.Yp)) || (first.YQ && !second.YQ))
            {
                ShiftRunLeft(con, us, run, param.Day);
                us.Wh = oldD;
            }
            return false;
        }

        /// <summary>
        /// For each break run in turn, tries moving it one cell left and then one cell right, undoing
        /// each move that does not improve.
        /// </summary>
        private bool SearchAllRuns(EvaluationContext con, Block block, Schedule2 core, Sequence param, double penalty, Limits limits, int segmentIndex)
        {
            RunCursor t = FindRun(con, block, 0);
            int eh = param.Day;

            while (t != null)
            {
                if (ShiftRunLeft(con, block, t, eh))
                {

                    ShiftPattern oldD = block.Wh;
                    MoveResult first = EvaluateCandidate(core, param, block, con, penalty, limits, segmentIndex);

                    if (first.YQ && Tolerance.IsLess(first.Yp, 0))
                    {
                        return true;
                    }

                    ShiftRunRight(con, block, t, eh);
                    block.Wh = oldD;
                }
                if (ShiftRunRight(con, block, t, eh))
                {
                    ShiftPattern oldD2 = block.Wh;
                    MoveResult second = EvaluateCandidate(core, param, block, con, penalty, limits, segmentIndex);
                    if (second.YQ && Tolerance.IsLess(second.Yp, 0))
                    {
                        return true;
                    }
                    ShiftRunLeft(con, block, t, eh);
                    block.Wh = oldD2;

                }

                t = FindRun(con, block, t.YY + 1);
                
            }
            return false;
        }

        /// <summary>
        /// Moves a break run one cell earlier by taking a cell from the run before it and giving one
        /// cell to the run after it. The run list and cursor indexes change with it.
        /// </summary>
        private bool ShiftRunLeft(EvaluationContext con, Block us, RunCursor run, int day)
        {
            if (run.YW == null || run.YW.WK == 0)
            {
                return false;
            }

            run.YW.WK--;

            int aw = run.YW.Wj;

            if (run.YW.WK == 0)
            {
                // An emptied run is removed and YY drops by one, so the cursor keeps pointing at
                // the break run.
                us.WH.RemoveAt(run.YY - 1);
                run.YY--;
            }

            int minimum = run.Yx - 1;
            Schedule2 cor = con.A();
            int am = run.Yw.Wj;

            con.A(minimum, 1, day);
            cor.SecondaryCost += cor.EvaluateShift(aw, 1, minimum, con, day, true);

            con.A(am, 1, minimum, day);
            cor.SecondaryCost += cor.EvaluateShift(am, 1, minimum, con, day, true);

            if (run.YX == null)
            {
                run.YX = new Assignment(aw, 1);
                us.WH.Add(run.YX);
            }
            else if (run.YX.WK == 0)
            {
                run.YX.WK = 1;
                us.WH.Insert(run.YY + 1, run.YX);
            }
            else
            {
                run.YX.WK++;
            }

            int maximum = run.Yx + run.Yw.WK - 1;
            con.A(maximum, 1, day);
            cor.SecondaryCost += cor.EvaluateShift(am, 1, maximum, con, day, true);

            con.A(run.YX.Wj, 1, maximum, day);
            cor.SecondaryCost += cor.EvaluateShift(run.YX.Wj, 1, maximum, con, day, true);

            run.Yx--;

            return true;
        }

        /// <summary>
        /// Mirror of ShiftRunLeft, moving the run one cell later; a new or refilled previous run is
        /// inserted and YY grows by one.
        /// </summary>
        private bool ShiftRunRight(EvaluationContext con, Block us, RunCursor run, int day)
        {
            if (run.YX == null || run.YX.WK == 0)
            {
                return false;
            }

            run.YX.WK--;

            int aw = run.YX.Wj;

            if (run.YX.WK == 0)
            {
                us.WH.RemoveAt(run.YY + 1);
            }

            int maximum = run.Yx + run.Yw.WK;
            Schedule2 cor = con.A();
            int am = run.Yw.Wj;

            con.A(maximum, 1, day);
            cor.SecondaryCost += cor.EvaluateShift(aw, 1, maximum, con, day, true);

            con.A(am, 1, maximum, day);
            cor.SecondaryCost += cor.EvaluateShift(am, 1, maximum, con, day, true);

            if (run.YW == null)
            {
                run.YW = new Assignment(aw, 1);
                us.WH.Insert(0, run.YW);
                run.YY++;
            }
            else if (run.YW.WK == 0)
            {
                run.YW.WK = 1;
                us.WH.Insert(run.YY, run.YW);
                run.YY++;
            }
            else
            {
                run.YW.WK++;
            }

            int minimum = run.Yx;
            con.A(minimum, 1, day);
            cor.SecondaryCost += cor.EvaluateShift(am, 1, minimum, con, day, true);

            con.A(run.YW.Wj, 1, minimum, day);
            cor.SecondaryCost += cor.EvaluateShift(run.YW.Wj, 1, minimum, con, day, true);

            run.Yx++;

            return true;
        }

        /// <summary>
        /// Returns the first break run at index fromIndex or later, with its neighbours and its start
        /// cell, or null when none is found.
        /// </summary>
        private RunCursor FindRun(EvaluationContext con, Block us, int fromIndex)
        {
            int breakTaskId = con.A().GetProblem().BreakTask.vu;
            int pos = us.WI;
            for (int i = 0; i < us.WH.Count; i++)
            {
                Assignment change = us.WH[i];
                if (i >= fromIndex && change.Wj == breakTaskId)
                {
                    Assignment previous = null;
                    Assignment after = null;

                    if (i - 1 >= 0)
                    {
                        previous = us.WH[i - 1];
                    }
                    if (i + 1 < us.WH.Count)
                    {
                        after = us.WH[i + 1];
                    }
                    return new RunCursor(previous, change, after, pos, i);
                }
                else
                {
                    pos += change.WK;
                }
            }
            return null;
        }

        private RunCursor FindFirstRun(EvaluationContext con, Block us)
        {
            return FindRun(con, us, 0);
        }

        private RunCursor FindLastRun(EvaluationContext con, Block us)
        {
            int breakTaskId = con.A().GetProblem().BreakTask.vu;
            int pos = us.WI + us.Wi;
            for (int i = us.WH.Count - 1; i >= 0; i--)
            {
                Assignment change = us.WH[i];
                pos -= change.WK;
                if (change.Wj == breakTaskId)
                {
                    Assignment previous = null;
                    Assignment after = null;

                    if (i - 1 >= 0)
                    {
                        previous = us.WH[i - 1];
                    }
                    if (i + 1 < us.WH.Count)
                    {
                        after = us.WH[i + 1];
                    }
                    return new RunCursor(previous, change, after, pos, i);
                }
            }
            return null;
        }

        private void RefreshPositions(EvaluationContext con, Block us, int offset)
        {
            Schedule2 cor = con.A();
            int pos = us.WI;
            for (int i = 0; i < us.WH.Count; i++)
            {
                Assignment ch = us.WH[i];
                for (int j = 0; j < ch.WK; j++)
                {
                    int index = pos + j;
                    int sh = con.VU[index];
                    if (sh != ch.Wj)
                    {
                        con.A(index, 1, offset);
                        cor.SecondaryCost += cor.EvaluateShift(sh, 1, index, con, offset, true);

                        con.A(ch.Wj, 1, index, offset);
                        cor.SecondaryCost += cor.EvaluateShift(ch.Wj, 1, index, con, offset, true);
                    }
                }
                pos += ch.WK;
            }
        }

        /// <summary>
        /// Builds two run lists in which cells matching the other schedule become NoneIndex, writes
        /// both back, and then sets the block as the segment at segmentIndex.
        /// </summary>
        private void ApplyRearrangement(Sequence sequence, int segmentIndex, Block block, EvaluationContext employee)
        {
            int noneIndex = employee.A().NoneIndex;
            List<Assignment> newChanges = new List<Assignment>(block.WH.Count + 8);
            Assignment ch = new Assignment(-1, 0);
            int pos = block.WI;
            for (int i = 0; i < block.WH.Count; i++)
            {
                Assignment my = block.WH[i];
                for (int j = 0; j < my.WK; j++)
                {
                    int my2 = (employee.VU[pos] == my.Wj) ? noneIndex : my.Wj;
                    if (ch.Wj != my2)
                    {
                        ch = new Assignment(my2, 1);
                        newChanges.Add(ch);
                    }
                    else
                    {
                        ch.WK++;
                    }
                    pos++;
                }
            }

            Block segment = sequence.Segments[segmentIndex];
            pos = segment.WI;

            List<Assignment> newChanges2 = new List<Assignment>(segment.WH.Count + 8);
            ch = new Assignment(-1, 0);
            for (int i = 0; i < segment.WH.Count; i++)
            {
                Assignment ye = segment.WH[i];
                for (int j = 0; j < ye.WK; j++)
                {
                    int lmk = pos - block.WI;
                    int my2;
                    if (lmk >= 0 && lmk < block.Wi)
                    {
                        int my = block.A(lmk);
                        if (ye.Wj == my)
                        {
                            my2 = noneIndex;
                        }
                        else
                        {
                            my2 = ye.Wj;
                        }
                    }
                    else
                    {
                        my2 = ye.Wj;
                    }

                    if (ch.Wj != my2)
                    {
                        ch = new Assignment(my2, 1);
                        newChanges2.Add(ch);
                    }
                    else
                    {
                        ch.WK++;
                    }

                    pos++;
                }
            }

            int param = sequence.Day;
            Schedule2 cor = employee.A();
            pos = segment.WI;
            foreach (Assignment my in newChanges2)
            {
                if (my.Wj != noneIndex)
                {
                    employee.A(pos, my.WK, param);
                }
                pos += my.WK;
            }
            cor.SecondaryCost += cor.EvaluateTaskList(newChanges2, segment.WI, employee, param, true);
            employee.A(newChanges, block.WI, param);
            cor.SecondaryCost += cor.EvaluateTaskList(newChanges, block.WI, employee, param, true);

            sequence.SetSegment(segmentIndex, block);
        }

        /// <summary>
        /// Scores the block at this offset without keeping it: primary cost and Vz are restored
        /// after the grand total is read. The value is relative to penalty, so negative means an
        /// improvement.
        /// </summary>
        private MoveResult EvaluateCandidate(Schedule2 cor, Sequence param, Block me, EvaluationContext con, double penalty, Limits limits, int segmentIndex)
        {
            MovesTested++;
            bool placeable = CanPlace(cor.GetProblem(), param, me, con);

            int param2 = param.Day;
            DaySlot slot = BuildShiftBounds(cor, param, segmentIndex, me.WI, me.Wi);
            double slotCost = limits.A(slot);
            double savedPenalty = con.Vz;
            double savedPrimary = cor.PrimaryCost;
            con.a(param2, param2, false);
            double delta = cor.GrandTotal() + slotCost - (penalty);
            con.Vz = savedPenalty;
            cor.PrimaryCost = savedPrimary;
            return new MoveResult(placeable, delta);
        }

        /// <summary>
        /// Commits the block at this offset and replaces the sequence's day chain with one rebuilt
        /// from the block's span.
        /// </summary>
        private void CommitBlockMove(Schedule2 cor, EvaluationContext con, Sequence param, int segmentIndex, Block change)
        {
            DaySlot info = BuildShiftBounds(cor, param, segmentIndex, change.WI, change.Wi);
            con.a(param.Day, param.Day, true);
            ReplaceDaySlot(con, param.Day, param.ShiftType, info);
            param.ShiftType = info;
        }

        /// <summary>
        /// The block can be placed only if the day rules, the fixed dependency and the optional e()
        /// filter all pass before the pattern check.
        /// </summary>
        private bool CanPlace(Schedule problem, Sequence param, Block us, EvaluationContext con)
        {
            if (con.Vy.M())
            {
                if (!con.A(param.Day, param) || !con.A(param)) { return false; }
            }
            if (!problem.CheckFixedDependency(con.Vy, param)) { return false; }
            if (con.Vy.e() != null && !con.Vy.e().A(us)) { return false; }
            return ShiftPattern.CanAssign(con, param.Day, us, BreakTaskId, true, (param.Mode != fh.vK));
        }
    }
}
