/*
 * Holds one evaluation's working copy of a ShiftStartTimeRule's per-day constraints, together with
 * cached penalties. The constructor clones each constraint, so the state and the rule hold
 * separate objects. A day stays null when the rule has nothing for it. DayPenalties[d] keeps the
 * last committed penalty of day d, and TotalPenalty keeps their sum, which the rule's incremental
 * cost routine adjusts day by day. Reset zeroes both caches but keeps the constraints.
 */
namespace ConstraintModel
{
    using Constraints;

    class ShiftStartTimeState
    {
        internal double[] DayPenalties;
        internal double TotalPenalty;
        internal StartTimeConstraint[][] Constraints;

        internal ShiftStartTimeState(ShiftStartTimeRule rule)
        {
            int dayCount = rule.StartTimeConstraints.Length;
            this.DayPenalties = new double[dayCount];
            this.TotalPenalty = 0.0;
            this.Constraints = new StartTimeConstraint[dayCount][];
            for (int i = 0; i < rule.StartTimeConstraints.Length; i++)
            {
                StartTimeConstraint[] dayConstraints = rule.StartTimeConstraints[i];
                if (dayConstraints != null)
                {
                    this.Constraints[i] = new StartTimeConstraint[dayConstraints.Length];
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
            this.TotalPenalty = 0.0;
        }
    }
}
