namespace Scheduling {
	/// <summary>
	/// Holds the cost, penalty and count for one constraint source.
	/// </summary>
	internal class Evaluation {
		internal double Cost;
		internal double Penalty;
		internal int Count;
		internal Constraints.IndexSpanConstraint Source;



		internal Evaluation(Constraints.IndexSpanConstraint source) {
			this.Source = source;
		}
	}
}
