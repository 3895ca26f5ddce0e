namespace ConstraintModel
{
    /// <summary>
    /// A range of slots, inclusive at both ends, in which the employee must not work.
    /// </summary>
    internal class NoShiftConstraint
    {
        internal readonly Scheduling.Employee Employee;

        internal readonly Scheduling.Span Range;

        internal NoShiftConstraint(Scheduling.Employee employee, Scheduling.Span range)
        {
            this.Employee = employee;
            this.Range = range;
        }
    }
}
