/*
 * Runs the built verifier as a child process through `dotnet` and checks only what it prints to
 * standard output. `Run` builds the argument list, captures and normalizes the output, and each
 * test splits it into lines with `Lines` before asserting on them. `Example` resolves paths to the
 * valid problem and solution pair, and `Data` resolves the deliberately broken inputs; both are
 * rooted at `Here`. The tests cover the plain objective line, the `-v` violation listing,
 * command-line mistakes and unreadable input, and each one compares exact text, so any change to
 * the printed wording breaks them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Scheduling.Tests
{
    /// <summary>
    /// Starts the built verifier as a child process with real arguments and reads what it prints.
    /// </summary>
    public class VerifierTests
    {
        /// <summary>
        /// The verifier assembly and the examples and data folders are all expected under the test
        /// output directory, so they have to be present beside the test build.
        /// </summary>
        private static readonly string Here = AppContext.BaseDirectory;

        private static string Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            // ArgumentList passes each item as its own argument, so paths that contain spaces need
            // no quoting; the assembly path comes first and the caller's arguments follow in
            // order.
            start.ArgumentList.Add(Path.Combine(Here, "MATSPVerifier.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // Redirecting the output streams requires the shell not to be used.
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                // Standard error is read and thrown away, so the assertions see standard output
                // only; the wait comes after both reads, by which point the output is complete.
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Windows line endings become plain newlines, so the expected strings written with
                // \n hold on every platform.
                return output.Replace("\r\n", "\n");
            }
        }

        /// <summary>
        /// These are the three lines expected right after the "Usage: " line, compared exactly,
        /// including their column spacing.
        /// </summary>
        private const string Usage1 = "-p problem.xml   The problem file";
        private const string Usage2 = "-s solution.xml  The solution to verify";
        private const string Usage3 = "-v List all violations in the solution";

        private static string[] Lines(string output)
        {
            // Trailing newlines are dropped before splitting, so the last element is the final
            // printed line rather than an empty string: "A\nB\n" gives ["A", "B"]. The tests that
            // read lines[Count - 1] depend on this.
            return output.TrimEnd('\n').Split('\n');
        }

        // Anna (days 1-6): workload 480+120+480+480+600+420 = 2580 > 2400, 180 x 1 = 180;
        // shift length day 2: 240-120 = 120, day 5: 600-540 = 60; work time day 5: (600-480) x 5 = 600;
        // six working days in a row break "at most 5": one match x 100 = 100;
        // longest rest Mon 00:00 -> Tue 08:00 = 1920 < 2160: 240. Ben (days 0-4, 5 x 480 = 2400,
        // longest rest Fri 16:00 -> Mon 00:00 = 3360) breaks nothing. Cover: Sunday Anna starts
        // 09:00, so 08:00-09:00 = 4 slots of 15 min uncovered, 4 x 10 = 40.
        // 180 + 120 + 60 + 600 + 100 + 240 + 40 = 1340.
        [Fact]
        public void Example_PrintsObjectiveValue()
        {
            string output = Run("-p", Example("problem.xml"), "-s", Example("solution.xml"));

            Assert.Equal("Objective function value = 1340\n", output);
        }

        [Fact]
        public void Example_WithV_ListsViolationsPerEmployeeAndCover()
        {
            string output = Run("-p", Example("problem.xml"), "-s", Example("solution.xml"), "-v");
            List<string> lines = new List<string>(Lines(output));

            Assert.Equal("Objective function value = 1340", lines[0]);
            // Employee blocks in file order, Anna first; Ben keeps every rule.
            int anna = lines.IndexOf("Anna");
            int ben = lines.IndexOf("Ben");
            Assert.True(anna > 0 && ben > anna);
            // A dashed separator line is expected directly above each employee name.
            Assert.Equal("------------------", lines[anna - 1]);
            Assert.Equal("No violations", lines[ben + 2]);
            // Workload over the whole week (days 0-6): 2580 - 2400 = 180, weight 1, default unit WorkTime.
            int workload = lines.IndexOf("Workload 180");
            Assert.True(workload > anna && workload < ben);
            // The detail line for a rule family sits directly under its total.
            Assert.Equal("    Days 0-6, Pen 180. Max 2400 (2580 solution), unit WorkTime, weight 1, function Linear. [Work at most 40h in the week]", lines[workload + 1]);
            // Shift length total 120 + 60 = 180; its day-2 line: 240 - 120 = 120, no unit printed.
            int shiftLength = lines.IndexOf("ShiftLength 180");
            Assert.True(shiftLength > anna && shiftLength < ben);
            Assert.Equal("    Day 2, Pen 120. Min 240 (120 solution), weight 1, function Linear. [Shift at least 4h]", lines[shiftLength + 1]);
            Assert.Contains("ShiftWorkTime 600", lines);
            Assert.Contains("Sequences 100", lines);
            Assert.Contains("MinRestInPeriod 240", lines);
            // Cover rows: Sunday 2024-01-07 08:00-09:00, one row per 15-minute slot, 1 missing x 10.
            int other = lines.IndexOf("Other constraints");
            Assert.True(other > ben);
            // The first cover row is two lines below the "Other constraints" heading, and the last
            // line of the whole output is the 08:45 row. Together with the count of four, this
            // pins the rows to the four 15-minute slots from 08:00 to 09:00.
            Assert.Equal("Cover 2024-01-07T08:00:00 to 2024-01-07T08:15:00, task Front desk, Pen 10. Min 1 (0 solution), weight 10, function Linear. [Desk Sunday]", lines[other + 2]);
            Assert.Equal(4, lines.FindAll(line => line.StartsWith("Cover ", StringComparison.Ordinal)).Count);
            Assert.Equal("Cover 2024-01-07T08:45:00 to 2024-01-07T09:00:00, task Front desk, Pen 10. Min 1 (0 solution), weight 10, function Linear. [Desk Sunday]", lines[lines.Count - 1]);
        }

        // Arguments are one string with {p}/{s} standing for the example files.
        [Theory]
        [InlineData("-s {s}", "Missing problem file parameter", true, false)]
        [InlineData("-p {p}", "Missing solution file parameter", true, false)]
        [InlineData("-x -p {p} -s {s}", "Illegal option x", false, true)]
        [InlineData("-p {p} -s {s} extra", null, true, true)]
        public void CommandLineMistakes_AreReported(string arguments, string firstLine, bool usage, bool scores)
        {
            List<string> args = new List<string>();
            // Splitting is on single spaces, and the placeholders are replaced in each token. For
            // example, "-p {p} -s {s} extra" gives five arguments, and "extra" is passed through
            // unchanged.
            foreach (string arg in arguments.Split(' '))
            {
                args.Add(arg.Replace("{p}", Example("problem.xml")).Replace("{s}", Example("solution.xml")));
            }

            string output = Run(args.ToArray());
            List<string> lines = new List<string>(Lines(output));

            // A null first line leaves the opening output unchecked; this is the case where a
            // stray extra argument is given.
            if (firstLine != null)
            {
                Assert.Equal(firstLine, lines[0]);
            }
            int usageLine = lines.FindIndex(line => line.StartsWith("Usage: ", StringComparison.Ordinal));
            if (usage)
            {
                Assert.True(usageLine >= 0, output);
                Assert.EndsWith(" -p problem.xml -s solution.xml [-v]", lines[usageLine]);
                Assert.Equal(Usage1, lines[usageLine + 1]);
                Assert.Equal(Usage2, lines[usageLine + 2]);
                Assert.Equal(Usage3, lines[usageLine + 3]);
            }
            else
            {
                // An illegal option is reported without any usage text.
                Assert.Equal(-1, usageLine);
            }
            if (scores)
            {
                // The run goes on after the complaint and still scores the example.
                Assert.Equal("Objective function value = 1340", lines[lines.Count - 1]);
            }
            else
            {
                Assert.DoesNotContain("Objective function value", output);
            }
        }

        [Theory]
        [InlineData("missing-problem")]
        [InlineData("not-xml")]
        [InlineData("bad-dates")]
        [InlineData("missing-solution")]
        public void UnreadableInput_PrintsLoaderErrorThenUnableToLoad(string kind)
        {
            string problem = Example("problem.xml");
            string solution = Example("solution.xml");
            string loaderLine;
            string failed;
            string temp = null;
            // Each kind swaps in one bad file and records which path the closing "Problem parsing"
            // line must name in `failed`.
            if (kind == "missing-problem")
            {
                problem = Data("no-such-problem.xml");
                failed = problem;
                loaderLine = "Error: Could not find file '" + problem + "'.";
            }
            else if (kind == "missing-solution")
            {
                solution = Data("no-such-solution.xml");
                failed = solution;
                loaderLine = "Error: Could not find file '" + solution + "'.";
            }
            else if (kind == "not-xml")
            {
                temp = Path.Combine(Path.GetTempPath(), "verifier-not-xml-" + Path.GetRandomFileName() + ".txt");
                File.WriteAllText(temp, "this is not xml\n");
                problem = temp;
                failed = problem;
                // No <SchedulingHorizon> is found, so ReadStartElement meets the end of the file.
                loaderLine = "Error: 'None' is an invalid XmlNodeType.";
            }
            else
            {
                problem = Data("bad-dates.xml");
                failed = problem;
                // 2024-05-03 < 2024-05-10; the reader then stands on <Tasks>, line 6, name at column 4.
                loaderLine = "Error: End date is earlier than start date (line 6, pos 4).";
            }

            string output;
            // The finally block deletes the temporary non-XML file even if starting the process
            // throws.
            try
            {
                output = Run("-p", problem, "-s", solution);
            }
            finally
            {
                if (temp != null)
                {
                    File.Delete(temp);
                }
            }
            string[] lines = Lines(output);

            // StartsWith leaves room for any text the loader appends after the expected message.
            Assert.StartsWith(loaderLine, lines[0]);
            Assert.Equal("Error: Problem parsing : " + failed, lines[lines.Length - 2]);
            Assert.Equal("Unable to load solution.", lines[lines.Length - 1]);
            // A null schedule must not be dereferenced on the way out.
            Assert.DoesNotContain("Object reference not set", output);
            // Apart from the non-XML case, the output is exactly three lines: the loader error,
            // the parse error and "Unable to load solution.". The non-XML case is checked only at
            // its first and last two lines.
            if (kind != "not-xml")
            {
                Assert.Equal(3, lines.Length);
            }
        }

        /// <summary>
        /// Inputs that the loader is expected to reject.
        /// </summary>
        private static string Data(string name)
        {
            return Path.Combine(Here, "data", name);
        }

        /// <summary>
        /// The valid problem and solution pair, which scores 1340.
        /// </summary>
        private static string Example(string name)
        {
            return Path.Combine(Here, "examples", name);
        }
    }
}
