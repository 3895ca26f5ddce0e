namespace ConstraintModel {
	/// <summary>
	/// SlotIndex holds the gap in slots before this part, not a position.
	/// </summary>
	internal class ShiftAssignment {
		internal int Start;
		internal int Duration;
		internal int SlotIndex;



		internal ShiftAssignment(int start, int duration, int slotIndex) {
			this.Start = start;
			this.Duration = duration;
			this.SlotIndex = slotIndex;
		}
	}
}
