namespace Scheduling
{
    /// <summary>
    /// One task held for a number of slots inside a block. A block's assignments lie back to back
    /// from the block start.
    /// </summary>
    internal class Assignment
    {
        internal readonly int TaskIndex;
        /// <summary>
        /// Length in slots. Zero or less marks an inactive entry.
        /// </summary>
        internal readonly int Length;

        internal Assignment(int taskIndex, int length)
        {
            this.TaskIndex = taskIndex;
            this.Length = length;
        }

        /// <summary>
        /// A separate copy, so two rosters never share an assignment.
        /// </summary>
        internal Assignment Clone()
        {
            return new Assignment(this.TaskIndex, this.Length);
        }
    }
}
