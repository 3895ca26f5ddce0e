namespace Scheduling
{
    internal class Assignment
    {
    }
}
