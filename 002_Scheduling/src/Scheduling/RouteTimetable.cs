using System;
using System.Text;

namespace Scheduling
{
    public class RouteTimetable
    {
        private int offset;
        private EvaluationContext context;
        private Sequence forwardSequence;
        private EvaluationContext returnContext;
        private Sequence returnSequence;

        internal RouteTimetable(int offset, EvaluationContext context, Sequence forwardSequence, EvaluationContext returnContext, Sequence returnSequence)
        {
            this.offset = offset;
            this.context = context;
            this.forwardSequence = forwardSequence;
            this.returnContext = returnContext;
            this.returnSequence = returnSequence;
        }

        // True when there is a forward sequence.
        public bool HasForward()
        {
            return forwardSequence != null;
        }

        // True when there is a return sequence.
        public bool HasReturn()
        {
            return returnSequence != null;
        }

        // The Id of the employee of the forward context.
        public string EmployeeId()
        {
            // The return context is not used here.
            return context.Employee.Id;
        }

        // The date of the day this timetable was built for.
        public DateTime ServiceDate()
        {
            // The date is looked up by the day offset this timetable was built with.
            return context.GetSolution().GetProblem().GetDayDate(offset);
        }

        // The day index this timetable was built with.
        public int Offset()
        {
            return offset;
        }

        // The forward sequence as text; empty when there is none.
        public string ForwardSchedule()
        {
            return FormatSequence(forwardSequence);
        }

        // The return sequence as text; empty when there is none.
        public string ReturnSchedule()
        {
            return FormatSequence(returnSequence);
        }

        // One "HH:mm,task id,<minutes>m" entry per assignment, "|" between assignments and a tab
        // between blocks.
        private string FormatSequence(Sequence sequence)
        {
            if (sequence == null)
            {
                return string.Empty;
            }
            // Both the slot times and the slot length come from this one schedule, so the printed
            // times and minutes use the same slot grid.
            Schedule schedule = context.GetSolution().GetProblem();
            StringBuilder builder = new StringBuilder();
            for (int segmentIndex = 0; segmentIndex < sequence.Segments.Count; segmentIndex++)
            {
                Block block = sequence.Segments[segmentIndex];
                if (segmentIndex > 0)
                {
                    builder.Append("\t");
                }
                // The time runs on from the block's start slot. Each assignment starts where the
                // previous one ended.
                int slot = block.Start;
                for (int assignmentIndex = 0; assignmentIndex < block.Assignments.Count; assignmentIndex++)
                {
                    Assignment assignment = block.Assignments[assignmentIndex];
                    string time = schedule.GetSlotTime(slot).ToString("HH:mm");
                    if (assignmentIndex > 0)
                    {
                        builder.Append("|");
                    }
                    // Minutes are slot counts times SlotMinutes. For example, WK 2 with 15-minute
                    // slots prints "30m".
                    builder.Append(time + "," + schedule.GetTask(assignment.TaskIndex).Id + "," + (assignment.Length * schedule.SlotMinutes).ToString() + "m");
                    // For example, a block at slot 4 with WK 2 puts the next assignment at slot 6.
                    slot += assignment.Length;
                }
            }
            return builder.ToString();
        }
    }
}
