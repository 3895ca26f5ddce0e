namespace Scheduling
{
    /// <summary>
    /// A task group: a named set of tasks that a cover constraint can target as one.
    /// </summary>
    internal class SkillSet
    {
        internal readonly string Id;

        internal int Index = -1;

        internal Task2[] Tasks = new Task2[0];

        internal SkillSet(string id)
        {
            this.Id = id;
        }

        internal void AddTask(Task2 task)
        {
            ConstraintModel.ArrayHelper.Append(ref this.Tasks, task);
        }

        /// <summary>
        /// Whether the task with the given index is a member of the group.
        /// </summary>
        internal bool Contains(int taskIndex)
        {
            for (int i = 0; i < this.Tasks.Length; i++)
            {
                if (this.Tasks[i].Index == taskIndex)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The task names joined for display, for example "Cashier, Stock".
        /// </summary>
        internal string DisplayName()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            for (int i = 0; i < this.Tasks.Length; i++)
            {
                if (i > 0)
                {
                    text.Append(", ");
                }
                text.Append(this.Tasks[i].Name);
            }
            return text.ToString();
        }
    }
}
