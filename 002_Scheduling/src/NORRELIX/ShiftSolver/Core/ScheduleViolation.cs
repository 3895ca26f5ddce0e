namespace NORRELIX.ShiftSolver.Core
{
    /// <summary>
    /// Details of a schedule violation
    /// </summary>
    public class ScheduleViolation
    {

        /// <summary>
        /// Day indexes for the range the constraint was checked over; both stay 0 unless set.
        /// </summary>
        private int _firstDay, _lastDay;
        private string _weightFunction, _label, _minMax, _target, _solutionValue, _units, _id;
        private double _weight, _penalty;

        /// <summary>
        /// Internal constructor
        /// </summary>
        internal ScheduleViolation ()
        {
            // ID has a setter only, so nothing outside can read it back.
            _id = null;
        }

        /// <summary>
        /// Set the ID
        /// </summary>
        internal string ID
        {
            set { _id = value; }
        }

        /// <summary>
        /// First day of the problem
        /// </summary>
        public int FirstDay
        {
            get { return _firstDay; }
            internal set { _firstDay = value; }
        }

        /// <summary>
        /// Last day of the period that was valid for the calucation
        /// </summary>
        public int LastDay
        {
            get { return _lastDay; }
            internal set { _lastDay = value; }
        }

        /// <summary>
        /// Details of the weight function
        /// </summary>
        public string WeightFunction
        {
            get { return _weightFunction; }
            internal set { _weightFunction = value; }
        }

        /// <summary>
        /// Fixed weight for the constraint
        /// </summary>
        public double Weight
        {
            get { return _weight; }
            internal set { _weight = value; }
        }

        /// <summary>
        /// User defined constraint label
        /// </summary>
        public string Label
        {
            get { return _label; }
            internal set { _label = value; }
        }

        /// <summary>
        /// A string "min" or "max" for the target value
        /// </summary>
        public string MinMax
        {
            // Kept as text so the report shows the direction of the target as it stands.
            get { return _minMax; }
            internal set { _minMax = value; }
        }

        /// <summary>
        /// Target value
        /// </summary>
        public string TargetValue
        {
            get { return _target; }
            internal set { _target = value; }
        }

        /// <summary>
        /// Value from solution
        /// </summary>
        public string SolutionValue
        {
            get { return _solutionValue; }
            internal set { _solutionValue = value; }
        }

        /// <summary>
        /// Units for the calculation, e.g. hours
        /// </summary>
        public string TargetUnit
        {
            // Tells how to read the target and solution values, since both are plain strings.
            get { return _units; }
            internal set { _units = value; }
        }

        /// <summary>
        /// Total penalty for the constraint
        /// </summary>
        public double Penalty
        {
            // Penalty for this one violation, which feeds into the constraint's total in
            // ConstraintViolations.
            get { return _penalty; }
            internal set { _penalty = value; }
        }
    }

}
