namespace NORRELIX.ShiftSolver.Core
{

    /// <summary>
    /// Violation(s) of a constraint
    /// </summary>
    public class ConstraintViolations
    {
        /// <summary>
        /// Name of the constraint
        /// </summary>
        public string ConstraintName { get; internal set; }

        /// <summary>
        /// Total penalty for this constraint
        /// </summary>
        public double ConstraintPenalty { get; internal set; }

        /// <summary>
        /// Violations
        /// </summary>
        public ScheduleViolation[] Violations { get; internal set; }

        /// <summary>
        /// Internal Construtor
        /// </summary>
        /// <param name="name">Name of the constraint</param>
        /// <param name="penalty">Total penalty for this constraint</param>
        /// <param name="violations">Violations</param>
        internal ConstraintViolations ( string name, double penalty, ScheduleViolation[] violations )
        {
            // The violations array is kept as given, without a copy; it may be empty but the
            // penalty is stored as the constraint's total.
            this.ConstraintName = name;
            this.ConstraintPenalty = penalty;
            this.Violations = violations;
        }
    }

}
