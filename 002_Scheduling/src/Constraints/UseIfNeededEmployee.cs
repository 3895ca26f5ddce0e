/*
 * Marks an employee to be used only when breaking the listed sequence constraints improves the
 * solution. It adds no cost of its own: every cost method ends in ComputeCostRangeLimited, which
 * returns 0, and GetResult reports nothing. The list is shown in HTML with each weight, and
 * MaxWeight gives the largest of those weights.
 */
using System.Collections.Generic;
using System.Text;
using ConstraintModel;

namespace Constraints {
	internal class UseIfNeededEmployee : Scheduling.ConstraintCostBase {
		readonly internal List<SequenceConstraint> Constraints = new List<SequenceConstraint>();


		[System.Runtime.CompilerServices.SpecialName]
		internal override string Key {
			get { return "UseIfNeeded"; }
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal override string Name {
			get { return "UseIfNeeded"; }
		}


		internal UseIfNeededEmployee(List<SequenceConstraint> constraints) {
			Constraints = constraints;
		}

		internal override string RenderHtml(Scheduling.EvaluationContext context) {
			// An empty list renders as always using the employee.
			if (Constraints.Count == 0) {
				return "<p style=\"padding-top:2px;\">Always use this employee.</p>";
			}

			StringBuilder sb = new StringBuilder();
			sb.Append("<p style=\"padding-top:2px;\">Only use this employee when breaking the following constraints can improve the solution:<br/>");
			foreach (SequenceConstraint constraint in Constraints) {
				sb.Append(constraint.Description + ". (Weight=" + constraint.Weight.ToString() + ")");
				sb.Append("<br/>");
			}
			sb.Append("</p>");

			return sb.ToString();
		}

		internal override Scheduling.ConstraintSummary GetResult(Scheduling.EvaluationContext context, bool always) {
			return null;
		}

		internal override double ComputeCost(Scheduling.EvaluationContext context) {
			return ComputeCostRange(context, 0, context.GetSolution().GetProblem().DayCount - 1, true);
		}

		internal override double ComputeCostRange(Scheduling.EvaluationContext context, int firstDay, int lastDay, bool update) {
			return ComputeCostRangeLimited(context, firstDay, lastDay, update, false, 0);
		}

		internal override double ComputeCostRangeLimited(Scheduling.EvaluationContext context, int firstDay, int lastDay, bool update, bool limited, double limit) {
			return 0;
		}

		// The largest weight among the constraints
		internal double MaxWeight() {
			// Starts at 0 and replaces only on a weight greater by more than the tolerance, so an
			// empty list or non-positive weights give 0.
			double max = 0;
			foreach (SequenceConstraint constraint in Constraints) {
				if (Scheduling.Tolerance.IsGreater(constraint.Weight, max)) {
					max = constraint.Weight;
				}
			}
			return max;
		}
	}
}
