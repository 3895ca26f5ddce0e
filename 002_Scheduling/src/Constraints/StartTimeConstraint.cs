/*
 * StartTimeRequest is the input form of a start-time limit: an offset into a day, where a Day
 * below 0 means every day lacking its own request. ShiftStartTimeRule resolves each request into a
 * StartTimeConstraint that holds a slot index and an absolute time.
 */
namespace Constraints
{
    using System;

    using ConstraintModel;
    using Scheduling;

    class StartTimeConstraint : ConstraintModel.WeightedCost
    {
        internal int StartIndex;
        internal DateTime StartTime;
        internal LimitKind Limit;
        internal bool IsHard;

        internal StartTimeConstraint(double weight, PenaltyFunction kind, int startIndex, string label, LimitKind limit, DateTime startTime, bool isHard)
        {
            Weight = weight;
            Kind = kind;
            StartIndex = startIndex;
            Label = label;
            Limit = limit;
            StartTime = startTime;
            IsHard = isHard;
        }

        /// <summary>
        /// Returns a new instance with every field copied, so each ShiftStartTimeState holds
        /// objects separate from the rule's.
        /// </summary>
        internal StartTimeConstraint Clone()
        {
            return new StartTimeConstraint(Weight, Kind, StartIndex, Label, Limit, StartTime, IsHard);
        }
    }

    class StartTimeRequest : ConstraintModel.WeightedCost
    {
        internal TimeSpan Offset;
        internal LimitKind Limit;
        internal int Day;
        internal bool IsHard;

        internal StartTimeRequest(int day, TimeSpan offset, LimitKind limit, double weight, PenaltyFunction kind, string label, bool isHard)
        {
            Day = day;
            Weight = weight;
            Kind = kind;
            Label = label;
            Limit = limit;
            Offset = offset;
            IsHard = isHard;
        }
    }
}
