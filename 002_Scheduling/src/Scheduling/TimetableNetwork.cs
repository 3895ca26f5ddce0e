/*
 * Holds a network's route entries, stop reports and timetables in public lists that start empty,
 * with forward and return data kept in separate lists.
 */
using System.Collections.Generic;

namespace Scheduling
{
    public class TimetableNetwork
    {
        public List<ScheduleEntry> Routes = new List<ScheduleEntry>();

        public List<ScheduleEntry> ReturnRoutes = new List<ScheduleEntry>();

        public List<ConstraintReport> Stops = new List<ConstraintReport>();

        public List<ConstraintReport> ReturnStops = new List<ConstraintReport>();

        public List<RouteTimetable> Timetables = new List<RouteTimetable>();
    }
}
