/*
 * Reports on a solved roster instance: its total penalty, its employee names, each employee's
 * constraint violations and the cover requirements it fails. Every query reads the instance held
 * in m_instance at call time, so nothing is cached between calls. DetailedViolationsWanted is
 * shared by both violation queries: when false, employee results carry an empty violation array
 * and the other-violations query returns an empty array. GetOtherViolations walks four kinds of
 * cover summary in a fixed order and emits one OtherViolation for each entry whose penalty is
 * above zero, formatting numbers and times through ProblemFile helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using A = NORRELIX.FileOps;
using a = NORRELIX.ShiftSolver.Buildup;

namespace NORRELIX.ShiftSolver.Core
{
    /// <summary>
    /// Primary rostering problem
    /// </summary>
    public class Solution
    {

        /// <summary>
        /// Reference to the actual solution
        /// </summary>
        private a.Instance m_instance;

        /// <summary>
        /// The underlying instance
        /// </summary>
        internal a.Instance Instance
        {
            // Replacing the instance through this setter changes what every later query on this
            // object reads.
            get { return m_instance; }
            set { m_instance = value; }
        }

        // Counts
        private Dictionary<string, A.MultiRequirementSummaryLine[]> m_multiPeriod = new Dictionary<string, A.MultiRequirementSummaryLine[]> ();
        private Dictionary<string, A.MultiByDayRequirementSummaryLine[]> m_byDay = new Dictionary<string, A.MultiByDayRequirementSummaryLine[]> ();
        private Dictionary<string, A.MultiConsecutiveRequirementSummaryLine[]> m_consecutive = new Dictionary<string, A.MultiConsecutiveRequirementSummaryLine[]> ();
        /// <summary>
        /// Read by GetViolationsForEmployee and GetOtherViolations; setting it false skips the
        /// per-constraint work and yields empty results instead of null.
        /// </summary>
        internal bool DetailedViolationsWanted = true;

        /// <summary>
        /// Internal constructor
        /// </summary>
        /// <param name="instance">The solved instance</param>
        internal Solution ( a.Instance instance )
        {
            m_instance = instance;
        }

        /// <summary>
        /// Total solution quality
        /// </summary>
        public double Penalty
        {
            get
            {
                // Recomputed on each read as the sum of the shift and break penalties, so it
                // follows any change made to the instance.
                return m_instance.ShiftPenalty () + m_instance.BreakPenalty ();
            }
        }

        /// <summary>
        /// Return the employees
        /// </summary>
        /// <returns>The names of the employees</returns>
        public string[] GetEmployees ()
        {
            // Names come out in the same order as m_instance.Employees, so a caller's index
            // matches the instance's employee index.
            string[] employees = new string[m_instance.Employees.Length];
            for (int i = 0; i < employees.Length; i++)
            {
                employees[i] = m_instance.Employees[i].Type.Name;
            }
            return employees;
        }

        /// <summary>
        /// Returns the violations for an employee
        /// </summary>
        /// <param name="EmployeeID">ID of the employee</param>
        /// <returns>The violations, or null if the employee is unknown</returns>
        public EmployeeViolations GetViolationsForEmployee ( string EmployeeID )
        {
            // FindEmployee returning null is passed straight back to the caller as null, which is
            // how an unknown ID is reported.
            a.Employee emp = m_instance.FindEmployee ( EmployeeID );
            if (emp == null)
                return null;
            EmployeeViolations violations = new EmployeeViolations ( emp );
            // When skipped, the constructor has already set Violations to a zero-length array, so
            // callers can iterate without a null check.
            if (DetailedViolationsWanted)
                violations.ProcessViolations ();
            return violations;
        }

        /// <summary>
        /// Returns the 'other' schedule violations
        /// </summary>
        public OtherViolation[] GetOtherViolations ()
        {
            // Don't continue if not wanted
            if (!DetailedViolationsWanted)
                return new OtherViolation[0];

            // Entries are appended in section order (a) to (d), and within each section in summary
            // order.
            List<OtherViolation> violations = new List<OtherViolation> ();

            // (a) At-least-once-cover constraints
            A.ProblemFile problemFile = m_instance.ProblemFile;
            // Requirements[i] and CoverRequirementSummary[i] are read with the same index, so the
            // two arrays must line up one to one and the summary must be at least as long.
            for (int i = 0; i < problemFile.CoverRequirements.Requirements.Length; i++)
            {
                // Each index of counts is one period; cvr.Requirement and manningShortfallPenalty
                // are indexed by that same period, so both need at least counts.Length entries.
                A.CoverRequirementLine cvr = problemFile.CoverRequirements.Requirements[i];
                A.CoverCategorySummaryLine line = m_instance.CoverRequirementSummary[i];
                double[] counts = line.totalManning.manning;

                // Process each day...
                for (int day = 0; day < counts.Length; day++)
                {
                    // Find the requirement for this day
                    A.CoverRequirementManningLine[] manningLines = cvr.Requirement[day];
                    // A period with no manning lines has no requirement at all and produces no
                    // violation.
                    if (manningLines == null) continue;

                    // Check each requirement
                    for (int j = 0; j < manningLines.Length; j++)
                    {
                        // j indexes both the manning line and manningShortfallPenalty[day][j], so
                        // the penalty rows must be parallel to the manning lines for that period.
                        A.CoverRequirementManningLine crm = manningLines[j];

                        // Check
                        double penalty = line.manningShortfallPenalty[day][j];
                        // Only a penalty above zero is reported; a requirement that is met
                        // contributes nothing to the result.
                        if (NORRELIX.Math.IsGreater ( penalty, 0.0 ))
                        {
                            // Compare violation...
                            violations.Add ( new OtherViolation ()
                            {
                                ConstraintName = "Cover",
                                Penalty = penalty,
                                SolutionValue = A.ProblemFile.ToStringTwoDP ( counts[day] ),
                                TargetValue = A.ProblemFile.ToStringTwoDP ( crm.ManningLevel ),
                                MinMax = A.ProblemFile.ToMinMax ( crm.MinOrMax ),
                                Skill = problemFile.GetSkillValue ( cvr.SkillID, cvr.SkillLevelID ),
                                Task = problemFile.GetTaskValue ( cvr.TaskID, cvr.TaskLevelID ),
                                StartTime = problemFile.GetPeriodStartTime ( day ),
                                EndTime = problemFile.GetPeriodStartTime ( day + 1 ),
                                Weight = crm.Weight,
                                WeightFunction = A.ProblemFile.ToWeightFunction ( crm.WeightFunction ),
                                Label = crm.Label
                            } );
                        }
                    }
                }
            }

            // (b) At-least-once-cover-over-multiple periods constraints
            for (int i = 0; i < m_instance.CoverRequirementMultiPeriodSummary.Length; i++)
            {
                // Unlike section (a), each multi-period summary line carries its own requirement,
                // so no second array has to stay aligned with it.
                A.MultiRequirementSummaryLine line = m_instance.CoverRequirementMultiPeriodSummary[i];
                a.CoverRequirementMultiPeriodLine cvr = line.requirement;

                // Check
                double penalty = line.Overall;
                // Overall is the summed penalty for the whole span, so at most one violation is
                // emitted per requirement.
                if (NORRELIX.Math.IsGreater ( penalty, 0.0 ))
                {
                    // Compare violation...
                    violations.Add ( new OtherViolation ()
                    {
                        ConstraintName = "CoverMultiPeriod",
                        Penalty = penalty,
                        SolutionValue = A.ProblemFile.ToStringTwoDP ( line.workTotal ),
                        TargetValue = A.ProblemFile.ToStringTwoDP ( cvr.ManningLevel ),
                        MinMax = A.ProblemFile.ToMinMax ( cvr.MinimumMaximum ),
                        Skill = problemFile.GetSkillValue ( cvr.SkillID, cvr.SkillLevelID ),
                        Task = problemFile.GetTaskValue ( cvr.TaskID, cvr.TaskLevelID ),
                        StartTime = problemFile.GetPeriodStartTime ( cvr.StartIndex ),
                        EndTime = problemFile.GetPeriodStartTime ( cvr.EndIndex ),
                        Weight = cvr.Weight,
                        WeightFunction = A.ProblemFile.ToWeightFunction ( cvr.WeightFunction ),
                        Label = cvr.Label
                    } );
                }

            }

            // (c) At-least-once-cover-over-multiple-periods-by-day constraints
            for (int i = 0; i < m_instance.CoverRequirementByDaySummary.Length; i++)
            {
                A.MultiByDayRequirementSummaryLine line = m_instance.CoverRequirementByDaySummary[i];
                // Its start and end come from time-of-day values rather than period indices, which
                // is why the time lookup differs from sections (b) and (d).
                a.CoverRequirementMultiPeriodByDayLine cvr = line.requirement;

                // Check
                double penalty = line.Overall;
                if (NORRELIX.Math.IsGreater ( penalty, 0.0 ))
                {
                    // Compare violation...
                    violations.Add ( new OtherViolation ()
                    {
                        ConstraintName = "CoverMultiPeriodByDay",
                        Penalty = penalty,
                        SolutionValue = A.ProblemFile.ToStringTwoDP ( line.workTotal ),
                        TargetValue = A.ProblemFile.ToStringTwoDP ( cvr.ManningLevel ),
                        MinMax = A.ProblemFile.ToMinMax ( cvr.MinimumMaximum ),
                        Skill = problemFile.GetSkillValue ( cvr.SkillID, cvr.SkillLevelID ),
                        Task = problemFile.GetTaskValue ( cvr.TaskID, cvr.TaskLevelID ),
                        StartTime = problemFile.GetTimeOfDayValue ( cvr.StartTimeOfDay ),
                        EndTime = problemFile.GetTimeOfDayValue ( cvr.EndTimeOfDay ),
                        Weight = cvr.Weight,
                        WeightFunction = A.ProblemFile.ToWeightFunction ( cvr.WeightFunction ),
                        Label = cvr.Label
                    } );
                }
            }

            // (d) At-least-once-cover-over-multiple-periods-consecutive constraints
            for (int i = 0; i < m_instance.CoverRequirementConsecutiveSummary.Length; i++)
            {
                A.MultiConsecutiveRequirementSummaryLine line = m_instance.CoverRequirementConsecutiveSummary[i];
                a.CoverRequirementMultiPeriodConsecutiveLine cvr = line.requirement;

                // Check
                double penalty = line.Overall;
                // The run scan below runs only for violated requirements, since its result is
                // needed just to fill SolutionValue.
                if (NORRELIX.Math.IsGreater ( penalty, 0.0 ))
                {
                    // Find the shortest and longest runs
                    int shortestRun = line.runs.Count > 0 ? line.runs[0].length : 0;
                    // Both bounds start at the first run's length, or 0 when there are no runs.
                    // For runs of 3, 1 and 5 the loop ends with shortest 1 and longest 5; a
                    // Maximum requirement then reports "5", any other "1". The else-if is safe
                    // because one length cannot be both a new minimum and a new maximum once both
                    // start equal.
                    int longestRun = shortestRun;
                    // Starts at 1 because run 0 already seeded both bounds.
                    for (int r = 1; r < line.runs.Count; r++)
                    {
                        // The reported run length is written as a plain integer, while the target
                        // goes through the two-decimal formatter.
                        int length = line.runs[r].length;
                        if (length < shortestRun)
                            shortestRun = length;
                        else if (length > longestRun)
                            longestRun = length;
                    }

                    // Compare violation...
                    violations.Add ( new OtherViolation ()
                    {
                        ConstraintName = "CoverMultiPeriodConsecutive",
                        Penalty = penalty,
                        SolutionValue = (cvr.MinimumOrMaximum == a.CoverRequirementMultiPeriodConsecutiveLine.AtLeastOrAtMost.Maximum) ?
                        longestRun.ToString () : shortestRun.ToString (),
                        TargetValue = A.ProblemFile.ToStringTwoDP ( cvr.MinimumMaximumRun ),
                        MinMax = A.ProblemFile.ToMinMax ( cvr.MinimumOrMaximum ),
                        Skill = problemFile.GetSkillValue ( cvr.SkillID, cvr.SkillLevelID ),
                        Task = problemFile.GetTaskValue ( cvr.TaskID, cvr.TaskLevelID ),
                        StartTime = problemFile.GetPeriodStartTime ( cvr.FirstPeriod ),
                        EndTime = problemFile.GetPeriodStartTime ( cvr.LastPeriod ),
                        Weight = cvr.Weight,
                        WeightFunction = A.ProblemFile.ToWeightFunction ( cvr.WeightFunction ),
                        Label = cvr.Label
                    } );
                }
            }

            // Return them
            return violations.ToArray ();
        }

    }

}
