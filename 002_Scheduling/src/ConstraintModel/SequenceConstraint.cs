/*
 * Holds one soft limit on how many times a set of patterns occurs between WindowStart and
 * WindowEnd, and turns an occurrence count into a penalty. CountOccurrences gives the most
 * occurrences the window can hold. TryAdd uses that number with the limit to drop constraints that
 * can never be broken before they reach SequenceRequests. IsViolated and Penalty are applied to
 * the counts that SequenceRequests computes.
 */
using System.Collections.Generic;
using NORRELIX.ShiftSolver.Tools;
using Scheduling;

namespace ConstraintModel
{
    internal class SequenceConstraint
    {
        internal int WindowStart;

        internal int WindowEnd;

        internal int Limit;

        internal LimitKind Direction;

        internal PenaltyFunction CostFunction;

        internal List<Pattern> Patterns;

        /// <summary>
        /// Starting penalty scale, unless the caller sets another.
        /// </summary>
        internal double Weight = 1000.0;

        internal string Description = "";

        internal SequenceConstraint(int windowStart, int windowEnd)
        {
            WindowStart = windowStart;
            WindowEnd = windowEnd;
        }

        /// <summary>
        /// Linear and Quadratic grow with how far the count lies past the limit, and any other
        /// function charges the flat Weight. For example, with Max, Limit 2, count 5 and Weight
        /// 1000, the excess is 3: linear gives 3000, quadratic 9000 and any other function 1000. A
        /// count on the allowed side gives 0.
        /// </summary>
        internal double Penalty(int count)
        {
            int excess;
            if (Direction == LimitKind.Min)
            {
                excess = Limit - count;
            }
            else
            {
                excess = count - Limit;
            }
            if (excess > 0)
            {
                double penalty;
                if (CostFunction == PenaltyFunction.Linear)
                {
                    penalty = Weight * excess;
                }
                else if (CostFunction == PenaltyFunction.Quadratic)
                {
                    penalty = Weight * excess * excess;
                }
                else
                {
                    penalty = Weight;
                }
                return penalty;
            }
            return 0.0;
        }

        /// <summary>
        /// Counts possible placements, not actual matches: each pattern adds its allowed start days
        /// whose whole length fits in the window. An AnyDay pattern of length 3 in window 0–9 can
        /// start on days 0–7, giving 8. A Weekday pattern with FirstDay 2 and length 2 in window
        /// 5–13 skips day 2 and counts only day 9.
        /// </summary>
        internal int CountOccurrences()
        {
            int count = 0;
            for (int i = 0; i < Patterns.Count; i++)
            {
                Pattern pattern = Patterns[i];
                int length = pattern.Length;
                if (pattern.StartType == Pattern.StartDayType.AnyDay)
                {
                    for (int j = WindowStart; j + length - 1 <= WindowEnd; j++)
                    {
                        count++;
                    }
                }
                else if (pattern.StartType == Pattern.StartDayType.Weekday)
                {
                    for (int k = pattern.FirstDay; k + length - 1 <= WindowEnd; k += 7)
                    {
                        if (k >= WindowStart)
                        {
                            count++;
                        }
                    }
                }
                else if (pattern.StartType == Pattern.StartDayType.SpecificDay)
                {
                    int start = pattern.FirstDay;
                    if (start >= WindowStart && start + length - 1 <= WindowEnd)
                    {
                        count++;
                    }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown StartDayType: " + pattern.StartType.ToString());
                }
            }
            return count;
        }

        /// <summary>
        /// Any direction other than Max is treated as a lower bound.
        /// </summary>
        internal bool IsViolated(int count)
        {
            if (Direction != LimitKind.Max)
            {
                return count < Limit;
            }
            return count > Limit;
        }

        internal static bool TryAdd(Schedule schedule, SequenceConstraint constraint, List<SequenceConstraint> list)
        {
            if (constraint == null)
            {
                return false;
            }
            // Every count meets a minimum of zero, so such a constraint could never cost anything.
            if (constraint.Direction == LimitKind.Min && constraint.Limit == 0)
            {
                return false;
            }
            int first = constraint.WindowStart;
            int last = constraint.WindowEnd;
            // These clamped copies serve only to reject a window lying wholly outside the
            // schedule; the constraint keeps its own window.
            if (first < 0)
            {
                first = 0;
            }
            if (last >= schedule.DayCount)
            {
                last = schedule.DayCount - 1;
            }
            if (first > last)
            {
                return false;
            }
            // A maximum at or above the number of possible placements can never be exceeded.
            if (constraint.Direction == LimitKind.Max && constraint.Limit >= constraint.CountOccurrences())
            {
                return false;
            }
            list.Add(constraint);
            return true;
        }
    }
}
