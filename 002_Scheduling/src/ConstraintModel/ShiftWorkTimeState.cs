/*
 * Holds one evaluation's working copy of per-day work-time constraints, together with cached
 * penalties for the rule's incremental cost routine. Each non-null day receives fresh clones, so
 * the state and the source arrays hold separate objects, and a day with no constraints stays null.
 * DayPenalties[d] is the last committed penalty of day d and TotalPenalty their sum.
 */
namespace ConstraintModel
{
    using Constraints;

    class ShiftWorkTimeState
    {
        internal double[] DayPenalties;
        /// <summary>
        /// Per-day and overall counters kept beside the penalties; Reset zeroes them together with
        /// the caches.
        /// </summary>
        internal int[] DayCounts;
        internal double TotalPenalty;
        internal int Count;
        internal WorkTimeConstraint[][] Constraints;

        /// <summary>
        /// Takes the day-indexed array directly rather than the rule, so any array of the same
        /// shape can seed a state.
        /// </summary>
        internal ShiftWorkTimeState(WorkTimeConstraint[][] constraintsByDay)
        {
            int dayCount = constraintsByDay.Length;
            this.DayPenalties = new double[dayCount];
            this.DayCounts = new int[dayCount];
            this.TotalPenalty = 0.0;
            this.Count = 0;
            this.Constraints = new WorkTimeConstraint[dayCount][];
            for (int i = 0; i < constraintsByDay.Length; i++)
            {
                WorkTimeConstraint[] dayConstraints = constraintsByDay[i];
                if (dayConstraints != null)
                {
                    this.Constraints[i] = new WorkTimeConstraint[dayConstraints.Length];
                    for (int j = 0; j < dayConstraints.Length; j++)
                    {
                        this.Constraints[i][j] = dayConstraints[j].Clone();
                    }
                }
            }
        }

        internal void Reset()
        {
            for (int i = 0; i < this.DayPenalties.Length; i++)
            {
                this.DayPenalties[i] = 0.0;
            }
            for (int j = 0; j < this.DayCounts.Length; j++)
            {
                this.DayCounts[j] = 0;
            }
            this.TotalPenalty = 0.0;
            this.Count = 0;
        }
    }
}
