/*
 * A named group of distinct shifts. It keeps a readable summary that is rebuilt from the member
 * labels each time a shift is added. Membership can be tested either by shift object or by the
 * shifts' assigned integer ids.
 */
using ConstraintModel;
using NORRELIX.ShiftSolver.Tools;
using System;
using System.Text;

namespace Constraints
{
    class ShiftSet : Scheduling.ValueHolder
    {
        private int id = -1;
        internal override int Value()
        {
            return id;
        }

        internal override void Value(int value)
        {
            id = value;
        }

        /// <summary>
        /// Nothing here changes the summary except AddShift, so it stays "" until the first shift
        /// is added.
        /// </summary>
        internal readonly string Name = "";

        internal Shift[] Shifts = new Shift[0];

        private string summary = "";

        internal ShiftSet(string name)
        {
            Name = name;
        }

        /// <summary>
        /// A duplicate is only logged as a warning and the array is left as it was. Otherwise the
        /// shift is appended and the summary is rebuilt from all labels in insertion order. For
        /// example, labels E and L give "E or L".
        /// </summary>
        internal void AddShift(Shift shift)
        {
            if (ContainsShift(shift))
            {
                ErrorLogger.WriteError("Warning: ShiftSet: '" + Name + "' already contains Shift " + shift.Code + ".");
            }
            else
            {
                ArrayHelper.Append(ref Shifts, shift);
                StringBuilder text = new StringBuilder(Shifts[0].Label);
                for (int i = 1; i < Shifts.Length; i++)
                {
                    text.Append(" or " + Shifts[i].Label); 
                }
                SetSummary(text.ToString());
            }
        }
        internal string Summary()
        {
            return summary;
        }
        private void SetSummary(string value)
        {
            summary = value;
        }

        /// <summary>
        /// Matches on the id from Value(), so shifts that still hold -1 all match a query for -1.
        /// </summary>
        internal bool ContainsValue(int value)
        {
            return Array.Exists(Shifts, (Shift item) => item.Value() == value);
        }
        /// <summary>
        /// Shift and ValueHolder as shown do not override Equals, so this is reference equality:
        /// two Shift objects with the same code count as different.
        /// </summary>
        internal bool ContainsShift(Shift shift)
        {
            return Array.Exists(Shifts, (Shift item) => item.Equals(shift));
        }
    }
}
