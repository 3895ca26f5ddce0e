using System.Collections.Generic;
using System.Text;
using Scheduling;
using Xunit;

namespace Scheduling.Tests
{
    /// <summary>
    /// Cover requirements of each kind, scored through the verifier's loader. The problem has three
    /// days (2024-01-01 to 2024-01-03) of 60-minute slots, so slot = 24 * day + hour. Anna (A) has the
    /// skill Senior, Ben (B) has none; both may do Desk and Phone and work under a contract with no
    /// rules, so every cost below comes from the cover requirements alone.
    /// </summary>
    public class CoverTests
    {
        private const string ProblemHead =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<SchedulingHorizon ID=\"cover\" InfoLabel=\"Cover\">\n" +
            "  <StartDate>2024-01-01</StartDate>\n" +
            "  <EndDate>2024-01-03</EndDate>\n" +
            "  <IntervalLength>60</IntervalLength>\n" +
            "  <Tasks>\n" +
            "    <Task ID=\"Desk\"><Label>D</Label><Name>Front desk</Name><Color>LightBlue</Color></Task>\n" +
            "    <Task ID=\"Phone\"><Label>P</Label><Name>Phone</Name><Color>Yellow</Color></Task>\n" +
            "  </Tasks>\n" +
            "  <ShiftTypes><Shift ID=\"S\"><Label>S</Label><Color>LightGreen</Color></Shift></ShiftTypes>\n" +
            "  <Contracts><Contract ID=\"Free\"><Label>No rules</Label></Contract></Contracts>\n" +
            "  <Employees>\n" +
            "    <Employee ID=\"A\"><Name>Anna</Name><ContractID>Free</ContractID><Skills><Skill>Senior</Skill></Skills>" +
            "<ValidTasks><Task>Desk</Task><Task>Phone</Task></ValidTasks></Employee>\n" +
            "    <Employee ID=\"B\"><Name>Ben</Name><ContractID>Free</ContractID>" +
            "<ValidTasks><Task>Desk</Task><Task>Phone</Task></ValidTasks></Employee>\n" +
            "  </Employees>\n" +
            "  <CoverRequirements>\n";

        private const string ProblemTail = "\n  </CoverRequirements>\n</SchedulingHorizon>\n";

        /// <summary>
        /// One solution Shift element; tasks is a list such as "Desk:120 Phone:60", placed back to back.
        /// </summary>
        private static string Shift(int day, string start, string tasks)
        {
            StringBuilder text = new StringBuilder();
            text.Append("<Shift><Day>").Append(day).Append("</Day><Start>").Append(start).Append("</Start>");
            foreach (string part in tasks.Split(' '))
            {
                string[] pair = part.Split(':');
                text.Append("<Task><ID>").Append(pair[0]).Append("</ID><Length>").Append(pair[1]).Append("</Length></Task>");
            }
            return text.Append("</Shift>").ToString();
        }

        private static ScheduleAnalyzer Score(string covers, string annaShifts, string benShifts)
        {
            string solution = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Solution>\n" +
                "  <Employee ID=\"A\">" + annaShifts + "</Employee>\n" +
                "  <Employee ID=\"B\">" + benShifts + "</Employee>\n</Solution>\n";
            ScheduleAnalyzer analyzer = Roster.Load(ProblemHead + covers + ProblemTail, solution);
            Assert.NotNull(analyzer);
            return analyzer;
        }

        private static List<ScheduleEntry> Rows(ScheduleAnalyzer analyzer, string title)
        {
            List<ScheduleEntry> rows = new List<ScheduleEntry>();
            foreach (ScheduleEntry row in analyzer.BuildCoverRows())
            {
                if (row.ConstraintName() == title)
                {
                    rows.Add(row);
                }
            }
            return rows;
        }

        private static void AssertRow(ScheduleEntry row, string objective, double penalty, string solutionValue)
        {
            Assert.Equal(objective, row.MinMax());
            Assert.Equal(penalty, row.Penalty(), 6);
            Assert.Equal(solutionValue, row.SolutionValue());
        }

        [Fact]
        public void PerIntervalMinAndMaxPriceEachSlotOnItsOwn()
        {
            // Desk 08:00-12:00 on day 0 is slots 8..11, each with Min 1 (weight 10) and Max 1 (weight 3).
            // Anna: Desk 09:00-13:00 (slots 9..12). Ben: Desk 11:00-14:00 (slots 11..13).
            // Count: slot 8 = 0, slot 9 = 1, slot 10 = 1, slot 11 = 2.
            // Min: slot 8 short 1 -> 1 * 10 = 10. Max: slot 11 over by 1 -> 1 * 3 = 3. Total 13.
            ScheduleAnalyzer analyzer = Score(
                "<Cov task=\"Desk\" start=\"2024-01-01T08:00:00\" end=\"2024-01-01T12:00:00\"><Min weight=\"10\">1</Min><Max weight=\"3\">1</Max></Cov>",
                Shift(0, "09:00:00", "Desk:240"),
                Shift(0, "11:00:00", "Desk:180"));
            Assert.Equal(13.0, analyzer.TotalCost(), 6);
            List<ScheduleEntry> rows = Rows(analyzer, "Cover");
            Assert.Equal(2, rows.Count);
            ScheduleEntry min = rows.Find(r => r.MinMax() == "Min");
            ScheduleEntry max = rows.Find(r => r.MinMax() == "Max");
            AssertRow(min, "Min", 10.0, "0");
            Assert.Equal(8, min.StartDate().Hour);
            AssertRow(max, "Max", 3.0, "2");
            Assert.Equal(11, max.StartDate().Hour);
        }

        [Theory]
        [InlineData("Linear", 10.0)]    // short 2, weight 5: 2 * 5 = 10
        [InlineData("Quadratic", 20.0)] // 2 * 2 * 5 = 20
        [InlineData("Constant", 5.0)]   // the weight alone: 5
        public void PerIntervalShortfallIsPricedByTheCoverFunction(string function, double expected)
        {
            // One slot (day 0, 08:00-09:00) needs 2 on Desk; nobody works, so it is short by 2.
            ScheduleAnalyzer analyzer = Score(
                "<Cov task=\"Desk\" start=\"2024-01-01T08:00:00\" end=\"2024-01-01T09:00:00\"><Min weight=\"5\" function=\"" + function + "\">2</Min></Cov>",
                "",
                "");
            Assert.Equal(expected, analyzer.TotalCost(), 6);
            List<ScheduleEntry> rows = Rows(analyzer, "Cover");
            Assert.Single(rows);
            AssertRow(rows[0], "Min", expected, "0");
        }

        [Fact]
        public void PerIntervalTaskGroupCountsEveryMemberTask()
        {
            // task="Desk,Phone" is a task group: Max 1 (weight 4) on slots 8 and 9 of day 0.
            // Ben: Desk 08:00-10:00 (slots 8, 9). Anna: Phone 09:00-10:00 (slot 9).
            // Slot 8 = 1 (not over). Slot 9 = Desk 1 + Phone 1 = 2 -> over by 1 -> 1 * 4 = 4.
            ScheduleAnalyzer analyzer = Score(
                "<Cov task=\"Desk,Phone\" start=\"2024-01-01T08:00:00\" end=\"2024-01-01T10:00:00\"><Max weight=\"4\">1</Max></Cov>",
                Shift(0, "09:00:00", "Phone:60"),
                Shift(0, "08:00:00", "Desk:120"));
            Assert.Equal(4.0, analyzer.TotalCost(), 6);
            List<ScheduleEntry> rows = Rows(analyzer, "Cover");
            Assert.Single(rows);
            AssertRow(rows[0], "Max", 4.0, "2");
        }

        [Theory]
        // Min short 3, weight 5: 3 * 5 = 15.
        [InlineData("<Cov task=\"Desk\" float=\"true\" start=\"2024-01-01T08:00:00\" end=\"2024-01-01T12:00:00\"><Min weight=\"5\">6</Min><Max weight=\"7\">2</Max></Cov>", 15.0)]
        [InlineData("<CoverRequirement><Start>2024-01-01T08:00:00</Start><End>2024-01-01T12:00:00</End><Cover><Task>Desk</Task><Min weight=\"5\">6</Min><Max weight=\"7\">2</Max></Cover></CoverRequirement>", 15.0)]
        public void MultiPeriodCountsDeskSlotsOverTheWholeSpan(string cover, double expectedMin)
        {
            // One span over slots 8..11 of day 0, written as a floating Cov or a CoverRequirement range.
            // Anna: Phone 09:00, then Desk 10:00-13:00 -> Desk slots 10, 11 inside (slot 9 is Phone, 12 is outside).
            // Ben: Desk 11:00-13:00 -> slot 11 inside. Measured: 2 + 1 = 3 Desk slots.
            // Min 6: short 3 -> expectedMin. Max 2 (weight 7): over by 1 -> 7.
            ScheduleAnalyzer analyzer = Score(
                cover,
                Shift(0, "09:00:00", "Phone:60 Desk:180"),
                Shift(0, "11:00:00", "Desk:120"));
            Assert.Equal(expectedMin + 7.0, analyzer.TotalCost(), 6);
            List<ScheduleEntry> rows = Rows(analyzer, "CoverMultiPeriod");
            Assert.Equal(2, rows.Count);
            AssertRow(rows.Find(r => r.MinMax() == "Min"), "Min", expectedMin, "3");
            AssertRow(rows.Find(r => r.MinMax() == "Max"), "Max", 7.0, "3");
        }

        [Fact]
        public void ByDayCountsAShiftOnItsStartDayOrOnItsEndDay()
        {
            // Both rules cover day 1 (2024-01-02) only; every Desk slot of a counted shift counts 1.
            // Ben: Desk from day 0 20:00 for 8 h (to 04:00 on day 1). Anna: Desk on day 1 14:00-18:00 (4 slots).
            // bydate (by start day), Min 10, weight 2: only Anna's shift starts on day 1 -> 4; short 6 -> 12.
            // byDateShiftEnd, Max 10, weight 3: both shifts end on day 1 -> 8 + 4 = 12; over by 2 -> 6.
            // Total 12 + 6 = 18.
            ScheduleAnalyzer analyzer = Score(
                "<Cov task=\"Desk\" bydate=\"true\" start=\"2024-01-02\" end=\"2024-01-02\"><Min weight=\"2\">10</Min></Cov>\n" +
                "<Cov task=\"Desk\" byDateShiftEnd=\"true\" start=\"2024-01-02\" end=\"2024-01-02\"><Max weight=\"3\">10</Max></Cov>",
                Shift(1, "14:00:00", "Desk:240"),
                Shift(0, "20:00:00", "Desk:480"));
            Assert.Equal(18.0, analyzer.TotalCost(), 6);
            List<ScheduleEntry> rows = Rows(analyzer, "CoverMultiPeriodByDay");
            Assert.Equal(2, rows.Count);
            AssertRow(rows.Find(r => r.MinMax() == "Min"), "Min", 12.0, "4");
            AssertRow(rows.Find(r => r.MinMax() == "Max"), "Max", 6.0, "12");
        }

        [Theory]
        // Min 4, weight 10: best run 3 -> short 1 -> 10; the solution value is that run, 3.
        [InlineData("<Min weight=\"10\">4</Min>", "Min", 10.0, "3")]
        // Max 1, weight 6: longest run 3 -> over by 2 -> 12; the solution value is the longest run, 3.
        [InlineData("<Max weight=\"6\">1</Max>", "Max", 12.0, "3")]
        public void ConsecutiveTakesTheLongestRunOfAnyEmployee(string limit, string objective, double expected, string solutionValue)
        {
            // Span: day 2 08:00-16:00, slots 56..63.
            // Anna: Desk 08-10, Phone 10-11, Desk 11-13 -> Desk runs of 2 and 2. Ben: Desk 13-16 -> run 3 (slots 61..63).
            ScheduleAnalyzer analyzer = Score(
                "<Cov task=\"Desk\" float=\"true\" consecutive=\"true\" start=\"2024-01-03T08:00:00\" end=\"2024-01-03T16:00:00\">" + limit + "</Cov>",
                Shift(2, "08:00:00", "Desk:120 Phone:60 Desk:120"),
                Shift(2, "13:00:00", "Desk:180"));
            Assert.Equal(expected, analyzer.TotalCost(), 6);
            List<ScheduleEntry> rows = Rows(analyzer, "CoverMultiPeriodConsecutive");
            Assert.Single(rows);
            AssertRow(rows[0], objective, expected, solutionValue);
        }

        [Theory]
        // Per interval, slot 10 only: no Senior on Desk -> short 1 -> 10.
        [InlineData("<Cov task=\"Desk\" skill=\"Senior\" start=\"2024-01-01T10:00:00\" end=\"2024-01-01T11:00:00\"><Min weight=\"10\">1</Min></Cov>", "Cover", 10.0, "0")]
        // Over several intervals, slots 8..15: Anna's 2 Desk slots -> short 2 -> 20.
        [InlineData("<Cov task=\"Desk\" skill=\"Senior\" float=\"true\" start=\"2024-01-01T08:00:00\" end=\"2024-01-01T16:00:00\"><Min weight=\"10\">4</Min></Cov>", "CoverMultiPeriod", 20.0, "2")]
        // By day, day 0: Anna's 2 Desk slots -> short 2 -> 20.
        [InlineData("<Cov task=\"Desk\" skill=\"Senior\" bydate=\"true\" start=\"2024-01-01\" end=\"2024-01-01\"><Min weight=\"10\">4</Min></Cov>", "CoverMultiPeriodByDay", 20.0, "2")]
        // Consecutive, slots 8..15: Anna's run of 2 -> short 2 -> 20.
        [InlineData("<Cov task=\"Desk\" skill=\"Senior\" float=\"true\" consecutive=\"true\" start=\"2024-01-01T08:00:00\" end=\"2024-01-01T16:00:00\"><Min weight=\"10\">4</Min></Cov>", "CoverMultiPeriodConsecutive", 20.0, "2")]
        public void SkillScopedCoverCountsOnlyEmployeesWithTheSkill(string cover, string title, double expected, string solutionValue)
        {
            // Anna (Senior): Desk 08:00-10:00 on day 0 (slots 8, 9).
            // Ben (no skill): Desk 10:00-15:00 on day 0 (slots 10..14, a run of 5); counted, he would meet every rule.
            ScheduleAnalyzer analyzer = Score(
                cover,
                Shift(0, "08:00:00", "Desk:120"),
                Shift(0, "10:00:00", "Desk:300"));
            Assert.Equal(expected, analyzer.TotalCost(), 6);
            List<ScheduleEntry> rows = Rows(analyzer, title);
            Assert.Single(rows);
            AssertRow(rows[0], "Min", expected, solutionValue);
            Assert.Equal("Senior", rows[0].Skill());
        }
    }
}
