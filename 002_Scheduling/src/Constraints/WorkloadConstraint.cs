/*
 * Scores soft limits on how much an employee works over ranges of days. WorkloadTracker groups the
 * rules into periods; ComputeCostRangeLimited recomputes only the days in the requested range,
 * swapping each day's cached contribution in the period total, then charges every rule of the
 * period whose Max or Min limit the total breaks. Periods outside the range reuse their cached
 * excess. RenderHtml reads the cached totals, which are current only after a cost pass with update
 * set; GetResult runs one first through ComputeCost.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ConstraintModel;

namespace Constraints {
	/// <summary>
	/// Defines some constraints on the allowed work time
	/// for an employee
	/// </summary>
	internal class WorkloadConstraint : Scheduling.ConstraintCostBase {
		private Scheduling.Schedule schedule;

		internal WorkloadRule[] Rules = new WorkloadRule[0];


		[System.Runtime.CompilerServices.SpecialName]
		internal override string Key {
			get { return "Workload"; }
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal override string Name {
			get { return "Workload"; }
		}


		internal WorkloadConstraint(Scheduling.Schedule schedule) {
			this.schedule = schedule;
		}

		internal void Reset() {
		}

		/// <summary>
		/// Only linear, quadratic and constant rules pass their weight to UpdateWeightRange.
		/// </summary>
		internal void AddRule(WorkloadRule rule) {
			if (rule.Kind == Scheduling.PenaltyFunction.Linear || rule.Kind == Scheduling.PenaltyFunction.Quadratic || rule.Kind == Scheduling.PenaltyFunction.Constant) {
				this.schedule.UpdateWeightRange(rule.Weight);
			}
			// Grows the rule array by one per call.
			Array.Resize<WorkloadRule>(ref this.Rules, this.Rules.Length + 1);
			this.Rules[this.Rules.Length - 1] = rule;
		}

		internal override string RenderHtml(Scheduling.EvaluationContext context) {
			// No rules gives an empty string instead of an empty table.
			if (Rules.Length == 0) {
				return "";
			}

			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">");
			stringBuilder.Append("<tr class=\"cnstHdr\">");
			stringBuilder.Append("<td class=\"cnstHdrCell\">Satisfied</td>");
			stringBuilder.Append("<td class=\"cnstHdrCell\">Workload</td>");
			stringBuilder.Append("<td class=\"cnstHdrCell\">Units</td>");
			stringBuilder.Append("</tr>");
			WorkloadTracker tracker = context.Workload;
			for (int i = 0; i < tracker.Periods.Length; i++) {
				WorkloadPeriod period = tracker.Periods[i];
				// The cached total from the last cost pass with update set.
				double total = tracker.Totals[i];
				foreach (WorkloadRule rule in period.Rules) {
					stringBuilder.Append("<tr>");
					bool violated = false;
					// Max rules fail when the total exceeds the limit and Min rules when it falls
					// short, each beyond the tolerance.
					if (rule.Comparison == Scheduling.LimitKind.Max) {
						if (Scheduling.Tolerance.IsGreater(total, rule.Limit)) {
							violated = true;
						}
					}
					else if (rule.Comparison == Scheduling.LimitKind.Min && Scheduling.Tolerance.IsLess(total, rule.Limit)) {
						violated = true;
					}
					if (violated) {
						stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstCross\"></span></td>");
					}
					else {
						stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstTick\"></span></td>");
					}
					stringBuilder.Append("<td class=\"ptrnTblCell\">");
					if (!string.IsNullOrEmpty(rule.Label)) {
						stringBuilder.Append("<i>" + rule.Label + "</i><br/>");
					}
					if (rule.Comparison == Scheduling.LimitKind.Max) {
						stringBuilder.Append("Max ");
					}
					else {
						stringBuilder.Append("Min ");
					}
					stringBuilder.Append(Scheduling.Schedule.FormatNumber(rule.Limit) + " [" + DurationFormatter.Format(rule.Limit) + "] workload (units=" + WorkloadRule.GetUnitName(rule.Unit) + ") between ");
					stringBuilder.Append(schedule.GetDayDate(rule.StartDay).ToString("yyyy-MM-dd") + " to " + schedule.GetDayDate(rule.EndDay).ToString("yyyy-MM-dd"));
					stringBuilder.Append("<br/>[Soft constraint, weight=" + Scheduling.Schedule.FormatNumber(rule.Weight) + ", function=" + Scheduling.Schedule.GetCostKindName(rule.Kind) + "].");
					if (rule.EndsByShift) {
						stringBuilder.Append(" [By shift end time].");
					}
					stringBuilder.Append("</td>");
					stringBuilder.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">" + Scheduling.Schedule.FormatNumber(total) + " [" + DurationFormatter.Format(total) + "]</td>");
					stringBuilder.Append("</tr>");
				}
			}
			stringBuilder.Append("</table>");
			return stringBuilder.ToString();
		}

		internal override Scheduling.ConstraintSummary GetResult(Scheduling.EvaluationContext context, bool always) {
			// A full cost pass with update set, so the totals read below are fresh.
			double cost = ComputeCost(context);
			if (!always && Scheduling.Tolerance.AreEqual(cost, 0)) {
				return null;
			}
			List<Scheduling.ConstraintRule> list = new List<Scheduling.ConstraintRule>();
			WorkloadTracker tracker = context.Workload;
			for (int i = 0; i < tracker.Periods.Length; i++) {
				WorkloadPeriod period = tracker.Periods[i];
				double total = tracker.Totals[i];
				foreach (WorkloadRule rule in period.Rules) {
					double penalty = 0;
					bool violated = false;
					if (rule.Comparison == Scheduling.LimitKind.Max) {
						if (Scheduling.Tolerance.IsGreater(total, rule.Limit)) {
							// The penalty weighs the size of the breach: a Max limit of 2400 with
							// a total of 2520 passes 120 to ApplyWeight.
							penalty = rule.ApplyWeight(total - rule.Limit);
							violated = true;
						}
					}
					else if (Scheduling.Tolerance.IsLess(total, rule.Limit)) {
						penalty = rule.ApplyWeight(rule.Limit - total);
						violated = true;
					}
					if (violated) {
						Scheduling.ConstraintRule item = new Scheduling.ConstraintRule();
						item.SetFirstDay(rule.StartDay);
						item.SetLastDay(rule.EndDay);
						item.SetWeight(rule.Weight);
						item.SetWeightFunction(Scheduling.Schedule.GetCostKindName(rule.Kind));
						item.SetLabel((rule.Label == null) ? "" : rule.Label);
						item.SetMinMax(Scheduling.Schedule.GetObjectiveName(rule.Comparison));
						item.SetTargetValue(Scheduling.Schedule.FormatNumber(rule.Limit));
						item.SetSolutionValue(Scheduling.Schedule.FormatNumber(total));
						item.SetTargetUnit(WorkloadRule.GetUnitName(rule.Unit));
						item.SetPenalty(penalty);
						item.SetId(rule.Id);
						list.Add(item);
					}
				}
			}
			// Null when no rule is broken.
			if (list.Count != 0) {
				return new Scheduling.ConstraintSummary(this.Name, cost, list.ToArray());
			}
			return null;
		}

		internal override double ComputeCost(Scheduling.EvaluationContext context) {
			return this.ComputeCostRange(context, 0, context.GetSolution().GetProblem().DayCount - 1, true);
		}

		internal override double ComputeCostRange(Scheduling.EvaluationContext context, int firstDay, int lastDay, bool update) {
			return this.ComputeCostRangeLimited(context, firstDay, lastDay, update, false, 0.0);
		}

		internal override double ComputeCostRangeLimited(Scheduling.EvaluationContext context, int firstDay, int lastDay, bool update, bool limited, double limit) {
			double cost = 0;
			int slotMinutes = context.GetSolution().GetProblem().SlotMinutes;
			WorkloadTracker tracker = context.Workload;
			for (int j = 0; j < tracker.Periods.Length; j++) {
				WorkloadPeriod period = tracker.Periods[j];
				int last = lastDay;
				// A rolling period credits a shift to the day it ends, so a change on lastDay can
				// alter the next day's contribution; the range grows by one day when that day
				// exists.
				if (period.IsRolling) {
					if (last + 1 < context.GetSolution().GetProblem().DayCount) {
						last++;
					}
				}
				// The period is untouched when the range starts after it or lies wholly before it
				// (&& binds tighter than ||); its cached Excess is then added unchanged.
				if (firstDay > period.LastDay || firstDay < period.FirstDay && last < period.FirstDay) {
					cost += tracker.Excess[j];
					// With limited set, the pass returns as soon as the cost reaches limit, giving
					// a partial cost.
					if (limited && Scheduling.Tolerance.IsGreaterOrEqual(cost, limit)) {
						return cost;
					}
				}
				else {
					double total = tracker.Totals[j];
					int k = firstDay;
					// Days before the period jump to its first day, and days after it end the
					// walk.
					while (k <= last) {
						if (k < period.FirstDay) {
							k = period.FirstDay;
							continue;
						}
						if (k > period.LastDay) {
							break;
						}
						// Contributions are indexed relative to FirstDay, so k - FirstDay runs
						// from 0 to LastDay - FirstDay.
						total -= tracker.Contributions[j][k - period.FirstDay];
						// Example: a total of 480 with a cached day contribution of 120 and a new
						// workload of 90 becomes 480 - 120 + 90 = 450.
						double value = this.DayWorkload(context, slotMinutes, period, k);
						// Negative values are not added, so they are stored as a contribution of
						// 0 and the next pass subtracts only what was added.
						if (value > 0) {
							total += value;
						}
						if (update) {
							tracker.Contributions[j][k - period.FirstDay] = value > 0 ? value : 0;
						}
						k++;
					}
					// Excess is cleared here and rebuilt from the rules below; without update the
					// stored state is left as it was.
					if (update) {
						tracker.Excess[j] = 0;
						tracker.Totals[j] = total;
					}
					for (int l = 0; l < period.Rules.Length; l++) {
						double penalty = 0;
						WorkloadRule rule = period.Rules[l];
						bool violated = false;
						if (rule.Comparison == Scheduling.LimitKind.Max) {
							if (Scheduling.Tolerance.IsGreater(total, rule.Limit)) {
								penalty = rule.ApplyWeight(total - rule.Limit);
								violated = true;
							}
						}
						else if (Scheduling.Tolerance.IsLess(total, rule.Limit)) {
							penalty = rule.ApplyWeight(rule.Limit - total);
							violated = true;
						}
						// Only a penalty above the tolerance counts toward cost and Excess.
						if (violated && Scheduling.Tolerance.IsGreater(penalty, 0)) {
							if (update) {
								tracker.Excess[j] += penalty;
							}
							cost += penalty;
							if (limited && Scheduling.Tolerance.IsGreaterOrEqual(cost, limit)) {
								return cost;
							}
						}
					}
				}
			}
			return cost;
		}

		/// <summary>
		/// Returns minutes worked, or shift length in minutes, for one day. A rolling period
		/// credits a shift to the day of its end slot: day k adds the previous day's shift and its
		/// own shift when each ends on k, so an overnight shift counts on the next day. A
		/// non-rolling period takes the day's own shift. No shift gives 0.
		/// </summary>
		private double DayWorkload(Scheduling.EvaluationContext context, int slotMinutes, WorkloadPeriod period, int day) {
			double value = 0;
			if (period.IsRolling) {
				if (day > 0) {
					Scheduling.Sequence previous = context.Shifts[day - 1];
					if (previous != null && context.GetSolution().GetProblem().DayOfSlot(previous.End()) == day) {
						if (period.Unit == WorkloadRule.WorkloadUnit.WorkTime) {
							value = previous.ComputeValue(slotMinutes, context.Employee);
						}
						else if (period.Unit == WorkloadRule.WorkloadUnit.ShiftLength) {
							value = previous.Length() * slotMinutes;
						}
					}
				}
				Scheduling.Sequence current = context.Shifts[day];
				if (current != null && context.GetSolution().GetProblem().DayOfSlot(current.End()) == day) {
					if (period.Unit == WorkloadRule.WorkloadUnit.WorkTime) {
						value += current.ComputeValue(slotMinutes, context.Employee);
					}
					else if (period.Unit == WorkloadRule.WorkloadUnit.ShiftLength) {
						value += current.Length() * slotMinutes;
					}
				}
				return value;
			}
			Scheduling.Sequence sequence = context.Shifts[day];
			if (sequence != null) {
				if (period.Unit == WorkloadRule.WorkloadUnit.WorkTime) {
					value = sequence.ComputeValue(slotMinutes, context.Employee);
				}
				else if (period.Unit == WorkloadRule.WorkloadUnit.ShiftLength) {
					value = sequence.Length() * slotMinutes;
				}
			}
			return value;
		}

		/// <summary>
		/// Groups the rules that share the same days, unit and rolling flag. FirstDay and LastDay
		/// hold the rule's day bounds.
		/// </summary>
		internal class WorkloadPeriod
		{
			readonly internal int FirstDay;
			readonly internal int LastDay;
			readonly internal WorkloadRule.WorkloadUnit Unit;
			readonly internal bool IsRolling;
			/// <summary>
			/// Every rule here is costed against the same period total.
			/// </summary>
			internal WorkloadRule[] Rules;



			internal WorkloadPeriod(int firstSlot, int lastSlot, WorkloadRule.WorkloadUnit unit, int index, bool isRolling) {
				this.FirstDay = firstSlot;
				this.LastDay = lastSlot;
				this.Unit = unit;
				this.IsRolling = isRolling;
				this.Rules = new WorkloadRule[0];
			}

			internal void AddRule(WorkloadRule rule) {
				ArrayHelper.Append<WorkloadRule>(ref this.Rules, rule);
			}
		}
	}
}
