/*
 * Describes one day-by-day shape that a sequence constraint counts. Each state tests one day, and
 * an item at the same index names the shift or shift set that the test uses. The start type and
 * FirstDay say on which days the shape may begin. SequenceRequests calls Matches so that equal
 * shapes can share matching work, reads States and Items while stepping through the days, and
 * calls ToHtmlRow to build the report table.
 */
using System;
using System.Text;
using Constraints;
using Scheduling;

namespace ConstraintModel
{
    internal class Pattern
    {
        /// <summary>
        /// AnyDay lets the shape start on every day of the window, Weekday on FirstDay and on every
        /// seventh day after it, and SpecificDay on FirstDay alone.
        /// </summary>
        internal enum StartDayType
        {
            AnyDay = 0,
            Weekday = 1,
            SpecificDay = 2
        }

        /// <summary>
        /// Off wants no shift, On wants any shift, and Ignore accepts either. Include and Exclude
        /// test one shift from Items, and AnyOf and NoneOf test a shift set from Items.
        /// </summary>
        internal enum PatternState
        {
            Ignore = 0,
            On = 1,
            Off = 2,
            Include = 3,
            Exclude = 4,
            AnyOf = 5,
            NoneOf = 6
        }

        internal int FirstDay;

        internal PatternState[] States;

        /// <summary>
        /// Runs parallel to States. Include and Exclude need a Shift at the same index, and AnyOf
        /// and NoneOf need a non-empty ShiftSet there; otherwise ToHtmlRow fails on the cast or on
        /// Shifts[0].
        /// </summary>
        internal ValueHolder[] Items;

        internal StartDayType StartType;

        /// <summary>
        /// Names the weekday in the label of Weekday patterns.
        /// </summary>
        internal DayOfWeek WeekStart;

        /// <summary>
        /// Taken from States.Length at construction, so it does not follow a later reassignment of
        /// States.
        /// </summary>
        internal readonly int Length;

        internal Pattern(int firstDay, DayOfWeek weekStart, StartDayType startType, PatternState[] states, ValueHolder[] items)
        {
            FirstDay = firstDay;
            StartType = startType;
            States = states;
            WeekStart = weekStart;
            Items = items;
            Length = states.Length;
        }

        /// <summary>
        /// Array.Clone is shallow, so the copy gets its own arrays but shares the ValueHolder
        /// objects with this pattern.
        /// </summary>
        internal Pattern Copy()
        {
            return new Pattern(FirstDay, WeekStart, StartType, (PatternState[])States.Clone(), (ValueHolder[])Items.Clone());
        }

        /// <summary>
        /// Text for the first column of a report row: empty for AnyDay, the day number for
        /// SpecificDay and the weekday name for Weekday.
        /// </summary>
        internal string StartLabel
        {
            get
            {
                if (StartType == StartDayType.AnyDay)
                {
                    return "";
                }
                if (StartType == StartDayType.SpecificDay)
                {
                    return FirstDay.ToString();
                }
                if (StartType == StartDayType.Weekday)
                {
                    return WeekStart.ToString();
                }
                return "";
            }
        }

        internal string ToHtmlRow(int columns)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (StartType == StartDayType.Weekday)
            {
                // The trailing s makes the weekday name plural, so Monday becomes Mondays.
                stringBuilder.Append("<td class=\"ptrnTblCell\" style=\"text-align: center\">" + StartLabel + "s</td>");
            }
            else if (StartType == StartDayType.SpecificDay)
            {
                stringBuilder.Append("<td class=\"ptrnTblCell\" style=\"text-align: center\">" + StartLabel + "</td>");
            }
            else
            {
                stringBuilder.Append("<td class=\"ptrnTblCell\" style=\"text-align: center\">All</td>");
            }
            for (int j = 0; j < States.Length; j++)
            {
                PatternState state = States[j];
                stringBuilder.Append("<td class=\"ptrnTblCell\" style=\"text-align: center\">");
                if (state == PatternState.Off)
                {
                    stringBuilder.Append("-");
                }
                else if (state == PatternState.Ignore)
                {
                    // Ignore accepts both a day off and a worked day, so the cell shows both.
                    stringBuilder.Append("-<br/>or<br/>On");
                }
                else if (state == PatternState.On)
                {
                    stringBuilder.Append("On");
                }
                else if (state == PatternState.Include)
                {
                    Constraints.Shift shift = (Constraints.Shift)Items[j];
                    stringBuilder.Append(shift.Label);
                }
                else if (state == PatternState.Exclude)
                {
                    Constraints.Shift shift = (Constraints.Shift)Items[j];
                    stringBuilder.Append("<nobr>Not " + shift.Label + "</nobr>");
                }
                else if (state == PatternState.AnyOf)
                {
                    ShiftSet set = (ShiftSet)Items[j];
                    // The first member is written before the loop, so the members are joined by or
                    // on separate lines with no leading or.
                    stringBuilder.Append(set.Shifts[0].Label);
                    for (int k = 1; k < set.Shifts.Length; k++)
                    {
                        stringBuilder.Append(" or<br/>" + set.Shifts[k].Label);
                    }
                }
                else if (state == PatternState.NoneOf)
                {
                    ShiftSet set = (ShiftSet)Items[j];
                    stringBuilder.Append("Not " + set.Shifts[0].Label);
                    for (int l = 1; l < set.Shifts.Length; l++)
                    {
                        stringBuilder.Append(" or<br/>" + set.Shifts[l].Label);
                    }
                }
                stringBuilder.Append("</td>");
            }
            // Pads shorter patterns so that every row fills the columns of the widest pattern.
            // With Length 3 and columns 5, the loop adds two empty cells.
            for (int m = 1; m <= columns - Length; m++)
            {
                stringBuilder.Append("<td class=\"ptrnTblCell\">&nbsp;</td>");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// SequenceRequests.AddNode calls this so that constraints with the same shape on the same
        /// day share one node. Start type and FirstDay are not compared, because that caller only
        /// compares patterns that start on one day.
        /// </summary>
        internal bool Matches(Pattern other)
        {
            if (States.Length != other.States.Length)
            {
                return false;
            }
            for (int i = 0; i < States.Length; i++)
            {
                if (States[i] != other.States[i])
                {
                    return false;
                }
                // A null item here accepts any item in other; a non-null item must pass the !=
                // test against other's item.
                if (Items[i] != null && Items[i] != other.Items[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
