using System;
using Scheduling;
namespace Scheduling
{
    /// <summary>
    /// Adds cost evaluation over the whole schedule or over a day range, plus a summary of
    /// violations.
    /// </summary>
    internal abstract class ConstraintCostBase : ConstraintModel.ConstraintBase
    {
        internal abstract Double ComputeCost(EvaluationContext r);
        internal abstract Double ComputeCostRange(EvaluationContext r, Int32 i, Int32 i0, Boolean b);
        /// <summary>
        /// The limited variant can stop early once the running cost reaches the given bound.
        /// </summary>
        internal abstract Double ComputeCostRangeLimited(EvaluationContext b, Int32 t, Int32 t0, Boolean l, Boolean x, Double j);
        internal abstract ConstraintSummary GetResult(EvaluationContext r, Boolean b);
    }
}
