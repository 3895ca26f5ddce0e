/*
 * Base for every constraint: each one supplies a Name, a Key and HTML rendered from an
 * EvaluationContext.
 */
using Scheduling;

namespace ConstraintModel
{
    internal abstract class ConstraintBase
    {
        internal abstract string Name { get; }
        internal abstract string RenderHtml(EvaluationContext context);
        internal abstract string Key { get; }
    }
}
