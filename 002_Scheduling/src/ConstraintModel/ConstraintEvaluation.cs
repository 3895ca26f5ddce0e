/*
 * Carries the outcome of one constraint check: whether it was violated, its weighted penalty, and
 * the raw gap in minutes.
 */
namespace ConstraintModel
{
    class ConstraintEvaluation
    {
        internal bool Violated;
        internal double Penalty;
        internal double Offset;

        internal ConstraintEvaluation(bool violated, double penalty, double offset)
        {
            Violated = violated;
            Penalty = penalty;
            Offset = offset;
        }
    }
}
