namespace Scheduling
{
    /// <summary>
    /// One Min or Max line of a cover requirement as read from the problem file: the task or task
    /// group it counts, the skill an employee needs to count, the target value and its weight.
    /// </summary>
    internal class ConstraintInput
    {
        /// <summary>
        /// The ID of a task (TaskKind Shift) or of a task group (TaskKind Day).
        /// </summary>
        internal string TaskId;

        internal PatternGroup.GroupKind TaskKind;

        /// <summary>
        /// A skill code (Primary scope), a skill group ID (Secondary scope), or null.
        /// </summary>
        internal string Skill;

        internal PatternGroup.ScopeMode SkillScope;

        internal LimitKind Limit;

        /// <summary>
        /// The cover ID; may be null.
        /// </summary>
        internal string Id;

        internal string Label;

        /// <summary>
        /// The target count.
        /// </summary>
        internal double Value;

        internal PenaltyFunction Kind;

        internal double Weight;

        internal bool Consecutive;

        internal bool ByDate;

        internal bool ByShiftEnd;

        internal ConstraintInput(string taskId, PatternGroup.GroupKind taskKind, string skill, PatternGroup.ScopeMode skillScope, LimitKind limit, string id)
        {
            this.TaskId = taskId;
            this.TaskKind = taskKind;
            this.Skill = skill;
            this.SkillScope = skillScope;
            this.Limit = limit;
            this.Id = id;
        }
    }
}
