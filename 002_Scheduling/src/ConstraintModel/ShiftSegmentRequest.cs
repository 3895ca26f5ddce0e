namespace ConstraintModel
{
    /// <summary>
    /// One task segment of a requested shift: the task ID ("-" for a gap that splits the shift),
    /// its length in minutes and how many of those minutes are paid work.
    /// </summary>
    internal class ShiftSegmentRequest
    {
        internal readonly string TaskId;

        private readonly double minutes;

        private readonly double paidMinutes;

        internal ShiftSegmentRequest(string taskId, double minutes, double paidMinutes)
        {
            this.TaskId = taskId;
            this.minutes = minutes;
            this.paidMinutes = paidMinutes;
        }

        internal double Minutes()
        {
            return this.minutes;
        }

        internal double PaidMinutes()
        {
            return this.paidMinutes;
        }
    }
}
