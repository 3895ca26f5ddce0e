using ConstraintModel;
using Scheduling;

namespace Constraints {
    /// <summary>
    /// A negative day marks a default that applies to days without their own rule. kind picks
    /// maximum (Max) or minimum (Min) and is separate from Kind, which is the penalty function.
    /// isHard is stored but not read by ShiftLengthConstraint.
    /// </summary>
    class ShiftLengthRule : ConstraintModel.WeightedCost {
        internal double length;
        internal LimitKind kind;
        internal int day;
        internal bool isHard;
        internal ShiftLengthRule(int day, double length, LimitKind kind, double weight, PenaltyFunction function, string label, bool isHard) {
            this.day = day;
            Weight = weight;
            Kind = function;
            this.length = length;
            Label = label;
            this.kind = kind;
            this.isHard = isHard;
        }
    }
}
