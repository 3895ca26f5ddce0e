/*
 * Holds one sequence layer per day boundary, DayCount + 1 in all. Layer d carries matches and
 * counts into day d, and the last layer holds the final counts.
 */
using Constraints;
using Scheduling;

namespace ConstraintModel
{
    internal class LayerSet
    {
        internal SequenceRequests.SequenceLayer[] Layers;

        internal LayerSet(Schedule schedule, SequenceRequests sequences)
        {
            Layers = new SequenceRequests.SequenceLayer[schedule.DayCount + 1];
            for (int i = 0; i < Layers.Length; i++)
            {
                Layers[i] = new SequenceRequests.SequenceLayer(sequences.LayerCount, sequences.SequenceCount);
            }
        }
    }
}
