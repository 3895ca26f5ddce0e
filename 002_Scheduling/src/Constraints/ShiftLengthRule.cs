using ConstraintModel;
using Scheduling;

namespace Constraints {
    /// <summary>
    /// A negative day marks a default that applies to days without their own rule. limit picks
    /// maximum (Max) or minimum (Min); the inherited Kind is the penalty function.
    /// isHard is stored but not read by ShiftLengthConstraint.
    /// </summary>
    class ShiftLengthRule : ConstraintModel.WeightedCost {
        internal double length;
        internal LimitKind limit;
        internal int day;
        internal bool isHard;
        internal ShiftLengthRule(int day, double length, LimitKind limit, double weight, PenaltyFunction function, string label, bool isHard) {
            this.day = day;
            Weight = weight;
            Kind = function;
            this.length = length;
            Label = label;
            this.limit = limit;
            this.isHard = isHard;
        }
    }
}
