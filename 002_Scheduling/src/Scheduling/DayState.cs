/*
 * Per-group working state built from one PatternGroup, copying its kind, key, scope, index and id,
 * with one hour value for every slot of the schedule.
 */
using ConstraintModel;

namespace Scheduling {
	internal class DayState {
		internal readonly int GroupIndex;
		internal readonly int TargetId;

		internal int Index;
		internal double[] Hours;
		internal PatternGroup.GroupKind Kind;
		internal PatternGroup.ScopeMode Scope;
		internal string Label;
		internal PatternGroup[] Groups = new PatternGroup[0];



		internal DayState(Schedule schedule, PatternGroup group, int index) {
			this.Kind = group.Kind;
			this.Label = group.Key;
			this.Scope = group.Scope;
			this.GroupIndex = group.Index;
			this.TargetId = group.Id;
			this.Index = index;
			this.Hours = new double[schedule.SlotCount];
		}

		internal void AddGroup(PatternGroup group) {
			// Grows the group array by one per call.
			ArrayHelper.Append<PatternGroup>(ref this.Groups, group);
		}
	}
}
