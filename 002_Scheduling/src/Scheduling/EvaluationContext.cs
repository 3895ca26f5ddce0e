namespace Scheduling
{
    internal class EvaluationContext
    {
    }
}
