/*
 * Dependency record for one task, holding the task ids and the minutes and slots needed before and
 * after it, with weight and label inherited from WeightedCost.
 */
using ConstraintModel;

namespace Scheduling
{
    internal class TaskLink : ConstraintModel.WeightedCost
    {
        internal Task2 Task;

        internal string TaskIdBefore;

        internal string TaskIdAfter;

        internal double MinutesBefore;

        internal double MinutesAfter;

        internal int SlotsBefore;

        internal int SlotsAfter;

        /// <summary>
        /// Constructor.
        /// </summary>
        internal TaskLink(Task2 task, string taskIdBefore, string taskIdAfter, double weight, double minutesBefore, double minutesAfter, string label, int slotsBefore, int slotsAfter)
        {
            // Kind is Constant, so ApplyWeight returns Weight whatever value it is given.
            this.Kind = PenaltyFunction.Constant;

            this.Task = task;
            this.Weight = weight;
            this.Label = label;
            this.TaskIdBefore = taskIdBefore;
            this.TaskIdAfter = taskIdAfter;
            this.MinutesBefore = minutesBefore;
            this.MinutesAfter = minutesAfter;
            this.SlotsBefore = slotsBefore;
            this.SlotsAfter = slotsAfter;
        }
    }
}
