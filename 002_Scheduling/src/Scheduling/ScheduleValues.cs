/*
 * Small mutable or read-only data holders used by the scheduling code: a sequence paired with a
 * validity flag, a priority level with its slot, a start and end pair, and a generic two-field
 * pair.
 */
using System;

namespace Scheduling
{
    class ScheduleEntry2
    {
        internal readonly Sequence Sequence;
        internal readonly bool IsValid;
        internal ScheduleEntry2(Sequence sequence, bool isValid)
        {
            Sequence = sequence;
            IsValid = isValid;
        }
    }

    /// <summary>
    /// Where a moment falls on the slot grid: a level plus the slot that goes with it.
    /// </summary>
    class Priority
    {
        internal Priority.PriorityLevel Level;
        internal int Slot;
        internal Priority(Priority.PriorityLevel level, int slot)
        {
            Level = level;
            Slot = slot;
        }
        /// <summary>
        /// No explicit values are given, so the levels are 0 to 4 in declaration order and compare
        /// from Lowest up to Highest.
        /// </summary>
        internal enum PriorityLevel
        {
            Lowest,
            Low,
            Normal,
            High,
            Highest
        }
    }

    class Span
    {
        /// <summary>
        /// Public fields with no check that Start is not after End.
        /// </summary>
        internal int Start;
        internal int End;
        internal Span(int start, int end)
        {
            Start = start;
            End = end;
        }
    }

    class Pair<TFirst, TSecond>
    {
        internal TFirst First;
        internal TSecond Second;
        internal Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }
    }
}
