/*
 * Loads a problem file and a solution file named on the command line into a schedule analyzer,
 * prints its total cost, and can also list every constraint violation. The constructor parses the
 * arguments into fields before Start runs, so Main must construct the object and then call Start.
 * Start checks that both paths were set, loads the solution, prints the objective value and only
 * then, when -v was given, calls PrintSolutionViolations. A load error prints its message and
 * stops. An exception while computing the total cost ends the run silently, with no violation
 * listing.
 */
using System;

namespace MATSP_Verifier
{
    class Verifier
    {
        public static void Main()
        {
            Verifier verifier = new Verifier();
            verifier.Start();
        }

        /// <summary>
        /// Stays null until Start loads a solution, and Start resets it before each load.
        /// </summary>
        private Scheduling.ScheduleAnalyzer? solution = null;

        private string? xmlProblemFile = null;
        private string? xmlSolutionFile = null;
        private string programName = "";
        /// <summary>
        /// Set only by a 'v' character inside a flag cluster such as "-v" or "-vv".
        /// </summary>
        private bool printSolutionViolations = false;

        public Verifier()
        {
            // GetCommandLineArgs puts the program name at index 0, so it is kept for the usage
            // text and parsing starts at index 1.
            string[] args = System.Environment.GetCommandLineArgs();
            programName = args[0];
            ParseCommandLineArguments(args);
        }

        /// <summary>
        /// Entrance point to get things going.
        /// </summary>
        private void Start()
        {
            solution = null;

            NORRELIX.ShiftSolver.Tools.ProblemLoader solutionLoader = new NORRELIX.ShiftSolver.Tools.ProblemLoader();
            if (xmlProblemFile != null)
            {
                if (xmlSolutionFile != null)
                {
                    try
                    {
                        // Any exception from the loader is reported by its message only and ends
                        // Start, so no cost is printed.
                        solution = solutionLoader.LoadSolution(xmlProblemFile, xmlSolutionFile);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error loading solution: " + ex.Message);
                        return;
                    }
                }
                else
                {
                    Console.WriteLine("Missing solution file parameter");
                    PrintUsage();
                    return;
                }
            }
            else
            {
                Console.WriteLine("Missing problem file parameter");
                PrintUsage();
                return;
            }

            // This covers a loader that returns null without throwing.
            if (solution == null)
            {
                Console.WriteLine("Unable to load solution.");
            }
            else
            {
                try
                {
                    // "G" with the invariant culture gives a culture-independent decimal point,
                    // e.g. 12.5 rather than 12,5.
                    Console.WriteLine("Objective function value = " + solution.TotalCost().ToString("G", System.Globalization.CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                    // A failure here ends the run without a message and also skips the violation
                    // listing.
                    return;
                }

                if (printSolutionViolations)
                    PrintSolutionViolations(solution);
            }
        }

        private void PrintSolutionViolations(Scheduling.ScheduleAnalyzer solution)
        {
            string[] employees = solution.GetEmployees();
            // One report per employee, kept in the order GetEmployees returns them; all are
            // gathered first, then printed.
            Scheduling.ConstraintReport[] violations = new Scheduling.ConstraintReport[employees.Length];

            for (int i = 0; i < employees.Length; i++)
            {
                violations[i] = solution.GetViolationsForEmployee(employees[i]);
            }

            for (int i = 0; i < violations.Length; i++)
            {
                Scheduling.ConstraintReport violation = violations[i];
                Console.WriteLine("------------------");
                Console.WriteLine(violation.EmployeeName());
                Console.WriteLine("------------------");
                // An employee whose report has no summaries prints "No violations" under their
                // name.
                if (violation.GetSummaries().Length == 0)
                    Console.WriteLine("No violations");
                else
                {
                    for (int j = 0; j < violation.GetSummaries().Length; j++)
                    {
                        Scheduling.ConstraintSummary constraint = violation.GetSummaries()[j];
                        Console.WriteLine(constraint.ConstraintName() + " " + constraint.GetPenalty().ToString("G", System.Globalization.CultureInfo.InvariantCulture));

                        for (int k = 0; k < constraint.GetRules().Length; k++)
                        {
                            Scheduling.ConstraintRule scheduleViolation = constraint.GetRules()[k];
                            Console.Write("    ");
                            // A rule covering a single day prints as "Day 3", and a range prints
                            // as "Days 3-5".
                            if (scheduleViolation.FirstDay() == scheduleViolation.LastDay())
                                Console.Write("Day " + scheduleViolation.FirstDay().ToString());
                            else
                                Console.Write("Days " + scheduleViolation.FirstDay().ToString() + "-" + scheduleViolation.LastDay().ToString());

                            Console.Write(", Pen " + scheduleViolation.Penalty().ToString("G", System.Globalization.CultureInfo.InvariantCulture) + ". ");
                            Console.Write(scheduleViolation.MinMax() + " " + scheduleViolation.TargetValue() + " (" + scheduleViolation.SolutionValue() + " solution),");
                            // The unit part is left out when the unit is null or empty.
                            if (!String.IsNullOrEmpty(scheduleViolation.TargetUnit()))
                                Console.Write(" unit " + scheduleViolation.TargetUnit() + ",");
                            Console.WriteLine(" weight " + scheduleViolation.Weight().ToString("G", System.Globalization.CultureInfo.InvariantCulture) + ", function " + scheduleViolation.WeightFunction() + ". [" + scheduleViolation.Label() + "]");
                        }
                    }
                }
            }

            Console.WriteLine("------------------");
            Console.WriteLine("Other constraints");
            Console.WriteLine("------------------");
            // These rows are not tied to an employee and are printed under "Other constraints".
            Scheduling.ScheduleEntry[] otherViolations = solution.BuildCoverRows();
            if (otherViolations.Length == 0)
                Console.WriteLine("No violations");
            else
            {
                // Length was checked as nonzero, so index 0 exists. Rows are grouped by a blank
                // line whenever the constraint name changes, which assumes equal names are
                // adjacent. For example, the names A, A, B print a blank line before B only.
                string lastViolationName = otherViolations[0].ConstraintName();
                foreach (Scheduling.ScheduleEntry violation in otherViolations)
                {
                    if (!violation.ConstraintName().Equals(lastViolationName, StringComparison.InvariantCulture))
                    {
                        lastViolationName = violation.ConstraintName();
                        Console.WriteLine("");
                    }
                    // Dates print with a literal T and no time zone, e.g. 2024-01-05T08:00:00.
                    Console.Write(violation.ConstraintName() + " " + violation.StartDate().ToString("yyyy-MM-dd'T'HH:mm:ss") + " to " + violation.EndDate().ToString("yyyy-MM-dd'T'HH:mm:ss"));
                    if (!String.IsNullOrEmpty(violation.Task()))
                        Console.Write(", task " + violation.Task());
                    if (!String.IsNullOrEmpty(violation.Skill()))
                        Console.Write(", skill " + violation.Skill());
                    Console.Write(", Pen " + violation.Penalty().ToString("G", System.Globalization.CultureInfo.InvariantCulture) + ". ");
                    Console.Write(violation.MinMax() + " " + violation.TargetValue() + " (" + violation.SolutionValue() + " solution),");
                    Console.WriteLine(" weight " + violation.Weight().ToString("G", System.Globalization.CultureInfo.InvariantCulture) + ", function " + violation.WeightFunction() + ". [" + violation.Label() + "]");
                }
            }
        }



        private void ParseCommandLineArguments(string[] args)
        {
            int i = 1;
            // Parsing stops at the first argument that does not start with "-". Anything after it
            // is left over and triggers the usage text below.
            while (i < args.Length && args[i].StartsWith("-"))
            {
                // The index is moved past the flag first, so it now points at the flag's value.
                string arg = args[i++];

                if (arg.Equals("-p", StringComparison.InvariantCultureIgnoreCase))
                {
                    // If the value is missing, a hint is printed and the field stays null, so
                    // Start later reports the missing parameter.
                    if (i < args.Length)
                        xmlProblemFile = args[i++];
                    else
                        Console.WriteLine("Usage: -p filename");
                }
                else if (arg.Equals("-s", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (i < args.Length)
                        xmlSolutionFile = args[i++];
                    else
                        Console.WriteLine("Usage: -s filename");
                }
                else
                {
                    // Any other dash argument is read as a cluster of one-letter flags from index
                    // 1. For example, "-vx" sets the listing flag and prints "Illegal option x".
                    // Because matching ignores case, "-P" and "-S" also work as -p and -s.
                    for (int j = 1; j < arg.Length; j++)
                    {
                        char ch = arg[j];
                        switch (ch)
                        {
                            case 'v':
                                printSolutionViolations = true;
                                break;
                            default:
                                Console.WriteLine("Illegal option " + ch);
                                break;
                        }
                    }
                }
            }

            // Leftover arguments only print the usage text; they do not stop the run, and Start
            // still runs with whatever was parsed.
            if (i != args.Length)
            {
                PrintUsage();
            }
        }

        private void PrintUsage()
        {
            // programName is the full args[0] value, so the usage line shows the program exactly
            // as the runtime reported it.
            Console.WriteLine("Usage: " + programName + " -p problem.xml -s solution.xml [-v]");
            Console.WriteLine("-p problem.xml   The problem file");
            Console.WriteLine("-s solution.xml  The solution to verify");
            Console.WriteLine("-v List all violations in the solution");
            Console.WriteLine("");
            Console.WriteLine("Example: ");
            Console.WriteLine(programName + " -p problemFile.xml -s solutionFile.xml");
        }
    }
}
