using System.Text;
using NORRELIX.ShiftSolver.Tools;
using Xunit;

namespace Scheduling.Tests
{
    /// <summary>
    /// Prices each employee rule family on a small one-week problem. The problem goes through the
    /// verifier's own loader, the shifts are placed from a solution file, and each family's cost is
    /// compared with a value worked out by hand from the rule.
    /// </summary>
    public class EmployeeRuleTests
    {
        // 2024-01-01 (Monday, day 0) to 2024-01-07 (day 6), 15-minute slots. Shift type E is any
        // shift starting 06:00-08:00; L is the last type, so it takes every other shift. RULES is
        // replaced by the contract's rules and REQUESTS by the request section.
        private const string Problem = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<SchedulingHorizon ID=""rules"">
  <StartDate>2024-01-01</StartDate>
  <EndDate>2024-01-07</EndDate>
  <IntervalLength>15</IntervalLength>
  <Tasks>
    <Task ID=""Desk""><Label>D</Label><Name>Desk</Name><Color>LightBlue</Color></Task>
    <Task ID=""Phone""><Label>P</Label><Name>Phone</Name><Color>Yellow</Color></Task>
  </Tasks>
  <ShiftTypes>
    <Shift ID=""E""><Label>E</Label><Color>LightGreen</Color><MinStart>06:00:00</MinStart><MaxStart>08:00:00</MaxStart></Shift>
    <Shift ID=""L""><Label>L</Label><Color>Orange</Color></Shift>
  </ShiftTypes>
  <Contracts>
    <Contract ID=""C"">
      <Label>Contract</Label>
RULES
    </Contract>
  </Contracts>
  <Employees>
    <Employee ID=""A"">
      <Name>Anna</Name>
      <ContractID>C</ContractID>
      <ValidTasks><Task>Desk</Task><Task>Phone</Task></ValidTasks>
    </Employee>
  </Employees>
REQUESTS
</SchedulingHorizon>";

        private static ScheduleAnalyzer Score(string rules, string shifts, string requests = "")
        {
            string problem = Problem.Replace("RULES", rules).Replace("REQUESTS", requests);
            string solution = "<Solution><ProblemFile>problem.xml</ProblemFile><Employee ID=\"A\">" + shifts + "</Employee></Solution>";
            ScheduleAnalyzer analyzer = Roster.Load(problem, solution);
            Assert.NotNull(analyzer);
            return analyzer;
        }

        /// <summary>
        /// One solution shift; tasks alternate id and length in minutes, e.g. "Desk", "480".
        /// </summary>
        private static string Shift(int day, string start, params string[] tasks)
        {
            StringBuilder text = new StringBuilder("<Shift><Day>" + day + "</Day><Start>" + start + "</Start>");
            for (int i = 0; i < tasks.Length; i += 2)
            {
                text.Append("<Task><ID>" + tasks[i] + "</ID><Length>" + tasks[i + 1] + "</Length></Task>");
            }
            return text.Append("</Shift>").ToString();
        }

        private static string Desk(int day, string start, int minutes)
        {
            return Shift(day, start, "Desk", minutes.ToString());
        }

        [Fact]
        public void ShiftLength_PricesShortAndLongShifts_AndDayRuleReplacesDefaults()
        {
            string rules = @"<ShiftLengths>
  <Min><Length units=""ShiftLength"">240</Length><Weight>2</Weight></Min>
  <Max><Length units=""ShiftLength"">540</Length><Weight>1</Weight></Max>
  <Max><DayIndex>3</DayIndex><Length units=""ShiftLength"">300</Length><Weight>3</Weight></Max>
</ShiftLengths>";
            string shifts = Desk(0, "08:00:00", 120) + Desk(1, "08:00:00", 600) + Desk(2, "08:00:00", 480) + Desk(3, "08:00:00", 600);
            ScheduleAnalyzer analyzer = Score(rules, shifts);
            // Day 0: (240 - 120) * 2 = 240. Day 1: (600 - 540) * 1 = 60. Day 2: 480 is within
            // 240..540, 0. Day 3 has only its own rule: (600 - 300) * 3 = 900 (the default max
            // would add 60 more). Total 1200.
            Assert.Equal(1200, Roster.CostOf(analyzer, "A", "ShiftLength"));
        }

        [Theory]
        [InlineData("Linear", 120)]     // 2 * (600 - 540)
        [InlineData("Quadratic", 7200)] // 2 * 60 * 60
        [InlineData("Constant", 2)]     // the weight alone
        public void PenaltyFunction_TurnsTheExcessIntoCost(string function, double expected)
        {
            string rules = "<ShiftLengths><Max><Length units=\"ShiftLength\">540</Length><Weight function=\"" + function + "\">2</Weight></Max></ShiftLengths>";
            ScheduleAnalyzer analyzer = Score(rules, Desk(0, "08:00:00", 600));
            Assert.Equal(expected, Roster.CostOf(analyzer, "A", "ShiftLength"));
        }

        [Fact]
        public void WorkTime_CountsWorkedMinutes_NotTheRoundedShiftLength()
        {
            string rules = @"<ShiftLengths>
  <Min><Length units=""WorkTime"">240</Length><Weight>1</Weight></Min>
  <Max><Length units=""WorkTime"">480</Length><Weight>5</Weight></Max>
  <Max><Length units=""ShiftLength"">480</Length><Weight>1</Weight></Max>
</ShiftLengths>";
            string shifts = Desk(0, "08:00:00", 490) + Desk(1, "08:00:00", 200);
            ScheduleAnalyzer analyzer = Score(rules, shifts);
            // 490 minutes take ceil(490 / 15) = 33 slots = 495 minutes of shift, 490 of work:
            // (490 - 480) * 5 = 50. 200 minutes take 14 slots = 210 of shift, 200 of work:
            // (240 - 200) * 1 = 40. Work time 90; the shift-length max sees 495: 495 - 480 = 15.
            Assert.Equal(90, Roster.CostOf(analyzer, "A", "ShiftWorkTime"));
            Assert.Equal(15, Roster.CostOf(analyzer, "A", "ShiftLength"));
        }

        [Fact]
        public void ShiftStartTime_PricesMinutesBeforeMinAndAfterMax()
        {
            string rules = @"<ShiftStartTimes>
  <Min><Time>07:00:00</Time><Weight>2</Weight></Min>
  <Max><Time>09:00:00</Time><Weight>1</Weight></Max>
</ShiftStartTimes>";
            string shifts = Desk(0, "06:00:00", 480) + Desk(1, "10:30:00", 480) + Desk(2, "07:00:00", 480) + Desk(3, "09:00:00", 480);
            ScheduleAnalyzer analyzer = Score(rules, shifts);
            // Day 0 starts 60 minutes before 07:00: 60 * 2 = 120. Day 1 starts 90 minutes after
            // 09:00: 90 * 1 = 90. Days 2 and 3 start exactly on the limits: 0. Total 210.
            Assert.Equal(210, Roster.CostOf(analyzer, "A", "ShiftStartTime"));
        }

        [Fact]
        public void ShiftEndTime_PricesMinutesBeforeMinAndAfterMax()
        {
            string rules = @"<ShiftEndTimes>
  <Min><Time>16:00:00</Time><Weight>2</Weight></Min>
  <Max><Time>18:00:00</Time><Weight>1</Weight></Max>
</ShiftEndTimes>";
            string shifts = Desk(0, "08:00:00", 420) + Desk(1, "08:00:00", 600) + Desk(2, "10:00:00", 540)
                + Desk(3, "08:00:00", 480) + Desk(4, "08:00:00", 465);
            ScheduleAnalyzer analyzer = Score(rules, shifts);
            // Day 0 ends 15:00, 60 before 16:00: 120. Day 1 ends 18:00 and day 3 ends 16:00,
            // exactly on the limits: 0. Day 2 ends 19:00, 60 after 18:00: 60. Day 4 ends 15:45,
            // one slot early: 15 * 2 = 30. Total 210.
            Assert.Equal(210, Roster.CostOf(analyzer, "A", "ShiftEndTime"));
        }

        [Fact]
        public void MinRestInPeriod_PricesShortfallOfLongestRest()
        {
            string rules = @"<MinRestInPeriod start=""2024-01-02T00:00:00"" end=""2024-01-04T00:00:00"" weight=""2"">1440</MinRestInPeriod>
<MinRestInPeriod start=""2024-01-05T00:00:00"" end=""2024-01-06T12:00:00"" weight=""1"">1200</MinRestInPeriod>";
            string shifts = Desk(0, "22:00:00", 600) + Desk(2, "06:00:00", 480) + Desk(4, "08:00:00", 480) + Desk(5, "10:00:00", 480);
            ScheduleAnalyzer analyzer = Score(rules, shifts);
            // Period 1, Jan 2 00:00 - Jan 4 00:00: the day-0 shift runs into it until Jan 2 08:00,
            // so rests are Jan 2 08:00 - Jan 3 06:00 = 1320 and Jan 3 14:00 - Jan 4 00:00 = 600.
            // (1440 - 1320) * 2 = 240. Period 2, Jan 5 00:00 - Jan 6 12:00, ends on day 5, whose
            // shift starts inside it: rests 00:00-08:00 = 480 and Jan 5 16:00 - Jan 6 10:00 =
            // 1080. (1200 - 1080) * 1 = 120. Total 360.
            Assert.Equal(360, Roster.CostOf(analyzer, "A", "MinRestInPeriod"));
        }

        [Fact]
        public void MinRestTime_RejectsShiftTooSoonAfterThePrevious()
        {
            string rules = @"<ShiftLengths><Max><Length units=""ShiftLength"">240</Length><Weight>1</Weight></Max></ShiftLengths>
<MinRestTime>660</MinRestTime>";
            string shifts = Desk(0, "08:00:00", 480) + Desk(1, "02:00:00", 480) + Desk(3, "08:00:00", 480) + Desk(4, "03:00:00", 480);
            ScheduleAnalyzer analyzer = Score(rules, shifts);
            // Day 1 starts 10h after day 0 ends (< 11h) and is not placed. Day 4 starts exactly 11h
            // after day 3 ends and is placed. Each placed 480 shift costs 480 - 240 = 240: days
            // 0, 3 and 4 give 720 (960 if day 1 were placed).
            Assert.Equal(720, Roster.CostOf(analyzer, "A", "ShiftLength"));
        }

        [Fact]
        public void FixedShiftTask_PlacesShiftsWhoseTaskReachesTheShiftEdge()
        {
            string rules = @"<ShiftLengths><Max><Length units=""ShiftLength"">180</Length><Weight>1</Weight></Max></ShiftLengths>";
            // Day 0: Phone starts 180 minutes into the shift and runs to its end. Day 1: Phone
            // starts 240 minutes before the end of the 240-minute shift, so at its start.
            string fixedTasks = @"<FixedShiftTasks>
  <FixedTask><Employee>A</Employee><Day>0</Day><Task><ID>Phone</ID><Start>180</Start><Length>60</Length></Task></FixedTask>
  <FixedTask><Employee>A</Employee><Day>1</Day><Task><ID>Phone</ID><StartFromEnd>240</StartFromEnd><Length>60</Length></Task></FixedTask>
</FixedShiftTasks>";
            string shifts = Shift(0, "08:00:00", "Desk", "180", "Phone", "60") + Shift(1, "08:00:00", "Phone", "60", "Desk", "180");
            ScheduleAnalyzer analyzer = Score(rules, shifts, fixedTasks);
            // Both shifts hold Phone where it is fixed and are placed, each 240 - 180 = 60 over.
            Assert.Equal(120, Roster.CostOf(analyzer, "A", "ShiftLength"));
        }

        [Fact]
        public void Sequences_CountRunsTotalsAndPatterns()
        {
            string rules = @"<MaxSeq value=""3"" shift=""$"" weight=""10""/>
<MinSeq value=""2"" shift=""$"" weight=""20""/>
<MaxTot value=""3"" shift=""$"" weight=""5"" function=""Quadratic""/>
<MinTot value=""3"" shift=""E"" weight=""7""/>
<Sequence>
  <Max count=""0"" weight=""50""/>
  <Pattern><Shift>L</Shift><Shift>E</Shift></Pattern>
</Sequence>";
            // E L L E - L - (07:00 starts are E, 12:00 starts are L).
            string shifts = Desk(0, "07:00:00", 480) + Desk(1, "12:00:00", 480) + Desk(2, "12:00:00", 480)
                + Desk(3, "07:00:00", 480) + Desk(5, "12:00:00", 480);
            ScheduleAnalyzer analyzer = Score(rules, shifts);
            // MaxSeq 3: one run of 4 working days (0-3): 1 * 10 = 10.
            // MinSeq 2: one single working day between days off (day 5): 1 * 20 = 20.
            // MaxTot 3: 5 working days, 2 over, quadratic: 5 * 2 * 2 = 20.
            // MinTot 3 of E: days 0 and 3, 1 short: 1 * 7 = 7.
            // Pattern L then E: days 2-3 only: 1 over a max of 0: 50. Total 107.
            Assert.Equal(107, Roster.CostOf(analyzer, "A", "Sequences"));
        }

        [Fact]
        public void Requests_PriceEachUnmetDayAndShiftRequest()
        {
            string requests = @"<Requests>
  <OffDay employee=""A"" date=""0"" weight=""3""/>
  <OnDay employee=""A"" date=""1"" weight=""4""/>
  <OffShift employee=""A"" date=""2"" shift=""E"" weight=""5""/>
  <OnShift employee=""A"" date=""3"" shift=""L"" weight=""6""/>
  <OnShift employee=""A"" date=""4"" shift=""E,L"" weight=""8""/>
  <OffDay employee=""A"" date=""4"" weight=""100""/>
  <OnDay employee=""A"" date=""5"" weight=""200""/>
  <OffShift employee=""A"" date=""5"" shift=""E"" weight=""300""/>
  <OnShift employee=""A"" date=""6"" shift=""L"" weight=""400""/>
  <OnShift employee=""A"" date=""2"" shift=""E,L"" weight=""500""/>
</Requests>";
            string shifts = Desk(0, "07:00:00", 480) + Desk(2, "07:00:00", 480) + Desk(3, "07:00:00", 480)
                + Desk(5, "12:00:00", 480) + Desk(6, "12:00:00", 480);
            ScheduleAnalyzer analyzer = Score("", shifts, requests);
            // Unmet: off day 0 but works (3), on day 1 but off (4), E off on day 2 but works E (5),
            // L on day 3 but works E (6), E-or-L on day 4 but off (8): 26. Met: off day 4, on
            // day 5, E off on day 5 (works L), L on day 6, E-or-L on day 2.
            Assert.Equal(26, Roster.CostOf(analyzer, "A", "Requests"));
        }

        [Fact]
        public void TaskLength_PricesEachAssignment_AndDayRuleReplacesTaskDefault()
        {
            string rules = @"<TaskLengths>
  <Min><Task>Desk</Task><Length>90</Length><Weight>2</Weight></Min>
  <Max><Task>Phone</Task><Length>120</Length><Weight function=""Constant"">25</Weight></Max>
  <Min><Task>Desk</Task><DayIndex>1</DayIndex><Length>30</Length><Weight>10</Weight></Min>
</TaskLengths>";
            string shifts = Shift(0, "08:00:00", "Desk", "60", "Phone", "180", "Desk", "60")
                + Shift(1, "08:00:00", "Desk", "60", "Phone", "150");
            ScheduleAnalyzer analyzer = Score(rules, shifts);
            // Day 0: two Desk runs of 60, each (90 - 60) * 2 = 60, and Phone 180 > 120 at a
            // constant 25: 145. Day 1: Desk 60 meets the day's own minimum of 30 (the default
            // would cost 60); Phone keeps its default: 150 > 120, 25. Total 170.
            Assert.Equal(170, Roster.CostOf(analyzer, "A", "TaskLength"));
        }

        [Fact]
        public void Workload_SumsWithinPeriod_ByUnit_AndByShiftEnd()
        {
            string rules = @"<Workload>
  <TimeUnits><Max><Count>900</Count><Weight>2</Weight></Max><PeriodStart>1</PeriodStart><PeriodEnd>3</PeriodEnd></TimeUnits>
  <TimeUnits><Min><Count units=""ShiftLength"">3000</Count><Weight>1</Weight></Min></TimeUnits>
  <TimeUnits><Max><Count byShiftEndTime=""true"">1000</Count><Weight>1</Weight></Max><PeriodStart>0</PeriodStart><PeriodEnd>3</PeriodEnd></TimeUnits>
</Workload>";
            string shifts = Desk(0, "08:00:00", 480) + Desk(1, "08:00:00", 480) + Desk(2, "08:00:00", 470)
                + Desk(3, "20:00:00", 480) + Desk(5, "08:00:00", 480);
            ScheduleAnalyzer analyzer = Score(rules, shifts);
            // Day 2 works 470 minutes in 32 slots, a 480-minute shift. Day 3 ends on day 4 at 04:00.
            // Work time on days 1-3: 480 + 470 + 480 = 1430, (1430 - 900) * 2 = 1060.
            // Shift length in the week: 5 * 480 = 2400, (3000 - 2400) * 1 = 600.
            // Work time of shifts ending on days 0-3: 480 + 480 + 470 = 1430, 1430 - 1000 = 430.
            // Total 2090.
            Assert.Equal(2090, Roster.CostOf(analyzer, "A", "Workload"));
        }
    }
}
