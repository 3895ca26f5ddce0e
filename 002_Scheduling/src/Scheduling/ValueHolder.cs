/*
 * Abstract pair for reading and assigning an integer id through Value().
 */
namespace Scheduling
{
    abstract class ValueHolder
    {
        internal abstract int Value();

        internal abstract void Value(int value);

        protected ValueHolder()
        {
        }
    }
}
