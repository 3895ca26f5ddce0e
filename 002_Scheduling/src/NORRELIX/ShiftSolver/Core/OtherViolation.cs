using System;

namespace NORRELIX.ShiftSolver.Core
{

    /// <summary>
    /// An other schedule violation
    /// </summary>
    public class OtherViolation
    {

        /// <summary>
        /// Held only for setting; no getter exposes it, and it starts as null.
        /// </summary>
        private String _id;
        private String _constraintName, _task, _skill;
        private DateTime _start, _end;
        private String _weightFunction, _label, _target, _solutionValue, _minmax;
        /// <summary>
        /// Weight and penalty stay 0.0 unless set; cover violations are only made when the penalty
        /// is above zero.
        /// </summary>
        private double _weight, _penalty;

        /// <summary>
        /// Internal constructor
        /// </summary>
        internal OtherViolation ()
        {
            _id = null;
        }

        /// <summary>
        /// Set the ID
        /// </summary>
        internal String ID
        {
            set { _id = value; }
        }

        /// <summary>
        /// Constraint name
        /// </summary>
        public String ConstraintName
        {
            get { return _constraintName; }
            internal set { _constraintName = value; }
        }

        /// <summary>
        /// Constraint start time
        /// </summary>
        public DateTime StartTime
        {
            // For per-period cover this is the start of the period; for by-day cover it is a
            // time-of-day value instead.
            get { return _start; }
            internal set { _start = value; }
        }

        /// <summary>
        /// Constraint end time
        /// </summary>
        public DateTime EndTime
        {
            // Taken as the start time of the next period or index, so the range ends where that
            // period begins.
            get { return _end; }
            internal set { _end = value; }
        }

        /// <summary>
        /// Constraint task
        /// </summary>
        public String Task
        {
            get { return _task; }
            internal set { _task = value; }
        }

        /// <summary>
        /// Constraint skill
        /// </summary>
        public String Skill
        {
            get { return _skill; }
            internal set { _skill = value; }
        }

        /// <summary>
        /// Constraint weight function
        /// </summary>
        public String WeightFunction
        {
            get { return _weightFunction; }
            internal set { _weightFunction = value; }
        }

        /// <summary>
        /// Constraint weight
        /// </summary>
        public double Weight
        {
            get { return _weight; }
            internal set { _weight = value; }
        }

        /// <summary>
        /// Constraint label
        /// </summary>
        public String Label
        {
            get { return _label; }
            internal set { _label = value; }
        }

        /// <summary>
        /// Min/Max
        /// </summary>
        public String MinMax
        {
            get { return _minmax; }
            internal set { _minmax = value; }
        }

        /// <summary>
        /// Target value
        /// </summary>
        public String TargetValue
        {
            // Kept as text, usually formatted to two decimal places, so it prints as given without
            // conversion.
            get { return _target; }
            internal set { _target = value; }
        }

        /// <summary>
        /// Solution value
        /// </summary>
        public String SolutionValue
        {
            // For consecutive cover this holds a run length as an integer string rather than a
            // two-decimal value.
            get { return _solutionValue; }
            internal set { _solutionValue = value; }
        }

        /// <summary>
        /// Penalty
        /// </summary>
        public double Penalty
        {
            get { return _penalty; }
            internal set { _penalty = value; }
        }
    }
}
