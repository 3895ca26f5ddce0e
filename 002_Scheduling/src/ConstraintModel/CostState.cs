/*
 * CostState caches the request cost of each day and the sum of those costs, so ShiftRequests can
 * recompute only the days that changed. GroupRequest holds one request to work some shift of a set
 * on one day, with its penalty weight.
 */
using Constraints;
using Scheduling;

namespace ConstraintModel
{
    internal class CostState
    {
        internal double[] DayCosts;

        internal double TotalCost;

        internal CostState(Schedule schedule)
        {
            this.DayCosts = new double[schedule.DayCount];
            this.TotalCost = 0.0;
        }

        internal void Reset()
        {
            this.TotalCost = 0.0;
            for (int i = 0; i < this.DayCosts.Length; i++)
            {
                this.DayCosts[i] = 0.0;
            }
        }
    }

    internal class GroupRequest
    {
        internal readonly ShiftSet Shifts;

        internal readonly int DayIndex;

        internal readonly double Weight;

        internal GroupRequest(ShiftSet shifts, int dayIndex, double weight)
        {
            this.Shifts = shifts;
            this.DayIndex = dayIndex;
            this.Weight = weight;
        }
    }
}
