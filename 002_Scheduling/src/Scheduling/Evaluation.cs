namespace Scheduling {
	/// <summary>
	/// Holds the cost, the measured amount and the evaluation stamp for one constraint source.
	/// </summary>
	internal class Evaluation {
		internal double Cost;
		internal double Measured;
		internal int Stamp;
		internal Constraints.IndexSpanConstraint Source;



		internal Evaluation(Constraints.IndexSpanConstraint source) {
			this.Source = source;
		}
	}
}
