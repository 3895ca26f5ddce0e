namespace ConstraintModel {
	/// <summary>
	/// GapBefore holds the gap in slots before this part.
	/// </summary>
	internal class ShiftAssignment {
		internal int Start;
		internal int Duration;
		internal int GapBefore;



		internal ShiftAssignment(int start, int duration, int slotIndex) {
			this.Start = start;
			this.Duration = duration;
			this.GapBefore = slotIndex;
		}
	}
}
