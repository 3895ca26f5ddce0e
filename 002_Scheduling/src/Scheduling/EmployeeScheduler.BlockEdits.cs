using System.Collections.Generic;
using ConstraintModel;

namespace Scheduling
{
    public partial class EmployeeScheduler : IOptimizer, ISolver
    {
        /// <summary>
        /// Scores swapping the block's pattern for newD without keeping it: each new segment is
        /// written, the penalties are read, and then every change is undone in the reverse order
        /// before returning.
        /// </summary>
        private double ScoreSwap(EvaluationContext employee, Sequence what, Block block, ShiftPattern newD, int[] newPos, double oldScore, double oldCorr, int newStart)
        {
            int tf = what.Offset;
            Schedule2 schedule = employee.A();
            ShiftPattern oldD = block.Wh;
            block.Wh = newD;

            // newArr is indexed from newStart, so every newPos[i] + TC - 1 must fall inside
            // [newStart, newStart + block.Wi) or the saved values would be written outside the
            // array.
            int[] newArr = new int[block.Wi];
            List<Assignment> chs = block.b();

            for (int i = 0; i < newD.Segments.Length; i++)
            {
                int numShift = newD.Segments[i].TC;
                int pos = newPos[i];
                int[] shl = new int[numShift];
                for (int j = 0; j < shl.Length; j++)
                {
                    int index = pos + j;
                    int tq = employee.VU[index];
                    newArr[index - newStart] = tq;
                    shl[j] = tq;
                }
                employee.A(pos, numShift, tf);
                schedule.SecondaryCost += schedule.EvaluateSequence(shl, pos, employee, tf, true);

                employee.A(ActiveCount, numShift, pos, tf);
                schedule.SecondaryCost += schedule.EvaluateShift(ActiveCount, numShift, pos, employee, tf, true);
            }
            block.A(employee.VU, block.WI, block.WI + block.Wi, ActiveCount);

            // The difference is taken against the caller's oldScore and oldCorr, so both must have
            // been measured on this same employee and offset just before the call.
            double penalty = ComputeLinkPenalty(employee, tf) + ComputeTotalPenalty(employee, tf) + ComputeDirectPenalty(employee, tf);
            double v2 = schedule.SecondaryCost - oldCorr + (penalty - oldScore);

            // Restoring reverses the two writes per segment: the ActiveCount run is removed and
            // then the saved shifts are put back.
            block.Wh = oldD;
            for (int i = 0; i < newD.Segments.Length; i++)
            {
                int numShift = newD.Segments[i].TC;
                int pos = newPos[i];
                int[] shl = new int[numShift];
                for (int j = 0; j < shl.Length; j++)
                {
                    int index = pos + j;
                    int saved = newArr[index - newStart];
                    shl[j] = saved;
                }
                employee.A(pos, numShift, tf);
                schedule.SecondaryCost += schedule.EvaluateShift(ActiveCount, numShift, pos, employee, tf, true);

                employee.A(shl, pos, tf);
                schedule.SecondaryCost += schedule.EvaluateSequence(shl, pos, employee, tf, true);
            }
            // The assignment list is put back from the copy taken before block.A rebuilt it from
            // VU.
            block.WH = chs;
            return v2;
        }


        private FitSpan PickBestPosition(EvaluationContext l, int want, int start, int nLeaves, int para)
        {
            int nPossibilities = start + nLeaves - want;
            // Fewer possible positions than leave slots means the window is too short to slide the
            // leaves through, so no position is offered and the schedule is left untouched.
            if (nPossibilities < nLeaves) { return null; }

            Schedule2 cor = l.A();

            // The shifts array holds every value from want onward; slot k of it is the original
            // value at want + k, and it drives both sliding the leaves and restoring the tail.
            int[] shifts = new int[nPossibilities];
            for (int i = 0; i < shifts.Length; i++)
            {
                shifts[i] = l.VU[want + i];
            }
            int[] leaves = new int[nLeaves];
            for (int j = 0; j < leaves.Length; j++)
            {
                leaves[j] = l.VU[want + j];
            }

            // Places the leave run at want first; its cost is the baseline v that every later
            // position must match or beat.
            l.A(want, nLeaves, para);
            cor.SecondaryCost += cor.EvaluateSequence(leaves, want, l, para, true);
            l.A(ActiveCount, nLeaves, want, para);
            cor.SecondaryCost += cor.EvaluateShift(ActiveCount, nLeaves, want, l, para, true);
            MovesTested++;
            double v = cor.CostTotal();

            List<int> ch = new List<int>() { want };

            int shiftIndex = 0;
            // Each step moves the leave run one day later: the day it leaves gets its original
            // shift back and the day it enters becomes ActiveCount, so only two days are re-scored
            // per step.
            for (int parent = want + 1; parent <= start; parent++)
            {
                l.A(parent - 1, 1, para);
                cor.SecondaryCost += cor.EvaluateShift(ActiveCount, 1, parent - 1, l, para, true);

                int shift = shifts[shiftIndex];
                l.A(shift, 1, parent - 1, para);
                cor.SecondaryCost += cor.EvaluateShift(shift, 1, parent - 1, l, para, true);

                int leavePos = parent + nLeaves - 1;
                // The day the run now covers held shifts[shiftIndex + nLeaves] before the move,
                // which is taken back off before ActiveCount is laid there.
                shift = shifts[shiftIndex + nLeaves];
                l.A(leavePos, 1, para);
                cor.SecondaryCost += cor.EvaluateShift(shift, 1, leavePos, l, para, true);
                l.A(ActiveCount, 1, leavePos, para);
                cor.SecondaryCost += cor.EvaluateShift(ActiveCount, 1, leavePos, l, para, true);

                shiftIndex++;
                MovesTested++;

                double cv = cor.CostTotal();
                // Equal-cost positions are collected and one is drawn at random below; a strictly
                // cheaper one clears the earlier ties first.
                if (Tolerance.IsLessOrEqual(cv, v))
                {
                    if (Tolerance.IsLess(cv, v))
                    {
                        v = cv;
                        ch.Clear();
                    }
                    ch.Add(parent);
                }
            }

            // Undo: the run ends at start, so those nLeaves days are cleared and reloaded from the
            // last nLeaves entries of shifts, leaving the schedule as it was found.
            l.A(start, nLeaves, para);
            cor.SecondaryCost += cor.EvaluateShift(ActiveCount, nLeaves, start, l, para, true);

            for (int i = 0; i < leaves.Length; i++)
            {
                leaves[i] = shifts[shifts.Length - nLeaves + i];
            }

            l.A(leaves, start, para);
            cor.SecondaryCost += cor.EvaluateSequence(leaves, start, l, para, true);

            int bestIndex = ch.Count == 1 ? 0 : random.Next(ch.Count);
            // The gain is the best cost seen minus the cost after restoring, so a negative value
            // means the chosen position improves the schedule. For example v = 95 against a
            // restored 100 gives -5.
            return new FitSpan(ch[bestIndex], v - cor.CostTotal());
        }

        /// <summary>
        /// Tries, for every allowed shift type, turning the block's leading days from their current
        /// task into that type one day at a time, and keeps the best improving length. It then runs
        /// the left-hand pass and adds the two gains.
        /// </summary>
        private double ScoreRightExtension(EvaluationContext l, int para, Block block, int v, Sequence param, bool m4)
        {
            Schedule2 Cor = l.A();
            int numShifts = Cor.GetProblem().TaskCount();
            int wi = block.Wi;
            int pos = block.WI;

            double cscore = ComputeTotalPenalty(l, para);
            double oldcorr = Cor.SecondaryCost;
            double scorediff = 0;


            bool cm = false;
            int bCs = 0;
            int bMo = 0;

            List<Assignment> ch = new List<Assignment>();
            ch.AddRange(block.WH);
            int[] cgt = new int[v];
            int[] newArr = new int[v];

            for (int i = 0; i < v; i++)
            {
                int x = l.VU[pos + i];
                // Original values are saved with ActiveCount mapped to NoneIndex, so the restore
                // step rewrites only working days.
                if (x != ActiveCount) { newArr[i] = x; } else { newArr[i] = Cor.NoneIndex; }
            }

            // front is the first working day's value, or VU[pos] if the first wi days are all
            // ActiveCount; the candidate type must differ from it and be allowed to follow it.
            int front = l.VU[pos];
            for (int i = 0; i < wi; i++)
            {
                int x = l.VU[pos + i];
                if (x != ActiveCount) { front = x; break; }
            }

            for (int shiftType = 0; shiftType < numShifts; shiftType++)
            {
                if (shiftType == ActiveCount) { continue; }
                if (shiftType == front) { continue; }
                if (!Allowed[l.Vy.vq, shiftType]) { continue; }
                if (!Cor.GetProblem().GetTask(shiftType).vV) { continue; }
                if (l.Vy.vP != null && !l.Vy.vP.A(shiftType, front)) { continue; }

                List<Assignment> newChanges = new List<Assignment>(ch.Count * 2);
                foreach (Assignment o in ch)
                {
                    // Each original run is given a zero-length partner of the candidate type in
                    // front of it; days move from the run into that partner as it grows.
                    newChanges.Add(new Assignment(shiftType, 0));
                    newChanges.Add(o.A());
                }
                block.A(newChanges);

                int rlength = 0;
                bool exceeded = false;
                for (int i = 1; i < newChanges.Count && !exceeded; i += 2)
                {

                    Assignment wt = newChanges[i];
                    // ActiveCount runs are skipped over but still count toward rlength, so the
                    // conversion only ever reaches working days, up to v days from pos.
                    if (wt.Wj == ActiveCount) { rlength += wt.WK; continue; }

                    Assignment prn = newChanges[i - 1];

                    for (int j = wt.WK, y = 0; y < j; y++)
                    {
                        rlength++;
                        if (rlength > v)
                        {
                            exceeded = true;
                            break;
                        }
                        int nPos = pos + rlength - 1;

                        l.A(nPos, 1, para);
                        Cor.SecondaryCost += Cor.EvaluateShift(wt.Wj, 1, nPos, l, para, true);
                        l.A(shiftType, 1, nPos, para);
                        Cor.SecondaryCost += Cor.EvaluateShift(shiftType, 1, nPos, l, para, true);


                        wt.WK--;
                        prn.WK++;
                        MovesTested++;

                        // A candidate is scored only when the day rules pass, or when the employee
                        // has no such rules (Vy.M false).
                        if (!l.Vy.M() || l.Vy.A(para, block, param) && l.A(param)
                            && (!m4 || ShiftPattern.CanAssign(l, para, block, ActiveCount, false, false)))
                        {

                            double newCorrelictions = Cor.SecondaryCost - oldcorr;
                            // cScDiff is the ceiling handed to ComputePenaltyUpTo, which
                            // presumably lets it stop early once a trial cannot beat the best gain
                            // so far.
                            double cScDiff = scorediff + cscore - newCorrelictions;
                            double nScore = ComputePenaltyUpTo(l, para, cScDiff);
                            double rScoreDiff = newCorrelictions + (nScore - cscore);

                            // Only a strictly better gain is kept, so the first type and length
                            // reaching a given gain stays recorded.
                            if (Tolerance.IsLess(rScoreDiff, scorediff))
                            {
                                cm = true;
                                scorediff = rScoreDiff;
                                bCs = shiftType;
                                bMo = rlength;
                            }
                        }
                    }
                }

                // Every working day in the v-day window is cleared and the saved originals
                // rewritten before the next shift type is tried, so each type starts from the same
                // schedule.
                for (int i = 0; i < v; i++)
                {
                    int x = l.VU[pos + i];
                    if (x != ActiveCount) { cgt[i] = x; l.A(pos + i, 1, para); }
                    else { cgt[i] = Cor.NoneIndex; }
                }
                Cor.SecondaryCost += Cor.EvaluateSequence(cgt, pos, l, para, true);
                l.A(newArr, pos, para);
                Cor.SecondaryCost += Cor.EvaluateSequence(newArr, pos, l, para, true);
                block.A(ch);

            }

            // The best change is reapplied for real: bMo days from pos, working days only, then
            // the block's runs are rebuilt from VU.
            if (cm)
            {
                int[] arr = new int[bMo];
                int[] nds = new int[bMo];
                for (int i = 0; i < nds.Length; i++)
                {
                    int x = l.VU[pos + i];
                    if (x != ActiveCount) { nds[i] = x; arr[i] = bCs; l.A(pos + i, 1, para); }
                    else { nds[i] = Cor.NoneIndex; arr[i] = Cor.NoneIndex; }
                }
                Cor.SecondaryCost += Cor.EvaluateSequence(nds, pos, l, para, true);
                l.A(arr, pos, para);
                Cor.SecondaryCost += Cor.EvaluateSequence(arr, pos, l, para, true);
                block.A(l.VU, pos, pos + wi, ActiveCount);
            }

            double leftGain = ScoreLeftExtension(l, para, block, param, m4);
            return scorediff + leftGain;
        }

        /// <summary>
        /// Mirror of the right-hand pass: converts the block's trailing days backward from its last
        /// day. The window is the whole block, wi days ending at pos.
        /// </summary>
        private double ScoreLeftExtension(EvaluationContext l, int para, Block block, Sequence param, bool m4)
        {
            Schedule2 Cor = l.A();
            int numShifts = Cor.GetProblem().TaskCount();
            int wi = block.Wi;
            int oldpos = block.WI;
            int pos = block.WI + block.Wi - 1;

            double cscore = ComputeTotalPenalty(l, para);
            double oldcorr = Cor.SecondaryCost;
            double scorediff = 0;

            bool cm = false;
            int bCs = 0;
            int bMo = 0;

            List<Assignment> ch = new List<Assignment>();
            ch.AddRange(block.WH);
            int v = wi;
            int prlength = pos - v + 1;
            int[] cgt = new int[v];
            int[] newArr = new int[v];

            for (int i = 0; i < v; i++)
            {
                int x = l.VU[prlength + i];
                if (x != ActiveCount) { newArr[i] = x; } else { newArr[i] = Cor.NoneIndex; }
            }

            for (int shiftType = 0; shiftType < numShifts; shiftType++)
            {
                if (shiftType == ActiveCount) { continue; }
                if (!Allowed[l.Vy.vq, shiftType]) { continue; }
                if (!Cor.GetProblem().GetTask(shiftType).vV) { continue; }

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
                    if (t.Wj == ActiveCount || t.Wj == shiftType || (i + 2 < newChanges.Count && shiftType == newChanges[i + 2].Wj))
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

                        l.A(nPos, 1, para);
                        Cor.SecondaryCost += Cor.EvaluateShift(t.Wj, 1, nPos, l, para, true);
                        l.A(shiftType, 1, nPos, para);
                        Cor.SecondaryCost += Cor.EvaluateShift(shiftType, 1, nPos, l, para, true);


                        nxt.WK += 1;
                        t.WK -= 1;


                        // When a run is emptied and the run before it has the same type as nxt,
                        // the two are merged and the absorbed days are counted as covered.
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

                        // If the candidate cannot follow the previous day's shift under vP, the
                        // trial is left in place but not scored, so later days can still be tried.
                        if (l.Vy.vP != null)
                        {
                            int prv = nPos - 1;
                            if (prv >= oldpos && l.VU[prv] != shiftType && !l.Vy.vP.A(l.VU[prv], shiftType))
                            {
                                continue;
                            }
                        }


                        if (!l.Vy.M() || l.Vy.A(para, block, param) && l.A(param)
                            && (!m4 || ShiftPattern.CanAssign(l, para, block, ActiveCount, false, false)))
                        {


                            double newCorrelictions = Cor.SecondaryCost - oldcorr;
                            double cScDiff = scorediff + cscore - newCorrelictions;
                            double nScore = ComputePenaltyUpTo(l, para, cScDiff);
                            double rScoreDiff = newCorrelictions + (nScore - cscore);

                            if (Tolerance.IsLess(rScoreDiff, scorediff))
                            {
                                cm = true;
                                scorediff = rScoreDiff;
                                bCs = shiftType;
                                bMo = rlength;
                            }

                        }

                    }

                }

                block.A(ch);
                // The schedule is restored only when some day was actually changed for this type;
                // the runs are always reset from ch.
                if (valid)
                {
                    for (int i = 0; i < v; i++)
                    {
                        int x = l.VU[prlength + i];
                        if (x != ActiveCount) { cgt[i] = x; l.A(prlength + i, 1, para); }
                        else { cgt[i] = Cor.NoneIndex; }
                    }
                    Cor.SecondaryCost += Cor.EvaluateSequence(cgt, prlength, l, para, true);
                    l.A(newArr, prlength, para);
                    Cor.SecondaryCost += Cor.EvaluateSequence(newArr, prlength, l, para, true);
                }
            }
            block.A(ch);

            if (cm)
            {
                int[] arr = new int[bMo];
                int[] nds = new int[bMo];
                int prlength2 = pos - bMo + 1;
                for (int i = 0; i < nds.Length; i++)
                {
                    int x = l.VU[prlength2 + i];
                    if (x != ActiveCount) { nds[i] = x; arr[i] = bCs; l.A(prlength2 + i, 1, para); }
                    else { nds[i] = Cor.NoneIndex; arr[i] = Cor.NoneIndex; }
                }
                Cor.SecondaryCost += Cor.EvaluateSequence(nds, prlength2, l, para, true);
                l.A(arr, prlength2, para);
                Cor.SecondaryCost += Cor.EvaluateSequence(arr, prlength2, l, para, true);
                block.A(l.VU, oldpos, oldpos + wi, ActiveCount);
            }

            return scorediff;
        }

        /// <summary>
        /// Accepts the employee's changes at this offset only when the grand total drops strictly;
        /// otherwise the primary cost and Vz are restored and the route is reinserted. Nothing is
        /// done when vL already holds an entry for the offset.
        /// </summary>
        private bool TryCommit(Schedule2 schedule, Sequence param, EvaluationContext employee)
        {
            if (employee.Vy.vL[param.Offset] != null)
            { return false; }

            double oldTotal = schedule.GrandTotal();
            RemoveRoute(param, employee, true);

            double oldPrimary = schedule.PrimaryCost;
            double oldVz = employee.Vz;
            employee.a(param.Offset, param.Offset, false);
            MovesTested++;
            if (Tolerance.IsLess(schedule.GrandTotal(), oldTotal))
            {
                employee.a(param.Offset, param.Offset, true);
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

        private bool TryExtendRight(Schedule2 cor, EvaluationContext con, Block me, Bounds extreme, int minShift, int nShifts, Sequence param, double oldScore, Limits test1, int target)
        {
            // nShifts is clipped so the block never shrinks below extreme.YT days and its last day
            // never passes extreme.YV; zero or less means no move.
            if (me.Wi - extreme.YT < nShifts)
            {
                nShifts = me.Wi - extreme.YT;
            }
            int max = me.WI + me.Wi - 1;
            if (max - extreme.YV < nShifts)
            {
                nShifts = max - extreme.YV;
            }
            if (nShifts <= 0) { return false; }


            List<Assignment> challenges = me.b();
            ShiftPattern oldD = me.Wh;
            int rightMost = me.Wi;
            int[] test5 = new int[nShifts];
            Schedule2 r;

            // The last nShifts values are saved before removal so they can be rewritten if no step
            // succeeds.
            for (int i2 = 0; i2 < nShifts; i2++) { test5[i2] = con.VU[me.WI + me.Wi + i2 - (nShifts)]; }

            // Up to nShifts trailing days are removed one at a time, and it stops at the first
            // result that improves, is no longer than Yt, and passes the day check.
            for (int i = 0; i < nShifts; i++)
            {
                if (TryRemoveRight(con, me, cor, param, oldScore, test1, target))
                {
                    if (me.Wi <= extreme.Yt && con.Vy.A(param.Offset, me, param))
                    {
                        return true;
                    }
                }
            }

            r = con.A();
            con.A(test5, me.WI + me.Wi, param.Offset);
            r.SecondaryCost += r.EvaluateSequence(test5, me.WI + me.Wi, con, param.Offset, true);

            me.Wi = rightMost;
            me.A(challenges);
            RefreshPositions(con, me, param.Offset);
            me.Wh = oldD;

            return false;
        }

        private bool TryExtendLeft(Schedule2 cor, EvaluationContext con, Block block, Bounds extreme, int newVal, int nShifts, Sequence param, double newScore, Limits test1, int target)
        {
            // Clipped so the block stays within Yt days and its end stays before Yv.
            if (extreme.Yt - block.Wi < nShifts)
            {
                nShifts = extreme.Yt - block.Wi;
            }
            int max = block.WI + block.Wi - 1;
            if (extreme.Yv - max < nShifts)
            {
                nShifts = extreme.Yv - max;
            }
            if (nShifts <= 0) { return false; }

            ShiftPattern before = block.Wh;
            int rightMost = block.Wi;
            List<Assignment> challenges = block.b();

            for (int i = 0; i < nShifts; i++)
            {
                if (TryInsertRight(con, block, newVal, cor, param, newScore, test1, target) && block.Wi >= extreme.YT && con.Vy.A(param.Offset, block, param))
                {
                    return true;
                }
            }

            Schedule2 schedule = con.A();

            // On failure, exactly the days added since rightMost are cleared from the end of the
            // runs list, run by run, before the runs are restored.
            int nxtr = block.Wi - rightMost;
            int oldEdge = block.WI + block.Wi;

            for (int i = block.WH.Count - 1; i >= 0; i--)
            {
                Assignment o = block.WH[i];
                if (o.WK >= nxtr)//This is the last one we want
                {
                    con.A(oldEdge - nxtr, nxtr, param.Offset);
                    schedule.SecondaryCost += schedule.EvaluateShift(o.Wj, nxtr, oldEdge - nxtr, con, param.Offset, true);

                    break;
                }
                else
                {
                    nxtr -= o.WK;
                    oldEdge -= o.WK;
                    con.A(oldEdge, o.WK, param.Offset);
                    schedule.SecondaryCost += schedule.EvaluateShift(o.Wj, o.WK, oldEdge, con, param.Offset, true);
                }
            }

            block.Wi = rightMost;
            block.A(challenges);
            RefreshPositions(con, block, param.Offset);
            block.Wh = before;

            return false;
        }

        private bool TryInsertRight(EvaluationContext con, Block us, int newVal, Schedule2 core, Sequence param, double newScore, Limits test1, int target)
        {
            Schedule2 cor = con.A();
            int max = us.WI + us.Wi;

            us.Wi++;
            con.A(newVal, 1, max, param.Offset);
            cor.SecondaryCost += cor.EvaluateShift(newVal, 1, max, con, param.Offset, true);

            if (us.WH.Count == 0)
            {
                us.WH.Add(new Assignment(newVal, 1));
            }
            else
            {
                Assignment last = us.WH[us.WH.Count - 1];

                if (last.Wj == newVal)
                {
                    last.WK++;
                }
                else
                {
                    us.WH.Add(new Assignment(newVal, 1));
                }
            }

            // Each edit is scored as it stands and again with the last break run moved one day;
            // the better of the two is kept, the first when tied.
            MoveResult first = EvaluateCandidate(core, param, us, con, newScore, test1, target);

            if (first.YQ && Tolerance.IsLess(first.Yp, 0))
            {
                return true;
            }
            RunCursor run = FindLastRun(con, us);
            if (run == null || !ShiftRunRight(con, us, run, param.Offset))
            {
                return false;
            }
            ShiftPattern oldD = us.Wh;
            MoveResult second = EvaluateCandidate(core, param, us, con, newScore, test1, target);
            if (second.YQ && Tolerance.IsLess(second.Yp, 0))
            {
                return true;
            }
            // If the move did not help, meaning the first was valid with a lower cost or only the
            // first was valid, the break run is moved back.
            if ((first.YQ == second.YQ && Tolerance.IsLess(first.Yp, second.Yp)) || (first.YQ && !second.YQ))
            {
                ShiftRunLeft(con, us, run, param.Offset);
                us.Wh = oldD;
            }
            return false;
        }

        private bool TryInsertLeft(EvaluationContext con, Block us, int newVal, Schedule2 core, Sequence param, double newScore, Limits test1, int target)
        {
            Schedule2 cor = con.A();
            int min = us.WI - 1;

            us.WI = min;
            us.Wi++;
            con.A(newVal, 1, min, param.Offset);
            cor.SecondaryCost += cor.EvaluateShift(newVal, 1, min, con, param.Offset, true);

            if (us.WH.Count == 0)
            {
                us.WH.Add(new Assignment(newVal, 1));
            }
            else
            {

                Assignment head = us.WH[0];

                if (head.Wj == newVal)
                {
                    head.WK++;
                }
                else if (head.WK == 0)
                {
                    head.Wj = newVal;
                    head.WK = 1;
                }
                else
                {
                    us.WH.Insert(0, new Assignment(newVal, 1));
                }

            }
            // Stepping before the day's earliest allowed slot moves the route one day earlier and
            // refreshes the limits.
            int minimum = cor.GetProblem().Days[param.Offset].UA;
            if (min < minimum)
            {
                ShiftRouteBackward(1, con, param, target, us);
                test1.A();
            }
            MoveResult first = EvaluateCandidate(core, param, us, con, newScore, test1, target);

            if (first.YQ && Tolerance.IsLess(first.Yp, 0))
            {
                return true;
            }
            RunCursor run = FindFirstRun(con, us);
            if (run == null || !ShiftRunLeft(con, us, run, param.Offset))
            {
                return false;
            }
            ShiftPattern oldD = us.Wh;
            MoveResult second = EvaluateCandidate(core, param, us, con, newScore, test1, target);
            if (second.YQ && Tolerance.IsLess(second.Yp, 0))
            {
                return true;
            }
            if ((first.YQ == second.YQ && Tolerance.IsLess(first.Yp, second.Yp)) || (first.YQ && !second.YQ))
            {
                ShiftRunRight(con, us, run, param.Offset);
                us.Wh = oldD;
            }
            return false;
        }

        private bool TryRemoveRight(EvaluationContext con, Block et, Schedule2 core, Sequence param, double newScore, Limits test1, int target)
        {
            Schedule2 cor = con.A();
            int max = et.WI + et.Wi - 1;
            int val = con.VU[max];

            et.Wi--;

            con.A(max, 1, param.Offset);
            cor.SecondaryCost += cor.EvaluateShift(val, 1, max, con, param.Offset, true);

            Assignment last = et.WH[et.WH.Count - 1];

            last.WK--;
            if (last.WK == 0)
            {
                et.WH.RemoveAt(et.WH.Count - 1);
            }


            MoveResult first = EvaluateCandidate(core, param, et, con, newScore, test1, target);

            if (first.YQ && Tolerance.IsLess(first.Yp, 0))
            {
                return true;
            }

            RunCursor run = FindLastRun(con, et);
            if (run == null || !ShiftRunLeft(con, et, run, param.Offset))
            {
                return false;
            }

            ShiftPattern oldD = et.Wh;
            MoveResult second = EvaluateCandidate(core, param, et, con, newScore, test1, target);
            if(second.YQ && Tolerance.IsLess(second.Yp, 0))
            {
                return true;
            }
            if ((first.YQ == second.YQ && Tolerance.IsLess(first.Yp, second.Yp)) || (first.YQ && !second.YQ))
            {
                ShiftRunRight(con, et, run, param.Offset);
                et.Wh = oldD;
            }
            return false;
        }

        private bool TryRemoveLeft(EvaluationContext con, Block us, Schedule2 core, Sequence param, double newScore, Limits test1, int target)
        {
            Schedule2 cor = con.A();
            int memb = con.VU[us.WI];
            con.A(us.WI, 1, param.Offset);
            cor.SecondaryCost += cor.EvaluateShift(memb, 1, us.WI, con, param.Offset, true);

            us.WI++;
            us.Wi--;

            Assignment ye = us.WH[0];
            ye.WK--;

            if (ye.WK == 0)
            {
                us.WH.RemoveAt(0);
            }

            int minimum = cor.GetProblem().Days[param.Offset].C();
            // Mirror case for a start moved past the latest allowed day: the route moves one day
            // later.
            if (us.WI > minimum)
            {
                ShiftRouteForward(1, con, param, target, us);
                test1.A();
            }


            MoveResult first = EvaluateCandidate(core, param, us, con, newScore, test1, target);

            if (first.YQ && Tolerance.IsLess(first.Yp, 0))
            {
                return true;
            }

            RunCursor run = FindFirstRun(con, us);
            if (run == null || !ShiftRunRight(con, us, run, param.Offset))
            {
                return false;
            }

            ShiftPattern oldD = us.Wh;
            MoveResult second = EvaluateCandidate(core, param, us, con, newScore, test1, target);
            if(second.YQ && Tolerance.IsLess(second.Yp, 0))
            {
                return true;
            }
            if ((first.YQ == second.YQ && Tolerance.IsLess(first.Yp, second.Yp)) || (first.YQ && !second.YQ))
            {
                ShiftRunLeft(con, us, run, param.Offset);
                us.Wh = oldD;
            }
            return false;
        }

        /// <summary>
        /// For each break run in turn, tries moving it one day left and then one day right, undoing
        /// each move that does not improve.
        /// </summary>
        private bool SearchAllRuns(EvaluationContext con, Block block, Schedule2 core, Sequence param, double newScore, Limits test1, int target)
        {
            RunCursor t = FindRun(con, block, 0);
            int eh = param.Offset;

            while (t != null)
            {
                if (ShiftRunLeft(con, block, t, eh))
                {

                    ShiftPattern oldD = block.Wh;
                    MoveResult first = EvaluateCandidate(core, param, block, con, newScore, test1, target);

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
                    MoveResult second = EvaluateCandidate(core, param, block, con, newScore, test1, target);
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
        /// Moves a break run one day earlier by taking a day from the run before it and giving one
        /// day to the run after it. The run list and cursor indexes change with it.
        /// </summary>
        private bool ShiftRunLeft(EvaluationContext con, Block us, RunCursor info, int param)
        {
            if (info.YW == null || info.YW.WK == 0)
            {
                return false;
            }

            info.YW.WK--;

            int aw = info.YW.Wj;

            if (info.YW.WK == 0)
            {
                // An emptied run is removed and YY drops by one, so the cursor keeps pointing at
                // the break run.
                us.WH.RemoveAt(info.YY - 1);
                info.YY--;
            }

            int minimum = info.Yx - 1;
            Schedule2 cor = con.A();
            int am = info.Yw.Wj;

            con.A(minimum, 1, param);
            cor.SecondaryCost += cor.EvaluateShift(aw, 1, minimum, con, param, true);

            con.A(am, 1, minimum, param);
            cor.SecondaryCost += cor.EvaluateShift(am, 1, minimum, con, param, true);

            if (info.YX == null)
            {
                info.YX = new Assignment(aw, 1);
                us.WH.Add(info.YX);
            }
            else if (info.YX.WK == 0)
            {
                info.YX.WK = 1;
                us.WH.Insert(info.YY + 1, info.YX);
            }
            else
            {
                info.YX.WK++;
            }

            int maximum = info.Yx + info.Yw.WK - 1;
            con.A(maximum, 1, param);
            cor.SecondaryCost += cor.EvaluateShift(am, 1, maximum, con, param, true);

            con.A(info.YX.Wj, 1, maximum, param);
            cor.SecondaryCost += cor.EvaluateShift(info.YX.Wj, 1, maximum, con, param, true);

            info.Yx--;

            return true;
        }

        /// <summary>
        /// Mirror of ShiftRunLeft, moving the run one day later; a new or refilled previous run is
        /// inserted and YY grows by one.
        /// </summary>
        private bool ShiftRunRight(EvaluationContext con, Block us, RunCursor info, int param)
        {
            if (info.YX == null || info.YX.WK == 0)
            {
                return false;
            }

            info.YX.WK--;

            int aw = info.YX.Wj;

            if (info.YX.WK == 0)
            {
                us.WH.RemoveAt(info.YY + 1);
            }

            int maximum = info.Yx + info.Yw.WK;
            Schedule2 cor = con.A();
            int am = info.Yw.Wj;

            con.A(maximum, 1, param);
            cor.SecondaryCost += cor.EvaluateShift(aw, 1, maximum, con, param, true);

            con.A(am, 1, maximum, param);
            cor.SecondaryCost += cor.EvaluateShift(am, 1, maximum, con, param, true);

            if (info.YW == null)
            {
                info.YW = new Assignment(aw, 1);
                us.WH.Insert(0, info.YW);
                info.YY++;
            }
            else if (info.YW.WK == 0)
            {
                info.YW.WK = 1;
                us.WH.Insert(info.YY, info.YW);
                info.YY++;
            }
            else
            {
                info.YW.WK++;
            }

            int minimum = info.Yx;
            con.A(minimum, 1, param);
            cor.SecondaryCost += cor.EvaluateShift(am, 1, minimum, con, param, true);

            con.A(info.YW.Wj, 1, minimum, param);
            cor.SecondaryCost += cor.EvaluateShift(info.YW.Wj, 1, minimum, con, param, true);

            info.Yx++;

            return true;
        }

        /// <summary>
        /// Returns the first break run at index ignore or later, with its neighbours and its start
        /// day, or null when none is found.
        /// </summary>
        private RunCursor FindRun(EvaluationContext con, Block us, int ignore)
        {
            int medical = con.A().GetProblem().BreakTask.vu;
            int pos = us.WI;
            for (int i = 0; i < us.WH.Count; i++)
            {
                Assignment change = us.WH[i];
                if (i >= ignore && change.Wj == medical)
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
            int medical = con.A().GetProblem().BreakTask.vu;
            int pos = us.WI + us.Wi;
            for (int i = us.WH.Count - 1; i >= 0; i--)
            {
                Assignment change = us.WH[i];
                pos -= change.WK;
                if (change.Wj == medical)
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
        /// Builds two run lists in which days matching the other schedule become NoneIndex, writes
        /// both back, and then sets the block as segment id.
        /// </summary>
        private void ApplyRearrangement(Sequence names, int id, Block us, EvaluationContext con)
        {
            int medical = con.A().NoneIndex;
            List<Assignment> newChanges = new List<Assignment>(us.WH.Count + 8);
            Assignment ch = new Assignment(-1, 0);
            int pos = us.WI;
            for (int i = 0; i < us.WH.Count; i++)
            {
                Assignment my = us.WH[i];
                for (int j = 0; j < my.WK; j++)
                {
                    int my2 = (con.VU[pos] == my.Wj) ? medical : my.Wj;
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

            Block segment = names.Segments[id];
            pos = segment.WI;

            List<Assignment> newChanges2 = new List<Assignment>(segment.WH.Count + 8);
            ch = new Assignment(-1, 0);
            for (int i = 0; i < segment.WH.Count; i++)
            {
                Assignment ye = segment.WH[i];
                for (int j = 0; j < ye.WK; j++)
                {
                    int lmk = pos - us.WI;
                    int my2;
                    if (lmk >= 0 && lmk < us.Wi)
                    {
                        int my = us.A(lmk);
                        if (ye.Wj == my)
                        {
                            my2 = medical;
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

            int param = names.Offset;
            Schedule2 cor = con.A();
            pos = segment.WI;
            foreach (Assignment my in newChanges2)
            {
                if (my.Wj != medical)
                {
                    con.A(pos, my.WK, param);
                }
                pos += my.WK;
            }
            cor.SecondaryCost += cor.EvaluateTaskList(newChanges2, segment.WI, con, param, true);
            con.A(newChanges, us.WI, param);
            cor.SecondaryCost += cor.EvaluateTaskList(newChanges, us.WI, con, param, true);

            names.SetSegment(id, us);
        }

        /// <summary>
        /// Scores the block at this offset without keeping it: primary cost and Vz are restored
        /// after the grand total is read. The value is relative to newScore, so negative means an
        /// improvement.
        /// </summary>
        private MoveResult EvaluateCandidate(Schedule2 cor, Sequence param, Block me, EvaluationContext con, double newScore, Limits test1, int target)
        {
            MovesTested++;
            bool correct = CanPlace(cor.GetProblem(), param, me, con);

            int param2 = param.Offset;
            DaySlot info = BuildSubsequence(cor, param, target, me.WI, me.Wi);
            double newCorr = test1.A(info);
            double oldD = con.Vz;
            double mm = cor.PrimaryCost;
            con.a(param2, param2, false);
            double v = cor.GrandTotal() + newCorr - (newScore);
            con.Vz = oldD;
            cor.PrimaryCost = mm;
            return new MoveResult(correct, v);
        }

        /// <summary>
        /// Commits the block at this offset and replaces the sequence's day chain with one rebuilt
        /// from the block's span.
        /// </summary>
        private void RecordSnapshot(Schedule2 cor, EvaluationContext con, Sequence param, int target, Block change)
        {
            DaySlot info = BuildSubsequence(cor, param, target, change.WI, change.Wi);
            con.a(param.Offset, param.Offset, true);
            ExchangeChains(con, param.Offset, param.Days, info);
            param.Days = info;
        }

        /// <summary>
        /// The block can be placed only if the day rules, the fixed dependency and the optional e()
        /// filter all pass before the pattern check.
        /// </summary>
        private bool CanPlace(Schedule problem, Sequence param, Block us, EvaluationContext con)
        {
            if (con.Vy.M())
            {
                if (!con.A(param.Offset, param) || !con.A(param)) { return false; }
            }
            if (!problem.CheckFixedDependency(con.Vy, param)) { return false; }
            if (con.Vy.e() != null && !con.Vy.e().A(us)) { return false; }
            return ShiftPattern.CanAssign(con, param.Offset, us, ActiveCount, true, (param.Mode != fh.vK));
        }
    }
}
