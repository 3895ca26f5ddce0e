/*
 * A named shift whose integer id is given by the ValueHolder setter, with a display label that
 * defaults to the code.
 */
namespace Constraints
{
    class Shift : Scheduling.ValueHolder
    {
        /// <summary>
        /// Stays -1 until Value(int) assigns an id.
        /// </summary>
        private int id = -1;
        internal override int Value()
        {
            return id;
        }

        internal override void Value(int value)
        {
            id = value;
        }

        internal readonly string Code = "";

        internal string Color = "#FFFFFF";

        internal string Label = "";

        internal Shift(string code)
        {
            Code = code;
            Label = code;
        }
    }
}
