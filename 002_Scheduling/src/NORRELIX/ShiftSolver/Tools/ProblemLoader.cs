using System;
using ConstraintModel;
using Scheduling;


namespace NORRELIX.ShiftSolver.Tools
{
    public class ProblemLoader
    {
        /// <summary>
        /// Load a problem and its solution
        /// </summary>
        /// <param name="problemFile">Path of the problem file</param>
        /// <param name="solutionFile">Path of the solution file</param>
        /// <returns>The solution, or null on error</returns>
        public ScheduleAnalyzer LoadSolution ( String problemFile, String solutionFile )
        {
            Schedule2 instance = null;
            try
            {
                // Load the problem file.
                ScheduleXmlLoader problemParser = new ScheduleXmlLoader ();
                Schedule problem = problemParser.LoadFromFile ( problemFile );
                if (problem == null)
                {
                    // Any parse failure ends the load with null rather than an exception, so
                    // callers only need one null check.
                    ErrorLogger.WriteError ( "Error: Problem parsing : " + problemFile );
                    return null;
                }

                // Load the solution XML file.
                RosterLoader solutionParser = new RosterLoader ();
                SolutionLoader solution = solutionParser.LoadFromFile ( solutionFile );
                if (solution == null)
                {
                    // The message reuses the problem-parsing wording but names the solution file,
                    // which tells the two failures apart.
                    ErrorLogger.WriteError ( "Error: Problem parsing : " + solutionFile );
                    return null;
                }

                // Create the problem and solution.
                instance = new Schedule2 ( problem );
                instance.AssignFixedShifts ();
                // The saved schedule is applied before the roster is scored again, since scoring
                // works on the populated instance.
                solution.ApplySolution ( instance );
                instance.EvaluateFull ();
            }
            catch (Exception e)
            {
                // Exceptions from parsing or setup are caught here, logged by message only, and
                // turned into a null result.
                ErrorLogger.WriteError ( "Error: " + e.Message );
                return null;
            }

            // Reached only when every step succeeded, so the instance passed on is never null.
            return new ScheduleAnalyzer ( instance );
        }
    }
}
