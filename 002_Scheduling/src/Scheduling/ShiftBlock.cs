using System.Collections.Generic;
using ConstraintModel;

namespace Scheduling
{
    /// <summary>
    /// One part of a requested shift, between the "-" gap segments that split it.
    /// </summary>
    internal class ShiftBlock
    {
        internal readonly List<ShiftSegmentRequest> Requests;
        /// <summary>
        /// Slots from the start of the shift to the start of this part.
        /// </summary>
        internal readonly int Offset;
        /// <summary>
        /// Work slots in this part.
        /// </summary>
        internal readonly int Length;

        internal ShiftBlock(List<ShiftSegmentRequest> requests, int offset, int length)
        {
            this.Requests = requests;
            this.Offset = offset;
            this.Length = length;
        }
    }
}
