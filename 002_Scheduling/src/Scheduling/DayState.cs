using ConstraintModel;

namespace Scheduling {
	internal class DayState {
		internal readonly int MinSlot;
		internal readonly int MaxSlot;

		internal int Offset;
		internal double[] Hours;
		internal PatternGroup.GroupKind Kind;
		internal PatternGroup.ScopeMode Scope;
		internal string Label;
		internal PatternGroup[] Tasks = new PatternGroup[0];



		internal DayState(Schedule schedule, PatternGroup group, int offset) {
			this.Kind = group.Kind;
			this.Label = group.Key;
			this.Scope = group.Scope;
			// MinSlot and MaxSlot are taken from group.Index and group.Id.
			this.MinSlot = group.Index;
			this.MaxSlot = group.Id;
			this.Offset = offset;
			// Hours holds one value per schedule slot.
			this.Hours = new double[schedule.SlotCount];
		}

		internal void AddTask(PatternGroup group) {
			ArrayHelper.Append<PatternGroup>(ref this.Tasks, group);
		}
	}
}
