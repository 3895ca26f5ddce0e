namespace Scheduling
{
    internal class ShiftBlock
    {
    }
}
