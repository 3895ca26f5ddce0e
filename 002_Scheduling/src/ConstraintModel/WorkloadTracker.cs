/*
 * Holds per-employee running workload state for a set of workload rules. The constructor clones
 * the rules and groups them into periods sharing first day, last day, unit and rolling flag.
 * Excess, Counts, Totals and Contributions are parallel arrays indexed by period position, which
 * WorkloadConstraint reads and updates incrementally. Reset zeros them all without reallocating.
 */
using System;

namespace ConstraintModel {
	internal class WorkloadTracker
	{
		internal int[] Counts;
		internal double[] Totals;
		internal double[][] Contributions;
		internal double[] Excess;
		internal Constraints.WorkloadConstraint.WorkloadPeriod[] Periods;



		internal WorkloadTracker(Constraints.WorkloadRule[] rules) {
			this.Periods = new Constraints.WorkloadConstraint.WorkloadPeriod[0];
			for (int i = 0; i < rules.Length; i++) {
				// Cloning keeps each period's rules apart from the caller's objects.
				Constraints.WorkloadRule rule = rules[i].Clone();
				Constraints.WorkloadConstraint.WorkloadPeriod period = this.FindPeriod(rule.StartDay, rule.EndDay, rule.Unit, rule.EndsByShift);
				if (period == null) {
					// The index passed is the current count, which is the position AddPeriod gives
					// the new period.
					period = new Constraints.WorkloadConstraint.WorkloadPeriod(rule.StartDay, rule.EndDay, rule.Unit, this.Periods.Length, rule.EndsByShift);
					this.AddPeriod(period);
				}
				period.AddRule(rule);
			}
			int periodCount = this.Periods.Length;
			this.Excess = new double[periodCount];
			this.Counts = new int[periodCount];
			this.Totals = new double[periodCount];
			this.Contributions = new double[periodCount][];
			for (int j = 0; j < periodCount; j++) {
				Constraints.WorkloadConstraint.WorkloadPeriod current = this.Periods[j];
				// Each period gets LastDay - FirstDay + 1 entries, for example 7 for days 0 to
				// 6.
				this.Contributions[j] = new double[current.LastDay - current.FirstDay + 1];
			}
		}

		private void AddPeriod(Constraints.WorkloadConstraint.WorkloadPeriod period) {
			// Grows the array by one per call; the state arrays are sized from the final count.
			Array.Resize<Constraints.WorkloadConstraint.WorkloadPeriod>(ref this.Periods, this.Periods.Length + 1);
			this.Periods[this.Periods.Length - 1] = period;
		}

		/// <summary>
		/// Linear search returning null when no period has the same first day, last day, unit and
		/// rolling flag.
		/// </summary>
		private Constraints.WorkloadConstraint.WorkloadPeriod FindPeriod(int firstSlot, int lastSlot, Constraints.WorkloadRule.WorkloadUnit unit, bool isRolling) {
			for (int i = 0; i < this.Periods.Length; i++) {
				Constraints.WorkloadConstraint.WorkloadPeriod period = this.Periods[i];
				if (period.FirstDay == firstSlot && period.LastDay == lastSlot && period.Unit == unit && period.IsRolling == isRolling) {
					return period;
				}
			}
			return null;
		}

		internal void Reset() {
			for (int i = 0; i < this.Excess.Length; i++) {
				this.Excess[i] = 0;
			}
			for (int j = 0; j < this.Counts.Length; j++) {
				this.Counts[j] = 0;
			}
			for (int k = 0; k < this.Totals.Length; k++) {
				this.Totals[k] = 0;
			}
			for (int l = 0; l < this.Contributions.Length; l++) {
				for (int m = 0; m < this.Contributions[l].Length; m++) {
					this.Contributions[l][m] = 0;
				}
			}
		}
	}
}
