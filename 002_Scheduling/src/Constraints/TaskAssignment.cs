using ConstraintModel;

namespace Constraints {
	/// <summary>
	/// A task with the weight and penalty function used when it is assigned.
	/// </summary>
	internal class TaskAssignment : WeightedCost {
		internal Scheduling.Task2 Task;

		internal TaskAssignment(Scheduling.Task2 task, double weight, Scheduling.PenaltyFunction kind) {
			Weight = weight;
			Kind = kind;
			Task = task;
		}
	}
}
