/*
 * Charges a soft penalty for each listed task by the minutes an employee spends on it each day.
 * The constructor groups entries by task index, allowing several per task. ComputeCostRangeLimited
 * sums each task's slots per day, applies every entry's weight, and keeps day and total costs in
 * the context's WeightedValidTaskCosts so a range of days can be re-costed without rescanning the
 * rest. GetResult and RenderHtml report per day and per entry.
 */
using System.Collections.Generic;
using ConstraintModel;
using System.Text;

namespace Constraints {
	/// <summary>
	/// A list of tasks (with weight) which can be assigned to an employee,
	/// evaluated per day.
	/// </summary>
	internal class WeightedValidTasks : Scheduling.ConstraintCostBase {
		private Dictionary<int, TaskAssignment[]> tasks;


		[System.Runtime.CompilerServices.SpecialName]
		internal override string Key {
			get { return "ValidTasksWeighted"; }
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal override string Name {
			get { return "ValidTasksWeighted"; }
		}


		internal WeightedValidTasks(TaskAssignment[] assignments) {
			tasks = new Dictionary<int, TaskAssignment[]>();
			for (int i = 0; i < assignments.Length; i++) {
				TaskAssignment assignment = assignments[i];
				TaskAssignment[] existing;
				// A repeated task index gets its entry appended, so each entry is costed
				// separately: two entries for one task add two penalties.
				if (tasks.TryGetValue(assignment.Task.Index, out existing)) {
					ArrayHelper.Append<TaskAssignment>(ref existing, assignment);
					tasks[assignment.Task.Index] = existing;
					continue;
				}
				tasks.Add(assignment.Task.Index, new TaskAssignment[]
				{
					assignment
				});
			}
		}

		internal override string RenderHtml(Scheduling.EvaluationContext context) {
			Scheduling.Schedule schedule = context.Employee.Schedule;
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" border=\"0\" class=\"cnstTbl\">");
			stringBuilder.Append("<tr class=\"cnstHdr\">");
			stringBuilder.Append("<td class=\"cnstHdrCell\">Satisfied</td>");
			stringBuilder.Append("<td class=\"cnstHdrCell\">Constraint</td>");
			stringBuilder.Append("<td class=\"cnstHdrCell\">Length</td>");
			stringBuilder.Append("</tr>");
			double slotMinutes = context.Employee.Schedule.SlotMinutes;
			// Every entry gets a row for every day; a day with no shift shows length 0 and a tick.
			for (int dayCount = context.Employee.Schedule.DayCount, day = 0; day < dayCount; day++) {
				Scheduling.Sequence sequence = context.Shifts[day];
				foreach (KeyValuePair<int, TaskAssignment[]> current in tasks) {
					foreach (TaskAssignment assignment in current.Value) {
						double length = 0;
						if (sequence != null) {
							length = sequence.SlotsOfTask(assignment.Task.Index) * slotMinutes;
						}
						stringBuilder.Append("<tr>");
						bool exceeded = false;
						// Any time on a listed task beyond the tolerance marks the row with a
						// cross.
						if (Scheduling.Tolerance.IsGreater(length, 0)) {
							exceeded = true;
						}
						if (exceeded) {
							stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstCross\"></span></td>");
						}
						else {
							stringBuilder.Append("<td style=\"text-align : center;\" class=\"ptrnTblCell\"><span class=\"cnstTick\"></span></td>");
						}
						stringBuilder.Append("<td class=\"ptrnTblCell\">");
						stringBuilder.Append("<i>Valid Task : " + assignment.Task.Name + " (Date=" + schedule.GetDayDate(day).ToString("yyyy-MM-dd") + ")</i>");
						stringBuilder.Append(" [Weight=" + Scheduling.Schedule.FormatNumber(assignment.Weight) + ", function=" + Scheduling.Schedule.GetCostKindName(assignment.Kind) + "].");
						stringBuilder.Append("</td>");
						stringBuilder.Append("<td style=\"text-align : right;\" class=\"ptrnTblCell\">" + Scheduling.Schedule.FormatNumber(length) + " [" + DurationFormatter.Format(length) + "]</td>");
						stringBuilder.Append("</tr>");
					}
				}
			}
			stringBuilder.Append("</table>");
			return stringBuilder.ToString();
		}

		internal override Scheduling.ConstraintSummary GetResult(Scheduling.EvaluationContext context, bool always) {
			double cost = ComputeCost(context);
			// ComputeCost also refreshes the cached costs since it passes update as true; with
			// always false a zero cost skips the detail rows.
			if (!always && Scheduling.Tolerance.AreEqual(cost, 0)) {
				return null;
			}
			List<Scheduling.ConstraintRule> list = new List<Scheduling.ConstraintRule>();
			Scheduling.Schedule schedule = context.Employee.Schedule;
			double slotMinutes = schedule.SlotMinutes;
			for (int dayCount = schedule.DayCount, day = 0; day < dayCount; day++) {
				Scheduling.Sequence sequence = context.Shifts[day];
				if (sequence != null) {
					foreach (KeyValuePair<int, TaskAssignment[]> current in tasks) {
						foreach (TaskAssignment assignment in current.Value) {
							double length = sequence.SlotsOfTask(assignment.Task.Index) * slotMinutes;
							// Only a positive time makes a row, with target 0 and a Max objective,
							// so the solution value is the minutes spent on the task.
							if (!Scheduling.Tolerance.IsLessOrEqual(length, 0)) {
								double penalty = assignment.ApplyWeight(length);
								Scheduling.ConstraintRule item = new Scheduling.ConstraintRule();
								// The day index is stored in both the first-day and last-day fields
								// of the row.
								item.SetFirstDay(day);
								item.SetLastDay(day);
								item.SetWeight(assignment.Weight);
								item.SetWeightFunction(Scheduling.Schedule.GetCostKindName(assignment.Kind));
								item.SetLabel((assignment.Label == null) ? "" : assignment.Label);
								item.SetMinMax(Scheduling.Schedule.GetObjectiveName(Scheduling.LimitKind.Max));
								item.SetTargetValue(Scheduling.Schedule.FormatNumber(0.0));
								item.SetSolutionValue(Scheduling.Schedule.FormatNumber(length));
								item.SetTargetUnit(assignment.Task.Name);
								item.SetPenalty(penalty);
								list.Add(item);
							}
						}
					}
				}
			}
			// Returns null when no row was made, even when always is set.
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
			double slotMinutes = context.Employee.Schedule.SlotMinutes;
			CostState costs = context.WeightedValidTaskCosts;
			// Starts from the cached total and adjusts it one day at a time.
			double total = costs.TotalCost;
			Dictionary<int, int> slotsByTask = new Dictionary<int, int>();
			for (int day = firstDay; day <= lastDay; day++) {
				double dayCost = 0;
				Scheduling.Sequence sequence = context.Shifts[day];
				if (sequence != null) {
					for (int k = 0; k < sequence.Segments.Count; k++) {
						Scheduling.Block block = sequence.Segments[k];
						for (int l = 0; l < block.Assignments.Count; l++) {
							Scheduling.Assignment assignment = block.Assignments[l];
							// Zero or negative lengths are skipped; slots are summed per task
							// across all blocks of the day.
							if (assignment.Length > 0) {
								if (slotsByTask.TryGetValue(assignment.TaskIndex, out int slots)) {
									slotsByTask[assignment.TaskIndex] = slots + assignment.Length;
								}
								else {
									slotsByTask.Add(assignment.TaskIndex, assignment.Length);
								}
							}
						}
					}
					// Each entry of the task applies its weight to the task's minutes, e.g. 6
					// slots of 15 minutes give 90.
					foreach (KeyValuePair<int, int> current in slotsByTask) {
						TaskAssignment[] array;
						if (tasks.TryGetValue(current.Key, out array)) {
							for (int m = 0; m < array.Length; m++) {
								dayCost += array[m].ApplyWeight(current.Value * slotMinutes);
							}
						}
					}
					// The dictionary is reused for the next day, so it must be emptied here.
					slotsByTask.Clear();
				}
				// Swaps the cached day cost for the new one, so the total stays consistent without
				// rescanning other days. DayCosts is written only when update is set.
				total -= costs.DayCosts[day] - dayCost;
				if (update) {
					costs.DayCosts[day] = dayCost;
				}
			}
			// Without update the returned total still reflects the new day costs, but nothing is
			// stored.
			if (update) {
				costs.TotalCost = total;
			}
			return total;
		}
	}
}
