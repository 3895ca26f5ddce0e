/*
 * Holds one value per weighted cost in each slot of a pattern group, mirroring group.Slots; slots
 * with no costs keep a null row.
 */
namespace Scheduling {
	internal class Results {
		internal double[][] Values;
		internal DayState State;



		internal Results(PatternGroup group) {
			WeightedCost[][] slots = group.Slots;
			this.Values = new double[slots.Length][];
			for (int i = 0; i < slots.Length; i++) {
				WeightedCost[] slotCosts = slots[i];
				if (slotCosts != null) {
					this.Values[i] = new double[slotCosts.Length];
				}
			}
		}
	}
}
