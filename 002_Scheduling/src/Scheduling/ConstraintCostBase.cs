/*
 * Extends the constraint base with cost evaluation: the full cost, the cost over a day range with
 * an optional commit, a variant that can stop once a limit is reached, and a result summary.
 */
using System;
using Scheduling;
namespace Scheduling
{
    internal abstract class ConstraintCostBase : ConstraintModel.ConstraintBase
    {
        internal abstract Double ComputeCost(EvaluationContext context);
        internal abstract Double ComputeCostRange(EvaluationContext context, Int32 firstDay, Int32 lastDay, Boolean commit);
        internal abstract Double ComputeCostRangeLimited(EvaluationContext context, Int32 firstDay, Int32 lastDay, Boolean commit, Boolean limited, Double limit);
        internal abstract ConstraintSummary GetResult(EvaluationContext context, Boolean includeAll);
    }
}
