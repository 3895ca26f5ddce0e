/*
 * Holds the structures a scheduling optimizer uses to price soft constraints and to report their
 * penalties. PatternBuilder.Build folds constraint inputs, grouped per slot, into PatternGroup
 * objects; each group holds per-slot arrays of WeightedCost instances. Equal costs are collapsed
 * into one shared instance, and slots with the same set of costs are pointed at one shared array.
 * ApplyWeights and RestoreWeights then rewrite and restore the weights of those shared instances
 * in place, so every slot holding a cost sees the change. The span constraint classes render text
 * descriptions, and ConsecutiveTasksConstraint also measures the longest run of matching slots,
 * with AssignmentTally and ConstraintPenalty carrying bookkeeping for them. ConstraintReport
 * gathers ConstraintSummary objects per employee, each broken down into ConstraintRule items, and
 * ConstraintRule and ScheduleEntry offer field-by-field SameAs comparisons.
 */
namespace Scheduling
{
    /// <summary>
    /// Keeps track, per roster, of the number of consecutive tasks counted for a consecutive tasks constraint.
    /// </summary>
    internal class AssignmentTally
    {
        internal int Stamp;

        internal double TotalWeight;

        /// <summary>
        /// The constraint to which this list applies.
        /// </summary>
        internal Constraints.ConsecutiveTasksConstraint Constraint;

        /// <summary>
        /// Initializes a new instance of the AssignmentTally class.
        /// </summary>
        /// <param name="constraint">The constraint to which this list is relevant.</param>
        internal AssignmentTally(Constraints.ConsecutiveTasksConstraint constraint)
        {
            this.Constraint = constraint;
        }

        /// <summary>
        /// For each roster, keeps track of its number of consecutive tasks.
        /// </summary>
        internal System.Collections.Generic.List<AssignmentTally.TallyEntry> Entries = new System.Collections.Generic.List<AssignmentTally.TallyEntry>();

        /// <summary>
        /// Track the number of consecutive tasks of 'roster' that will be used by the consecutive tasks soft constraint optimizer.
        /// </summary>
        /// <param name="roster">The roster whose num. of consecutive tasks to track.</param>
        /// <param name="numConsTasks">If positive, the number of consecutive tasks for the provided roster.
        /// If zero or negative, the provided roster is forgotten.
        /// </param>
        internal void SetCount(EvaluationContext roster, int numConsTasks)
        {
            // Linear search that matches rosters by Employee.Id rather than by reference, so a
            // different EvaluationContext for the same employee finds the same entry; index stays
            // -1 when nothing matches.
            int index = -1;
            for (int i = 0; i < this.Entries.Count; i++) {
                if ((this.Entries[i].Roster.Employee.Id == roster.Employee.Id)) {
                    index = i;
                    break;
                }
            }
            // Positive counts update or insert, and because the search runs first the list never
            // holds two entries for one employee. Example: counts 3 then 5 for employee 7 leave
            // one entry with Count 5; a later 0 removes it, and a 0 for an employee not in the
            // list changes nothing.
            if ((numConsTasks > 0)) {
                if ((index >= 0)) {
                    // Only Count changes; the entry keeps the EvaluationContext it was created
                    // with, not the one passed in this call.
                    this.Entries[index].Count = numConsTasks;
                } else {
                    this.Entries.Add(new AssignmentTally.TallyEntry(roster, numConsTasks));
                }
            } else {
                if ((index >= 0)) {
                    // RemoveAt shifts later entries down by one, so a position in Entries is not
                    // stable across calls.
                    this.Entries.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Pairs one roster with its current count; because SetCount stores only counts above zero,
        /// Count is always at least 1 for entries added through it.
        /// </summary>
        internal class TallyEntry
        {
            internal EvaluationContext Roster;

            internal int Count;

            internal TallyEntry(EvaluationContext roster, int count)
            {
                this.Roster = roster;
                this.Count = count;
            }
        }
    }
    /// <summary>
    /// Holds penalty data for a day span soft constraint.
    /// </summary>
    internal class ConstraintPenalty
    {
        /// <summary>
        /// Only the constraint is set here; Penalty, Measured and Stamp start at zero.
        /// </summary>
        internal ConstraintPenalty(Constraints.DaySpanConstraint constraint)
        {
            this.Constraint = constraint;
        }

        internal double Penalty;

        internal double Measured;

        internal int Stamp;

        internal Constraints.DaySpanConstraint Constraint;


    }
}
namespace Scheduling
{
    /// <summary>
    /// Represents one (weighted) objective within an objective function.
    /// </summary>
    public class ConstraintRule
    {
        /// <summary>
        /// Id is set to null explicitly; every other field keeps its default (zero days, weight and
        /// penalty, null strings) until the internal setters fill it.
        /// </summary>
        internal ConstraintRule()
        {
            this.SetId(null);
        }

        private int firstDay;

        public int FirstDay()
        {
            return this.firstDay;
        }

        internal void SetFirstDay(int value)
        {
            this.firstDay = value;
        }

        private int lastDay;

        public int LastDay()
        {
            return this.lastDay;
        }

        internal void SetLastDay(int value)
        {
            this.lastDay = value;
        }

        private string weightFunction;

        /// <summary>
        /// Gets the name of the weight function that priced this objective (score component).
        /// </summary>
        public string WeightFunction()
        {
            return this.weightFunction;
        }

        internal void SetWeightFunction(string value)
        {
            this.weightFunction = value;
        }

        private double weight;

        /// <summary>
        /// Gets the weight of this objective.
        /// </summary>
        public double Weight()
        {
            return this.weight;
        }

        internal void SetWeight(double value)
        {
            this.weight = value;
        }

        private string label;

        public string Label()
        {
            return this.label;
        }

        internal void SetLabel(string value)
        {
            this.label = value;
        }

        private string minMax;

        public string MinMax()
        {
            return this.minMax;
        }

        internal void SetMinMax(string value)
        {
            this.minMax = value;
        }

        private string targetValue;

        public string TargetValue()
        {
            return this.targetValue;
        }

        internal void SetTargetValue(string value)
        {
            this.targetValue = value;
        }

        private string solutionValue;

        public string SolutionValue()
        {
            return this.solutionValue;
        }

        internal void SetSolutionValue(string value)
        {
            this.solutionValue = value;
        }

        private string targetUnit;

        public string TargetUnit()
        {
            return this.targetUnit;
        }

        internal void SetTargetUnit(string value)
        {
            this.targetUnit = value;
        }

        private double penalty;

        public double Penalty()
        {
            return this.penalty;
        }

        internal void SetPenalty(double value)
        {
            this.penalty = value;
        }

        private string id;

        public string Id()
        {
            return this.id;
        }

        internal void SetId(string value)
        {
            this.id = value;
        }

        /// <summary>
        /// Value comparison over every field, returning false at the first difference and also for
        /// a null argument. Doubles go through Tolerance.AreNotEqual rather than !=, and strings
        /// use ordinal comparison, under which two nulls match and a null never matches a non-null
        /// string.
        /// </summary>
        internal bool SameAs(ConstraintRule other)
        {
            if ((other == null)) {
                return false;
            }
            if ((this.FirstDay() != other.FirstDay())) {
                return false;
            }
            if ((this.LastDay() != other.LastDay())) {
                return false;
            }
            if (((Tolerance.AreNotEqual(this.Weight(), other.Weight()) == true))) {
                return false;
            }
            if (((Tolerance.AreNotEqual(this.Penalty(), other.Penalty()) == true))) {
                return false;
            }
            if ((string.CompareOrdinal(this.MinMax(), other.MinMax()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.TargetValue(), other.TargetValue()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.SolutionValue(), other.SolutionValue()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.Id(), other.Id()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.TargetUnit(), other.TargetUnit()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.WeightFunction(), other.WeightFunction()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.Label(), other.Label()) != 0)) {
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Report for one employee built over one EvaluationContext: name, cost and problem details are
    /// read live from the context on each call, while the summaries array is a snapshot filled by
    /// CollectSummaries and extended by AddSummary.
    /// </summary>
    public class ConstraintReport
    {
        private EvaluationContext context;

        internal ConstraintReport(EvaluationContext context)
        {
            this.context = context;
            // Starts as an empty array, so GetSummaries returns an array rather than null even
            // before CollectSummaries runs.
            this.summaries = new Scheduling.ConstraintSummary[0];
        }

        /// <summary>
        /// Queries every constraint in Employee.Constraints and then in ExtraConstraints, in that
        /// order, calling GetResult(context, false). A null result means there is nothing to report
        /// and is skipped. The new array replaces the old one, so summaries added earlier through
        /// AddSummary are discarded.
        /// </summary>
        internal void CollectSummaries()
        {
            // 32 is only the starting capacity; the list grows past it as needed.
            System.Collections.Generic.List<Scheduling.ConstraintSummary> list = new System.Collections.Generic.List<Scheduling.ConstraintSummary>(32);
            foreach (Scheduling.ConstraintCostBase constraint in this.context.Employee.Constraints) {
                Scheduling.ConstraintSummary summary = constraint.GetResult(this.context, false);
                if ((summary != null)) {
                    list.Add(summary);
                }
            }
            foreach (Scheduling.ConstraintCostBase constraint in this.context.Employee.ExtraConstraints()) {
                Scheduling.ConstraintSummary summary = constraint.GetResult(this.context, false);
                if ((summary != null)) {
                    list.Add(summary);
                }
            }

            this.summaries = list.ToArray();
        }

        public string EmployeeName()
        {
            return this.context.Employee.Name;
        }

        public double TotalCost()
        {
            // The total is the context's Cost plus its ExtraCost, read at call time rather than
            // cached.
            return (this.context.Cost + this.context.ExtraCost);
        }

        public string ProblemNote()
        {
            // Returns an empty string when the employee has no Problem. ProblemDescription below
            // reads Problem.Description directly, so it requires Problem to be set.
            if (this.context.Employee.Problem != null) {
                return this.context.Employee.Problem.Description;
            } else {
                return "";
            }
        }

        public string ProblemDescription()
        {
            return this.context.Employee.Problem.Description;
        }

        public string ProblemCode()
        {
            return this.context.Employee.ProblemCode();
        }

        private ConstraintSummary[] summaries;

        /// <summary>
        /// Gets what soft constraints were violated for the enclosing solution.
        /// </summary>
        public ConstraintSummary[] GetSummaries()
        {
            // Returns the internal array itself, not a copy, so changes a caller makes to its
            // elements show up in this report.
            return this.summaries;
        }

        internal void AddSummary(ConstraintSummary item)
        {
            // Grows the array by exactly one and writes the item into the new last position; each
            // call copies the whole array, e.g. a report holding 4 summaries holds 5 after one
            // call.
            System.Array.Resize<Scheduling.ConstraintSummary>(ref this.summaries, (this.summaries.Length + 1));
            this.summaries[(this.summaries.Length - 1)] = item;
        }
    }
    /// <summary>
    /// Filled once by its constructor through the internal setters; the public members only read
    /// the stored name, total penalty and rule breakdown.
    /// </summary>
    public class ConstraintSummary
    {
        private string constraintName;

        /// <summary>
        /// This obsolete field is no longer used and may be removed in future versions. Use ConstraintName instead.
        /// </summary>
        [System.Obsolete("This field is no longer used and may be removed in future versions. Use ConstraintName instead.")]
        public string LegacyName {
            get {
                // Forwards to ConstraintName, so both members return the same value.
                return this.ConstraintName();
            }
        }

        /// <summary>
        /// gets the name of the soft constraint that this object represents.
        /// </summary>
        public string ConstraintName()
        {
            return this.constraintName;
        }

        internal void SetConstraintName(string value)
        {
            this.constraintName = value;
        }

        private double penalty;

        /// <summary>
        /// Gets the total penalty resulting from the soft constraint that this object represents.
        /// </summary>
        public double GetPenalty()
        {
            return this.penalty;
        }

        internal void SetPenalty(double value)
        {
            this.penalty = value;
        }

        private Scheduling.ConstraintRule[] rules;

        /// <summary>
        /// Gets a breakdown of the components that form to the total penalty resulting from the soft constraint that this object represents.
        /// </summary>
        public Scheduling.ConstraintRule[] GetRules()
        {
            // Returns the stored array reference exactly as given to the constructor or SetRules,
            // which may be null.
            return this.rules;
        }

        internal void SetRules(ConstraintRule[] value)
        {
            this.rules = value;
        }

        /// <summary>
        /// Stores the arguments as given; the rules array is not copied, so the caller's array
        /// becomes this summary's breakdown.
        /// </summary>
        internal ConstraintSummary(string name, double penalty, ConstraintRule[] rules)
        {
            SetConstraintName(name);
            SetPenalty(penalty);
            SetRules(rules);

        }
    }
    /// <summary>
    /// One record holding a constraint name, a start and end date, task, skill, weight function,
    /// weight, label, objective direction, target and solution values and a penalty, set through
    /// internal setters and compared with SameAs.
    /// </summary>
    public class ScheduleEntry
    {
        internal ScheduleEntry()
        {
            // Id is set to null explicitly; the other strings stay null and the dates stay at
            // DateTime's default until set.
            this.SetId(null);

        }

        private string id;

        /// <summary>
        /// This obsolete field is no longer used and may be removed in future versions. Use ConstraintName instead.
        /// </summary>
        [System.Obsolete("This field is no longer used and may be removed in future versions. Use ConstraintName instead.")]
        public string LegacyTitle {
            get {
                // Returns the constraint name, the same value ConstraintName gives.
                return this.ConstraintName();
            }
        }

        public string Id()
        {
            return this.id;
        }

        internal void SetId(string value)
        {
            this.id = value;
        }

        private string constraintName;

        public string ConstraintName()
        {
            return this.constraintName;
        }

        internal void SetConstraintName(string value)
        {
            this.constraintName = value;
        }

        private System.DateTime startDate;

        public System.DateTime StartDate()
        {
            return this.startDate;
        }

        internal void SetStartDate(System.DateTime value)
        {
            this.startDate = value;
        }

        private System.DateTime endDate;

        public System.DateTime EndDate()
        {
            return this.endDate;
        }

        internal void SetEndDate(System.DateTime value)
        {
            this.endDate = value;
        }

        private string task;

        public string Task()
        {
            return this.task;
        }

        internal void SetTask(string value)
        {
            this.task = value;
        }

        private string skill;

        public string Skill()
        {
            return this.skill;
        }

        internal void SetSkill(string value)
        {
            this.skill = value;
        }

        private string weightFunction;

        public string WeightFunction()
        {
            return this.weightFunction;
        }

        internal void SetWeightFunction(string value)
        {
            this.weightFunction = value;
        }

        private double weight;

        public double Weight()
        {
            return this.weight;
        }

        internal void SetWeight(double value)
        {
            this.weight = value;
        }

        private string label;

        public string Label()
        {
            return this.label;
        }

        internal void SetLabel(string value)
        {
            this.label = value;
        }

        private string minMax;

        public string MinMax()
        {
            return this.minMax;
        }

        internal void SetMinMax(string value)
        {
            this.minMax = value;
        }

        private string targetValue;

        public string TargetValue()
        {
            return this.targetValue;
        }

        internal void SetTargetValue(string value)
        {
            this.targetValue = value;
        }

        private string solutionValue;

        public string SolutionValue()
        {
            return this.solutionValue;
        }

        internal void SetSolutionValue(string value)
        {
            this.solutionValue = value;
        }

        private double penalty;

        public double Penalty()
        {
            return this.penalty;
        }

        internal void SetPenalty(double value)
        {
            this.penalty = value;
        }

        /// <summary>
        /// Dates are compared through Ticks, which ignores DateTime.Kind, so two dates with equal
        /// tick counts match whatever their Kind. Strings compare ordinally, with two nulls
        /// matching, doubles go through Tolerance.AreNotEqual, and the first mismatch returns
        /// false.
        /// </summary>
        internal bool SameAs(ScheduleEntry other)
        {
            if ((other == null)) {
                return false;
            }
            if ((this.StartDate().Ticks != other.StartDate().Ticks)) {
                return false;
            }
            if ((this.EndDate().Ticks != other.EndDate().Ticks)) {
                return false;
            }
            if ((string.CompareOrdinal(this.TargetValue(), other.TargetValue()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.SolutionValue(), other.SolutionValue()) != 0)) {
                return false;
            }
            if (((Tolerance.AreNotEqual(this.Weight(), other.Weight()) == true))) {
                return false;
            }
            if (((Tolerance.AreNotEqual(this.Penalty(), other.Penalty()) == true))) {
                return false;
            }
            if ((string.CompareOrdinal(this.Id(), other.Id()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.ConstraintName(), other.ConstraintName()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.Task(), other.Task()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.Skill(), other.Skill()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.WeightFunction(), other.WeightFunction()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.MinMax(), other.MinMax()) != 0)) {
                return false;
            }
            if ((string.CompareOrdinal(this.Label(), other.Label()) != 0)) {
                return false;
            }
            return true;
        }
    }
}
namespace Constraints
{
    /// <summary>
    /// Soft constraint on the number of tasks between two slot indexes.
    /// </summary>
    internal class IndexSpanConstraint : ConstraintModel.WeightedCost
    {
        internal Scheduling.PatternGroup.GroupKind TaskKind;

        internal Scheduling.LimitKind Objective;

        /// <summary>
        /// The number of tasks this constraint sets as its limit.
        /// </summary>
        internal double Limit;

        /// <summary>
        /// Gets the Label for this constraint, i.e., a descriptive name.
        /// </summary>
        internal string CoverLabel;

        internal int Target;

        /// <summary>
        /// SkillScope, Skills and CoverLabel are not set here; they stay at their defaults
        /// (ScopeMode.Any, null, null) until assigned.
        /// </summary>
        internal IndexSpanConstraint(Scheduling.PatternGroup.GroupKind kind, Scheduling.LimitKind objective, int startIndex, int endIndex, int target, string name)
        {
            this.TaskKind = kind;
            this.Objective = objective;
            this.Target = target;
            // Negative one is the limit until something else sets it, and Describe prints it as
            // given.
            this.Limit = -1d;
            this.StartIndex = startIndex;
            this.EndIndex = endIndex;
            this.Name = name;
        }

        private string RangeText()
        {
            // Inclusive range as text, e.g. StartIndex 4 and EndIndex 12 give "4-12".
            return (this.StartIndex.ToString() + ("-" + this.EndIndex.ToString()));
        }

        internal string Describe(Scheduling.Schedule schedule)
        {
            // A null or empty name leaves the skills text empty; otherwise it is wrapped as "
            // (Skill(s)" plus the name plus ")", with no space between "(Skill(s)" and the name.
            string skills = schedule.GetRequirementName(this.SkillScope, this.Skills);

            if (!string.IsNullOrEmpty(skills)) {
                skills = (" (Skill(s)" + (skills + ")"));
            }

            // Layout: objective name, Limit, the quoted target name, " tasks between indexes
            // 4-12", the skills text, ". ", SoftDescription, then " (Label='L')". Limit is printed
            // with double.ToString() in the current culture, so an unset limit shows as "-1".
            // SoftDescription ends in a space, so two spaces precede "(Label".
            return (Scheduling.Schedule.GetObjectiveName(this.Objective) + (" " + (this.Limit.ToString() + (" \'" + (schedule.GetRequirementTargetName(this.TaskKind, this.Target) + ("\' tasks between indexes " + (this.RangeText() + (skills + (". " + (this.SoftDescription() + (" (Label=\'" + (this.CoverLabel + "\')"))))))))))));
        }

        internal string SoftDescription()
        {
            // Weight is formatted through Schedule.FormatNumber and Kind through GetCostKindName;
            // the text ends in "]. " so callers can append directly.
            return ("Soft constraint [weight=" + (Scheduling.Schedule.FormatNumber(this.Weight) + (", function=" + (Scheduling.Schedule.GetCostKindName(this.Kind) + "]. "))));
        }

        internal Scheduling.PatternGroup.ScopeMode SkillScope;

        /// <summary>
        /// Gets the Shift Skill Set that corresponds to this constraint, or string.Empty if this constraint does not refer to a shift skill set.
        /// </summary>
        internal string Skills;

        /// <summary>
        /// Gets the index for the initial interval for this constraint.
        /// </summary>
        internal int StartIndex;

        internal int EndIndex;

        internal string Name;
    }

    /// <summary>
    /// Soft constraint on the number of tasks between two days.
    /// This overload adds control on whether the range must be founded by shift end times.
    /// </summary>
    internal class DaySpanConstraint : ConstraintModel.WeightedCost
    {
        internal Scheduling.PatternGroup.GroupKind TaskKind;

        internal Scheduling.LimitKind Objective;

        /// <summary>
        /// The number of tasks this constraint sets as its limit.
        /// </summary>
        internal double Limit;

        /// <summary>
        /// Gets the Label for this constraint, i.e., a descriptive name.
        /// </summary>
        internal string CoverLabel;

        internal int Target;

        /// <summary>
        /// Same shape as the index-based constructor, with days instead of slot indexes, plus
        /// ByShiftEnd stored as given; Limit again starts at -1 and the skill and label fields stay
        /// unset.
        /// </summary>
        internal DaySpanConstraint(Scheduling.PatternGroup.GroupKind kind, Scheduling.LimitKind objective, int startDay, int endDay, int target, string name, bool byShiftEnd)
        {
            this.TaskKind = kind;
            this.Objective = objective;
            this.Target = target;
            this.Limit = -1d;
            this.StartDay = startDay;
            this.EndDay = endDay;
            this.Name = name;
            this.ByShiftEnd = byShiftEnd;
        }

        private string RangeText()
        {
            // Inclusive day range as text, e.g. StartDay 0 and EndDay 6 give "0-6".
            return (this.StartDay.ToString() + ("-" + this.EndDay.ToString()));
        }

        internal string Describe(Scheduling.Schedule schedule)
        {
            string skills = schedule.GetRequirementName(this.SkillScope, this.Skills);

            if (!string.IsNullOrEmpty(skills)) {
                skills = (" (Skill(s)" + (skills + ")"));
            }

            // Same layout as IndexSpanConstraint.Describe but says "days"; when ByShiftEnd is
            // true, " [by shift end time]" is appended after the closing "')" of the label.
            return (Scheduling.Schedule.GetObjectiveName(this.Objective) + (" " + (this.Limit.ToString() + (" \'" + (schedule.GetRequirementTargetName(this.TaskKind, this.Target) + ("\' tasks between days " + (this.RangeText() + (skills + (". " + (this.SoftDescription() + (" (Label=\'" + (this.CoverLabel + ("\')" + (this.ByShiftEnd == true ? " [by shift end time]" : ""))))))))))))));
        }

        internal string SoftDescription()
        {
            return ("Soft constraint [weight=" + (Scheduling.Schedule.FormatNumber(this.Weight) + (", function=" + (Scheduling.Schedule.GetCostKindName(this.Kind) + "]. "))));
        }

        internal Scheduling.PatternGroup.ScopeMode SkillScope;

        /// <summary>
        /// Gets the Shift Skill Set that corresponds to this constraint, or string.Empty if this constraint does not refer to a shift skill set.
        /// </summary>
        internal string Skills;

        /// <summary>
        /// Gets the index for the initial day for this constraint.
        /// </summary>
        internal int StartDay;

        internal int EndDay;

        internal string Name;

        internal bool ByShiftEnd;
    }

    /// <summary>
    /// Soft constraint on the number of consecutive tasks between two slot indexes.
    /// </summary>
    internal class ConsecutiveTasksConstraint : ConstraintModel.WeightedCost
    {
        internal Scheduling.PatternGroup.GroupKind TaskKind;

        internal Scheduling.LimitKind Objective;

        /// <summary>
        /// The number of tasks this constraint sets as its limit.
        /// </summary>
        internal double Limit;

        /// <summary>
        /// Gets the Label for this constraint, i.e., a descriptive name.
        /// </summary>
        internal string CoverLabel;

        internal int Target;

        internal ConsecutiveTasksConstraint(Scheduling.PatternGroup.GroupKind kind, Scheduling.LimitKind objective, int startIndex, int endIndex, int target, string name)
        {
            this.TaskKind = kind;
            this.Objective = objective;
            this.Target = target;
            this.Limit = -1d;
            this.StartIndex = startIndex;
            this.EndIndex = endIndex;
            this.Name = name;
        }

        private string RangeText()
        {
            return (this.StartIndex.ToString() + ("-" + this.EndIndex.ToString()));
        }

        internal string Describe(Scheduling.Schedule schedule)
        {
            string skills = schedule.GetRequirementName(this.SkillScope, this.Skills);

            if (!string.IsNullOrEmpty(skills)) {
                skills = (" (Skill(s)" + (skills + ")"));
            }

            // Inserts "CONSECUTIVE" before the quoted target name; otherwise the text matches
            // IndexSpanConstraint.Describe.
            return (Scheduling.Schedule.GetObjectiveName(this.Objective) + (" " + (this.Limit.ToString() + (" CONSECUTIVE \'" + (schedule.GetRequirementTargetName(this.TaskKind, this.Target) + ("\' tasks between indexes " + (this.RangeText() + (skills + (". " + (this.SoftDescription() + (" (Label=\'" + (this.CoverLabel + "\')"))))))))))));
        }

        internal string SoftDescription()
        {
            return ("Soft constraint [weight=" + (Scheduling.Schedule.FormatNumber(this.Weight) + (", function=" + (Scheduling.Schedule.GetCostKindName(this.Kind) + "]. "))));
        }

        internal Scheduling.PatternGroup.ScopeMode SkillScope;

        /// <summary>
        /// Gets the Shift Skill Set that corresponds to this constraint, or string.Empty if this constraint does not refer to a shift skill set.
        /// </summary>
        internal string Skills;

        internal int StartIndex;

        /// <summary>
        /// Gets the index for the final interval for this constraint.
        /// </summary>
        internal int EndIndex;

        internal string Name;

        /// <summary>
        /// For Shift kind, Target is a task index tested directly with CanDoTask and HasFixedTask.
        /// For any other kind, Target is a task group, and a single member task that the employee
        /// can do or has fixed is enough. A group with no tasks returns false.
        /// </summary>
        internal bool IsSatisfied(Scheduling.Employee employee)
        {
            if ((this.TaskKind == Scheduling.PatternGroup.GroupKind.Shift)) {
                return (employee.CanDoTask(this.Target) || employee.HasFixedTask(this.Target));
            } else {
                Scheduling.SkillSet skillSet = employee.Schedule.GetTaskGroup(this.Target);

                // Returns at the first qualifying task, so the order of tasks in the group affects
                // only how long the scan takes.
                for (int i = 0; (i < skillSet.Tasks.Length); i++) {
                    int taskId = skillSet.Tasks[i].Index;

                    if ((employee.CanDoTask(taskId) || employee.HasFixedTask(taskId))) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans context.Slots from StartIndex through EndIndex inclusive and returns the length of
        /// the longest unbroken run of matching slots; slots outside that range are ignored. Both
        /// indexes must lie within context.Slots, and a range with StartIndex above EndIndex
        /// returns 0.
        /// </summary>
        internal int LongestRun(Scheduling.EvaluationContext context, bool stopEarly, double threshold)
        {
            int longest = 0;
            int index = this.StartIndex;

            // The task group is looked up once, and only for non-Shift kinds; for Shift kind it
            // stays null and is never touched.
            Scheduling.SkillSet skillSet = (this.TaskKind == Scheduling.PatternGroup.GroupKind.Shift ? null : context.Employee.Schedule.GetTaskGroup(this.Target));

            if ((this.TaskKind == Scheduling.PatternGroup.GroupKind.Shift)) {
                int run = 0;

                for (; (index <= this.EndIndex); index++) {
                    // For Shift kind a slot matches only when it holds exactly the Target task
                    // index.
                    if ((context.Slots[index] == this.Target)) {
                        run++;
                    } else {
                        // A run is measured only when a non-matching slot breaks it; a run that
                        // reaches EndIndex is handled after the loop.
                        if ((run > 0)) {
                            if ((run > longest)) {
                                longest = run;

                                // The early return fires only when a closed run sets a new maximum
                                // that reaches threshold, as judged by Tolerance.IsGreaterOrEqual.
                                // Example: Target 5, slots [5,5,0,5,5,5], threshold 2 and
                                // stopEarly true: the 0 closes a run of 2, so 2 is returned at
                                // once. With stopEarly false, the final run of 3 is taken after
                                // the loop and 3 is returned.
                                if (stopEarly && Scheduling.Tolerance.IsGreaterOrEqual(longest, threshold)) {
                                    return longest;
                                }
                            }

                            run = 0;
                        }
                    }
                }

                // Picks up a run that lasts to EndIndex; no early-exit check is needed because the
                // scan is already over.
                if ((run > longest)) {
                    longest = run;
                }
            } else {
                int run = 0;

                for (; (index <= this.EndIndex); index++) {
                    int task = context.Slots[index];

                    // The solution's NoneIndex is excluded before the group is asked, so an empty
                    // slot always breaks a run.
                    if ((task != context.GetSolution().NoneIndex && skillSet.Contains(task))) {
                        run++;
                    } else {
                        if ((run > 0)) {
                            if ((run > longest)) {
                                longest = run;

                                if (stopEarly && Scheduling.Tolerance.IsGreaterOrEqual(longest, threshold)) {
                                    return longest;
                                }
                            }

                            run = 0;
                        }
                    }
                }

                if ((run > longest)) {
                    longest = run;
                }
            }

            return longest;
        }
    }
}
namespace Scheduling
{
    /// <summary>
    /// Represents the consolidation of ConstraintInput soft constraint specifications that resolve to the same kind, id, scope, key and filter.
    /// </summary>
    internal class PatternGroup : System.IComparable<Scheduling.PatternGroup>
    {
        /// <summary>
        /// The shared weighted costs, per slot.
        /// </summary>
        internal WeightedCost[][] Slots;

        /// <summary>
        /// Position of this group in PatternBuilder.Patterns after sorting, written by Build.
        /// </summary>
        internal int Index;

        /// <summary>
        /// Task index for Shift groups and task-group index for Day groups, as chosen by
        /// PatternBuilder.GetOrCreatePattern; 0 for any other kind.
        /// </summary>
        internal int Id;

        internal PatternGroup.GroupKind Kind;

        /// <summary>
        /// Holds the input's Skill; together with Kind, Id, Scope and Filter it decides whether a
        /// later input reuses this group.
        /// </summary>
        internal string Key;

        internal PatternGroup.ScopeMode Scope;

        internal string Filter;

        /// <summary>
        /// Initializes a new instance of the PatternGroup class.
        /// </summary>
        /// <param name="schedule">The schedule.</param>
        /// <param name="kind">The group kind.</param>
        /// <param name="id">The id of the task or task group to which this object refers.</param>
        /// <param name="filter">The filter of this object.</param>
        internal PatternGroup(Schedule schedule, PatternGroup.GroupKind kind, int id, string filter)
        {
            this.Kind = kind;
            this.Id = id;
            this.Filter = filter;

            // One entry per schedule slot; each entry stays null until SetSlot adds a cost, and
            // Build skips null entries when sharing arrays.
            this.Slots = new WeightedCost[schedule.SlotCount][];
        }

        /// <summary>
        /// Orders first by KindRank, so Day groups (rank 1) come before Shift groups (rank 2). Ties
        /// are then broken by Key with culture-aware string.Compare, where null sorts first, and
        /// finally by Id. Example: two Shift groups with equal keys and Ids 3 and 8 compare as -5,
        /// so Id 3 sorts first.
        /// </summary>
        public int CompareTo(PatternGroup other)
        {
            int result = (KindRank(this.Kind) - KindRank(other.Kind));

            if ((result != 0)) {
                return result;
            }
            result = string.Compare(this.Key, other.Key);

            if ((result != 0)) {
                return result;
            }
            return (this.Id - other.Id);
        }

        /// <summary>
        /// Appends the cost to the array held for the given slot; one slot can collect several
        /// costs.
        /// </summary>
        internal void SetSlot(WeightedCost value, int slot)
        {
            ConstraintModel.ArrayHelper.Add<WeightedCost>(this.Slots, slot, value);
        }

        internal enum ScopeMode
        {
            Any = 0,

            Primary = 1,

            Secondary = 2,
        }

        internal enum GroupKind
        {
            Shift = 0,

            Day = 1,
        }

        /// <summary>
        /// Two null filters match, exactly one null never matches, and two non-null filters must be
        /// equal ordinally, so case matters.
        /// </summary>
        internal bool MatchesFilter(string filter)
        {
            if ((this.Filter == null && filter == null)) {
                return true;
            }
            if ((this.Filter != null && filter != null)) {
                return this.Filter.Equals(filter, System.StringComparison.Ordinal);
            } else {
                return false;
            }
        }

        /// <summary>
        /// Any value other than Shift and Day ranks 0 and so sorts ahead of both.
        /// </summary>
        internal static int KindRank(PatternGroup.GroupKind kind)
        {
            switch (kind) {
                case PatternGroup.GroupKind.Shift:
                    return 2;

                case PatternGroup.GroupKind.Day:
                    return 1;

                default:
                    return 0;
            }
        }


        /// <summary>
        /// Any objective other than Min and Max gives an empty string.
        /// </summary>
        internal static string ObjectiveName(LimitKind objective)
        {
            switch (objective) {
                case Scheduling.LimitKind.Min:
                    return "Minimum";

                case Scheduling.LimitKind.Max:
                    return "Maximum";

                default:
                    return "";
            }
        }


        /// <summary>
        /// true gives "Minimum" and false gives "Maximum".
        /// </summary>
        internal static string DirectionName(bool isMinimization)
        {
            return (isMinimization) ? "Minimum" : "Maximum";

        }
    }
}
namespace Scheduling
{
    /// <summary>
    /// Holds all unique soft constraint specifications to a given planning.
    /// </summary>
    internal class PatternBuilder
    {
        private Schedule schedule;

        /// <summary>
        /// Set by the first ApplyWeights call, so the weight snapshot is taken only once for the
        /// life of this builder.
        /// </summary>
        private bool weightsSaved;

        internal System.Collections.Generic.List<ConstraintModel.ConstraintGroup> Groups = new System.Collections.Generic.List<ConstraintModel.ConstraintGroup>();

        /// <summary>
        /// Starts empty; Build resets it and GetOrCreatePattern adds each new group to it.
        /// </summary>
        internal Scheduling.PatternGroup[] Patterns = new PatternGroup[0];

        /// <summary>
        /// Maps each cost to the single shared instance equal to it under WeightedCost.Equals.
        /// Build does not clear it, so shared instances carry over from one build to the next.
        /// </summary>
        private System.Collections.Generic.Dictionary<WeightedCost, WeightedCost> costs = new System.Collections.Generic.Dictionary<WeightedCost, WeightedCost>();

        /// <summary>
        /// Each shared cost paired with its weight as it was at the first ApplyWeights call; null
        /// until that call.
        /// </summary>
        private System.Collections.Generic.List<System.ValueTuple<WeightedCost, double>> savedWeights;

        /// <summary>
        /// Initializes a new instance of the PatternBuilder class.
        /// </summary>
        /// <param name="schedule">The schedule.</param>
        internal PatternBuilder(Schedule schedule)
        {
            this.schedule = schedule;
        }

        internal void Build()
        {
            // Patterns is rebuilt from scratch, and the PatternIndex is local, so no group from an
            // earlier build is reused.
            Patterns = new PatternGroup[0];
            PatternIndex index = new PatternIndex();
            System.Collections.Generic.Dictionary<PatternBuilder.PatternKey, PatternBuilder.PatternKey> dict;
            foreach (ConstraintModel.ConstraintGroup group in this.Groups) {
                int slot = group.Slot;

                foreach (Scheduling.ConstraintInput input in group.Inputs) {
                    Scheduling.PatternGroup pattern = GetOrCreatePattern(input, index);
                    // The input's Kind becomes the penalty function and its Limit the objective;
                    // Value, Weight and Label fill value, weight and name.
                    WeightedCost cost = new WeightedCost(input.Value, input.Kind, input.Weight, input.Limit, input.Label);
                    WeightedCost sharedCost;

                    // Equal costs collapse to the first instance seen, so every slot holding an
                    // equal cost holds the same object. PatternKey.Equals compares costs by
                    // reference, and ApplyWeights changes weights on these objects in place.
                    if ((!this.costs.TryGetValue(cost, out sharedCost))) {
                        sharedCost = cost;
                        this.costs.Add(sharedCost, sharedCost);
                    }

                    pattern.SetSlot(sharedCost, slot);
                    // Every input weight, duplicates included, is reported to the schedule's
                    // weight range.
                    this.schedule.UpdateWeightRange(input.Weight);

                }
            }
            if ((this.Patterns.Length > 0)) {
                // Sorting uses PatternGroup.CompareTo, and Index is then set to the sorted
                // position, e.g. the third group after sorting gets Index 2.
                System.Array.Sort<Scheduling.PatternGroup>(this.Patterns);
                for (int i = 0; (i < Patterns.Length); i++) {
                    Patterns[i].Index = i;
                }
            }
            // Second pass: slots whose cost sets are equal, regardless of order, are pointed at
            // one shared array.
            dict = new System.Collections.Generic.Dictionary<PatternBuilder.PatternKey, PatternBuilder.PatternKey>();
            for (int i = 0; (i < this.Patterns.Length); i++) {
                Scheduling.PatternGroup pattern = this.Patterns[i];
                // Patterns are visited in sorted order and slots in slot order, so the array kept
                // for a given cost set is the first one met in that order.
                for (int slot = 0; (slot < pattern.Slots.Length); slot++) {
                    WeightedCost[] value = pattern.Slots[slot];
                    if ((value != null)) {
                        PatternBuilder.PatternKey key = new PatternBuilder.PatternKey(value);
                        PatternBuilder.PatternKey existing;
                        dict.TryGetValue(key, out existing);
                        // An earlier array with the same costs replaces this slot's array, so all
                        // matching slots across all patterns share one array object.
                        if ((existing != null)) {
                            pattern.Slots[slot] = existing.Items;
                        } else {
                            // At most 100 distinct cost sets are registered; later sets can still
                            // match one of those 100, but they are never added themselves.
                            if ((dict.Count < 100)) {
                                dict.Add(key, key);
                            }
                        }
                    }
                }
            }
            // Replaces the input list with an empty one, so each group is consumed by one build,
            // and a second call without new groups yields no patterns.
            this.Groups = new System.Collections.Generic.List<ConstraintModel.ConstraintGroup>(0);
        }

        /// <summary>
        /// Shift inputs use the task Index and Day inputs the task-group Index as their id; any other
        /// group kind uses 0. A pattern is reused when id, kind, scope, key and filter all match.
        /// </summary>
        private PatternGroup GetOrCreatePattern(ConstraintInput input, PatternIndex index)
        {
            int id = 0;
            if ((input.TaskKind == PatternGroup.GroupKind.Shift)) {
                id = this.schedule.FindTask(input.TaskId).Index;
            } else if ((input.TaskKind == PatternGroup.GroupKind.Day)) {
                id = this.schedule.FindTaskGroup(input.TaskId).Index;
            }
            PatternGroup existing = index.Find(input, id);
            if ((existing != null)) {
                return existing;
            }
            // input.Id becomes the group's Filter; Key and Scope are then copied from Skill and
            // SkillScope, which are the fields Find matches on.
            PatternGroup created = new PatternGroup(this.schedule, input.TaskKind, id, input.Id);
            created.Key = input.Skill;
            created.Scope = input.SkillScope;
            ConstraintModel.ArrayHelper.Append<PatternGroup>(ref this.Patterns, created);
            // Registering under the same id lets later inputs with the same kind, scope, key and
            // filter find this group instead of creating another.
            index.Add(created, id);
            return created;
        }

        /// <summary>
        /// Two-level lookup, by id and then by group kind, ending in a list that is scanned
        /// linearly for scope, key and filter; a miss at either level returns null.
        /// </summary>
        private class PatternIndex
        {
            private System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<Scheduling.PatternGroup.GroupKind, System.Collections.Generic.List<Scheduling.PatternGroup>>> byId = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<Scheduling.PatternGroup.GroupKind, System.Collections.Generic.List<Scheduling.PatternGroup>>>();

            internal Scheduling.PatternGroup Find(Scheduling.ConstraintInput input, int id)
            {
                System.Collections.Generic.Dictionary<Scheduling.PatternGroup.GroupKind, System.Collections.Generic.List<Scheduling.PatternGroup>> byKind;

                this.byId.TryGetValue(id, out byKind);
                if ((byKind == null)) {
                    return null;
                }
                System.Collections.Generic.List<Scheduling.PatternGroup> list;
                byKind.TryGetValue(input.TaskKind, out list);
                if ((list == null)) {
                    return null;
                }
                for (int i = 0; (i < list.Count); i++) {
                    Scheduling.PatternGroup group = list[i];
                    // Key is compared with string ==, which is ordinal value equality and treats
                    // two nulls as equal.
                    if (((group.Scope == input.SkillScope) && ((group.Key == input.Skill) && group.MatchesFilter(input.Id)))) {
                        return group;
                    }
                }
                return null;
            }

            internal void Add(Scheduling.PatternGroup value, int id)
            {
                System.Collections.Generic.Dictionary<Scheduling.PatternGroup.GroupKind, System.Collections.Generic.List<Scheduling.PatternGroup>> byKind;

                this.byId.TryGetValue(id, out byKind);
                if ((byKind == null)) {
                    byKind = new System.Collections.Generic.Dictionary<Scheduling.PatternGroup.GroupKind, System.Collections.Generic.List<Scheduling.PatternGroup>>();
                    this.byId.Add(id, byKind);
                }
                System.Collections.Generic.List<Scheduling.PatternGroup> list;
                byKind.TryGetValue(value.Kind, out list);
                if ((list == null)) {
                    list = new System.Collections.Generic.List<Scheduling.PatternGroup>();
                    byKind.Add(value.Kind, list);
                }
                list.Add(value);
            }
        }

        /// <summary>
        /// A key over a set of shared weighted costs, independent of their order.
        /// </summary>
        internal class PatternKey
        {
            /// <summary>
            /// Records that Items has already been reordered by hash code; it is set on the first
            /// comparison and never reset.
            /// </summary>
            private bool sorted;

            /// <summary>
            /// This is the slot array itself, not a copy, so sorting it reorders the costs stored
            /// in that pattern slot.
            /// </summary>
            internal Scheduling.WeightedCost[] Items;

            private readonly int hash;

            private void Sort()
            {
                if ((this.sorted)) {
                    return;
                }
                
                // insertion sort
                for (int i = 1; (i < this.Items.Length); i++) {
                    Scheduling.WeightedCost current = this.Items[i];
                    int j = (i - 1);
                        
                    // Insertion sort by each cost's hash code, ascending; the strict comparison
                    // keeps costs with equal hash codes in their existing relative order.
                    while ((j >= 0 && (this.Items[j].GetHashCode() > current.GetHashCode()))) {
                        this.Items[(j + 1)] = this.Items[j];
                        j = (j - 1);
                    }
                    this.Items[(j + 1)] = current;
                }
                this.sorted = true;
            }

            public PatternKey(Scheduling.WeightedCost[] items)
            {
                this.Items = items;
                this.hash = 1;
                
                // hashcode calc.
                for (int i = 0; (i < items.Length); i++) {
                    // One factor per item multiplied together, so the hash is the same in any item
                    // order. int arithmetic wraps on overflow unless checked arithmetic is
                    // enabled, and an empty array gives hash 1.
                    this.hash *= (0x6A09E667 + (2 * items[i].GetHashCode()));
                }
            }

            
            public override int GetHashCode()
            {
                return hash;
            }

            /// <summary>
            /// Requires equal lengths, then sorts both arrays by hash code and compares them
            /// element by element with !=. WeightedCost does not overload that operator, so this is
            /// a reference comparison, which works because Build stores one shared instance per
            /// distinct cost. Comparing reorders both arrays as a side effect.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (((obj == null) || (GetType() != obj.GetType()))) {
                    return false;
                }
                Scheduling.PatternBuilder.PatternKey other = (PatternBuilder.PatternKey)obj;

                if ((other.Items.Length != this.Items.Length)) {
                    return false;
                }

                other.Sort();
                Sort();
                
                for (int i = 0; (i < this.Items.Length); i++) {
                    if ((other.Items[i] != this.Items[i])) {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Changes weights in place on every shared cost. Costs whose objective is Min take
        /// newMinWeight when changeMinObj is true, and all others take newMaxWeight when
        /// changeMaxObj is true; a false flag leaves that side unchanged. Example: changeMinObj
        /// true with 5 and changeMaxObj false sets every Min cost's weight to 5 and leaves the rest
        /// as they are.
        /// </summary>
        internal void ApplyWeights(bool changeMinObj, double newMinWeight, bool changeMaxObj, double newMaxWeight)
        {
            // The snapshot is taken on the first call only, so later calls and RestoreWeights work
            // from the original weights. Costs added to the dictionary after that call are not in
            // the snapshot and are never changed here.
            if ((this.weightsSaved == false)) {
                this.savedWeights = new System.Collections.Generic.List<System.ValueTuple<WeightedCost, double>>(this.costs.Count);
                foreach (System.Collections.Generic.KeyValuePair<Scheduling.WeightedCost, Scheduling.WeightedCost> kvp in this.costs) {
                    this.savedWeights.Add(new System.ValueTuple<WeightedCost, double>(kvp.Key, kvp.Key.Weight));
                }
                this.weightsSaved = true;
            }
            foreach (System.ValueTuple<WeightedCost, double> saved in this.savedWeights) {
                Scheduling.WeightedCost item = saved.Item1;
                if ((item.Objective == Scheduling.LimitKind.Min)) {
                    if ((changeMinObj == true)) {
                        item.Weight = newMinWeight;
                    }
                } else {
                    if ((changeMaxObj == true)) {
                        item.Weight = newMaxWeight;
                    }
                }
            }
        }

        /// <summary>
        /// Puts back the weights captured by the first ApplyWeights call. savedWeights is null
        /// before that call, so ApplyWeights must run first. weightsSaved is not reset, so
        /// ApplyWeights can be called again after a restore and reuses the same snapshot.
        /// </summary>
        internal void RestoreWeights()
        {
            foreach (System.ValueTuple<WeightedCost, double> saved in this.savedWeights) {
                Scheduling.WeightedCost item = saved.Item1;
                double weight = saved.Item2;
                item.Weight = weight;
            }
        }
    }

    /// <summary>
    /// Holds the offset, dates and slot range of a period.
    /// </summary>
    internal class PeriodWindow
    {
        private int offset;

        internal int Offset()
        {
            return this.offset;
        }

        private System.DateTime endDate;

        internal System.DateTime EndDate()
        {
            return this.endDate;
        }

        private System.DateTime startDate;

        internal System.DateTime StartDate()
        {
            return this.startDate;
        }

        private int length;

        internal int Length()
        {
            return this.length;
        }

        /// <summary>
        /// StartIndex, Lead and Trail are not set by the constructor and stay 0 until assigned.
        /// </summary>
        internal int StartIndex;

        internal int Lead;

        internal int Trail;

        /// <summary>
        /// Gets the index of the last slot of this period.
        /// </summary>
        internal int EndIndex()
        {
            // Inclusive last slot: StartIndex 14 with length 7 gives 20, and a length of 0 gives
            // StartIndex - 1, an empty range.
            return ((this.StartIndex + this.length) - 1);
        }

        /// <summary>
        /// Initializes a new instance of the PeriodWindow class.
        /// </summary>
        internal PeriodWindow(int offset, System.DateTime startDate, System.DateTime endDate, int length)
        {
            this.offset = offset;
            this.startDate = startDate;
            this.endDate = endDate;
            this.length = length;
        }
    }
}
namespace Scheduling
{
    /// <summary>
    /// A priced soft-constraint term made of a value, a penalty function, a weight, an objective
    /// and a name. Instances compare by value through Equals and GetHashCode, which lets
    /// PatternBuilder keep one shared instance per distinct cost.
    /// </summary>
    internal class WeightedCost
    {
        private int hash;

        /// <summary>
        /// Gets the cost of the given number according to the penalty function and weight.
        /// </summary>
        internal double Cost(double number)
        {
            // Linear multiplies the number by Weight, Quadratic squares the number first, and
            // Constant ignores the number; any other function value costs 0. Example with Weight 2
            // and number 3: Linear gives 6, Quadratic 18 and Constant 2.
            switch (Function) {
                case Scheduling.PenaltyFunction.Linear:
                    return (number * this.Weight);
                case Scheduling.PenaltyFunction.Quadratic:
                    return (number * number * this.Weight);
                case Scheduling.PenaltyFunction.Constant:
                    return this.Weight;
            }
            return 0;
        }

        internal double Weight = 1000d;

        internal WeightedCost(double value, PenaltyFunction function, double weight, Scheduling.LimitKind objective, string name)
        {
            Value = value;
            Name = name;
            Function = function;
            Weight = weight;
            Objective = objective;
            // The hash is computed once here with the 17/23 multiply-and-add scheme from the field
            // values at construction; assigning a field later does not change it.
            hash = 17;
            this.hash = ((this.hash * 23) + Value.GetHashCode());
            this.hash = ((this.hash * 23) + Objective.GetHashCode());
            // The hash includes Weight, Value and Name, matching SameAs, so costs that differ
            // only in Name count as different costs.
            this.hash = ((this.hash * 23) + Weight.GetHashCode());
            this.hash = ((this.hash * 23) + Function.GetHashCode());
            this.hash = ((this.hash * 23) + (Name == null ? 0 : Name.GetHashCode()));
        }

        internal Scheduling.PenaltyFunction Function;

        internal Scheduling.LimitKind Objective;

        internal string Name;

        internal double Value;

        public override int GetHashCode()
        {
            return this.hash;
        }

        public override bool Equals(object obj)
        {

            // Reference equality short-circuits, and an object of any other runtime type, a
            // subclass included, is never equal; otherwise SameAs decides.
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return SameAs((WeightedCost)obj);
        }

        internal bool SameAs(WeightedCost other)
        {
            if ((other == null)) {
                return false;
            }

            // Doubles are compared exactly with !=, with no tolerance, unlike
            // ConstraintRule.SameAs; Name uses string !=, an ordinal value comparison under which
            // two nulls match.
            if ((this.Value != other.Value)) {
                return false;
            }

            if ((this.Weight != other.Weight)) {
                return false;
            }

            if ((this.Function != other.Function)) {
                return false;
            }

            if ((this.Objective != other.Objective)) {
                return false;
            }

            if ((this.Name != other.Name)) {
                return false;
            }

            return true;
        }
    }
}
