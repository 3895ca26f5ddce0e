using System.IO;
using NORRELIX.ShiftSolver.Tools;

namespace Scheduling.Tests
{
    /// <summary>
    /// Scores a problem and a solution given as XML text, through the same loader the verifier uses.
    /// </summary>
    internal static class Roster
    {
        internal static ScheduleAnalyzer Load(string problemXml, string solutionXml)
        {
            string folder = Path.Combine(Path.GetTempPath(), "scheduling-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string problemFile = Path.Combine(folder, "problem.xml");
            string solutionFile = Path.Combine(folder, "solution.xml");
            File.WriteAllText(problemFile, problemXml);
            File.WriteAllText(solutionFile, solutionXml);
            ScheduleAnalyzer analyzer = new ProblemLoader().LoadSolution(problemFile, solutionFile);
            Directory.Delete(folder, true);
            return analyzer;
        }

        /// <summary>
        /// The cost that the named rule family reports for one employee, or 0 when it reports nothing.
        /// </summary>
        internal static double CostOf(ScheduleAnalyzer analyzer, string employeeId, string constraintName)
        {
            foreach (ConstraintSummary summary in analyzer.GetViolationsForEmployee(employeeId).GetSummaries())
            {
                if (summary.ConstraintName() == constraintName)
                {
                    return summary.GetPenalty();
                }
            }
            return 0.0;
        }
    }
}
