using System;
using System.IO;
using ConstraintModel;
using Xunit;

namespace Scheduling.Tests
{
    /// <summary>
    /// Reads problem files through ScheduleXmlLoader.LoadFromFile, as the verifier does.
    /// </summary>
    public class ProblemReaderTests
    {
        private static Schedule LoadFull()
        {
            Schedule schedule = new ScheduleXmlLoader().LoadFromFile(Path.Combine(AppContext.BaseDirectory, "data", "full-problem.xml"));
            Assert.NotNull(schedule);
            return schedule;
        }

        [Fact]
        public void FullProblem_HorizonTasksAndShifts()
        {
            Schedule schedule = LoadFull();

            // 2024-03-04 .. 2024-03-10 inclusive = 7 days, 30-minute slots.
            Assert.Equal(7, schedule.DayCount);
            Assert.Equal(30, schedule.SlotMinutes);
            Assert.Equal("Full problem", schedule.Name);
            // Default range 06:00-22:00 = 16 h = 32 slots; Sunday 08:00-14:00 = 6 h = 12 slots.
            // 6 x 32 + 12 = 204 slots; Sunday starts at slot 6 x 32 = 192, at 08:00.
            Assert.Equal(204, schedule.SlotCount);
            Assert.Equal(32, schedule.Days[0].Length());
            Assert.Equal(new DateTime(2024, 3, 4, 6, 0, 0), schedule.Days[0].StartDate());
            Assert.Equal(192, schedule.Days[6].StartIndex);
            Assert.Equal(12, schedule.Days[6].Length());
            Assert.Equal(new DateTime(2024, 3, 10, 8, 0, 0), schedule.Days[6].StartDate());

            // Tasks sorted by ID: T-Break 0, T-Cash 1, T-Info 2; the flagged break task is never auto-allocated.
            Assert.Equal(3, schedule.TaskCount());
            Assert.Equal("Cashier", schedule.FindTask("T-Cash").Name);
            Assert.Equal("I", schedule.FindTask("T-Info").Label);
            Assert.Equal(1, schedule.FindTask("T-Cash").Index);
            Assert.Same(schedule.FindTask("T-Break"), schedule.BreakTask);
            Assert.False(schedule.BreakTask.AutoAllocate);
            SkillSet front = schedule.FindTaskGroup("TG-Front");
            Assert.Equal(new[] { "T-Cash", "T-Info" }, Array.ConvertAll(front.Tasks, task => task.Id));
            Assert.True(schedule.IsTaskGroupMember(front.Index, 2));
            Assert.False(schedule.IsTaskGroupMember(front.Index, 0));

            // Skill group SG-Front holds the two skills.
            Assert.Equal(new[] { "SK-Cash", "SK-Info" }, Array.ConvertAll(schedule.FindSkillGroup("SG-Front").Skills, skill => skill.Code));

            // Two shift types, both in SGR-Both.
            Assert.Equal(2, schedule.ShiftTypeCount());
            Assert.Equal("E", schedule.FindShiftType("EARLY").Label);
            Assert.Equal(new[] { "EARLY", "LATE" }, Array.ConvertAll(schedule.FindShiftGroup("SGR-Both").Shifts, shift => shift.Code));
        }

        [Fact]
        public void FullProblem_ContractsAndEmployees()
        {
            Schedule schedule = LoadFull();
            Employee alice = schedule.FindEmployee("E1");
            Employee bob = schedule.FindEmployee("E2");
            Employee carol = schedule.FindEmployee("E3");

            // Alice: CT-Base only, so its rules are there and CT-Extra's are not.
            ProblemData baseOnly = alice.Problem;
            Assert.Equal("Base contract", baseOnly.Description);
            Assert.NotNull(baseOnly.Workload);
            Assert.NotNull(baseOnly.ShiftLength);
            Assert.NotNull(baseOnly.ShiftWorkTime);
            Assert.NotNull(baseOnly.MinRestTime);
            Assert.NotNull(baseOnly.MinRestInPeriod);
            Assert.NotNull(baseOnly.SequenceRequests);
            Assert.NotNull(baseOnly.ShiftStartTime);
            Assert.Null(baseOnly.ShiftEndTime);
            Assert.Null(baseOnly.Breaks);
            Assert.Null(baseOnly.UseIfNeeded);
            // Bob: both contracts, combined in order; CT-Extra adds its own rules.
            ProblemData both = bob.Problem;
            Assert.Equal("Base contract, Extra contract", both.Description);
            Assert.NotNull(both.Workload);
            Assert.NotNull(both.ShiftEndTime);
            Assert.NotNull(both.ShiftStartEndTimes);
            Assert.NotNull(both.TaskLength);
            Assert.NotNull(both.Breaks);
            Assert.NotNull(both.UseIfNeeded);
            Assert.NotNull(both.FixedDependentTasks);
            Assert.True(both.SplitShifts.Allowed);
            Assert.False(baseOnly.SplitShifts.Allowed);
            // Carol has no contract: no rules at all.
            Assert.Null(carol.Problem.Workload);
            Assert.Null(carol.Problem.ShiftLength);

            // Skills and valid tasks (T-Break 0, T-Cash 1, T-Info 2).
            Assert.True(alice.HasSkill("SK-Cash"));
            Assert.False(alice.HasSkill("SK-Info"));
            Assert.True(bob.HasSkill("SK-Info"));
            Assert.False(alice.CanDoTask(0));
            Assert.True(alice.CanDoTask(2));
            // Only Alice's T-Info carries a weight (2).
            Assert.NotNull(alice.WeightedValidTasks);
            Assert.Null(bob.WeightedValidTasks);
            Assert.NotNull(bob.TaskTransfers);
            Assert.NotNull(bob.DependentTasks);
            Assert.Null(alice.TaskTransfers);
        }

        [Fact]
        public void FullProblem_CoverRequestsAndFixedAssignments()
        {
            Schedule schedule = LoadFull();
            Employee alice = schedule.FindEmployee("E1");
            Employee bob = schedule.FindEmployee("E2");
            Employee carol = schedule.FindEmployee("E3");

            // Per-slot cover groups: T-Cash Monday 08:00-12:00 = slots (8-6) x 2 = 4 .. (12-6) x 2 - 1 = 11,
            // each with Min and Max; T-Info at Index 40 with one Min. Sorted by task index: T-Cash, T-Info.
            PatternGroup[] patterns = schedule.Constraints.Patterns;
            Assert.Equal(2, patterns.Length);
            Assert.Equal(1, patterns[0].Id);
            Assert.Null(patterns[0].Slots[3]);
            Assert.Equal(2, patterns[0].Slots[4].Length);
            Assert.Equal(2, patterns[0].Slots[11].Length);
            Assert.Null(patterns[0].Slots[12]);
            Assert.Equal(2, patterns[1].Id);
            Assert.Single(patterns[1].Slots[40]);
            // Span covers: the floating Thursday cover (day 3: slots 96..127, Min 16) and the
            // Wednesday 10:00-14:00 requirement (64 + 8 = 72 .. 64 + 16 - 1 = 79, Min and Max).
            Assert.Equal(3, schedule.IndexSpanRules.Length);
            Assert.Equal(96, schedule.IndexSpanRules[0].StartIndex);
            Assert.Equal(127, schedule.IndexSpanRules[0].EndIndex);
            Assert.Equal(16, schedule.IndexSpanRules[0].Limit);
            Assert.Equal(50, schedule.IndexSpanRules[0].Weight);
            Assert.Equal(72, schedule.IndexSpanRules[1].StartIndex);
            Assert.Equal(79, schedule.IndexSpanRules[1].EndIndex);
            // Skill scope: SG-Front applies to everyone with SK-Cash or SK-Info; SK-Cash not to Bob.
            Assert.True(schedule.IndexSpanRuleApplies[bob.Index][0]);
            Assert.True(schedule.IndexSpanRuleApplies[alice.Index][1]);
            Assert.False(schedule.IndexSpanRuleApplies[bob.Index][1]);
            // By-date cover: 2024-03-08 .. 2024-03-09 = days 4..5.
            Assert.Single(schedule.DaySpanRules);
            Assert.Equal(4, schedule.DaySpanRules[0].StartDay);
            Assert.Equal(5, schedule.DaySpanRules[0].EndDay);

            // Requests; shift requests are indexed day x 2 + shift (EARLY 0, LATE 1).
            Assert.Equal(3, alice.Requests.DayOffRequests[2]);
            Assert.Equal(5, alice.Requests.ShiftOffRequests[3 * 2 + 1]);
            Assert.Equal(4, bob.Requests.DayOnRequests[1]);
            Assert.Equal(6, bob.Requests.ShiftOnRequests[4 * 2 + 0]);
            // The older request sections, all for Carol.
            Assert.Equal(7, carol.Requests.DayOffRequests[0]);
            Assert.Equal(8, carol.Requests.DayOnRequests[2]);
            Assert.Equal(9, carol.Requests.ShiftOffRequests[3 * 2 + 0]);
            Assert.Equal(10, carol.Requests.ShiftOnRequests[4 * 2 + 1]);

            // Fixed shift day 1 08:00, 240 min: slot 32 + 4 = 36, 240 / 30 = 8 slots (36..43).
            Assert.Equal(36, alice.FixedShifts[1].Start());
            Assert.Equal(8, alice.FixedShifts[1].Length());
            Assert.False(alice.BlockedSlots[35]);
            Assert.True(alice.BlockedSlots[36]);
            Assert.True(alice.BlockedSlots[43]);
            Assert.False(alice.BlockedSlots[44]);
            // NoShift Saturday 06:00-12:00: slots 160 .. 160 + 12 - 1 = 171.
            Assert.True(alice.BlockedSlots[160]);
            Assert.True(alice.BlockedSlots[171]);
            Assert.False(alice.BlockedSlots[172]);

            // Fixed shift task: Bob, day 2, T-Info at 10:00 for 60 min = 2 slots, at slot 64 + 8 = 72.
            SortableEvent fixedTask = Assert.Single(bob.TaskEvents[2]);
            Assert.Equal("T-Info", fixedTask.Task.Id);
            Assert.Equal(2, fixedTask.Duration);
            Assert.Equal(72, fixedTask.StartSlot);
        }

        [Fact]
        public void ProblemWithoutDeclaration_IsReadFromItsFirstByte()
        {
            // No XML declaration and no byte-order mark: the text starts with the root element.
            Schedule schedule = new ScheduleXmlLoader().LoadFromText("<SchedulingHorizon ID=\"bare\"><StartDate>2024-01-01</StartDate><EndDate>2024-01-02</EndDate></SchedulingHorizon>");

            Assert.NotNull(schedule);
            Assert.Equal(2, schedule.DayCount);
        }

        private static string Document(string tasks, string label, string lengthTask, string covers)
        {
            return "<?xml version=\"1.0\"?><SchedulingHorizon><StartDate>2024-01-01</StartDate><EndDate>2024-01-02</EndDate><Tasks>" + tasks +
                "</Tasks><Contracts><Contract ID=\"C\"><Label>" + label + "</Label><TaskLengths><Min><Task>" + lengthTask +
                "</Task><Length>60</Length><Weight>1</Weight></Min></TaskLengths></Contract></Contracts>" +
                "<Employees><Employee ID=\"E\"><ContractID>C</ContractID></Employee></Employees>" + covers + "</SchedulingHorizon>";
        }

        [Fact]
        public void ReusedLoader_KeepsNothingFromAnEarlierDocument()
        {
            ScheduleXmlLoader loader = new ScheduleXmlLoader();
            // The first load fails at its cover requirement (float="maybe"), after its task length
            // rule and its employee's contracts were read.
            Assert.Null(loader.LoadFromText(Document("<Task ID=\"X\"/>", "Old", "X", "<CoverRequirements><Cov task=\"X\" float=\"maybe\"/></CoverRequirements>")));

            // The second has more tasks ($b 0, X 1, Y 2, Z 3), a rule on the last one and another
            // label under the same contract ID.
            Schedule schedule = loader.LoadFromText(Document("<Task ID=\"X\"/><Task ID=\"Y\"/><Task ID=\"Z\"/>", "New", "Z", ""));

            Assert.NotNull(schedule);
            Assert.Equal("New", schedule.FindEmployee("E").Problem.Description);
            Assert.NotNull(schedule.FindEmployee("E").Problem.TaskLength);
        }

        [Fact]
        public void EndDateBeforeStartDate_IsRefused()
        {
            Schedule schedule = new ScheduleXmlLoader().LoadFromFile(Path.Combine(AppContext.BaseDirectory, "data", "bad-dates.xml"));

            Assert.Null(schedule);
        }
    }
}
