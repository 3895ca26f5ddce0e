namespace Scheduling
{
    internal class Block
    {
    }
}
