namespace Scheduling
{
    /// <summary>
    /// A task that can be assigned in a shift. Id is the key from the problem file; Index is the
    /// position in the schedule's task array, renumbered when the tasks are sorted.
    /// </summary>
    internal class Task2
    {
        internal readonly string Id;

        internal int Index = -1;

        internal string Name = "";

        internal string Label = "";

        internal string Color = "";

        /// <summary>
        /// Whether the task may be allocated freely. The break task is never auto-allocated.
        /// </summary>
        internal bool AutoAllocate = true;

        internal Task2(string id)
        {
            this.Id = id;
        }
    }
}
