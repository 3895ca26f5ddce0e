namespace ConstraintModel
{
    /// <summary>
    /// Outcome of checking one constraint: a flag, the weighted penalty, and the unweighted offset
    /// in minutes.
    /// </summary>
    class ConstraintEvaluation
    {
        internal bool Satisfied;
        internal double Penalty;
        internal double Offset;

        internal ConstraintEvaluation(bool satisfied, double penalty, double offset)
        {
            Satisfied = satisfied;
            Penalty = penalty;
            Offset = offset;
        }
    }
}
