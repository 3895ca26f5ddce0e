using System;
using A = NORRELIX.FileOps;
using a = NORRELIX.ShiftSolver.Buildup;
using NORRELIX.ShiftSolver.Core;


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
        public Solution LoadSolution ( String problemFile, String solutionFile )
        {
            a.Instance instance = null;
            try
            {
                // Load the problem file.
                A.ProblemParser parser = new A.ProblemParser ();
                A.ProblemFile problem = parser.Read ( problemFile );
                if (problem == null)
                {
                    // Any parse failure ends the load with null rather than an exception, so
                    // callers only need one null check.
                    ErrorLogger.WriteError ( "Error: Problem parsing : " + problemFile );
                    return null;
                }

                // Load the solution XML file.
                A.SolutionParserXML xmlParser = new A.SolutionParserXML ();
                A.Solution soln = xmlParser.Read ( solutionFile );
                if (soln == null)
                {
                    // The message reuses the problem-parsing wording but names the solution file,
                    // which tells the two failures apart.
                    ErrorLogger.WriteError ( "Error: Problem parsing : " + solutionFile );
                    return null;
                }

                // Create the problem and solution.
                instance = new a.Instance ( problem );
                // The saved schedule is applied before manning levels and static data are set up,
                // since both work on the populated instance.
                soln.PopulateInstance ( instance );
                instance.AssignManningLevelsForCoverTasks ();
                instance.setupStaticData ();
            }
            catch (Exception e)
            {
                // Exceptions from parsing or setup are caught here, logged by message only, and
                // turned into a null result.
                ErrorLogger.WriteError ( "Error: " + e.Message );
                return null;
            }

            // Reached only when every step succeeded, so the instance passed on is never null.
            return new Solution ( instance );
        }
    }
}
