/*
 * Holds one flag telling whether a shift may contain more than one task, and renders that setting
 * as a short HTML sentence.
 */
namespace Constraints
{
    using Scheduling;

    class TaskTransfersRule : ConstraintModel.ConstraintBase
    {
        internal override string Key
        {
            get
            {
                return "TaskTransfers";
            }
        }

        internal override string Name
        {
            get
            {
                return "TaskTransfers";
            }
        }

        /// <summary>
        /// The true initializer is always overwritten, because the only constructor sets the flag.
        /// </summary>
        internal bool AllowMultipleTasks = true;

        internal TaskTransfersRule(bool allowMultipleTasks)
        {
            AllowMultipleTasks = allowMultipleTasks;
        }

        internal override string RenderHtml(EvaluationContext context)
        {
            if (!AllowMultipleTasks)
            {
                return "<p style=\"padding-top:2px;\">May not be assigned more than one task during a shift.</p>";
            }
            return "<p style=\"padding-top:2px;\">More than one task during a shift is allowed.</p>";
        }
    }
}
