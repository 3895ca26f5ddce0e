/*
 * Holds groups of tasks an employee may move between within a shift. AreLinked tells whether two
 * task indexes share a group, and IsChainValid applies that to each neighbouring pair of
 * assignments in a block, using the employee's own TaskTransfers rather than this instance.
 */
using System.Collections.Generic;
using System.Text;
using ConstraintModel;

namespace Constraints {
	/// <summary>
	/// Groups of tasks between which an employee may transfer within a shift
	/// </summary>
	internal class TaskTransferConstraint : ConstraintBase {
		internal Scheduling.Task2[][] Transfers;

		[System.Runtime.CompilerServices.SpecialName]
		override internal string Key {
			get { return "ValidTaskTransfers"; }
		}

		[System.Runtime.CompilerServices.SpecialName]
		override internal string Name {
			get { return "ValidTaskTransfers"; }
		}


		internal TaskTransferConstraint(List<List<Scheduling.Task2>> sources) {
			Transfers = new Scheduling.Task2[sources.Count][];
			for (int i = 0; i < sources.Count; i++) {
				Transfers[i] = sources[i].ToArray();
			}
		}

		internal override string RenderHtml(Scheduling.EvaluationContext context) {
			StringBuilder sb = new StringBuilder();
			// Writes one paragraph per group with its task names separated by commas.
			for (int h = 0; h < Transfers.Length; h++) {
				Scheduling.Task2[] array = Transfers[h];
				sb.Append("<p style=\" margin-top: 2px; margin-bottom: 4px;\">[");
				for (int j = 0; j < array.Length; j++) {
					Scheduling.Task2 task = array[j];
					if (j != array.Length - 1)
					{
						sb.Append(task.Name + ", ");
					}
					else
					{
						sb.Append(task.Name);
					}
				}
				sb.Append("]</p>");
			}
			return sb.ToString();
		}

		/// <summary>
		/// With no groups, or the same task twice, any move is allowed; otherwise both indexes must
		/// appear in one group.
		/// </summary>
		internal bool AreLinked(int first, int second) {
			if (Transfers == null || Transfers.Length == 0 || first == second) {
				return true;
			}
			for (int groupIndex = 0; groupIndex < Transfers.Length; groupIndex++) {
				bool hasFirst = false;
				bool hasSecond = false;
				Scheduling.Task2[] array = Transfers[groupIndex];
				foreach (Scheduling.Task2 task in array) {
					int id = task.Index;
					if (id == first) {
						hasFirst = true;
					}
					else if (id == second) {
						hasSecond = true;
					}
				}
				if (hasFirst && hasSecond) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Pairs touching ignoredTask are skipped, not bridged: in work A, ignored, work B neither
		/// pair is checked, so A to B is never tested; blocks with fewer than two assignments pass.
		/// </summary>
		internal bool IsChainValid(Scheduling.Employee employee, Scheduling.Block block, int ignoredTask) {
			for (int position = 1; position < block.Assignments.Count; position++) {
				int current = block.Assignments[position].TaskIndex;
				if (current != ignoredTask) {
					int previous = block.Assignments[position - 1].TaskIndex;
					if (previous != ignoredTask) {
						if (!employee.TaskTransfers.AreLinked(previous, current)) {
							return false;
						}
					}
				}
			}
			return true;
		}
	}
}
