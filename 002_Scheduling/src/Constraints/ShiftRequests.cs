/*
 * Charges one employee's day and shift requests: day off, day on, avoiding a shift, working a
 * shift, and working one shift of a set. The static Set and Add methods record the requests.
 * Prepare then folds them into per-day tables for the common cases of no shift or exactly one
 * shift. ComputeCostRangeLimited reads those tables in the common cases and checks each request
 * only on days with several shifts. Day costs and their sum are cached in the context's CostState,
 * so a range can be recomputed by swapping old day costs for new ones. GetResult lists each unmet
 * request as a rule.
 */
using System;
using System.Collections.Generic;
using ConstraintModel;
using Scheduling;

namespace Constraints
{
    internal class ShiftRequests : ConstraintCostBase
    {
        /// <summary>
        /// Indexed by day, with zero meaning no request. A day-off request costs its weight when
        /// any shift is worked.
        /// </summary>
        internal double[] DayOffRequests;

        /// <summary>
        /// Indexed by day. A day-on request costs its weight when no shift is worked.
        /// </summary>
        internal double[] DayOnRequests;

        /// <summary>
        /// Flattened by day, then shift: index = day × shift type count + shift. With 3 shift
        /// types, day 2 shift 1 is index 7. The request costs its weight when that shift is worked.
        /// </summary>
        internal double[] ShiftOffRequests;

        /// <summary>
        /// Uses the same layout as ShiftOffRequests. The request costs its weight when that shift
        /// is not worked.
        /// </summary>
        internal double[] ShiftOnRequests;

        /// <summary>
        /// Holds the same GroupRequest objects as GroupRequests, filed by day for the multi-shift
        /// cost path.
        /// </summary>
        internal GroupRequest[][] GroupRequestsByDay;

        /// <summary>
        /// SingleShiftCosts[day][shift] is the full penalty for the day when exactly that one shift is
        /// assigned. It is filled by Prepare.
        /// </summary>
        internal double[][] SingleShiftCosts;

        /// <summary>
        /// EmptyDayCosts[day] is the full penalty for the day when no shift is assigned.
        /// </summary>
        internal double[] EmptyDayCosts;

        /// <summary>
        /// Flat list read by Prepare and GetResult.
        /// </summary>
        internal GroupRequest[] GroupRequests = new GroupRequest[0];

        internal override string Key => "Shift on and off constraints";

        internal override string Name => "Requests";

        internal ShiftRequests()
        {
        }

        /// <summary>
        /// Must run after all requests are recorded and before cost evaluation. It rebuilds both
        /// tables from zero, so running it again picks up requests added since.
        /// </summary>
        internal void Prepare(Schedule schedule)
        {
            this.SingleShiftCosts = new double[schedule.DayCount][];
            for (int i = 0; i < this.SingleShiftCosts.Length; i++)
            {
                this.SingleShiftCosts[i] = new double[schedule.ShiftTypeCount()];
            }
            this.EmptyDayCosts = new double[schedule.DayCount];
            if (this.DayOffRequests != null)
            {
                this.AddDayOffCosts(schedule);
            }
            if (this.DayOnRequests != null)
            {
                this.AddDayOnCosts(schedule);
            }
            if (this.ShiftOffRequests != null)
            {
                this.AddShiftOffCosts(schedule);
            }
            if (this.ShiftOnRequests != null)
            {
                this.AddShiftOnCosts(schedule);
            }
            if (this.GroupRequests != null && this.GroupRequests.Length != 0)
            {
                this.AddGroupCosts(schedule);
            }
        }

        /// <summary>
        /// Only working one of its shifts meets a group request, so every single shift outside the
        /// set, and an empty day, each get the weight added.
        /// </summary>
        private void AddGroupCosts(Schedule schedule)
        {
            int shiftCount = schedule.ShiftTypeCount();
            for (int g = 0; g < this.GroupRequests.Length; g++)
            {
                ShiftSet shifts = this.GroupRequests[g].Shifts;
                int day = this.GroupRequests[g].DayIndex;
                double weight = this.GroupRequests[g].Weight;
                for (int k = 0; k < shiftCount; k++)
                {
                    Shift shift = schedule.GetShiftType(k);
                    if (!shifts.ContainsShift(shift))
                    {
                        this.SingleShiftCosts[day][k] += weight;
                    }
                }
                this.EmptyDayCosts[day] += weight;
            }
        }

        /// <summary>
        /// A work-shift request is missed on an empty day and on any single-shift day except its
        /// own. The day total is the sum of the day's requests: an empty day gets all of it, and a
        /// single shift k gets the total minus its own request. With requests of 5 on shift 0 and 3
        /// on shift 2, the total is 8. An empty day costs 8, shift 0 costs 3, shift 1 costs 8 and
        /// shift 2 costs 5.
        /// </summary>
        private void AddShiftOnCosts(Schedule schedule)
        {
            int shiftCount = schedule.ShiftTypeCount();
            for (int day = 0; day < schedule.DayCount; day++)
            {
                double total = 0.0;
                for (int i = 0; i < shiftCount; i++)
                {
                    int index = day * shiftCount + i;
                    if (this.ShiftOnRequests != null && Tolerance.AreNotEqual(this.ShiftOnRequests[index], 0.0))
                    {
                        total += this.ShiftOnRequests[index];
                    }
                }
                this.EmptyDayCosts[day] += total;
                for (int k = 0; k < shiftCount; k++)
                {
                    int index = day * shiftCount + k;
                    if (this.ShiftOnRequests != null && Tolerance.AreNotEqual(this.ShiftOnRequests[index], 0.0))
                    {
                        this.SingleShiftCosts[day][k] += total - this.ShiftOnRequests[index];
                    }
                    else
                    {
                        this.SingleShiftCosts[day][k] += total;
                    }
                }
            }
        }

        private void AddShiftOffCosts(Schedule schedule)
        {
            if (this.ShiftOffRequests == null)
            {
                return;
            }
            int shiftCount = schedule.ShiftTypeCount();
            for (int day = 0; day < schedule.DayCount; day++)
            {
                for (int k = 0; k < shiftCount; k++)
                {
                    int index = day * shiftCount + k;
                    if (Tolerance.AreNotEqual(this.ShiftOffRequests[index], 0.0))
                    {
                        // Adds to the single-shift table only, because an empty day does not work
                        // the shift.
                        this.SingleShiftCosts[day][k] += this.ShiftOffRequests[index];
                    }
                }
            }
        }

        private void AddDayOnCosts(Schedule schedule)
        {
            if (this.DayOnRequests == null)
            {
                return;
            }
            for (int day = 0; day < schedule.DayCount; day++)
            {
                if (Tolerance.AreNotEqual(this.DayOnRequests[day], 0.0))
                {
                    // Only an empty day misses a day-on request.
                    this.EmptyDayCosts[day] += this.DayOnRequests[day];
                }
            }
        }

        private void AddDayOffCosts(Schedule schedule)
        {
            if (this.DayOffRequests == null)
            {
                return;
            }
            int shiftCount = schedule.ShiftTypeCount();
            for (int day = 0; day < schedule.DayCount; day++)
            {
                if (Tolerance.AreNotEqual(this.DayOffRequests[day], 0.0))
                {
                    for (int k = 0; k < shiftCount; k++)
                    {
                        // Every single-shift day breaks a day-off request.
                        this.SingleShiftCosts[day][k] += this.DayOffRequests[day];
                    }
                }
            }
        }

        internal override string RenderHtml(EvaluationContext context)
        {
            return "";
        }

        internal override double ComputeCost(EvaluationContext context)
        {
            return this.ComputeCostRange(context, 0, context.Employee.Schedule.DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext context, int firstDay, int lastDay, bool commit)
        {
            return this.ComputeCostRangeLimited(context, firstDay, lastDay, commit, false, 0.0);
        }

        /// <summary>
        /// For each day in the range, takes the day cost from EmptyDayCosts, SingleShiftCosts or a
        /// full check of the requests, then swaps the cached day cost for it. For example,
        /// TotalCost 10, a cached day cost of 4 and a new cost of 1 give 10 − (4 − 1) = 7. Without
        /// commit the result is returned but the cache is left untouched, so later calls still
        /// start from the committed state.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool commit, bool limited, double limit)
        {
            CostState state = context.RequestCosts;
            double total = state.TotalCost;
            for (int day = firstDay; day <= lastDay; day++)
            {
                int assignedCount = context.ShiftTypeCount(day);
                double cost = 0.0;
                if (assignedCount == 0)
                {
                    cost = this.EmptyDayCosts[day];
                }
                else if (assignedCount == 1)
                {
                    // With one shift, its type index selects the precomputed cost.
                    int shift = context.ShiftTypes[day][0];
                    cost = this.SingleShiftCosts[day][shift];
                }
                else
                {
                    // With several shifts the day is worked, so day-on requests are met; only
                    // day-off, shift and group requests can cost.
                    int shiftCount = context.GetSolution().GetProblem().ShiftTypeCount();
                    List<int> assigned = context.ShiftTypes[day];
                    // A day-off request costs once per day, however many shifts are worked.
                    if (this.DayOffRequests != null && Tolerance.AreNotEqual(this.DayOffRequests[day], 0.0))
                    {
                        cost += this.DayOffRequests[day];
                    }
                    if (this.ShiftOffRequests != null)
                    {
                        int offset = day * shiftCount;
                        for (int i = 0; i < assigned.Count; i++)
                        {
                            int index = offset + assigned[i];
                            if (Tolerance.AreNotEqual(this.ShiftOffRequests[index], 0.0))
                            {
                                cost += this.ShiftOffRequests[index];
                            }
                        }
                    }
                    if (this.ShiftOnRequests != null)
                    {
                        int offset = day * shiftCount;
                        for (int k = 0; k < shiftCount; k++)
                        {
                            int index = offset + k;
                            // A work-shift request is missed when its shift is not among the
                            // assigned ones.
                            if (Tolerance.AreNotEqual(this.ShiftOnRequests[index], 0.0) && !assigned.Contains(k))
                            {
                                cost += this.ShiftOnRequests[index];
                            }
                        }
                    }
                    // Any one assigned shift from its set meets a group request.
                    if (this.GroupRequestsByDay != null && this.GroupRequestsByDay[day] != null)
                    {
                        for (int r = 0; r < this.GroupRequestsByDay[day].Length; r++)
                        {
                            GroupRequest request = this.GroupRequestsByDay[day][r];
                            bool satisfied = false;
                            for (int s = 0; s < request.Shifts.Shifts.Length; s++)
                            {
                                int shift = request.Shifts.Shifts[s].Value();
                                if (assigned.Contains(shift))
                                {
                                    satisfied = true;
                                    break;
                                }
                            }
                            if (!satisfied)
                            {
                                cost += request.Weight;
                            }
                        }
                    }
                }
                total -= state.DayCosts[day] - cost;
                if (commit)
                {
                    state.DayCosts[day] = cost;
                }
            }
            if (commit)
            {
                state.TotalCost = total;
            }
            return total;
        }

        /// <summary>
        /// Builds a report rule for one missed request on a single day. The target and solution
        /// values are both written as 0.
        /// </summary>
        private static ConstraintRule CreateRule(int day, double weight, string description)
        {
            ConstraintRule rule = new ConstraintRule();
            rule.SetFirstDay(day);
            rule.SetLastDay(day);
            rule.SetWeight(weight);
            rule.SetWeightFunction(Schedule.GetCostKindName(PenaltyFunction.Constant));
            rule.SetLabel(description);
            rule.SetMinMax(Schedule.GetObjectiveName(LimitKind.Min));
            rule.SetTargetValue("0");
            rule.SetSolutionValue("0");
            rule.SetTargetUnit("");
            rule.SetPenalty(weight);
            return rule;
        }

        /// <summary>
        /// Checks every request against the plan on its own, without the cost tables. ComputeCost
        /// first commits the cached day costs.
        /// </summary>
        internal override ConstraintSummary GetResult(EvaluationContext context, bool force)
        {
            double cost = this.ComputeCost(context);
            if (!force && Tolerance.AreEqual(cost, 0.0))
            {
                return null;
            }
            List<ConstraintRule> list = new List<ConstraintRule>();
            int shiftCount = context.GetSolution().GetProblem().ShiftTypeCount();
            int dayCount = context.Employee.Schedule.DayCount;
            for (int day = 0; day < dayCount; day++)
            {
                List<int> assigned = context.ShiftTypes[day];
                // A day-off request is missed when any shift is assigned.
                if (this.DayOffRequests != null && Tolerance.AreNotEqual(this.DayOffRequests[day], 0.0) && assigned.Count > 0)
                {
                    list.Add(CreateRule(day, this.DayOffRequests[day], "DayOff"));
                }
                if (this.DayOnRequests != null && Tolerance.AreNotEqual(this.DayOnRequests[day], 0.0) && assigned.Count == 0)
                {
                    list.Add(CreateRule(day, this.DayOnRequests[day], "DayOn"));
                }
                if (this.ShiftOffRequests != null)
                {
                    int offset = day * shiftCount;
                    for (int i = 0; i < assigned.Count; i++)
                    {
                        int index = offset + assigned[i];
                        if (Tolerance.AreNotEqual(this.ShiftOffRequests[index], 0.0))
                        {
                            list.Add(CreateRule(day, this.ShiftOffRequests[index], "ShiftOff"));
                        }
                    }
                }
                if (this.ShiftOnRequests != null)
                {
                    for (int k = 0; k < shiftCount; k++)
                    {
                        int index = day * shiftCount + k;
                        if (Tolerance.AreNotEqual(this.ShiftOnRequests[index], 0.0) && !assigned.Contains(k))
                        {
                            list.Add(CreateRule(day, this.ShiftOnRequests[index], "ShiftOn"));
                        }
                    }
                }
            }
            if (this.GroupRequests != null)
            {
                for (int g = 0; g < this.GroupRequests.Length; g++)
                {
                    ShiftSet shifts = this.GroupRequests[g].Shifts;
                    int day = this.GroupRequests[g].DayIndex;
                    List<int> assigned = context.ShiftTypes[day];
                    bool satisfied = false;
                    // An empty day leaves satisfied false, so the group request is always missed.
                    if (assigned.Count > 0)
                    {
                        for (int s = 0; s < shifts.Shifts.Length; s++)
                        {
                            int shift = shifts.Shifts[s].Value();
                            if (assigned.Contains(shift))
                            {
                                satisfied = true;
                                break;
                            }
                        }
                    }
                    if (satisfied)
                    {
                        continue;
                    }
                    list.Add(CreateRule(day, this.GroupRequests[g].Weight, "ShiftGroupOn"));
                }
            }
            if (list.Count != 0)
            {
                return new ConstraintSummary(this.Name, cost, list.ToArray());
            }
            return null;
        }

        /// <summary>
        /// Returns false for a weight at or below zero, or when the day already holds a nonzero
        /// day-off request, so the first weight stays. The request holder and the array are created
        /// on first use, and the schedule's weight range is widened.
        /// </summary>
        internal static bool SetDayOff(Employee employee, int day, double weight)
        {
            if (Tolerance.IsLessOrEqual(weight, 0.0))
            {
                return false;
            }
            if (employee.Requests == null)
            {
                employee.Requests = new ShiftRequests();
            }
            ShiftRequests requests = employee.Requests;
            if (requests.DayOffRequests == null || Tolerance.AreEqual(requests.DayOffRequests[day], 0.0))
            {
                if (requests.DayOffRequests == null)
                {
                    requests.DayOffRequests = new double[employee.Schedule.DayCount];
                }
                requests.DayOffRequests[day] = weight;
                employee.Schedule.UpdateWeightRange(weight);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows the same rules as SetDayOff, for day-on requests.
        /// </summary>
        internal static bool SetDayOn(Employee employee, int day, double weight)
        {
            if (Tolerance.IsLessOrEqual(weight, 0.0))
            {
                return false;
            }
            if (employee.Requests == null)
            {
                employee.Requests = new ShiftRequests();
            }
            ShiftRequests requests = employee.Requests;
            if (requests.DayOnRequests == null || Tolerance.AreEqual(requests.DayOnRequests[day], 0.0))
            {
                if (requests.DayOnRequests == null)
                {
                    requests.DayOnRequests = new double[employee.Schedule.DayCount];
                }
                requests.DayOnRequests[day] = weight;
                employee.Schedule.UpdateWeightRange(weight);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows the same rules per day and shift; the flat index uses the layout of
        /// ShiftOffRequests.
        /// </summary>
        internal static bool SetShiftOff(Employee employee, Shift shift, int day, double weight)
        {
            if (Tolerance.IsLessOrEqual(weight, 0.0))
            {
                return false;
            }
            if (employee.Requests == null)
            {
                employee.Requests = new ShiftRequests();
            }
            ShiftRequests requests = employee.Requests;
            int index = day * employee.Schedule.ShiftTypeCount() + shift.Value();
            if (requests.ShiftOffRequests == null || Tolerance.AreEqual(requests.ShiftOffRequests[index], 0.0))
            {
                if (requests.ShiftOffRequests == null)
                {
                    requests.ShiftOffRequests = new double[employee.Schedule.DayCount * employee.Schedule.ShiftTypeCount()];
                }
                requests.ShiftOffRequests[index] = weight;
                employee.Schedule.UpdateWeightRange(weight);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows the same rules, storing into ShiftOnRequests.
        /// </summary>
        internal static bool SetShiftOn(Employee employee, Shift shift, int day, double weight)
        {
            if (Tolerance.IsLessOrEqual(weight, 0.0))
            {
                return false;
            }
            if (employee.Requests == null)
            {
                employee.Requests = new ShiftRequests();
            }
            ShiftRequests requests = employee.Requests;
            int index = day * employee.Schedule.ShiftTypeCount() + shift.Value();
            if (requests.ShiftOnRequests == null || Tolerance.AreEqual(requests.ShiftOnRequests[index], 0.0))
            {
                if (requests.ShiftOnRequests == null)
                {
                    requests.ShiftOnRequests = new double[employee.Schedule.DayCount * employee.Schedule.ShiftTypeCount()];
                }
                requests.ShiftOnRequests[index] = weight;
                employee.Schedule.UpdateWeightRange(weight);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the single-day and single-shift requests, repeated group requests for one day are
        /// all kept.
        /// </summary>
        internal static bool AddGroup(Employee employee, ShiftSet shifts, int day, double weight)
        {
            if (Tolerance.IsLessOrEqual(weight, 0.0))
            {
                return false;
            }
            AddGroupRequest(employee, new GroupRequest(shifts, day, weight));
            return true;
        }

        /// <summary>
        /// Copies the list into a new unnamed set. An empty list is rejected, because no shift
        /// could meet it.
        /// </summary>
        internal static bool AddGroupOfShifts(Employee employee, List<Shift> shifts, int day, double weight)
        {
            if (Tolerance.IsLessOrEqual(weight, 0.0))
            {
                return false;
            }
            if (shifts.Count == 0)
            {
                return false;
            }
            ShiftSet set = new ShiftSet("");
            foreach (Shift item in shifts)
            {
                set.AddShift(item);
            }
            AddGroupRequest(employee, new GroupRequest(set, day, weight));
            return true;
        }

        /// <summary>
        /// Keeps the flat list and the by-day index in step, with both holding the same object. The
        /// weight is not checked here.
        /// </summary>
        internal static void AddGroupRequest(Employee employee, GroupRequest request)
        {
            if (employee.Requests == null)
            {
                employee.Requests = new ShiftRequests();
            }
            ShiftRequests requests = employee.Requests;
            ArrayHelper.Append(ref requests.GroupRequests, request);
            if (requests.GroupRequestsByDay == null)
            {
                requests.GroupRequestsByDay = new GroupRequest[employee.Schedule.DayCount][];
            }
            int day = request.DayIndex;
            if (requests.GroupRequestsByDay[day] == null)
            {
                requests.GroupRequestsByDay[day] = new GroupRequest[1] { request };
            }
            else
            {
                // Grows the day's array by one and puts the request at the end.
                Array.Resize(ref requests.GroupRequestsByDay[day], requests.GroupRequestsByDay[day].Length + 1);
                requests.GroupRequestsByDay[day][requests.GroupRequestsByDay[day].Length - 1] = request;
            }
            employee.Schedule.UpdateWeightRange(request.Weight);
        }
    }
}
