/*
 * Describes an allowed shift shape made of fixed-length segments separated by gaps, and checks
 * whether a block of assignments matches one. The constructor resolves each segment's gap bounds
 * in minutes, converts them to slot counts and sums them into MinLengthSlots and MaxLengthSlots.
 * CanAssign cuts a block into parts at each run of the break task, filters patterns through Fits
 * (shift time limits and allowed ids), then compares the parts with each pattern's segments in
 * order. CanAssign reads the slot bounds the constructor writes into the segments, so patterns
 * must be fully built before it runs.
 */
using System;
using System.Collections.Generic;

namespace ConstraintModel {
	internal class ShiftPattern {
		readonly internal double MinWork;
		readonly internal double MaxWork;
		internal double Penalty;
		internal int Index;
		internal string Label;
		internal int[] AllowedIds;
		internal readonly ShiftSegment[] Segments;
		internal TimeSpan StartFrom;
		internal TimeSpan StartUntil;
		internal TimeSpan EndFrom;
		internal TimeSpan EndUntil;
		private Scheduling.Schedule schedule;
		private Scheduling.TimeLimits limits;
		internal readonly int MaxLengthSlots;
		internal readonly int MinLengthSlots;



		/// <summary>
		/// Writes the resolved bounds straight into the ShiftSegment objects passed in; a negative
		/// bound means unset and is filled from minWorkBetween or maxWorkBetween.
		/// </summary>
		internal ShiftPattern(Scheduling.Schedule schedule, int index, double penalty, double minWork, double maxWork, double minWorkBetween, double maxWorkBetween, ShiftSegment[] segments, TimeSpan startFrom, TimeSpan startUntil, TimeSpan endFrom, TimeSpan endUntil, int[] allowedIds, string label) {
			this.schedule = schedule;
			this.limits = new Scheduling.TimeLimits(schedule, minWork, maxWork, startFrom, startUntil, endFrom, endUntil);
			this.Index = index;
			this.Penalty = penalty;
			this.MinWork = minWork;
			this.MaxWork = maxWork;
			this.Segments = segments;
			this.StartFrom = startFrom;
			this.StartUntil = startUntil;
			this.EndFrom = endFrom;
			this.EndUntil = endUntil;
			this.AllowedIds = allowedIds;
			this.Label = label;
			// The outer gaps, before the first segment and after the last, have no neighbour, so
			// they can only take the defaults.
			if (this.Segments.Length != 0) {
				ShiftSegment first = this.Segments[0];
				if (first.MinWorkBefore < 0) {
					first.MinWorkBefore = minWorkBetween;
				}
				if (first.MaxWorkBefore < 0) {
					first.MaxWorkBefore = maxWorkBetween;
				}
				ShiftSegment last = this.Segments[this.Segments.Length - 1];
				if (last.MinWorkAfter < 0) {
					last.MinWorkAfter = minWorkBetween;
				}
				if (last.MaxWorkAfter < 0) {
					last.MaxWorkAfter = maxWorkBetween;
				}
			}
			// Adjacent segments share one gap, so previous.After and next.Before are forced equal;
			// when both are set the tighter bound wins, e.g. min bounds 30 and 45 both become 45,
			// max bounds 90 and 60 both become 60.
			for (int i = 1; i < this.Segments.Length; i++) {
				ShiftSegment previous = this.Segments[i - 1];
				ShiftSegment next = this.Segments[i];
				if (previous.MinWorkAfter < 0 && next.MinWorkBefore < 0) {
					previous.MinWorkAfter = (next.MinWorkBefore = minWorkBetween);
				}
				else if (previous.MinWorkAfter < 0) {
					previous.MinWorkAfter = next.MinWorkBefore;
				}
				else if (next.MinWorkBefore < 0) {
					next.MinWorkBefore = previous.MinWorkAfter;
				}
				else {
					previous.MinWorkAfter = (next.MinWorkBefore = Math.Max(previous.MinWorkAfter, next.MinWorkBefore));
				}
				if (previous.MaxWorkAfter < 0 && next.MaxWorkBefore < 0) {
					previous.MaxWorkAfter = (next.MaxWorkBefore = maxWorkBetween);
				}
				else if (previous.MaxWorkAfter < 0) {
					previous.MaxWorkAfter = next.MaxWorkBefore;
				}
				else if (next.MaxWorkBefore < 0) {
					next.MaxWorkBefore = previous.MaxWorkAfter;
				}
				else {
					previous.MaxWorkAfter = (next.MaxWorkBefore = Math.Min(previous.MaxWorkAfter, next.MaxWorkBefore));
				}
			}
			// Min bounds round up and max bounds round down so the slot range stays inside the
			// minute range: with 15-minute slots, 50 minutes gives MinStartSlot 4 and MaxStartSlot
			// 3.
			foreach (ShiftSegment segment in this.Segments) {
				segment.MinStartSlot = (int)Math.Ceiling(segment.MinWorkBefore / schedule.SlotMinutes);
				segment.MaxStartSlot = (int)Math.Floor(segment.MaxWorkBefore / schedule.SlotMinutes);
				segment.MinEndSlot = (int)Math.Ceiling(segment.MinWorkAfter / schedule.SlotMinutes);
				segment.MaxEndSlot = (int)Math.Floor(segment.MaxWorkAfter / schedule.SlotMinutes);
			}
			// Each shared gap is now held once as the earlier segment's end bound, so the first
			// gap plus every segment's slots and following gap counts each gap once: two 2-slot
			// segments with gaps 4, 2 and 3 give 4+2+2+2+3 = 13.
			if (this.Segments.Length != 0) {
				this.MaxLengthSlots = this.Segments[0].MaxStartSlot;
				this.MinLengthSlots = this.Segments[0].MinStartSlot;
				for (int j = 0; j < this.Segments.Length; j++) {
					this.MaxLengthSlots += this.Segments[j].Slots + this.Segments[j].MaxEndSlot;
					this.MinLengthSlots += this.Segments[j].Slots + this.Segments[j].MinEndSlot;
				}
			}
			else {
				this.MinLengthSlots = (int)Math.Ceiling(minWorkBetween / schedule.SlotMinutes);
				this.MaxLengthSlots = (int)Math.Floor(maxWorkBetween / schedule.SlotMinutes);
			}
		}

		/// <summary>
		/// Sums segment lengths and gaps in minutes the same way, returning false when the largest
		/// total is below MaxWork or the smallest above MinWork by more than the tolerance; no
		/// segments gives true.
		/// </summary>
		internal bool IsSatisfied() {
			if (this.Segments == null || this.Segments.Length == 0) {
				return true;
			}
			bool result = true;
			double max = this.Segments[0].MaxWorkBefore;
			double min = this.Segments[0].MinWorkBefore;
			for (int i = 0; i < this.Segments.Length; i++) {
				max += this.Segments[i].Length + this.Segments[i].MaxWorkAfter;
				min += this.Segments[i].Length + this.Segments[i].MinWorkAfter;
			}
			if (Scheduling.Tolerance.IsLess(max, this.MaxWork)) {
				result = false;
			}
			if (Scheduling.Tolerance.IsGreater(min, this.MinWork)) {
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Each run of the break task becomes a part with its start, its length and the gap before
		/// it, which includes padding. A block matches a pattern when the number of parts equals
		/// the number of segments and every part fits its segment, and the trailing gap fits the
		/// end bounds of the last segment.
		/// </summary>
		static internal bool CanAssign(Scheduling.EvaluationContext context, int day, Scheduling.Block block, int breakTask, bool record, bool exact) {
			// Clearing first means every false return leaves block.Pattern null; only a full match
			// sets it.
			if (record) {
				block.Pattern = null;
			}
			Scheduling.BreaksConstraint breaks = context.Employee.GetBreaks();
			// With no break rules, the break task is allowed only if the block does not already hold it.
			if (breaks == null) {
				return !block.ContainsTask(breakTask);
			}
			ShiftPattern[] patterns = breaks.BreaksForDay(day);
			if (patterns == null || patterns.Length == 0) {
				return !block.ContainsTask(breakTask);
			}
			// Padding widens the window on both sides, so pattern limits and gaps are measured
			// over the padded shift.
			int before = 0;
			int after = 0;
			if (context.Employee.HasPadding()) {
				before = context.Employee.PaddingBefore(block, exact);
				after = context.Employee.PaddingAfter(block, exact);
			}
			int start = block.Start - before;
			int length = block.Length + before + after;
			int end = start + length - 1;
			bool matched = false;
			List<ShiftAssignment> parts = new List<ShiftAssignment>(4);
			// Example: Start 10, padding 1 and 1, assignments work 8, break 2, work 6 give start
			// 9, length 18, end 26, one part at slot 17 lasting 2 with gap 9, and a trailing gap
			// of 6 + 1 = 7.
			int slot = start;
			int gap = before;
			foreach (Scheduling.Assignment assignment in block.Assignments) {
				if (assignment.TaskIndex == breakTask) {
					parts.Add(new ShiftAssignment(slot, assignment.Length, gap));
					gap = 0;
				}
				else {
					gap += assignment.Length;
				}
				slot += assignment.Length;
			}
			gap += after;
			Scheduling.DaySlot daySlot = context.GetSolution().GetProblem().MatchShiftPattern(start, length, day);
			// A pattern counts as matched once its limits fit, even if its segments then fail, so
			// a block fitting some pattern's limits but none of its layouts returns false; a
			// pattern with no segments accepts a block with no parts.
			for (int i = 0; i < patterns.Length; i++) {
				ShiftPattern pattern = patterns[i];
				if (pattern.Fits(start, end, length, day, daySlot)) {
					matched = true;
					if (parts.Count == pattern.Segments.Length) {
						bool segmentsMatch = true;
						for (int j = 0; j < parts.Count; j++) {
							ShiftAssignment part = parts[j];
							ShiftSegment segment = pattern.Segments[j];
							// Parts are paired with segments by position: the gap must lie in the
							// slot bounds, the duration must be exact and the start must fall in
							// that day's start range.
							if (part.GapBefore < segment.MinStartSlot || part.GapBefore > segment.MaxStartSlot || part.Duration != segment.Slots || part.Start < segment.EarliestStarts[day] || part.Start > segment.LatestStarts[day]) {
								segmentsMatch = false;
								break;
							}
						}
						if (!segmentsMatch) {
							continue;
						}
						if (pattern.Segments.Length != 0) {
							ShiftSegment lastSegment = pattern.Segments[pattern.Segments.Length - 1];
							if (gap < lastSegment.MinEndSlot || gap > lastSegment.MaxEndSlot) {
								continue;
							}
						}
						if (record) {
							block.Pattern = pattern;
						}
						return true;
					}
				}
			}
			// When no pattern fits the shift bounds, the block still passes if it has no parts of
			// the break task.
			return !matched && parts.Count <= 0;
		}

		/// <summary>
		/// Checks start, end and length against the time limits, then requires the day slot to
		/// match at least one allowed id; an empty id list allows any.
		/// </summary>
		internal bool Fits(int start, int end, int length, int day, Scheduling.DaySlot daySlot) {
			if (!this.limits.Fits(start, end, length, day)) {
				return false;
			}
			if (this.AllowedIds.Length != 0) {
				for (int i = 0; i < this.AllowedIds.Length; i++) {
					if (daySlot.Matches(this.AllowedIds[i])) {
						return true;
					}
				}
				return false;
			}
			return true;
		}
	}
}
