/*
 * Counts, for an employee's plan, how often each sequence constraint's patterns occur, and charges
 * each constraint's penalty on its count. At construction every pattern placement becomes a node
 * filed under its start day, and identical shapes starting on one day are shared by several
 * constraints. Evaluation sweeps the days in order through layers held by the evaluation context.
 * Each layer carries unfinished matches and per-constraint counts from one day to the next, so a
 * range can be re-evaluated from any day by starting at that day's committed layer. GetResult and
 * RenderHtml read the final committed layer.
 */
using System.Collections.Generic;
using NORRELIX.ShiftSolver.Tools;
using System.Text;
using ConstraintModel;
using Scheduling;

namespace Constraints
{
    internal partial class SequenceRequests : ConstraintCostBase
    {
        internal unsafe partial struct CountTable
        {
            /// <summary>
            /// Holds one count per constraint index and is used while there are at most
            /// DenseThreshold constraints. Fixed buffers are not bounds-checked, so indexes must
            /// stay below that size. Assigning the struct copies all 256 counts.
            /// </summary>
            internal fixed int Storage[SequenceLayer.DenseThreshold];

            internal int this[int index]
            {
                get { return Storage[index]; }
                set { Storage[index] = value; }
            }
        }

        /// <summary>
        /// An unfinished match. Pattern is the shape, Depth is the index of the state the next day
        /// must pass, and Indices lists the constraints whose count rises when the shape completes.
        /// </summary>
        internal class SequenceNode
        {
            private Pattern pattern;

            internal int[] Indices;

            private int depth;

            internal Pattern Pattern
            {
                get { return pattern; }
                set { pattern = value; }
            }

            internal int Depth
            {
                get { return depth; }
                set { depth = value; }
            }
        }

        /// <summary>
        /// The state at one day boundary: Nodes[0..NodeCount) are the matches still in progress,
        /// and the counts hold the completed matches per constraint so far.
        /// </summary>
        internal class SequenceLayer
        {
            internal const int DenseThreshold = 256;

            internal SequenceNode[] Nodes;

            internal int NodeCount;

            internal int[] DenseCounts;

            internal CountTable SparseCounts;

            internal SequenceLayer(int nodeCapacity, int sequenceCount)
            {
                Nodes = new SequenceNode[nodeCapacity];
                // With more than DenseThreshold constraints the counts move to a heap array.
                // Otherwise DenseCounts stays null and the fixed table is used; every reader makes
                // this same test.
                if (sequenceCount > DenseThreshold)
                {
                    DenseCounts = new int[sequenceCount];
                }
            }

            internal int GetCount(int index)
            {
                int result;
                if (DenseCounts != null)
                {
                    result = DenseCounts[index];
                }
                else
                {
                    result = SparseCounts[index];
                }
                return result;
            }
        }

        /// <summary>
        /// Non-committing evaluation alternates between two scratch layers, so the layer being
        /// written is never the one being read.
        /// </summary>
        private SequenceLayer scratchLayerA;

        private SequenceLayer scratchLayerB;

        /// <summary>
        /// nodesByDay[d] holds the depth-0 nodes for every placement that begins on day d.
        /// </summary>
        private SequenceNode[][] nodesByDay;

        /// <summary>
        /// Node capacity for each layer, equal to the sum of length − 1 over all patterns. A
        /// pattern's unfinished matches at a day boundary come from at most its length − 1 most
        /// recent start days, so this sum bounds NodeCount.
        /// </summary>
        private int layerCount;

        private bool useFirstScratch = true;

        private SequenceConstraint[] sequences = new SequenceConstraint[0];

        internal override string Name => "Sequences";

        internal override string Key => "Sequences";

        internal int SequenceCount
        {
            get { return sequences.Length; }
        }

        internal int LayerCount
        {
            get { return layerCount; }
            private set { layerCount = value; }
        }

        internal SequenceRequests(Schedule schedule, List<SequenceConstraint> constraints)
        {
            foreach (SequenceConstraint item in constraints)
            {
                ArrayHelper.Append(ref sequences, item);
                // Keeps the schedule's weight range covering every sequence weight.
                schedule.UpdateWeightRange(item.Weight);
            }
            BuildNodes(schedule);
        }

        private void BuildNodes(Schedule schedule)
        {
            int dayCount = schedule.DayCount;
            nodesByDay = new SequenceNode[dayCount][];
            for (int i = 0; i < dayCount; i++)
            {
                nodesByDay[i] = new SequenceNode[0];
            }
            LayerCount = 0;
            for (int j = 0; j < SequenceCount; j++)
            {
                IndexConstraint(j);
            }
            // The scratch layers are sized only after indexing, because LayerCount is known only
            // then.
            scratchLayerA = new SequenceLayer(LayerCount, SequenceCount);
            scratchLayerB = new SequenceLayer(LayerCount, SequenceCount);
        }

        /// <summary>
        /// Follows the same start-day rules as SequenceConstraint.CountOccurrences, but files one
        /// node per placement instead of counting.
        /// </summary>
        private void IndexConstraint(int index)
        {
            SequenceConstraint constraint = sequences[index];
            int first = constraint.WindowStart;
            int last = constraint.WindowEnd;
            for (int j = 0; j < constraint.Patterns.Count; j++)
            {
                Pattern pattern = constraint.Patterns[j];
                int length = pattern.Length;
                LayerCount = LayerCount + (length - 1);
                if (pattern.StartType == Pattern.StartDayType.AnyDay)
                {
                    for (int k = first; k + length - 1 <= last; k++)
                    {
                        AddNode(index, j, k);
                    }
                }
                else if (pattern.StartType == Pattern.StartDayType.Weekday)
                {
                    for (int l = pattern.FirstDay; l + length - 1 <= last; l += 7)
                    {
                        if (l >= first)
                        {
                            AddNode(index, j, l);
                        }
                    }
                }
                else if (pattern.StartType == Pattern.StartDayType.SpecificDay)
                {
                    int start = pattern.FirstDay;
                    if (start >= first && start + length - 1 <= last)
                    {
                        AddNode(index, j, start);
                    }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown StartDayType: " + pattern.StartType.ToString());
                }
            }
        }

        private void AddNode(int index, int patternIndex, int day)
        {
            Pattern pattern = sequences[index].Patterns[patternIndex];
            SequenceNode[] array = nodesByDay[day];
            SequenceNode node = null;
            // Reuses a node that already starts on this day with a matching shape, so one pass
            // over the days serves several constraints. In that case the constraint is only
            // appended to the node's Indices.
            for (int k = 0; k < array.Length; k++)
            {
                if (array[k].Pattern.Matches(pattern))
                {
                    node = array[k];
                    break;
                }
            }
            if (node != null)
            {
                ArrayHelper.Append(ref node.Indices, index);
                return;
            }
            // New nodes start at depth 0 and test the first state on their start day.
            SequenceNode created = new SequenceNode
            {
                Indices = new int[1] { index }
            };
            created.Pattern = pattern;
            created.Depth = 0;
            node = created;
            ArrayHelper.Add(nodesByDay, day, node);
        }

        /// <summary>
        /// Runs a full sweep with commit, rebuilding every layer from day 0 forward.
        /// </summary>
        internal override double ComputeCost(EvaluationContext context)
        {
            return this.ComputeCostRange(context, 0, context.Employee.Schedule.DayCount - 1, true);
        }

        internal override double ComputeCostRange(EvaluationContext context, int firstDay, int lastDay, bool commit)
        {
            return this.ComputeCostRangeLimited(context, firstDay, lastDay, commit, false, 0.0);
        }

        /// <summary>
        /// Requires layers[firstDay] to hold committed state for the days before firstDay. The
        /// sweep always runs to the final day, because matches and counts from firstDay onward all
        /// feed the final layer that the cost is read from.
        /// </summary>
        internal override double ComputeCostRangeLimited(EvaluationContext context, int firstDay, int lastDay, bool commit, bool limited, double limit)
        {
            Schedule schedule = context.GetSolution().GetProblem();
            SequenceLayer[] layers = context.SequenceLayers.Layers;
            SequenceLayer current = layers[firstDay];
            // Each step turns the layer for day into the layer for day + 1.
            for (int day = firstDay; day < layers.Length - 1; day++)
            {
                SequenceLayer previous = current;
                if (commit)
                {
                    // Committing overwrites the context's own layers, so later calls can restart
                    // from any day.
                    current = layers[day + 1];
                }
                else
                {
                    if (useFirstScratch)
                    {
                        current = scratchLayerA;
                    }
                    else
                    {
                        current = scratchLayerB;
                    }
                    // Toggling on every day means previous and current are never the same scratch
                    // object.
                    useFirstScratch = !useFirstScratch;
                }
                // Counts carry over from previous, but nodes do not: only matches that pass today
                // move forward.
                current.NodeCount = 0;
                if (current.DenseCounts == null)
                {
                    // Struct assignment copies the whole fixed table.
                    current.SparseCounts = previous.SparseCounts;
                }
                else
                {
                    for (int k = 0; k < current.DenseCounts.Length; k++)
                    {
                        current.DenseCounts[k] = previous.DenseCounts[k];
                    }
                }
                List<int> assigned = context.ShiftTypes[day];
                bool dayOff = assigned.Count == 0;
                SequenceNode[] starting = nodesByDay[day];
                // Visits the matches carried in from the day before, then the placements that
                // begin today.
                int nodeTotal = previous.NodeCount + starting.Length;
                for (int n = 0; n < nodeTotal; n++)
                {
                    SequenceNode node;
                    if (n < previous.NodeCount)
                    {
                        node = previous.Nodes[n];
                    }
                    else
                    {
                        node = starting[n - previous.NodeCount];
                    }
                    Pattern pattern = node.Pattern;
                    int depth = node.Depth;
                    Pattern.PatternState state = pattern.States[depth];
                    bool matched = false;
                    // Tests today against the state at the node's depth. Off and On look only at
                    // whether any shift is assigned. Exclude and NoneOf also pass on a day off,
                    // but AnyOf never does.
                    switch (state)
                    {
                        case Pattern.PatternState.Off:
                            if (dayOff)
                            {
                                matched = true;
                            }
                            break;
                        case Pattern.PatternState.On:
                            if (!dayOff)
                            {
                                matched = true;
                            }
                            break;
                        case Pattern.PatternState.Ignore:
                            matched = true;
                            break;
                        case Pattern.PatternState.Include:
                            // Include passes when the item's shift index is among today's assigned
                            // shifts.
                            if (assigned.Contains(pattern.Items[depth].Value()))
                            {
                                matched = true;
                            }
                            break;
                        case Pattern.PatternState.Exclude:
                            if (!assigned.Contains(pattern.Items[depth].Value()))
                            {
                                matched = true;
                            }
                            break;
                        case Pattern.PatternState.AnyOf:
                            if (!dayOff)
                            {
                                // AnyOf passes when at least one assigned shift belongs to the
                                // group named by the item.
                                int group = pattern.Items[depth].Value();
                                for (int l = 0; l < assigned.Count; l++)
                                {
                                    if (schedule.IsShiftGroupUsed(group, assigned[l]))
                                    {
                                        matched = true;
                                        break;
                                    }
                                }
                            }
                            break;
                        case Pattern.PatternState.NoneOf:
                            if (dayOff)
                            {
                                matched = true;
                            }
                            else
                            {
                                int group = pattern.Items[depth].Value();
                                bool inGroup = false;
                                for (int l = 0; l < assigned.Count; l++)
                                {
                                    if (schedule.IsShiftGroupUsed(group, assigned[l]))
                                    {
                                        inGroup = true;
                                        break;
                                    }
                                }
                                if (!inGroup)
                                {
                                    matched = true;
                                }
                            }
                            break;
                    }
                    // A failed test drops the match, because it is not copied forward.
                    if (matched)
                    {
                        int[] indices = node.Indices;
                        // The last state has passed, so every constraint sharing this node gets
                        // one more occurrence. For example, an [On, Off] shape started on day 2,
                        // with day 2 worked and day 3 off, moves to depth 1 in layer 3 and
                        // completes on day 3.
                        if (depth + 1 == pattern.Length)
                        {
                            if (current.DenseCounts == null)
                            {
                                for (int m = 0; m < indices.Length; m++)
                                {
                                    // Taking a ref makes the increment land on the layer's own
                                    // table rather than on a copy of the struct.
                                    ref CountTable counts = ref current.SparseCounts;
                                    int index = indices[m];
                                    counts[index] = counts[index] + 1;
                                }
                            }
                            else
                            {
                                for (int m = 0; m < indices.Length; m++)
                                {
                                    current.DenseCounts[indices[m]]++;
                                }
                            }
                        }
                        else
                        {
                            // A new node is made instead of raising Depth in place, because the
                            // node being read may sit in nodesByDay or in a committed layer that
                            // later evaluations read again.
                            SequenceNode next = new SequenceNode();
                            next.Depth = depth + 1;
                            next.Indices = indices;
                            next.Pattern = pattern;
                            current.Nodes[current.NodeCount] = next;
                            current.NodeCount++;
                        }
                    }
                }
            }
            double cost = 0.0;
            // Without commit, the final counts are in the scratch layer written last. If the loop
            // did not run, current is still layers[firstDay].
            SequenceLayer last = commit ? layers[layers.Length - 1] : current;
            for (int s = 0; s < SequenceCount; s++)
            {
                int count = last.GetCount(s);
                cost += sequences[s].Penalty(count);
            }
            return cost;
        }

        internal override ConstraintSummary GetResult(EvaluationContext context, bool force)
        {
            // ComputeCost commits, so the final layer read below matches the current plan.
            double cost = this.ComputeCost(context);
            // A near-zero total skips the report unless force is set.
            if (!force && Tolerance.AreEqual(cost, 0.0))
            {
                return null;
            }
            List<ConstraintRule> list = new List<ConstraintRule>();
            SequenceLayer[] layers = context.SequenceLayers.Layers;
            SequenceLayer last = layers[layers.Length - 1];
            for (int i = 0; i < SequenceCount; i++)
            {
                SequenceConstraint constraint = sequences[i];
                int count = last.GetCount(i);
                // Only constraints past their limit get a row, each with its own penalty.
                if (constraint.IsViolated(count))
                {
                    double penalty = constraint.Penalty(count);
                    ConstraintRule item = new ConstraintRule();
                    item.SetFirstDay(constraint.WindowStart);
                    item.SetLastDay(constraint.WindowEnd);
                    item.SetWeight(constraint.Weight);
                    item.SetWeightFunction(Schedule.GetCostKindName(constraint.CostFunction));
                    item.SetLabel(constraint.Description == null ? "" : constraint.Description);
                    item.SetMinMax(Schedule.GetObjectiveName(constraint.Direction));
                    item.SetTargetValue(constraint.Limit.ToString());
                    item.SetSolutionValue(count.ToString());
                    item.SetTargetUnit("");
                    item.SetPenalty(penalty);
                    list.Add(item);
                }
            }
            if (list.Count != 0)
            {
                return new ConstraintSummary(this.Name, cost, list.ToArray());
            }
            return null;
        }

        /// <summary>
        /// Reads the final layer without recomputing, so it shows the counts from the last
        /// committed evaluation.
        /// </summary>
        internal override string RenderHtml(EvaluationContext context)
        {
            if (SequenceCount == 0)
            {
                return "";
            }
            StringBuilder stringBuilder = new StringBuilder();
            // The longest pattern sets how many pattern columns every row spans.
            int maxLength = 0;
            for (int i = 0; i < SequenceCount; i++)
            {
                SequenceConstraint constraint = sequences[i];
                for (int j = 0; j < constraint.Patterns.Count; j++)
                {
                    if (constraint.Patterns[j].Length > maxLength)
                    {
                        maxLength = constraint.Patterns[j].Length;
                    }
                }
            }
            stringBuilder.Append("<table cellpadding=\"2\" cellspacing=\"0\" class=\"cnstTbl\" border=\"0\"><tr class=\"cnstHdr\"> <td class=\"cnstHdrCell\">Satisfied</td> <td class=\"cnstHdrCell\">Sequence constraints</td> <td style=\"border-width: 1px 0px 0px 1px;\" class=\"cnstHdrCell\">First day</td> <td style=\"border-width: 0px 0px 1px 1px;\" class=\"cnstHdrCell\" colspan=\"" + maxLength.ToString() + "\">Sequences</td> <td class=\"cnstHdrCell\">Matches</td></tr>");
            SequenceLayer[] layers = context.SequenceLayers.Layers;
            SequenceLayer last = layers[layers.Length - 1];
            for (int k = 0; k < SequenceCount; k++)
            {
                SequenceConstraint constraint = sequences[k];
                int patternCount = constraint.Patterns.Count;
                int matches = last.GetCount(k);
                bool violated = constraint.IsViolated(matches);
                // The per-constraint cells span one row per pattern. The first pattern shares this
                // row, and each further pattern gets a row of its own.
                string rowSpan = " rowspan=\"" + patternCount.ToString() + "\" ";
                stringBuilder.Append("<tr>");
                // Labels the row Max when Direction holds its default value, and Min otherwise.
                string limitName = (constraint.Direction == default(LimitKind)) ? "Max" : "Min";
                StringBuilder constraintText = new StringBuilder("");
                if (constraint.Description != null && constraint.Description != "")
                {
                    constraintText.Append("<i>" + constraint.Description + "</i><br/>");
                }
                constraintText.Append(limitName + " <span>" + constraint.Limit.ToString() + "</span> between days <span>");
                constraintText.Append(constraint.WindowStart.ToString() + "</span>-<span>" + constraint.WindowEnd.ToString() + "</span> <br/>");
                constraintText.Append("Soft constraint, weight=" + Schedule.FormatNumber(constraint.Weight) + ", func.=" + Schedule.GetCostKindName(constraint.CostFunction));
                stringBuilder.Append("<td style=\"text-align:center;\" class=\"ptrnTblCell\" " + rowSpan + ">");
                if (violated)
                {
                    stringBuilder.Append("<span class=\"cnstCross\"></span>");
                }
                else
                {
                    stringBuilder.Append("<span class=\"cnstTick\"></span>");
                }
                stringBuilder.Append("</td><td class=\"ptrnTblCell\" " + rowSpan + ">" + constraintText.ToString() + "</td>");
                stringBuilder.Append(constraint.Patterns[0].ToHtmlRow(maxLength));
                stringBuilder.Append("<td style=\"text-align:center;\" class=\"ptrnTblCell\" " + rowSpan + ">" + matches.ToString() + "</td>");
                stringBuilder.Append("</tr>");
                for (int m = 1; m < constraint.Patterns.Count; m++)
                {
                    stringBuilder.Append("<tr>" + constraint.Patterns[m].ToHtmlRow(maxLength) + "</tr>");
                }
            }
            stringBuilder.Append("</table>");
            return stringBuilder.ToString();
        }
    }
}
