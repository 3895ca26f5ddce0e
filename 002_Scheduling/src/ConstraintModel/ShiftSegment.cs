/*
 * Represents one fixed-length piece of a shift pattern with per-day start bounds and the work
 * allowed before and after it; ShiftPattern later fills unset gap bounds and their slot forms.
 */
using System;
using System.Text;
using Scheduling;

namespace ConstraintModel {
	internal class ShiftSegment {
		readonly internal int Slots;
		readonly internal double Length;
		readonly internal double Work;
		readonly internal double Spare;
		internal int[] EarliestStarts;
		internal int[] LatestStarts;
		private TimeSpan minStart;
		private TimeSpan maxEnd;
		internal double MinWorkBefore;
		internal double MaxWorkBefore;
		internal double MinWorkAfter;
		internal double MaxWorkAfter;
		internal int MinStartSlot;
		internal int MaxStartSlot;
		internal int MinEndSlot;
		internal int MaxEndSlot;



		internal ShiftSegment(Schedule schedule, double length, double work, TimeSpan minStart, TimeSpan maxEnd, double minWorkBefore, double maxWorkBefore, double minWorkAfter, double maxWorkAfter) {
			this.Work = work;
			this.MinWorkBefore = minWorkBefore;
			this.MaxWorkBefore = maxWorkBefore;
			this.MinWorkAfter = minWorkAfter;
			this.MaxWorkAfter = maxWorkAfter;
			// The length is rounded up to whole slots and Length keeps the rounded value, so 25
			// minutes with 15-minute slots gives Slots 2, Length 30, and Spare is Work minus 30.
			this.Slots = (int)Math.Ceiling(length / schedule.SlotMinutes);
			this.Length = (double)this.Slots * schedule.SlotMinutes;
			this.Spare = this.Work - this.Length;
			this.minStart = minStart;
			this.maxEnd = maxEnd;
			int dayCount = schedule.DayCount;
			this.EarliestStarts = new int[dayCount];
			this.LatestStarts = new int[dayCount];
			TimeSpan earliest = minStart;
			// The latest start is maxEnd minus the rounded length in whole minutes so the segment
			// can still end by maxEnd; both bounds are turned into a slot index for each day.
			TimeSpan latest = maxEnd.Subtract(new TimeSpan(0, (int)Math.Ceiling(this.Length), 0));
			for (int i = 0; i < dayCount; i++) {
				this.EarliestStarts[i] = schedule.GetEndSlot(earliest, i, true);
				this.LatestStarts[i] = schedule.GetStartSlot(latest, i, true);
			}
		}

		override public string ToString() {
			StringBuilder sb = new StringBuilder();
			// Length and Work use the loader culture; Work appears only when it differs from
			// Length beyond the tolerance.
			sb.Append("Length=" + this.Length.ToString("G", ScheduleXmlLoader.Culture) + " mins");
			if (Tolerance.AreNotEqual(this.Work, this.Length)) {
				sb.Append(" (work=" + this.Work.ToString("G", ScheduleXmlLoader.Culture) + " mins)");
			}
			sb.Append(". Min start=" + this.minStart.ToString());
			sb.Append(". Max end=" + this.maxEnd.ToString());
			sb.Append(". Work before: min=" + this.MinWorkBefore.ToString() + ", max=" + this.MaxWorkBefore.ToString());
			sb.Append(". Work after: min=" + this.MinWorkAfter.ToString() + ", max=" + this.MaxWorkAfter.ToString());
			return sb.ToString();
		}
	}
}
