/*
 * A skill that is identified by its code for equality and hashing, but sorted and printed by its
 * display name.
 */
using System;

namespace Scheduling
{
    class Skill : IComparable<Skill>
    {
        internal readonly string Code = "";
        internal string Name = "";
        internal Skill(string code, string name)
        {
            Code = code;
            Name = name;
        }
        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// A null other sorts after this skill. Otherwise the order is the culture-sensitive string
        /// comparison of names, so two skills with different codes and the same name compare as 0.
        /// </summary>
        public int CompareTo(Skill other)
        {
            if (other == null)
            {
                return -1;
            }

            return Name.CompareTo(other.Name);
        }
        /// <summary>
        /// Requires the exact same runtime type, and then compares codes only.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            return ((Skill)obj).Code == Code;
        }
        public override int GetHashCode()
        {
            return Code.GetHashCode();
        }

    }
}
