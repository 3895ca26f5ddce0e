/*
 * Holds the scheduling problem: a date range cut into per-day windows of fixed-length slots
 * numbered consecutively across days, plus registries of employees, tasks, task groups, skills,
 * skill groups, shift types and shift groups. Each registry is kept twice, as an array in
 * insertion order and as a dictionary by id, code or name, and the Add methods write each item's
 * array position into its index. Time-conversion methods turn a time of day on a given day into
 * global slot numbers through GetDayPosition and the rounding helpers. PrepareSchedule must run
 * once, after all entities, rules and BreakTask are set; it builds the lookup tables and installs
 * fixed and semi-fixed shifts through CreateShift.
 */
using System;
using NORRELIX.ShiftSolver.Tools;
using System.Collections.Generic;
using ConstraintModel;
using Constraints;

// abstract model information
namespace Scheduling
{
  internal class Schedule
  {
    /// <summary>
    /// Tasks in insertion order until SortTasks reorders them by Id; each task's Index equals its
    /// position here, and tasksById maps the same objects by Id.
    /// </summary>
    private Task2[] tasks = new Task2[0];
    /// <summary>
    /// Task groups, held as SkillSet objects; AddTaskGroup sets each group's Index to its position
    /// here, and Day patterns in PrepareSchedule refer to groups by that index.
    /// </summary>
    private SkillSet[] taskGroups = new SkillSet[0];
    private SkillGroup[] skillGroups = new SkillGroup[0];
    private Employee[] employees = new Employee[0];
    /// <summary>
    /// Replaced as a whole by SetShiftPatterns; MatchShiftPattern treats the last element as the
    /// catch-all pattern, so the array needs at least one entry before matching.
    /// </summary>
    private CoveredShift[] shiftPatterns = new CoveredShift[0];
    /// <summary>
    /// Rebuilt by IndexShiftPatterns so that entry k holds the pattern whose Value() is k; it stays
    /// empty until that call.
    /// </summary>
    private CoveredShift[] shiftPatternsById = new CoveredShift[0];
    private Skill[] skills = new Skill[0];
    private Dictionary<string, Employee> employeesById = new Dictionary<string, Employee>();
    private Dictionary<string, Task2> tasksById = new Dictionary<string, Task2>();
    private Dictionary<string, SkillSet> taskGroupsById = new Dictionary<string, SkillSet>();
    private Dictionary<string, SkillGroup> skillGroupsById = new Dictionary<string, SkillGroup>();
    private Dictionary<string, Skill> skillsByCode = new Dictionary<string, Skill>();
    /// <summary>
    /// AddShiftType sets each type's Value() to its position here, and SortShiftTypes renumbers the
    /// Values after sorting by Code.
    /// </summary>
    private Constraints.Shift[] shiftTypes = new Constraints.Shift[0];
    private ShiftSet[] shiftGroups = new ShiftSet[0];
    private readonly Dictionary<string, Constraints.Shift> shiftTypesById = new Dictionary<string, Constraints.Shift>(); //Key = ShiftTypeID
    private readonly Dictionary<string, ShiftSet> shiftGroupsById = new Dictionary<string, ShiftSet>(); //Key = ShiftGroupID
    /// <summary>
    /// Starts at 15, but the constructor overwrites it with its argument; every slot calculation
    /// multiplies or divides by this value.
    /// </summary>
    internal readonly int SlotMinutes = 15;
    internal IndexSpanConstraint[] IndexSpanRules = new IndexSpanConstraint[0];
    internal string Name;
    /// <summary>
    /// One window per calendar day starting at StartDate; RecalculateSlots gives each window its
    /// first global slot, its Lead and its Trail.
    /// </summary>
    internal PeriodWindow[] Days;
    /// <summary>
    /// Total number of slots over all days, set by RecalculateSlots; valid slot numbers are 0 to
    /// SlotCount - 1.
    /// </summary>
    internal int SlotCount;
    internal PatternBuilder Constraints;
    internal DaySpanConstraint[] DaySpanRules = new DaySpanConstraint[0];
    /// <summary>
    /// Indexed [employee index][pattern index] and filled by PrepareSchedule; it stays null when
    /// the pattern builder produces no patterns.
    /// </summary>
    internal bool[][] PatternApplies;
    /// <summary>
    /// Indexed [employee index][rule position]; left null when IndexSpanRules is empty.
    /// </summary>
    internal bool[][] IndexSpanRuleApplies;
    /// <summary>
    /// Indexed [employee index][rule position]; left null when DaySpanRules is empty.
    /// </summary>
    internal bool[][] DaySpanRuleApplies;
    internal ConsecutiveTasksConstraint[] ConsecutiveRules = new ConsecutiveTasksConstraint[0];
    /// <summary>
    /// Indexed [employee index][rule position]; left null when ConsecutiveRules is empty.
    /// </summary>
    internal bool[][] ConsecutiveRuleApplies;
    /// <summary>
    /// For each task index, the indexes of every task group that contains the task, built by
    /// PrepareSchedule in group order.
    /// </summary>
    private int[][] taskGroupIndexes;
    /// <summary>
    /// Indexed [group index][task index]; the reverse view of taskGroupIndexes, built in the same
    /// PrepareSchedule pass.
    /// </summary>
    internal bool[][] TaskGroupMembership;
    /// <summary>
    /// Start time of every slot, filled once by CacheSlotTimes; while null, GetSlotTime computes
    /// each value from Days.
    /// </summary>
    private DateTime[] slotTimes;
    /// <summary>
    /// CreateShift, PrepareSchedule, CanAssignTask callers and CheckFixedDependency compare task
    /// indexes against this task's Index, so it must be set before any of them runs.
    /// </summary>
    internal Task2 BreakTask;
    internal string Title;
    internal readonly DateTime StartDate;
    internal readonly DateTime EndDate;
    internal readonly int DayCount;
    internal TimeSpan Span;
    internal TimeSpan LocalSpan;
    /// <summary>
    /// Indexed [shift group][shift type Value()], built at the end of PrepareSchedule and read by
    /// IsShiftGroupUsed.
    /// </summary>
    internal bool[][] ShiftGroupUsage;
    /// <summary>
    /// Largest weight seen by UpdateWeightRange; it starts at 0, so only positive weights raise it.
    /// </summary>
    private double maxWeight;
    /// <summary>
    /// Static, so shared by every Schedule instance; PrepareSchedule replaces it with one seed per
    /// shift type.
    /// </summary>
    internal static int[] RandomSeeds;
    /// <summary>
    /// -1 means no rule weight has been recorded yet. UpdateWeightRange checks for a negative value
    /// before comparing.
    /// </summary>
    private double minWeight = -1;
    internal int TaskCount()
    {
      return this.tasks.Length;
    }
    internal int EmployeeCount()
    {
      return this.employees.Length;
    }
    internal int TaskGroupCount()
    {
      return this.taskGroups.Length;
    }
    internal int SkillGroupCount()
    {
      return this.skillGroups.Length;
    }
    internal int SkillCount()
    {
      return this.skills.Length;
    }
    internal int ShiftTypeCount()
    {
      return this.shiftTypes.Length;
    }
    private int ShiftGroupCount()
    {
      return this.shiftGroups.Length;
    }
    /// <summary>
    /// Stays 0 until UpdateWeightRange records a positive weight.
    /// </summary>
    internal double MaxWeight()
    {
      return maxWeight;
    }
    private void SetMaxWeight(double hours)
    {
      maxWeight = hours;
    }
    internal int ShiftPatternCount()
    {
      return shiftPatterns.Length;
    }
    /// <summary>
    /// Returns -1 until a positive weight has been recorded.
    /// </summary>
    internal double MinWeight()
    {
      return this.minWeight;
    }
    /// <summary>
    /// Values at or below zero, as judged by Tolerance, are ignored, so SetMinWeight(0) leaves the
    /// stored minimum as it was, for example -1 or an earlier positive weight.
    /// </summary>
    internal void SetMinWeight(double hours)
    {
      if (Tolerance.IsLessOrEqual(hours, 0.0))
      {
        return;
      }
      this.minWeight = hours;
    }
    /// <summary>
    /// Span runs from startDate to the end of endDate's day, so both end dates are included: start
    /// Monday 00:00 and end Wednesday 00:00 give a 72-hour span and DayCount 3.
    /// </summary>
    internal Schedule(DateTime startDate, DateTime endDate, int slotMinutes)
    {
      this.StartDate = startDate;
      this.EndDate = endDate;
      this.Span = this.EndDate.AddHours(24.0) - this.StartDate;
      // Ceiling rounds a partial last day up; an endDate of Wednesday 12:00 with a Monday 00:00
      // start gives 2.5 + 1 = 3.5 days and DayCount 4.
      this.DayCount = (int)Math.Ceiling(this.Span.TotalDays);
      // Provisional values; RecalculateSlots at the end of the constructor overwrites both Span
      // and LocalSpan from the day windows.
      this.LocalSpan = new TimeSpan(this.Span.Ticks);
      this.SlotMinutes = slotMinutes;
      this.Constraints = new PatternBuilder(this);
      this.Days = new PeriodWindow[this.DayCount];
      // 1440 minutes per day divided by the slot length, so 15-minute slots give 96 per day;
      // integer division drops a remainder, leaving the last minutes of a day outside every slot.
      int slotsPerDay = 1440 / this.SlotMinutes;
      for (int dayIndex = 0; dayIndex < this.Days.Length; dayIndex++)
      {
        DateTime date = startDate.AddDays(dayIndex);
        // Each window begins at midnight of its date with Kind Utc, so the time of day of
        // startDate does not shift the windows.
        DateTime dayStart = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, DateTimeKind.Utc);
        // With a slot length that divides 1440 the window ends at the next midnight, so
        // consecutive days touch end to start.
        DateTime dayEnd = dayStart.AddMinutes(slotsPerDay * this.SlotMinutes);
        this.Days[dayIndex] = new PeriodWindow(dayIndex, dayStart, dayEnd, slotsPerDay);
      }
      // Must follow filling Days, because it reads every window to assign slot numbers.
      this.RecalculateSlots();
    }
    /// <summary>
    /// Numbers slots across all days by giving each window a StartIndex equal to the total length
    /// of the windows before it; three 96-slot days get StartIndex 0, 96 and 192 and SlotCount 288.
    /// Call again after any window's start, end or length changes.
    /// </summary>
    internal void RecalculateSlots()
    {
      int slotIndex = 0;
      for (int dayIndex = 0; dayIndex < this.Days.Length; dayIndex++)
      {
        PeriodWindow day = this.Days[dayIndex];
        day.StartIndex = slotIndex;
        slotIndex += day.Length();
        // Lead starts just past this day's last slot and grows over each following window whose
        // start equals the previous window's end, so it ends just past the last day of the
        // unbroken run; with three touching 96-slot days, days 0 and 1 both get Lead 288.
        int lead = day.StartIndex + day.Length();
        PeriodWindow previous = day;
        for (int nextIndex = dayIndex + 1; nextIndex < this.Days.Length; nextIndex++)
        {
          PeriodWindow following = this.Days[nextIndex];
          // Any gap between one window's end and the next window's start ends the run.
          if (following.StartDate().CompareTo(previous.EndDate()) != 0)
          {
            break;
          }
          lead += following.Length();
          previous = following;
        }
        day.Lead = lead;
      }
      // Trail is the gap between this window's end and the next window's start in whole slots,
      // truncated; touching windows get 0 and the last day's Trail is not set here.
      for (int dayIndex = 0; dayIndex < this.Days.Length - 1; dayIndex++)
      {
        PeriodWindow day = this.Days[dayIndex];
        TimeSpan gap = this.Days[dayIndex + 1].StartDate().Subtract(day.EndDate());
        day.Trail = (int)(gap.TotalMinutes / this.SlotMinutes);
      }
      if (this.Days.Length != 0)
      {
        // Span covers first window start to last window end, and LocalSpan adds the first window's
        // time of day, which is zero for midnight windows.
        this.Span = this.Days[this.Days.Length - 1].EndDate().Subtract(this.Days[0].StartDate());
        this.LocalSpan = this.Span.Add(this.Days[0].StartDate().TimeOfDay);
      }
      else
      {
        this.Span = new TimeSpan(0, 0, 0);
        this.LocalSpan = new TimeSpan(0, 0, 0);
      }
      this.SlotCount = slotIndex;
    }
    /// <summary>
    /// Stores the array as given; call IndexShiftPatterns afterwards so GetShiftPatternById matches
    /// the new patterns.
    /// </summary>
    internal void SetShiftPatterns(CoveredShift[] patterns)
    {
      this.shiftPatterns = patterns;
    }
    /// <summary>
    /// A duplicate Id is logged and rejected with no change; otherwise Index is set to the current
    /// count before appending, so Index always equals the array position.
    /// </summary>
    internal bool AddEmployee(Employee employee)
    {
      string id = employee.Id;
      if (this.employeesById.ContainsKey(id))
      {
        ErrorLogger.WriteError("Warning: Unable to add Employee : " + id + " because employeeDescription with same ID already exists.");
        return false;
      }
      employee.Index = this.EmployeeCount();
      this.employeesById.Add(id, employee);
      Array.Resize(ref this.employees, (this.employees.Length + 1));
      this.employees[this.employees.Length - 1] = employee;
      return true;
    }
    /// <summary>
    /// Returns null when the id is not registered; a null id makes the dictionary throw
    /// ArgumentNullException.
    /// </summary>
    internal Employee FindEmployee(string id)
    {
      Employee employee;
      this.employeesById.TryGetValue(id, out employee);
      return employee;
    }
    internal Employee GetEmployee(int index)
    {
      return this.employees[index];
    }
    /// <summary>
    /// Same rules as AddEmployee: a duplicate Id is logged and rejected, otherwise Index is the new
    /// array position.
    /// </summary>
    internal bool AddTask(Task2 task)
    {
      string id = task.Id;
      if (this.tasksById.ContainsKey(id))
      {
        ErrorLogger.WriteError("Warning: Unable to add Task : " + id + " because a task with same ID already exists.");
        return false;
      }
      task.Index = this.TaskCount();
      this.tasksById.Add(id, task);
      Array.Resize(ref this.tasks, (this.tasks.Length + 1));
      this.tasks[this.tasks.Length - 1] = task;
      return true;
    }
    /// <summary>
    /// Reorders tasks by Id and renumbers every Index, so any task index stored before this call,
    /// such as in taskGroupIndexes or TaskPatterns, refers to a different task afterwards.
    /// </summary>
    internal void SortTasks()
    {
      this.SortTaskArray();
    }
    private void SortTaskArray()
    {
      // string.Compare here is culture-sensitive, while the group matching methods compare ids
      // ordinally.
      Array.Sort(this.tasks, delegate (Task2 first, Task2 second) { return string.Compare(first.Id, second.Id); });
      for (int i = 0; i < this.TaskCount(); i++)
      {
        this.tasks[i].Index = i;
      }
    }
    internal Task2 FindTask(string id)
    {
      Task2 task;
      this.tasksById.TryGetValue(id, out task);
      return task;
    }
    internal Task2 GetTask(int index)
    {
      return this.tasks[index];
    }
    /// <summary>
    /// Linear scan in array order; the first task with an equal Name wins, and null is returned
    /// when none matches.
    /// </summary>
    internal Task2 FindTaskByName(string name)
    {
      Task2[] all = this.tasks;
      for (int i = 0; i < all.Length; i++)
      {
        Task2 task = all[i];
        if (task.Name == name)
        {
          return task;
        }
      }
      return null;
    }
    /// <summary>
    /// A duplicate Id is logged and rejected; otherwise Index is set to the group's position in
    /// taskGroups.
    /// </summary>
    internal bool AddTaskGroup(SkillSet group)
    {
      string id = group.Id;
      if (this.taskGroupsById.ContainsKey(id))
      {
        ErrorLogger.WriteError("Warning: Unable to add TaskGroup : " + id + " because a TaskGroup with the same ID already exists.");
        return false;
      }
      group.Index = this.TaskGroupCount();
      this.taskGroupsById.Add(id, group);
      Array.Resize(ref this.taskGroups, (this.taskGroups.Length + 1));
      this.taskGroups[this.taskGroups.Length - 1] = group;
      return true;
    }
    internal SkillSet FindTaskGroup(string id)
    {
      SkillSet group;
      this.taskGroupsById.TryGetValue(id, out group);
      return group;
    }
    internal SkillSet GetTaskGroup(int index)
    {
      return this.taskGroups[index];
    }
    /// <summary>
    /// Returns the first group with as many tasks as taskIds in which every task Id occurs in the
    /// list, compared ordinally; order is ignored, so a group {A, B} matches ["B", "A"]. Null when
    /// none matches.
    /// </summary>
    internal SkillSet FindMatchingTaskGroup(List<string> taskIds)
    {
      for (int g = 0; g < this.taskGroups.Length; g++)
      {
        SkillSet group = this.taskGroups[g];
        if (group.Tasks.Length == taskIds.Count)
        {
          bool allFound = true;
          for (int t = 0; t < group.Tasks.Length; t++)
          {
            string taskId = group.Tasks[t].Id;
            bool found = false;
            foreach (string candidate in taskIds)
            {
              if (candidate.Equals(taskId, StringComparison.Ordinal))
              {
                found = true;
                break;
              }
            }
            if (!found)
            {
              allFound = false;
              break;
            }
          }
          if (allFound)
          {
            return group;
          }
        }
      }
      return null;
    }
    /// <summary>
    /// Reuses a matching group when one exists; otherwise builds a new one and registers it only
    /// when every id names a known task and at least one task was added.
    /// </summary>
    internal SkillSet GetOrCreateTaskGroup(List<string> taskIds)
    {
      SkillSet group = this.FindMatchingTaskGroup(taskIds);
      if (group != null)
      {
        return group;
      }
      bool valid = true;
      // Generated name is "$" plus the current group count, so with three groups registered the
      // new one is "$3".
      group = new SkillSet("$" + this.taskGroups.Length);
      foreach (string taskId in taskIds)
      {
        Task2 task = this.FindTask(taskId);
        if (task == null)
        {
          valid = false;
          // The loop continues after an unknown id so every unknown id is logged, but the group is
          // then discarded and null returned.
          ErrorLogger.WriteError("Warning: Task: '" + taskId + "' is not defined.");
        }
        else
        {
          group.AddTask(task);
        }
      }
      if (valid && group.Tasks.Length != 0)
      {
        this.AddTaskGroup(group);
        return group;
      }
      return null;
    }
    /// <summary>
    /// Skills are keyed by Code, and unlike the other registries no Index is written here.
    /// </summary>
    internal bool AddSkill(Skill skill)
    {
      if (this.FindSkill(skill.Code) != null)
      {
        ErrorLogger.WriteError("Warning: Unable to add Skill : " + skill.Code + " because a Skill with the same ID already exists.");
        return false;
      }
      this.skillsByCode.Add(skill.Code, skill);
      Array.Resize(ref this.skills, (this.skills.Length + 1));
      this.skills[this.skills.Length - 1] = skill;
      return true;
    }
    internal Skill FindSkill(string code)
    {
      // A null code returns null before the dictionary lookup, which would throw on a null key.
      if (code == null)
      {
        return null;
      }
      Skill skill;
      this.skillsByCode.TryGetValue(code, out skill);
      return skill;
    }
    internal Skill GetSkill(int index)
    {
      return this.skills[index];
    }
    /// <summary>
    /// Skill groups are keyed by Name; a duplicate name is logged and rejected.
    /// </summary>
    internal bool AddSkillGroup(SkillGroup group)
    {
      string name = group.Name;
      if (this.skillGroupsById.ContainsKey(name))
      {
        ErrorLogger.WriteError("Warning: Unable to add SkillGroup : " + name + " because a SkillGroup with the same ID already exists.");
        return false;
      }
      // Index is the group's position in skillGroups.
      group.Index = this.SkillGroupCount();
      this.skillGroupsById.Add(name, group);
      ArrayHelper.Append(ref this.skillGroups, group);
      return true;
    }
    /// <summary>
    /// Same matching rule as FindMatchingTaskGroup, applied to skill codes: equal counts and each
    /// group skill code present in the list.
    /// </summary>
    internal SkillGroup FindMatchingSkillGroup(List<string> skillCodes)
    {
      for (int g = 0; g < this.skillGroups.Length; g++)
      {
        SkillGroup group = this.skillGroups[g];
        if (group.Skills.Length == skillCodes.Count)
        {
          bool allFound = true;
          for (int s = 0; s < group.Skills.Length; s++)
          {
            string code = group.Skills[s].Code;
            bool found = false;
            foreach (string candidate in skillCodes)
            {
              if (candidate.Equals(code, StringComparison.Ordinal))
              {
                found = true;
                break;
              }
            }
            if (!found)
            {
              allFound = false;
              break;
            }
          }
          if (allFound)
          {
            return group;
          }
        }
      }
      return null;
    }
    internal SkillGroup FindSkillGroup(string name)
    {
      SkillGroup group;
      this.skillGroupsById.TryGetValue(name, out group);
      return group;
    }
    internal SkillGroup GetSkillGroup(int index)
    {
      return this.skillGroups[index];
    }
    /// <summary>
    /// Unlike GetOrCreateTaskGroup, an unknown code creates and registers a new Skill whose name
    /// equals its code, so this method never returns null; the new group is named "$" plus the
    /// group count.
    /// </summary>
    internal SkillGroup GetOrCreateSkillGroup(List<string> skillCodes)
    {
      SkillGroup group = this.FindMatchingSkillGroup(skillCodes);
      if (group != null)
      {
        return group;
      }
      group = new SkillGroup("$" + this.skillGroups.Length);
      foreach (string code in skillCodes)
      {
        Skill skill = this.FindSkill(code);
        if (skill == null)
        {
          skill = new Skill(code, code);
          this.AddSkill(skill);
        }
        group.AddSkill(skill);
      }
      this.AddSkillGroup(group);
      return group;
    }
    internal bool IsValidSlot(int slot)
    {
      return slot >= 0 && slot < this.SlotCount;
    }
    /// <summary>
    /// Returns the global slots that overlap the half-open interval from..to, or null when from is
    /// not before to, when from's date is after EndDate, or when no slot overlaps. With 15-minute
    /// slots on a day starting at slot 0, 08:10 to 09:00 gives slot 32 (08:00–08:15) first and
    /// stops at slot 36, so the span is 32..35.
    /// </summary>
    internal Span GetSlotRange(DateTime from, DateTime to)
    {
      int first = -1;
      int last = -1;
      if (DateTime.Compare(from, to) >= 0)
      {
        return null;
      }
      int startDay;
      // from is truncated to its date in Utc only to decide which day to start scanning from.
      DateTime fromDay = new DateTime(from.Year, from.Month, from.Day, 0, 0, 0, 0, DateTimeKind.Utc);
      if (DateTime.Compare(this.StartDate, fromDay) > 0)
      {
        // A from date before StartDate starts the scan at day 0, so the range is clipped to the
        // schedule start.
        startDay = 0;
      }
      else
      {
        if (DateTime.Compare(fromDay, this.EndDate) > 0)
        {
          return null;
        }
        startDay = this.GetDayIndex(fromDay);
      }
      bool reachedEnd = false;
      for (int dayIndex = startDay; dayIndex < this.Days.Length && !reachedEnd; dayIndex++)
      {
        PeriodWindow day = this.Days[dayIndex];
        int slot = day.StartIndex;
        DateTime slotStart = day.StartDate();
        DateTime slotEnd = slotStart.AddMinutes(this.SlotMinutes);
        for (int i = 0; i < day.Length(); i++)
        {
          // Slots are visited in time order, so once a slot starts at or after to, no later slot
          // can overlap and the outer loop ends as well.
          if (to <= slotStart)
          {
            reachedEnd = true;
            break;
          }
          // Only the slot end is compared with from; once it passes from, every later slot also
          // qualifies and last keeps advancing until the to check stops it.
          if (from < slotEnd)
          {
            if (first < 0)
            {
              first = slot;
            }
            last = slot;
          }
          slotStart = slotEnd;
          slotEnd = slotEnd.AddMinutes(this.SlotMinutes);
          slot++;
        }
      }
      if (first < 0 || last < 0)
      {
        return null;
      }
      return new Span(first, last);
    }
    /// <summary>
    /// Linear search over every day except the last; any slot not found in them, including negative
    /// slots or slots at or past SlotCount, is reported as the last day.
    /// </summary>
    internal int DayOfSlot(int slot)
    {
      for (int dayIndex = 0; dayIndex < this.Days.Length - 1; dayIndex++)
      {
        PeriodWindow day = this.Days[dayIndex];
        if (slot >= day.StartIndex && slot < (day.StartIndex + day.Length()))
        {
          return dayIndex;
        }
      }
      return this.Days.Length - 1;
    }
    /// <summary>
    /// Both ends are truncated to their dates and the result is inclusive; from before StartDate
    /// clamps to day 0 and to after EndDate clamps to DayCount - 1, while from after EndDate, to
    /// before StartDate, or from later than to give null.
    /// </summary>
    internal Span GetDayIndexRange(DateTime from, DateTime to)
    {
      from = new DateTime(from.Year, from.Month, from.Day, 0, 0, 0, 0, DateTimeKind.Utc);
      to = new DateTime(to.Year, to.Month, to.Day, 0, 0, 0, 0, DateTimeKind.Utc);
      int first;
      if (from < this.StartDate)
      {
        first = 0;
      }
      else
      {
        if (from > this.EndDate)
        {
          return null;
        }
        first = this.GetDayIndex(from);
      }
      if (to < this.StartDate)
      {
        return null;
      }
      int last;
      if (to > this.EndDate)
      {
        last = this.DayCount - 1;
      }
      else
      {
        last = this.GetDayIndex(to);
      }
      if (first > last)
      {
        return null;
      }
      return new Span(first, last);
    }
    /// <summary>
    /// Classifies a moment against the slot grid: Lowest = inside a slot (Slot = that slot),
    /// Low = before the day's window (Slot = StartIndex), Normal = after the window's last slot
    /// (Slot = that last slot), High = date before StartDate, Highest = date after EndDate
    /// (Slot = 0 for both).
    /// </summary>
    internal Priority GetDayPosition(DateTime time)
    {
      // The date, truncated to midnight Utc, decides the day and the range check, while the
      // untruncated time is used to find the slot.
      DateTime date = new DateTime(time.Year, time.Month, time.Day, 0, 0, 0, 0, DateTimeKind.Utc);
      if (DateTime.Compare(this.StartDate, date) > 0)
      {
        return new Priority(Priority.PriorityLevel.High, 0);
      }
      if (DateTime.Compare(date, this.EndDate) > 0)
      {
        return new Priority(Priority.PriorityLevel.Highest, 0);
      }
      // GetDayIndex floors the day difference from StartDate, so every time on a given date maps
      // to the same day.
      int dayIndex = this.GetDayIndex(date);
      PeriodWindow day = this.Days[dayIndex];
      if (time < day.StartDate())
      {
        return new Priority(Priority.PriorityLevel.Low, day.StartIndex);
      }
      int slot = day.StartIndex;
      DateTime slotEnd = day.StartDate().AddMinutes(this.SlotMinutes);
      // Walks the day's slots in order; the first slot whose end is later than time contains it.
      for (int i = 0; i < day.Length(); i++)
      {
        if (time < slotEnd)
        {
          return new Priority(Priority.PriorityLevel.Lowest, slot);
        }
        slotEnd = slotEnd.AddMinutes(this.SlotMinutes);
        slot++;
      }
      return new Priority(Priority.PriorityLevel.Normal, (day.StartIndex + day.Length()) - 1);
    }
    /// <summary>
    /// Uses the cache when it is filled and slot is in range; otherwise finds the day holding slot
    /// by summing window lengths and adds the offset in slots. With 96-slot midnight windows, slot
    /// 100 is in day 1 at offset 4, which is 01:00 on that day.
    /// </summary>
    internal DateTime GetSlotTime(int slot)
    {
      if (this.slotTimes != null && slot >= 0 && slot < this.slotTimes.Length)
      {
        return this.slotTimes[slot];
      }
      int end = 0;
      for (int dayIndex = 0; dayIndex < this.Days.Length; dayIndex++)
      {
        PeriodWindow day = this.Days[dayIndex];
        end += day.Length();
        if (slot < end)
        {
          int offset = slot - (end - day.Length());
          return day.StartDate().AddMinutes(offset * this.SlotMinutes);
        }
      }
      // A slot past the last day, or a negative slot when the cache is empty, falls back to the
      // first day's start time.
      return this.Days[0].StartDate();
    }
    /// <summary>
    /// Fills the cache only once; later changes to Days or SlotCount are not reflected, because
    /// GetSlotTime prefers the cached values.
    /// </summary>
    internal void CacheSlotTimes()
    {
      if (this.slotTimes != null)
      {
        return;
      }
      DateTime[] times = new DateTime[this.SlotCount];
      for (int slot = 0; slot < this.SlotCount; slot++)
      {
        // slotTimes is still null at this point, so GetSlotTime computes each value rather than
        // reading the cache being built.
        times[slot] = GetSlotTime(slot);
      }
      this.slotTimes = times;
    }
    /// <summary>
    /// Converts a time of day on dayIndex into an exclusive end slot after rounding up to a slot
    /// boundary: with 15-minute slots on a midnight window, 09:05 rounds to 09:15, which is slot
    /// StartIndex + 37, the first slot not covered.
    /// </summary>
    internal int GetEndSlot(TimeSpan time, int dayIndex, bool allowNextDay)
    {
      TimeSpan rounded = this.RoundUpToSlot(time);
      // When times past midnight are not allowed, anything at or after 24:00 is capped at the slot
      // just past this day's window.
      if (!allowNextDay && rounded >= new TimeSpan(24, 0, 0))
      {
        return this.Days[dayIndex].StartIndex + this.Days[dayIndex].Length();
      }
      // GetDayDate keeps StartDate's time of day, so the moment is the day's midnight only when
      // StartDate is at midnight.
      DateTime moment = GetDayDate(dayIndex).Add(rounded);
      Priority position = this.GetDayPosition(moment);
      if (position.Level == Priority.PriorityLevel.Lowest)
      {
        return position.Slot;
      }
      // Low means the moment lies before its day's window; a rounded time of 24:00 or later falls
      // on a following day, so Lead, the end of the unbroken run of days, is returned instead of
      // this day's first slot.
      if (position.Level == Priority.PriorityLevel.Low)
      {
        if (rounded >= new TimeSpan(24, 0, 0))
        {
          return this.Days[dayIndex].Lead;
        }
        return this.Days[dayIndex].StartIndex;
      }
      // Normal means the moment is after the last slot of a window; the result is just past the
      // window of the day that holds the moment.
      if (position.Level == Priority.PriorityLevel.Normal)
      {
        int day = ((rounded >= new TimeSpan(24, 0, 0)) ? this.GetDayIndex(moment) : dayIndex);
        PeriodWindow window = this.Days[day];
        return window.StartIndex + window.Length();
      }
      // Dates before StartDate give -1 and dates after EndDate give SlotCount, both outside the
      // valid slot range.
      if (position.Level == Priority.PriorityLevel.High)
      {
        return -1;
      }
      if (position.Level == Priority.PriorityLevel.Highest)
      {
        return this.SlotCount;
      }
      return 0;
    }
    /// <summary>
    /// Start-slot counterpart of GetEndSlot that rounds down: 09:05 becomes 09:00, slot StartIndex
    /// + 36 on a midnight window with 15-minute slots.
    /// </summary>
    internal int GetStartSlot(TimeSpan time, int dayIndex, bool allowNextDay)
    {
      TimeSpan rounded = this.RoundDownToSlot(time);
      if (!allowNextDay && rounded >= new TimeSpan(24, 0, 0))
      {
        return this.Days[dayIndex].StartIndex + this.Days[dayIndex].Length();
      }
      DateTime moment = GetDayDate(dayIndex).Add(rounded);
      Priority position = this.GetDayPosition(moment);
      if (position.Level == Priority.PriorityLevel.Lowest)
      {
        return position.Slot;
      }
      // A moment before a window's start returns the slot just before that window, taking the
      // following day's window when the rounded time reaches 24:00.
      if (position.Level == Priority.PriorityLevel.Low)
      {
        int day = ((rounded >= new TimeSpan(24, 0, 0)) ? this.GetDayIndex(moment) : dayIndex);
        return this.Days[day].StartIndex - 1;
      }
      if (position.Level == Priority.PriorityLevel.Normal)
      {
        int day = ((rounded >= new TimeSpan(24, 0, 0)) ? this.GetDayIndex(moment) : dayIndex);
        PeriodWindow window = this.Days[day];
        return window.StartIndex + window.Length();
      }
      if (position.Level == Priority.PriorityLevel.High)
      {
        return -1;
      }
      if (position.Level == Priority.PriorityLevel.Highest)
      {
        return this.SlotCount;
      }
      return 0;
    }
    /// <summary>
    /// Gives the last slot that can be occupied, which is why most cases return one less than
    /// GetEndSlot. The exception is a slot equal to Lead, which is kept as it is.
    /// </summary>
    internal int GetLatestEndSlot(TimeSpan time, int dayIndex)
    {
      TimeSpan rounded = this.RoundUpToSlot(time);
      DateTime moment = GetDayDate(dayIndex).Add(rounded);
      Priority position = this.GetDayPosition(moment);
      if (position.Level == Priority.PriorityLevel.Lowest)
      {
        // A slot equal to the day's Lead is returned unchanged rather than one less.
        if (position.Slot == this.Days[dayIndex].Lead)
        {
          return position.Slot;
        }
        return position.Slot - 1;
      }
      if (position.Level == Priority.PriorityLevel.Low)
      {
        if (rounded >= new TimeSpan(24, 0, 0))
        {
          return this.Days[dayIndex].Lead;
        }
        return this.Days[dayIndex].StartIndex - 1;
      }
      if (position.Level == Priority.PriorityLevel.Normal)
      {
        int day = ((rounded >= new TimeSpan(24, 0, 0)) ? this.GetDayIndex(moment) : dayIndex);
        PeriodWindow window = this.Days[day];
        // The unrounded time is compared with the day's end: a time within the window keeps the
        // last slot, while a later time gives the slot just past it.
        if (GetDayDate(dayIndex).Add(time) <= this.Days[dayIndex].EndDate())
        {
          return (window.StartIndex + window.Length()) - 1;
        }
        return window.StartIndex + window.Length();
      }
      if (position.Level == Priority.PriorityLevel.High)
      {
        return -1;
      }
      if (position.Level == Priority.PriorityLevel.Highest)
      {
        return this.SlotCount;
      }
      return 0;
    }
    /// <summary>
    /// Like GetEndSlot but rounding down, so 09:05 gives the slot that starts at 09:00, and a
    /// moment before the window gives StartIndex - 1 rather than StartIndex.
    /// </summary>
    internal int GetEarliestEndSlot(TimeSpan time, int dayIndex)
    {
      TimeSpan rounded = this.RoundDownToSlot(time);
      DateTime moment = GetDayDate(dayIndex).Add(rounded);
      Priority position = this.GetDayPosition(moment);
      if (position.Level == Priority.PriorityLevel.Lowest)
      {
        return position.Slot;
      }
      if (position.Level == Priority.PriorityLevel.Low)
      {
        if (rounded >= new TimeSpan(24, 0, 0))
        {
          return this.Days[dayIndex].Lead;
        }
        return this.Days[dayIndex].StartIndex - 1;
      }
      if (position.Level == Priority.PriorityLevel.Normal)
      {
        int day = ((rounded >= new TimeSpan(24, 0, 0)) ? this.GetDayIndex(moment) : dayIndex);
        PeriodWindow window = this.Days[day];
        return window.StartIndex + window.Length();
      }
      if (position.Level == Priority.PriorityLevel.High)
      {
        return -1;
      }
      if (position.Level == Priority.PriorityLevel.Highest)
      {
        return this.SlotCount;
      }
      return 0;
    }
    /// <summary>
    /// With 15-minute slots, 09:05 is 545 minutes, 545 / 15 = 36.33 rounds up to 37, and 37 × 15 =
    /// 555 minutes gives 09:15; TimeSpan carries minutes over 60 into hours and days.
    /// </summary>
    internal TimeSpan RoundUpToSlot(TimeSpan time)
    {
      int minutes = (int)Math.Ceiling(time.TotalMinutes / this.SlotMinutes) * this.SlotMinutes;
      return new TimeSpan(0, minutes, 0);
    }
    /// <summary>
    /// The cast truncates toward zero, so 09:14 gives 09:00 and a negative time such as -5 minutes
    /// gives 0.
    /// </summary>
    internal TimeSpan RoundDownToSlot(TimeSpan time)
    {
      int minutes = ((int)(time.TotalMinutes / this.SlotMinutes)) * this.SlotMinutes;
      return new TimeSpan(0, minutes, 0);
    }
    /// <summary>
    /// Must run once after all entities, rules, shift types and BreakTask are registered and after
    /// any SortTasks or SortShiftTypes call, because the tables built here are keyed by the current
    /// task indexes and shift type Values. The caller's shifts list is reordered in place.
    /// </summary>
    internal void PrepareSchedule(List<ConstraintModel.Shift> shifts, List<NoShiftConstraint> blockedRanges)
    {
      // The fixed seed 1 gives the same RandomSeeds on every run, one per shift type.
      Random random = new Random(1);
      Schedule.RandomSeeds = new int[ShiftTypeCount()];
      for (int i = 0; i < (Schedule.RandomSeeds.Length); i++)
      {
        Schedule.RandomSeeds[i] = random.Next();
      }
      // Build must run before Patterns is read below.
      this.Constraints.Build();
      if (this.Constraints.Patterns.Length != 0)
      {
        this.PatternApplies = new bool[this.EmployeeCount()][];
        for (int e = 0; e < this.EmployeeCount(); e++)
        {
          this.PatternApplies[e] = new bool[this.Constraints.Patterns.Length];
        }
      }
      if (this.IndexSpanRules.Length != 0)
      {
        this.IndexSpanRuleApplies = new bool[this.EmployeeCount()][];
        for (int e = 0; e < this.EmployeeCount(); e++)
        {
          this.IndexSpanRuleApplies[e] = new bool[this.IndexSpanRules.Length];
        }
      }
      if (this.DaySpanRules.Length != 0)
      {
        this.DaySpanRuleApplies = new bool[this.EmployeeCount()][];
        for (int e = 0; e < this.EmployeeCount(); e++)
        {
          this.DaySpanRuleApplies[e] = new bool[this.DaySpanRules.Length];
        }
      }
      if (this.ConsecutiveRules.Length != 0)
      {
        this.ConsecutiveRuleApplies = new bool[this.EmployeeCount()][];
        for (int e = 0; e < this.EmployeeCount(); e++)
        {
          this.ConsecutiveRuleApplies[e] = new bool[this.ConsecutiveRules.Length];
        }
      }
      for (int e = 0; e < this.EmployeeCount(); e++)
      {
        Employee employee = this.GetEmployee(e);
        for (int p = 0; p < this.Constraints.Patterns.Length; p++)
        {
          PatternGroup pattern = this.Constraints.Patterns[p];
          // Any applies the pattern to every employee, Primary when the employee has the skill
          // named by Key, and Secondary when the employee has any skill of the skill group named
          // by Key; that group must be registered, since FindSkillGroup returns null otherwise.
          if (pattern.Scope == PatternGroup.ScopeMode.Any)
          {
            this.PatternApplies[employee.Index][pattern.Index] = true;
          }
          else if (pattern.Scope == PatternGroup.ScopeMode.Primary)
          {
            if (employee.HasSkill(pattern.Key))
            {
              this.PatternApplies[employee.Index][pattern.Index] = true;
            }
          }
          else if (pattern.Scope == PatternGroup.ScopeMode.Secondary)
          {
            SkillGroup group = this.FindSkillGroup(pattern.Key);
            for (int s = 0; s < group.Skills.Length; s++)
            {
              string code = group.Skills[s].Code;
              if (employee.HasSkill(code))
              {
                this.PatternApplies[employee.Index][pattern.Index] = true;
                break;
              }
            }
          }
        }
        // Same three scopes for index-span rules, with rule.Skills as the key and the rule's
        // position r as the column.
        for (int r = 0; r < this.IndexSpanRules.Length; r++)
        {
          IndexSpanConstraint rule = this.IndexSpanRules[r];
          if (rule.SkillScope == PatternGroup.ScopeMode.Any)
          {
            this.IndexSpanRuleApplies[employee.Index][r] = true;
          }
          else if (rule.SkillScope == PatternGroup.ScopeMode.Primary)
          {
            if (employee.HasSkill(rule.Skills))
            {
              this.IndexSpanRuleApplies[employee.Index][r] = true;
            }
          }
          else if (rule.SkillScope == PatternGroup.ScopeMode.Secondary)
          {
            SkillGroup group = this.FindSkillGroup(rule.Skills);
            for (int s = 0; s < group.Skills.Length; s++)
            {
              string code = group.Skills[s].Code;
              if (employee.HasSkill(code))
              {
                this.IndexSpanRuleApplies[employee.Index][r] = true;
                break;
              }
            }
          }
        }
        // Same scope logic as above, written with continue; a scope other than the three listed
        // leaves the flag false.
        for (int r = 0; r < this.DaySpanRules.Length; r++)
        {
          DaySpanConstraint rule = this.DaySpanRules[r];
          if (rule.SkillScope == PatternGroup.ScopeMode.Any)
          {
            this.DaySpanRuleApplies[employee.Index][r] = true;
            continue;
          }
          if (rule.SkillScope == PatternGroup.ScopeMode.Primary)
          {
            if (employee.HasSkill(rule.Skills))
            {
              this.DaySpanRuleApplies[employee.Index][r] = true;
            }
            continue;
          }
          if (rule.SkillScope != PatternGroup.ScopeMode.Secondary)
          {
            continue;
          }
          SkillGroup group = this.FindSkillGroup(rule.Skills);
          for (int s = 0; s < group.Skills.Length; s++)
          {
            string code = group.Skills[s].Code;
            if (!employee.HasSkill(code))
            {
              continue;
            }
            this.DaySpanRuleApplies[employee.Index][r] = true;
            break;
          }
        }
        // Same scope logic for consecutive-task rules, indexed by rule position.
        for (int r = 0; r < this.ConsecutiveRules.Length; r++)
        {
          ConsecutiveTasksConstraint rule = this.ConsecutiveRules[r];
          if (rule.SkillScope == PatternGroup.ScopeMode.Any)
          {
            this.ConsecutiveRuleApplies[employee.Index][r] = true;
            continue;
          }
          if (rule.SkillScope == PatternGroup.ScopeMode.Primary)
          {
            if (employee.HasSkill(rule.Skills))
            {
              this.ConsecutiveRuleApplies[employee.Index][r] = true;
            }
            continue;
          }
          if (rule.SkillScope != PatternGroup.ScopeMode.Secondary)
          {
            continue;
          }
          SkillGroup group = this.FindSkillGroup(rule.Skills);
          for (int s = 0; s < group.Skills.Length; s++)
          {
            string code = group.Skills[s].Code;
            if (!employee.HasSkill(code))
            {
              continue;
            }
            this.ConsecutiveRuleApplies[employee.Index][r] = true;
            break;
          }
        }
      }
      // Both tables rely on task Index values matching task positions, which AddTask and SortTasks
      // keep.
      this.taskGroupIndexes = new int[this.TaskCount()][];
      this.TaskGroupMembership = new bool[TaskGroupCount()][];
      for (int g = 0; g < this.TaskGroupMembership.GetLength(0); g++)
      {
        this.TaskGroupMembership[g] = new bool[TaskCount()];
      }
      // The list is reused for every task and copied by ToArray, so each task gets its own array.
      List<int> groupIndexes = new List<int>(this.TaskGroupCount());
      for (int t = 0; t < TaskCount(); t++)
      {
        Task2 task = this.tasks[t];
        groupIndexes.Clear();
        for (int g = 0; g < TaskGroupCount(); g++)
        {
          SkillSet group = this.taskGroups[g];
          for (int m = 0; m < group.Tasks.Length; m++)
          {
            if (task.Index == group.Tasks[m].Index)
            {
              groupIndexes.Add(group.Index);
              break;
            }
          }
        }
        this.taskGroupIndexes[task.Index] = groupIndexes.ToArray();
      }
      for (int g = 0; g < this.TaskGroupCount(); g++)
      {
        SkillSet group = this.taskGroups[g];
        for (int m = 0; m < group.Tasks.Length; m++)
        {
          Task2 member = group.Tasks[m];
          this.TaskGroupMembership[g][member.Index] = true;
        }
      }
      // Each employee's Prepare runs before the fixed tasks and fixed shifts below are recorded on
      // it.
      for (int e = 0; e < this.EmployeeCount(); e++)
      {
        GetEmployee(e).Prepare();
      }
      // Every non-break task named in a shift of a known employee is recorded as a fixed task, so
      // the later CanDoTask or HasFixedTask test includes it; unknown employees and tasks are
      // skipped silently here, and the loop further down logs unknown employees.
      foreach (ConstraintModel.Shift shift in shifts)
      {
        Employee employee = FindEmployee(shift.EmployeeId);
        if (employee != null)
        {
          foreach (ShiftSegmentRequest request in shift.Segments)
          {
            Task2 task = this.FindTask(request.TaskId);
            if (task != null)
            {
              if (task.Index != this.BreakTask.Index)
              {
                employee.AddFixedTask(task.Index);
              }
            }
          }
        }
      }
      // patternsByTask[t] collects every pattern that concerns task t, so each employee's list
      // below only filters by applicability.
      int patternCount = this.Constraints.Patterns.Length;
      List<PatternGroup>[] patternsByTask = new List<PatternGroup>[TaskCount()];
      for (int t = 0; t < patternsByTask.Length; t++)
      {
        patternsByTask[t] = new List<PatternGroup>();
      }
      for (int p = 0; p < patternCount; p++)
      {
        PatternGroup pattern = this.Constraints.Patterns[p];
        if (pattern.Kind == PatternGroup.GroupKind.Shift)
        {
          // For a Shift pattern, Id is a task index. For a Day pattern, Id is a task group index,
          // and the pattern applies to every task in that group.
          patternsByTask[pattern.Id].Add(pattern);
        }
        else if (pattern.Kind == PatternGroup.GroupKind.Day)
        {
          SkillSet group = this.GetTaskGroup(pattern.Id);
          for (int m = 0; m < group.Tasks.Length; m++)
          {
            int taskIndex = group.Tasks[m].Index;
            patternsByTask[taskIndex].Add(pattern);
          }
        }
      }
      // TaskPatterns[t] stays null for tasks the employee can neither do nor has as a fixed task.
      for (int e = 0; e < EmployeeCount(); e++)
      {
        Employee employee = this.GetEmployee(e);
        employee.TaskPatterns = new PatternGroup[TaskCount()][];
        bool[] requirements = null;
        if (this.PatternApplies != null)
        {
          requirements = this.PatternApplies[e];
        }
        for (int t = 0; t < TaskCount(); t++)
        {
          if (!employee.CanDoTask(t) && !employee.HasFixedTask(t))
          {
            continue;
          }
          List<PatternGroup> applicable = new List<PatternGroup>(patternCount);
          foreach (PatternGroup pattern in patternsByTask[t])
          {
            // requirements is null only when there are no patterns, and then every patternsByTask
            // list is empty, so this line never runs in that case.
            if (!requirements[pattern.Index])
            {
              continue;
            }
            applicable.Add(pattern);
          }
          employee.TaskPatterns[t] = applicable.ToArray();
        }
      }
      // Each day's events are sorted by their own ordering, so CanAssignTask and
      // CheckFixedDependency later scan them in that order.
      for (int e = 0; e < EmployeeCount(); e++)
      {
        Employee employee = this.GetEmployee(e);
        if (employee.TaskEvents != null)
        {
          for (int day = 0; day < employee.TaskEvents.Length; day++)
          {
            if (employee.TaskEvents[day] != null)
            {
              Array.Sort(employee.TaskEvents[day]);
            }
          }
        }
      }
      // Splits the list keeping relative order: non-semi-fixed shifts first, then semi-fixed, so a
      // fixed shift on a day is installed before a semi-fixed one for the same day.
      List<ConstraintModel.Shift> regular = new List<ConstraintModel.Shift>(shifts.Count);
      List<ConstraintModel.Shift> semiFixed = new List<ConstraintModel.Shift>();
      foreach (ConstraintModel.Shift shift in shifts)
      {
        if (shift.Mode == CoverMode.SemiFixed)
        {
          semiFixed.Add(shift);
        }
        else
        {
          regular.Add(shift);
        }
      }
      shifts.Clear();
      shifts.AddRange(regular);
      shifts.AddRange(semiFixed);
      foreach (ConstraintModel.Shift shift in shifts)
      {
        Employee employee = this.FindEmployee(shift.EmployeeId);
        if (employee == null)
        {
          ErrorLogger.WriteError("Warning: Unable to assign fixed shift. Unknown EmployeeID: " + shift.EmployeeId + ".");
          continue;
        }
        int day = shift.Day;
        if (!this.IsValidDay(day))
        {
          ErrorLogger.WriteError("Warning: Unable to assign fixed shift to employee '" + shift.EmployeeId + "'. Day : '" + day + "' outside of scheduling range.");
          continue;
        }
        // Any day that already holds a fixed shift rejects further shifts: with a fixed and a
        // semi-fixed shift on one day, the fixed one is installed first and the semi-fixed one is
        // logged and dropped.
        if (employee.FixedShifts[day] != null)
        {
          ErrorLogger.WriteError("Warning: More than one fixed shift set for EmployeeID " + shift.EmployeeId + " on day index " + shift.Day + ".");
          continue;
        }
        CoverMode mode = shift.Mode;
        // CreateShift returns right after building the sequence for Fixed and SemiFixed modes, so
        // its per-employee task checks are not applied here.
        Sequence sequence = this.CreateShift(shift, employee, mode, true);
        if (sequence == null || !SolutionLoader.IsShiftWithinSchedule(sequence, employee, true))
        {
          continue;
        }
        // A fixed shift also marks each of its slots in BlockedSlots, which is allocated with
        // SlotCount entries on first use.
        if (mode == CoverMode.Fixed)
        {
          employee.FixedShifts[day] = sequence;
          if (employee.BlockedSlots == null)
          {
            employee.BlockedSlots = new bool[this.SlotCount];
          }
          int length = sequence.Length();
          int start = sequence.Start();
          for (int i = 0; i < length; i++)
          {
            employee.BlockedSlots[start + i] = true;
          }
        }
        else if (mode == CoverMode.SemiFixed)
        {
          if (employee.SemiFixedShifts[day] != null)
          {
            ErrorLogger.WriteError("Warning: More than one semi-fixed shift set for EmployeeID " + shift.EmployeeId + " on day index " + shift.Day + ".");
            continue;
          }
          employee.SemiFixedShifts[day] = sequence;
        }
        else
        {
          ErrorLogger.WriteError("Warning: Unexpected ShiftStatus for fixed assignment @ParsingFinished.");
        }
      }
      // Each blocked range marks slots Start through End inclusive, so both ends must be within
      // 0..SlotCount-1.
      foreach (NoShiftConstraint range in blockedRanges)
      {
        if (range.Employee.BlockedSlots == null)
        {
          range.Employee.BlockedSlots = new bool[this.SlotCount];
        }
        for (int slot = range.Range.Start; slot <= range.Range.End; slot++)
        {
          range.Employee.BlockedSlots[slot] = true;
        }
      }
      // One row per shift group, one column per shift type; each group member's Value() picks the
      // column.
      this.ShiftGroupUsage = new bool[this.ShiftGroupCount()][];
      for (int g = 0; g < this.ShiftGroupUsage.GetLength(0); g++)
      {
        this.ShiftGroupUsage[g] = new bool[ShiftTypeCount()];
      }
      for (int g = 0; g < ShiftGroupCount(); g++)
      {
        ShiftSet group = this.shiftGroups[g];
        for (int s = 0; s < group.Shifts.Length; s++)
        {
          Constraints.Shift shiftType = group.Shifts[s];
          this.ShiftGroupUsage[g][shiftType.Value()] = true;
        }
      }
    }
    internal int[] GetTaskGroupIndexes(int taskIndex)
    {
      return this.taskGroupIndexes[taskIndex];
    }
    internal bool IsTaskGroupMember(int groupIndex, int taskIndex)
    {
      return this.TaskGroupMembership[groupIndex][taskIndex];
    }
    /// <summary>
    /// Checks every pattern except the last in array order and returns the first whose Bounds fit
    /// the inclusive range; start 32 with length 32 tests 32..63. When none fits, the last pattern
    /// is the result.
    /// </summary>
    internal DaySlot MatchShiftPattern(int start, int length, int day)
    {
      int end = start + length - 1;
      for (int i = 0; i < (this.shiftPatterns.Length - 1); i++)
      {
        CoveredShift pattern = this.shiftPatterns[i];
        if (pattern.Bounds != null && pattern.Bounds.Fits(start, end, length, day))
        {
          return new DaySlot(pattern.Value());
        }
      }
      return new DaySlot(this.GetLastShiftPattern().Value());
    }
    internal CoveredShift GetLastShiftPattern()
    {
      return this.shiftPatterns[this.shiftPatterns.Length - 1];
    }
    internal CoveredShift GetShiftPatternById(int id)
    {
      return this.shiftPatternsById[id];
    }
    /// <summary>
    /// Each pattern's Value() must be in 0..count-1; a Value outside that range throws and a repeated Value
    /// leaves a null slot in shiftPatternsById.
    /// </summary>
    internal void IndexShiftPatterns()
    {
      this.shiftPatternsById = new CoveredShift[this.shiftPatterns.Length];
      for (int i = 0; i < this.shiftPatterns.Length; i++)
      {
        CoveredShift pattern = this.shiftPatterns[i];
        this.shiftPatternsById[pattern.Value()] = pattern;
      }
    }
    /// <summary>
    /// Appends the rule and feeds its weight into the min and max weight range.
    /// </summary>
    internal void AddIndexSpanRule(IndexSpanConstraint rule)
    {
      Array.Resize(ref this.IndexSpanRules, (this.IndexSpanRules.Length + 1));
      this.IndexSpanRules[this.IndexSpanRules.Length - 1] = rule;
      this.UpdateWeightRange(rule.Weight);
    }
    internal void AddDaySpanRule(DaySpanConstraint rule)
    {
      Array.Resize(ref this.DaySpanRules, (this.DaySpanRules.Length + 1));
      this.DaySpanRules[this.DaySpanRules.Length - 1] = rule;
      this.UpdateWeightRange(rule.Weight);
    }
    internal void AddConsecutiveRule(ConsecutiveTasksConstraint rule)
    {
      Array.Resize(ref this.ConsecutiveRules, (this.ConsecutiveRules.Length + 1));
      this.ConsecutiveRules[this.ConsecutiveRules.Length - 1] = rule;
      this.UpdateWeightRange(rule.Weight);
    }
    /// <summary>
    /// Builds a Sequence from a request. Segments with task id "-" split the shift into parts and
    /// their slots become gaps: with 15-minute slots, A for 2 hours, "-" for 1 hour and B for 3
    /// hours give blocks at startSlot + 0 of length 8 and startSlot + 12 of length 12. Returns null
    /// after logging on any failed check.
    /// </summary>
    internal Sequence CreateShift(ConstraintModel.Shift request, Employee employee, CoverMode mode, bool detailed)
    {
      string label = request.Label;
      int day = request.Day;
      if (request.Length <= 0)
      {
        ErrorLogger.WriteError("Warning: Unable to assign shift of length '" + request.Length + "' to employee '" + request.EmployeeId + "'. The shift length must be greater than zero.");
        return null;
      }
      if (!this.IsValidDay(day))
      {
        ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + request.EmployeeId + "'. Day : '" + day + "' outside of scheduling range.");
        return null;
      }
      DateTime date = GetDayDate(day);
      DateTime dayStart = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, DateTimeKind.Utc);
      DateTime startTime = dayStart.Add(request.StartTime);
      // The start must fall inside a slot of a day window; any other position rejects the shift.
      Priority position = this.GetDayPosition(startTime);
      if (position.Level != Priority.PriorityLevel.Lowest)
      {
        ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + request.EmployeeId + "'. StartTime : '" + startTime.ToString(ScheduleXmlLoader.DateTimeFormat) + "' outside of scheduling range.");
        return null;
      }
      bool addBreaks = request.AddBreaks;
      int breakIndex = this.BreakTask.Index;
      int startSlot = position.Slot;
      List<Block> blocks = new List<Block>(4);
      int totalSlots = 0;
      int partSlots = 0;
      List<ShiftBlock> parts = new List<ShiftBlock>(2);
      List<ShiftSegmentRequest> partRequests = new List<ShiftSegmentRequest>(8);
      for (int i = 0; i < request.Segments.Count; i++)
      {
        ShiftSegmentRequest segment = request.Segments[i];
        string taskId = segment.TaskId;
        int slots = (int)Math.Ceiling(segment.Minutes() / this.SlotMinutes);
        totalSlots += slots;
        if (taskId.Equals("-", StringComparison.Ordinal))
        {
          // The finished part's offset is the slot total before it, which is the running total
          // minus its own slots and the "-" slots just added.
          ShiftBlock part = new ShiftBlock(partRequests, (totalSlots - partSlots - slots), partSlots);
          parts.Add(part);
          partRequests = new List<ShiftSegmentRequest>(8);
          partSlots = 0;
        }
        else
        {
          partSlots += slots;
          partRequests.Add(segment);
        }
      }
      ShiftBlock lastPart = new ShiftBlock(partRequests, totalSlots - partSlots, partSlots);
      parts.Add(lastPart);
      for (int p = 0; p < parts.Count; p++)
      {
        ShiftBlock part = parts[p];
        // A part with no requests, from a leading "-" or two "-" in a row, has zero slots and
        // becomes a zero-length block.
        if (part.Requests.Count == 0)
        {
          Block emptyBlock = new Block((startSlot + part.Offset), part.Length, 0);
          int[] filler = new int[part.Length];
          for (int s = 0; s < part.Length; s++)
          {
            filler[s] = this.TaskCount();
          }
          if (filler.Length != 0)
          {
            emptyBlock.Fill(filler, 0, filler.Length, this.BreakTask.Index);
          }
          blocks.Add(emptyBlock);
          continue;
        }
        List<ShiftSegment> breaks = new List<ShiftSegment>();
        List<Assignment> assignments = new List<Assignment>(part.Requests.Count);
        double workMinutes = 0;
        int workSlots = 0;
        foreach (ShiftSegmentRequest segment in part.Requests)
        {
          int slots = (int)Math.Ceiling(segment.Minutes() / this.SlotMinutes);
          Task2 task = this.FindTask(segment.TaskId);
          if (task == null)
          {
            ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + request.EmployeeId + "'. Unknown Task: " + segment.TaskId + ".");
            return null;
          }
          assignments.Add(new Assignment(task.Index, slots));
          // Break segments count toward the block's assignments and, when detailed, its break
          // list, but not toward paid work.
          if (task.Index == breakIndex)
          {
            if (detailed)
            {
              ShiftSegment breakSegment = new ShiftSegment(this, segment.Minutes(), segment.PaidMinutes(), default(TimeSpan), default(TimeSpan), -1, -1, -1, -1);
              breaks.Add(breakSegment);
            }
            continue;
          }
          workMinutes += segment.PaidMinutes();
          workSlots += slots;
        }
        // The adjustment is paid work minutes minus the minutes the work slots cover; work of 8
        // slots of 15 minutes paying 110 minutes gives -10.
        Block block = new Block(startSlot + part.Offset, part.Length, workMinutes - (workSlots * this.SlotMinutes));
        block.SetAssignments(assignments);
        if (detailed)
        {
          block.Pattern = new ShiftPattern(this, day, 0, 0, 0, 0, 0, breaks.ToArray(), default(TimeSpan), default(TimeSpan), default(TimeSpan), default(TimeSpan), (new int[0]), null);
          // A shift that already has breaks turns addBreaks off for the whole sequence, with one
          // warning.
          if (addBreaks && breaks.Count > 0)
          {
            addBreaks = false;
            ErrorLogger.WriteError("Warning: The solver is unable to add breaks to a fixed shift with breaks already present (Employee: '" + request.EmployeeId + "' Day: " + day + ").");
          }
        }
        blocks.Add(block);
      }
      // The pattern is matched over the full span from startSlot, including any "-" gaps.
      DaySlot slot = this.MatchShiftPattern(startSlot, totalSlots, day);
      Sequence sequence = new Sequence(day, 0, slot, blocks.Count, mode, addBreaks, label);
      sequence.SetSegments(blocks);
      // Fixed and SemiFixed sequences return here, before the employee checks below.
      if (mode == CoverMode.Fixed || mode == CoverMode.SemiFixed)
      {
        return sequence;
      }
      // Warnings are logged only when the employee has no fixed or semi-fixed shift that day;
      // FixedShifts and SemiFixedShifts must have an entry for every day.
      bool logWarnings = (employee.FixedShifts[sequence.Day] == null && employee.SemiFixedShifts[sequence.Day] == null);
      for (int b = 0; b < blocks.Count; b++)
      {
        Block current = blocks[b];
        int assignmentStart = current.Start;
        foreach (Assignment assignment in current.Assignments)
        {
          // A non-break task the employee cannot do is still accepted when CanAssignTask finds
          // every slot of it covered; assignmentStart tracks the absolute first slot of each
          // assignment in the block.
          if (assignment.TaskIndex != breakIndex && !employee.CanDoTask(assignment.TaskIndex) && !CanAssignTask(assignment, sequence, employee, b, assignmentStart))
          {
            if (logWarnings)
            {
              ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + request.EmployeeId + "'. Employee cannot do Task: " + GetTask(assignment.TaskIndex).Name + ".");
            }
            return null;
          }
          assignmentStart += assignment.Length;
        }
      }
      foreach (Block current in blocks)
      {
        if (!employee.IsValidBlock(day, current, sequence))
        {
          if (logWarnings)
          {
            ErrorLogger.WriteError("Warning: Unable to assign the shift starting at " + startTime.ToString(ScheduleXmlLoader.DateTimeFormat) + " to employee " + request.EmployeeId + "  because the shift start or end time is defined as not valid for this employee.");
          }
          return null;
        }
      }
      // Each task event for this day must fit in its block, as checked by CheckFixedDependency.
      if (!this.CheckFixedDependency(employee, sequence))
      {
        if (logWarnings)
        {
          ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + request.EmployeeId + "' on day " + sequence.Day + " because the shift does not contain a required FixedShiftTask.");
        }
        return null;
      }
      if (employee.FixedDependencies() != null)
      {
        foreach (Block current in blocks)
        {
          if (!employee.FixedDependencies().CheckOrder(current))
          {
            if (logWarnings)
            {
              ErrorLogger.WriteError("Warning: Unable to assign shift to employee '" + request.EmployeeId + "' on day " + sequence.Day + " because the shift does not satisfy the FixedDependentTask constraint.");
            }
            return null;
          }
        }
      }
      return sequence;
    }
    /// <summary>
    /// Returns true when every slot of the assignment is covered, either by the employee's task
    /// events for this task on the sequence's day or by a fixed dependency in the same block whose
    /// dependent task is this task; either source alone must cover all slots.
    /// </summary>
    internal static bool CanAssignTask(Assignment assignment, Sequence sequence, Employee employee, int segmentIndex, int assignmentStart)
    {
      Block block = sequence.Segments[segmentIndex];
      if (employee.TaskEvents != null && employee.TaskEvents[sequence.Day] != null)
      {
        bool[] covered = new bool[assignment.Length];
        SortableEvent[] events = employee.TaskEvents[sequence.Day];
        // With several segments an event counts only for its own segment index; with one segment
        // only events with a negative SegmentIndex count.
        bool multipleSegments = sequence.Segments.Count > 1;
        for (int e = 0; e < events.Length; e++)
        {
          SortableEvent taskEvent = events[e];
          if (taskEvent.Task.Index != assignment.TaskIndex)
          {
            continue;
          }
          if (multipleSegments)
          {
            if (taskEvent.SegmentIndex != segmentIndex)
            {
              continue;
            }
          }
          else if (taskEvent.SegmentIndex >= 0)
          {
            continue;
          }
          int eventStart;
          // StartSlot is an absolute slot. OffsetFromStart counts from the block start.
          // OffsetFromEnd counts back from the block end: for a block at 10 with length 8 and
          // OffsetFromEnd 1, the start is 16.
          if (taskEvent.StartSlot >= 0)
          {
            eventStart = taskEvent.StartSlot;
          }
          else if (taskEvent.OffsetFromStart >= 0)
          {
            eventStart = taskEvent.OffsetFromStart + block.Start;
          }
          else if (taskEvent.OffsetFromEnd >= 0)
          {
            eventStart = (block.Length - (taskEvent.OffsetFromEnd + 1)) + block.Start;
          }
          else
          {
            continue;
          }
          for (int i = 0; i < taskEvent.Duration; i++)
          {
            // Coverage is relative to the assignment start and event slots outside it are ignored:
            // an assignment at slot 40 of length 4 with an event from 38 for 4 slots covers only
            // indexes 0 and 1.
            int index = (eventStart + i) - assignmentStart;
            if (index >= 0 && index < covered.Length)
            {
              covered[index] = true;
            }
          }
        }
        bool allCovered = true;
        for (int i = 0; i < covered.Length; i++)
        {
          if (!covered[i])
          {
            allCovered = false;
            break;
          }
        }
        if (allCovered)
        {
          return true;
        }
      }
      if (employee.FixedDependencies() != null)
      {
        bool[] covered = new bool[assignment.Length];
        List<Assignment> assignments = block.Assignments;
        int position = block.Start;
        for (int assignmentIndex = 0; assignmentIndex < assignments.Count; assignmentIndex++)
        {
          Assignment current = assignments[assignmentIndex];
          // position is advanced before the checks, so after the increment it is the first slot
          // after the current assignment, where its dependent task would start.
          position += current.Length;
          if (current.Length <= 0)
          {
            continue;
          }
          FixedDependency dependency;
          // Only assignments whose task is a trigger in FixedLinks, and whose dependent task is
          // the one being checked, can provide coverage.
          if (!employee.FixedDependencies().FixedLinks.TryGetValue(current.TaskIndex, out dependency))
          {
            continue;
          }
          if (dependency.SecondTask.Index != assignment.TaskIndex)
          {
            continue;
          }
          // Zero-length entries are skipped. The first real entry after the trigger must be the
          // dependent task, and at least MinSlots long, or the search stops.
          for (int nextIndex = assignmentIndex + 1; nextIndex < (block.Assignments.Count); nextIndex++)
          {
            Assignment next = assignments[nextIndex];
            if (next.Length <= 0)
            {
              continue;
            }
            if (next.TaskIndex != dependency.SecondTask.Index || next.Length < dependency.MinSlots)
            {
              break;
            }
            // A trigger of 2 slots at block start 20 followed by the dependent task of 4 slots
            // covers slots 22..25, which are indexes 0..3 for an assignment starting at 22.
            for (int i = 0; i < next.Length; i++)
            {
              int index = (position + i) - assignmentStart;
              if (index >= 0 && index < covered.Length)
              {
                covered[index] = true;
              }
            }
            break;
          }
        }
        bool allCovered = true;
        for (int i = 0; i < covered.Length; i++)
        {
          if (!covered[i])
          {
            allCovered = false;
            break;
          }
        }
        if (allCovered)
        {
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Every task event for the day that matches a block under the same segment rule as
    /// CanAssignTask must find a free slot in that block, and each of its Duration slots from there
    /// must hold the event's task or the break task; one failure returns false, and no events that
    /// day returns true.
    /// </summary>
    internal bool CheckFixedDependency(Employee employee, Sequence sequence)
    {
      if (employee.TaskEvents != null && employee.TaskEvents[sequence.Day] != null)
      {
        SortableEvent[] events = employee.TaskEvents[sequence.Day];
        bool multipleSegments = sequence.Segments.Count > 1;
        for (int s = 0; s < sequence.Segments.Count; s++)
        {
          Block block = sequence.Segments[s];
          for (int e = 0; e < events.Length; e++)
          {
            SortableEvent taskEvent = events[e];
            if (multipleSegments)
            {
              if (taskEvent.SegmentIndex != s)
              {
                continue;
              }
            }
            else if (taskEvent.SegmentIndex >= 0)
            {
              continue;
            }
            int freeSlot = taskEvent.FindFreeSlot(block.Length, block.Start);
            if (freeSlot < 0)
            {
              return false;
            }
            // FindFreeSlot is given the block's start and its result is turned into an offset
            // within the block here.
            int start = freeSlot - block.Start;
            for (int i = 0; i < taskEvent.Duration; i++)
            {
              int taskIndex = block.TaskAt(start + i);
              if (taskIndex != taskEvent.Task.Index && taskIndex != this.BreakTask.Index)
              {
                return false;
              }
            }
          }
        }
      }
      return true;
    }
    /// <summary>
    /// Any value other than the three listed gives an empty string.
    /// </summary>
    internal static string GetCostKindName(PenaltyFunction kind)
    {
      switch (kind)
      {
        case PenaltyFunction.Linear: return "Linear";
        case PenaltyFunction.Constant: return "Constant";
        case PenaltyFunction.Quadratic: return "Quadratic";
      }
      return "";
    }
    /// <summary>
    /// Every value other than Min is named "Max".
    /// </summary>
    internal static string GetObjectiveName(LimitKind kind)
    {
      switch (kind)
      {
        case LimitKind.Min: return "Min";
      }
      return "Max"; //return default value
    }
    /// <summary>
    /// Copies each block with its offset from the sequence start preserved, so blocks at 40 and 52
    /// in a sequence starting at 40 land at 60 and 72 when start is 60; assignments are cloned, and
    /// the entry is valid only when every moved block passes ShiftPattern.CanAssign.
    /// </summary>
    internal static ScheduleEntry2 MoveShift(Sequence sequence, int day, EvaluationContext context, int start)
    {
      Schedule schedule = context.GetSolution().GetProblem();
      List<Block> blocks = new List<Block>(sequence.Segments.Count);
      foreach (Block block in sequence.Segments)
      {
        int offset = block.Start - sequence.Start();
        Block copy = new Block(start + offset, block.Length, block.Adjustment);
        List<Assignment> assignments = new List<Assignment>(block.Assignments.Count);
        foreach (Assignment assignment in block.Assignments)
        {
          assignments.Add(assignment.Clone());
        }
        copy.SetAssignments(assignments);
        blocks.Add(copy);
      }
      Sequence moved = Sequence.Create(blocks, day, schedule);
      bool valid = true;
      foreach (Block block in moved.Segments)
      {
        if (!ShiftPattern.CanAssign(context, moved.Day, block, schedule.BreakTask.Index, true, moved.Mode != CoverMode.Normal))
        {
          valid = false;
        }
      }
      return new ScheduleEntry2(moved, valid);
    }
    /// <summary>
    /// RecalculateSlots sets Trail for every day except the last.
    /// </summary>
    internal int GetTrailSlots(int day)
    {
      return this.Days[day].Trail;
    }
    /// <summary>
    /// Empty for Any scope or a null key. An unknown key is shown as it is (Primary) or with a
    /// "SkillGroup: " prefix (Secondary).
    /// </summary>
    internal string GetRequirementName(PatternGroup.ScopeMode scope, string key)
    {
      if (scope == PatternGroup.ScopeMode.Any)
      {
        return "";
      }
      if (scope == PatternGroup.ScopeMode.Primary)
      {
        if (key == null)
        {
          return "";
        }
        Skill skill = this.FindSkill(key);
        if (skill != null)
        {
          return skill.Name;
        }
        return key;
      }
      if (scope == PatternGroup.ScopeMode.Secondary)
      {
        if (key == null)
        {
          return "";
        }
        SkillGroup group = this.FindSkillGroup(key);
        if (group != null)
        {
          return group.JoinedNames();
        }
        return "SkillGroup: " + key;
      }
      return "";
    }
    /// <summary>
    /// A Shift kind treats id as a task index and a Day kind as a task group index, matching
    /// PrepareSchedule; an id outside the array throws IndexOutOfRangeException.
    /// </summary>
    internal string GetRequirementTargetName(PatternGroup.GroupKind kind, int id)
    {
      if (kind == PatternGroup.GroupKind.Shift)
      {
        Task2 task = this.GetTask(id);
        if (task != null)
        {
          return task.Name;
        }
        return "";
      }
      if (kind == PatternGroup.GroupKind.Day)
      {
        SkillSet group = this.GetTaskGroup(id);
        if (group != null)
        {
          return group.DisplayName();
        }
        return "";
      }
      return "";
    }
    /// <summary>
    /// Both bounds are inclusive and full DateTime values are compared, so with EndDate at
    /// Wednesday 00:00 a time of Wednesday 08:00 counts as after the range.
    /// </summary>
    internal bool IsInScheduleRange(DateTime date)
    {
      if (DateTime.Compare(this.StartDate, date) > 0)
      {
        return false;
      }
      if (DateTime.Compare(date, this.EndDate) > 0)
      {
        return false;
      }
      return true;
    }
    internal bool IsValidDay(int day)
    {
      return day >= 0 && day < this.DayCount;
    }
    /// <summary>
    /// Floors the number of days since StartDate: 1.5 days after gives 1, and any time before
    /// StartDate gives a negative index.
    /// </summary>
    internal int GetDayIndex(DateTime date)
    {
      return (int)Math.Floor((date - this.StartDate).TotalDays);
    }
    /// <summary>
    /// The result keeps StartDate's time of day.
    /// </summary>
    internal DateTime GetDayDate(int day)
    {
      return StartDate.AddDays(day);
    }
    /// <summary>
    /// A duplicate Code is logged and rejected; otherwise Value() is set to the type's position in
    /// shiftTypes.
    /// </summary>
    internal bool AddShiftType(Constraints.Shift shiftType)
    {
      string code = shiftType.Code;
      if (this.shiftTypesById.ContainsKey(code))
      {
        ErrorLogger.WriteError("Warning: Unable to add ShiftType : " + code + " because shift with same ID already exists.");
        return false;
      }
      shiftType.Value(this.shiftTypes.Length);
      this.shiftTypesById.Add(code, shiftType);
      Array.Resize(ref this.shiftTypes, (this.shiftTypes.Length + 1));
      this.shiftTypes[this.shiftTypes.Length - 1] = shiftType;
      return true;
    }
    /// <summary>
    /// Sorts by Code with culture-sensitive CompareTo and renumbers Value(), so RandomSeeds and
    /// ShiftGroupUsage must be built after this call.
    /// </summary>
    internal void SortShiftTypes()
    {
      this.SortShiftTypeArray();
    }
    private void SortShiftTypeArray()
    {
      Array.Sort(this.shiftTypes, delegate (Constraints.Shift first, Constraints.Shift second) { return first.Code.CompareTo(second.Code); });
      for (int i = 0; i < this.shiftTypes.Length; i++)
      {
        this.shiftTypes[i].Value(i);
      }
    }
    internal Constraints.Shift FindShiftType(string code)
    {
      Constraints.Shift shiftType;
      this.shiftTypesById.TryGetValue(code, out shiftType);
      return shiftType;
    }
    internal Constraints.Shift GetShiftType(int index)
    {
      return this.shiftTypes[index];
    }
    /// <summary>
    /// A duplicate name is logged and rejected; otherwise Value() is set to the group's position.
    /// </summary>
    internal bool AddShiftGroup(ShiftSet group)
    {
      string name = group.Name;
      if (this.shiftGroupsById.ContainsKey(name))
      {
        ErrorLogger.WriteError("Warning: Unable to add ShiftGroup : " + name + " because a ShiftGroup with the same ID already exists.");
        return false;
      }
      group.Value(this.ShiftGroupCount());
      this.shiftGroupsById.Add(name, group);
      Array.Resize(ref this.shiftGroups, (this.shiftGroups.Length + 1));
      this.shiftGroups[this.shiftGroups.Length - 1] = group;
      return true;
    }
    internal ShiftSet FindShiftGroup(string name)
    {
      ShiftSet group;
      this.shiftGroupsById.TryGetValue(name, out group);
      return group;
    }
    /// <summary>
    /// Same matching rule as FindMatchingTaskGroup, applied to shift type codes compared ordinally.
    /// </summary>
    internal ShiftSet FindShiftGroupByTypeIds(List<string> codes)
    {
      for (int g = 0; g < this.shiftGroups.Length; g++)
      {
        ShiftSet group = this.shiftGroups[g];
        if (group.Shifts.Length == codes.Count)
        {
          bool allFound = true;
          for (int s = 0; s < group.Shifts.Length; s++)
          {
            string code = group.Shifts[s].Code;
            bool found = false;
            foreach (string candidate in codes)
            {
              if (candidate.Equals(code, StringComparison.Ordinal))
              {
                found = true;
                break;
              }
            }
            if (!found)
            {
              allFound = false;
              break;
            }
          }
          if (allFound)
          {
            return group;
          }
        }
      }
      return null;
    }
    /// <summary>
    /// Searches shift groups and matches by ContainsShift, not by code strings.
    /// </summary>
    internal ShiftSet FindMatchingShiftGroup(List<Constraints.Shift> shiftTypeList)
    {
      for (int g = 0; g < this.shiftGroups.Length; g++)
      {
        ShiftSet group = this.shiftGroups[g];
        if (group.Shifts.Length == shiftTypeList.Count)
        {
          bool allFound = true;
          for (int s = 0; s < shiftTypeList.Count; s++)
          {
            if (!group.ContainsShift(shiftTypeList[s]))
            {
              allFound = false;
              break;
            }
          }
          if (allFound)
          {
            return group;
          }
        }
      }
      return null;
    }
    /// <summary>
    /// Unknown codes are logged and dropped rather than failing the call, unlike
    /// GetOrCreateTaskGroup; null only when no code is known or the generated name is already
    /// taken.
    /// </summary>
    internal ShiftSet GetOrCreateShiftGroup(List<string> codes)
    {
      List<string> knownCodes = new List<string>(codes.Count);
      foreach (string code in codes)
      {
        if (this.FindShiftType(code) != null)
        {
          knownCodes.Add(code);
          continue;
        }
        ErrorLogger.WriteError("Warning: ShiftType: '" + code + "' is not defined.");
      }
      if (knownCodes.Count == 0)
      {
        return null;
      }
      ShiftSet group = this.FindShiftGroupByTypeIds(knownCodes);
      if (group != null)
      {
        return group;
      }
      // The new group is named "$" plus the current group count, so with two groups it is "$2".
      group = new ShiftSet(NextShiftGroupName());
      foreach (string code in knownCodes)
      {
        Constraints.Shift shiftType = this.FindShiftType(code);
        group.AddShift(shiftType);
      }
      if (this.AddShiftGroup(group))
      {
        return group;
      }
      return null;
    }
    private string NextShiftGroupName()
    {
      return "$" + this.shiftGroups.Length;
    }
    internal bool IsShiftGroupUsed(int groupIndex, int shiftTypeIndex)
    {
      return this.ShiftGroupUsage[groupIndex][shiftTypeIndex];
    }
    /// <summary>
    /// Tracks the smallest and largest rule weights. Weights of zero or less never become the
    /// minimum, because SetMinWeight ignores them.
    /// </summary>
    internal void UpdateWeightRange(double hours)
    {
      // With weights 5, 0 and 3 recorded in that order, the minimum becomes 5, ignores 0 through
      // SetMinWeight, then drops to 3, while the maximum stays 5.
      if (hours < MinWeight() || MinWeight() < 0)
      {
        SetMinWeight(hours);
      }
      if (hours > this.MaxWeight())
      {
        this.SetMaxWeight(hours);
      }
    }
    /// <summary>
    /// Values Tolerance treats as zero print "0"; all others use the general format with the
    /// invariant culture, so 2.5 prints as "2.5" under any current culture.
    /// </summary>
    internal static string FormatNumber(double value)
    {
      if (Tolerance.AreEqual(value, 0))
      {
        return "0";
      }
      return value.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
    }
  }
}
