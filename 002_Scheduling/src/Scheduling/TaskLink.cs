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
        internal TaskLink(Task2 x, string s, string p, double t, double r, double o, string q, int n, int l)
        {
            this.Kind = PenaltyFunction.Constant;

            this.Task = x;
            this.Weight = t;
            this.Label = q;
            this.TaskIdBefore = s;
            this.TaskIdAfter = p;
            this.MinutesBefore = r;
            this.MinutesAfter = o;
            this.SlotsBefore = n;
            this.SlotsAfter = l;
        }
    }
}
