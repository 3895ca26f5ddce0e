namespace ConstraintModel
{
    /// <summary>
    /// Grows arrays one item at a time.
    /// </summary>
    internal static class ArrayHelper
    {
        /// <summary>
        /// Puts the item at the end of the array, making it one longer. A null array is treated as
        /// empty.
        /// </summary>
        internal static void Append<T>(ref T[] array, T item)
        {
            if (array == null)
            {
                array = new T[0];
            }
            System.Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = item;
        }

        /// <summary>
        /// Appends the item to the row at the given index, creating the row when it is null.
        /// </summary>
        internal static void Add<T>(T[][] rows, int index, T item)
        {
            Append(ref rows[index], item);
        }
    }
}
