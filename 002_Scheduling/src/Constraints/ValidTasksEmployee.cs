/*
 * Lists the tasks an employee may be given and renders them as one HTML paragraph; it has no cost
 * logic of its own.
 */
using ConstraintModel;
using System.Text;

namespace Constraints
{
    /// <summary>
    /// A list of tasks (with weight) which can be assigned to an employee.
    /// </summary>
    class ValidTasksEmployee : ConstraintBase
    {
        [System.Runtime.CompilerServices.SpecialName]
        override internal string Key
        {
            get { return "ValidTasks"; }
        }

        [System.Runtime.CompilerServices.SpecialName]
        override internal string Name
        {
            get { return "ValidTasks"; }
        }

        /// <summary>
        /// Each entry pairs a task with its weight and penalty function.
        /// </summary>
        internal TaskAssignment[] ValidTasks;

        internal ValidTasksEmployee(TaskAssignment[] validTasks)
        {
            this.ValidTasks = validTasks;
        }

        internal override string RenderHtml(Scheduling.EvaluationContext context)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<p style=\"padding-top:2px;\">Tasks which can be assigned to this employee:<br/>");
            for (int i = 0; i < ValidTasks.Length; i++)
            {
                TaskAssignment validTask = ValidTasks[i];
                sb.Append(validTask.Task.Name);
                // Weight and function are shown only for a weight above zero by more than the
                // tolerance.
                if (Scheduling.Tolerance.IsGreater(validTask.Weight, 0.0))
                {
                    sb.Append(" [Weight=" + Scheduling.Schedule.FormatNumber(validTask.Weight) + ", function=" + Scheduling.Schedule.GetCostKindName(validTask.Kind) + "].");
                }
                // The line break goes between entries, not after the last.
                if ((i + 1) < ValidTasks.Length)
                {
                    sb.Append("<br/>");
                }
            }
            sb.Append("</p>");
            return sb.ToString();
        }
    }
}
