using System.Collections.Generic;
using A = NORRELIX.ShiftSolver.Buildup;

namespace NORRELIX.ShiftSolver.Core
{

    /// <summary>
    /// Schedule constraint violations for a single employee
    /// </summary>
    public class EmployeeViolations
    {

        // The employee
        private A.Employee _Employee;

        // Their violations
        private ConstraintViolations[] _Violations;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="employee">The employee</param>
        internal EmployeeViolations ( A.Employee employee )
        {
            _Employee = employee;
            // Starts with an empty array rather than null, so Violations can be enumerated even if
            // ProcessViolations is never called.
            _Violations = new ConstraintViolations[0];
        }

        /// <summary>
        /// Process the violations for the employee
        /// </summary>
        internal void ProcessViolations ()
        {
            // Hard constraints go in before soft ones, so the result lists them in that order;
            // constraints that report null are left out.
            List<ConstraintViolations> list = new List<ConstraintViolations> ( 32 );
            foreach (A.AShiftConstraint constraint in _Employee.Type.HardConstraints)
            {
                ConstraintViolations cv = constraint.GetViolations ( _Employee, false );
                if (cv != null) list.Add ( cv );
            }
            foreach (A.AShiftConstraint constraint in _Employee.Type.SoftConstraints)
            {
                ConstraintViolations cv = constraint.GetViolations ( _Employee, false );
                if (cv != null) list.Add ( cv );
            }
            // Each call rebuilds the array from scratch, so repeated calls do not pile up
            // duplicates.
            _Violations = list.ToArray ();
        }

        /// <summary>
        /// Name of the employee in the model
        /// </summary>
        public string Name
        {
            // The name comes from the employee's type, so it is the name as held in the model.
            get { return _Employee.Type.Name; }
        }

        /// <summary>
        /// Violations
        /// </summary>
        public ConstraintViolations[] Violations
        {
            get { return _Violations; }
        }


    }

}
