using System.Collections.Generic;

namespace ConstraintModel
{
    /// <summary>
    /// The cover inputs that apply to one slot. PatternBuilder.Build folds them into patterns.
    /// </summary>
    internal class ConstraintGroup
    {
        internal readonly int Slot;

        internal readonly List<Scheduling.ConstraintInput> Inputs;

        internal ConstraintGroup(int slot, List<Scheduling.ConstraintInput> inputs)
        {
            this.Slot = slot;
            this.Inputs = inputs;
        }
    }
}
