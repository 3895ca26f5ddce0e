using System;

namespace Scheduling
{
    /// <summary>
    /// Pairs a sequence with a flag telling whether it is pinned; both are fixed once constructed.
    /// </summary>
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
    /// Holds a priority level plus an integer rank, so entries that share a level can still be told
    /// apart.
    /// </summary>
    class Priority
    {
        internal Priority.PriorityLevel Level;
        internal int Rank;
        internal Priority(Priority.PriorityLevel level, int rank)
        {
            Level = level;
            Rank = rank;
        }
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
        internal int Start;
        internal int End;
        internal Span(int start, int end)
        {
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// A plain mutable pair of values; it does no equality or hashing of its own.
    /// </summary>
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
