using ConstraintModel;

namespace Scheduling
{
    internal class TaskLink : ConstraintModel.WeightedCost
    {
        internal Task2 Task;

        internal string StartNote;

        internal string EndNote;

        internal double StartCost;

        internal double EndCost;

        internal int StartOffset;

        internal int EndOffset;

        /// <summary>
        /// Constructor.
        /// </summary>
        internal TaskLink(Task2 x, string s, string p, double t, double r, double o, string q, int n, int l)
        {
            this.Kind = PenaltyFunction.Constant;

            this.Task = x;
            this.Weight = t;
            this.Label = q;
            this.StartNote = s;
            this.EndNote = p;
            this.StartCost = r;
            this.EndCost = o;
            this.StartOffset = n;
            this.EndOffset = l;
        }
    }
}
