/*
 * Two small value types used as keys. DaySlot identifies a day's shift pattern by a single index.
 * IntSet is an unordered set of ints whose hash is the XOR of per-value seeds from
 * Schedule.RandomSeeds, so the hash does not depend on item order. Both use their own equality for
 * hashing, and each has a shared Empty instance.
 */
using Constraints;
using System;
using System.Collections.Generic;

namespace Scheduling
{
    class DaySlot
    {
        /// <summary>
        /// An int flag rather than a bool: 1 when an index was given, 0 for the empty slot.
        /// </summary>
        internal readonly int IsSet;
        internal readonly int Index;
        internal DaySlot(int index)
        {
            this.IsSet = 1;
            this.Index = index;
        }
        /// <summary>
        /// Only the first element of the list is kept. An empty list gives the unset slot, with
        /// Index -1 and IsSet 0.
        /// </summary>
        internal DaySlot(List<int> indexes)
        {
            if (indexes.Count == 0)
            {
                this.IsSet = 0;
                this.Index = -1;
            }
            else
            {
                this.IsSet = 1;
                this.Index = indexes[0];
            }
        }
        /// <summary>
        /// Hash and equality both use Index alone, so IsSet plays no part in comparisons.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Index;
        }
        /// <summary>
        /// The cast assumes obj is a non-null DaySlot; any other argument throws instead of
        /// returning false.
        /// </summary>
        public override bool Equals(object obj)
        {
            DaySlot other = (DaySlot)obj;
            return this.Index == other.Index;
        }

        internal static bool SameIndex(DaySlot first, DaySlot second)
        {
            return first.Index == second.Index;
        }
        internal bool Matches(int index)
        {
            return this.Index == index;
        }
        /// <summary>
        /// Shared unset instance with Index -1. Sequence.Create uses it as the placeholder before
        /// the real pattern is matched.
        /// </summary>
        internal static DaySlot Empty = new DaySlot(new List<int>(0));
    }

    class IntSet
    {
        /// <summary>
        /// Holds the caller's list itself, not a copy. The hash is computed once in the
        /// constructor, so changing the list afterwards makes the hash disagree with the contents.
        /// </summary>
        private readonly List<int> items;
        private int hash;
        
        public int Count()
        {
            return this.items.Count;
        }
        public int this[int index]
        {
            get
            {
                return this.items[index];
            }
        }
        internal IntSet(int value)
            : this(new List<int>(1) { value })
        { }
        /// <summary>
        /// Each value must be a valid index into Schedule.RandomSeeds. Because XOR is
        /// order-independent, {2, 5} and {5, 2} get the same hash.
        /// </summary>
        internal IntSet(List<int> values)
        {
            items = values;
            for (int i = 0; i < values.Count; i++)
            {
                hash = hash ^ Schedule.RandomSeeds[values[i]];
            }
        }
        public override int GetHashCode()
        {
            return this.hash;
        }
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }
            return this.HasSameItems((IntSet)obj);
        }
        /// <summary>
        /// Order-insensitive check. Counts must match, and then every item of other is searched for
        /// linearly among this set's items.
        /// </summary>
        private bool HasSameItems(IntSet other)
        {
            if (other.Count() != items.Count)
            {
                return false;
            }
            for (int i = 0; i < other.Count(); i++)
            {
                int value = other[i];
                bool found = false;
                for (int j = 0; j < items.Count; j++)
                {
                    if (items[j] == value)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The hash comparison is a cheap early reject. The item-by-item check runs only when the
        /// two hashes agree.
        /// </summary>
        internal static bool Equal(IntSet first, IntSet second)
        {
            if (first.GetHashCode() != second.GetHashCode())
            {
                return false;
            }
            return first.HasSameItems(second);
        }
        internal bool Contains(int value)
        {
            return items.Contains(value);
        }
        internal static IntSet Empty = new IntSet(new List<int>(0));
    }
}
