/*
 * One soft limit on an employee's work over a day range, compared as Max or Min against a total
 * measured in ShiftLength or WorkTime units; weight, penalty function and label come from
 * WeightedCost.
 */
using System;
using ConstraintModel;

namespace Constraints {
	/// <summary>
	/// Defines a constraint on the allowed work time for an employee
	/// </summary>
	internal class WorkloadRule : WeightedCost {
		internal int StartDay;
		internal int EndDay;
		internal double Limit;
		internal Scheduling.LimitKind Comparison;
		internal bool EndsByShift;
		internal string Id;
		internal bool IsHard;



		internal static string GetUnitName(WorkloadRule.WorkloadUnit unit) {
			switch (unit) {
			case WorkloadUnit.ShiftLength:
				return "ShiftLength";
			case WorkloadUnit.WorkTime:
				return "WorkTime";
			default:
				// Any other value gives an empty name.
				return "";
			}
		}

		// How this work should be counted.
		internal WorkloadRule.WorkloadUnit Unit = WorkloadRule.WorkloadUnit.WorkTime;


		internal WorkloadRule(int startDay, int endDay) {
			this.StartDay = startDay;
			this.EndDay = endDay;
		}

		/// <summary>
		/// Copies every field set here, including the inherited label, weight and penalty kind.
		/// </summary>
		internal WorkloadRule Clone() {
			return new WorkloadRule(this.StartDay, this.EndDay) {
				Limit = this.Limit,
				Comparison = this.Comparison,
				EndsByShift = this.EndsByShift,
				Unit = this.Unit,
				Label = this.Label,
				Weight = this.Weight,
				Kind = this.Kind,
				IsHard = this.IsHard,
				Id = this.Id
			};
		}



		internal enum WorkloadUnit : int
		{
			ShiftLength,
			WorkTime
		}
	}
}
