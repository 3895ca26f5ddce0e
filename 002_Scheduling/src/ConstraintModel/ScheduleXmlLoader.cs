/*
 * Builds a scheduling problem from an XML document whose root is SchedulingHorizon. LoadFromFile
 * and LoadFromText wrap their input in a StreamReader and pass it to LoadFromReader.
 * LoadFromReader scans the document once to record which sections the root holds, then reads those
 * sections in a fixed order, recreating the XmlReader over the same stream when a section lies
 * behind the current position. Each reader method consumes the elements it handles and leaves the
 * reader on the next sibling or on the parent's end tag, and the name-comparison loops depend on
 * that. Per-load state is reset on entry, problems are logged, and any exception yields null.
 */
using System;
using NORRELIX.ShiftSolver.Tools;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Constraints;

namespace ConstraintModel
{
    class ScheduleXmlLoader
    {
        /// <summary>
        /// Invariant culture for the numbers and dates parsed with it, so a document reads the same
        /// whatever the machine's regional settings; "1.5" always parses as one and a half. Only
        /// the Parse calls that pass Culture use it. The TimeSpan.Parse calls in this class take no
        /// culture argument.
        /// </summary>
        internal static CultureInfo Culture = CultureInfo.InvariantCulture;

        internal const string TimeFormat = "HH:mm:ss";

        /// <summary>
        /// Date pattern used only when echoing dates back in warning messages. Dates are read with
        /// DateTime.Parse and the invariant culture, not with this exact pattern.
        /// </summary>
        internal const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// Pattern used to print a fixed-task start time in the warning written when that time
        /// falls outside the scheduling range.
        /// </summary>
        internal const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss";

        /// <summary>
        /// Key of the break task that LoadFromReader creates when no task in the Tasks section has
        /// Break set to true. Because of that fallback, the schedule has a break task after any
        /// successful load.
        /// </summary>
        internal const string BreakTaskKey = "$b";

        /// <summary>
        /// When set, reading an obsolete element or one of the legacy request sections also writes
        /// a warning; the element is still honoured either way. It is read during parsing, so it
        /// must be set before LoadFromReader is called.
        /// </summary>
        internal bool WarnOnObsolete;

        /// <summary>
        /// Name of the root element. LoadFromReader and MoveToSection seek to it with
        /// ReadToFollowing, so anything in the stream before it is passed over.
        /// </summary>
        internal const string SchedulingHorizon = "SchedulingHorizon";

        /// <summary>
        /// Names of the elements found directly under the root during the indexing pass; only the
        /// keys matter. MoveToSection checks it first, so an absent optional section costs no
        /// forward search and no reader rebuild.
        /// </summary>
        Dictionary<string, bool> topLevelElements = new Dictionary<string, bool>();

        /// <summary>
        /// Contracts read in the current load, keyed by ID. ReadEmployee checks ContractID
        /// references against it and GetProblemData merges from it, which is why the Contracts
        /// section has to be processed before Employees.
        /// </summary>
        Dictionary<string, Contract> contracts = new Dictionary<string, Contract>();

        /// <summary>
        /// ProblemData objects already built, one per distinct set of contract IDs. Employees whose
        /// sets match, in any order, share one instance instead of each building its own constraint
        /// objects.
        /// </summary>
        List<global::Scheduling.ProblemData> problemDataCache = new List<global::Scheduling.ProblemData>();

        /// <summary>
        /// Slot spans cached by start time, then by end time, for cover requirements that repeat
        /// the same interval. GetSpanCached caps both levels, so a large document cannot grow the
        /// cache without limit.
        /// </summary>
        Dictionary<DateTime, Dictionary<DateTime, global::Scheduling.Span>> spanCache = new Dictionary<DateTime, Dictionary<DateTime, global::Scheduling.Span>>();

        /// <summary>
        /// Parsed DateTime values keyed by the exact attribute text. ParseDateCached uses it for
        /// the start and end attributes that Cov elements often repeat.
        /// </summary>
        Dictionary<string, DateTime> dateCache = new Dictionary<string, DateTime>();

        /// <summary>
        /// Task-length constraints already created, indexed by task index, day key, limit kind and
        /// penalty function, with a candidate list at the end. It is allocated on first use and set
        /// back to null by ResetCaches, so its dimensions follow the schedule being loaded.
        /// </summary>
        List<TaskLengthConstraint>[][][][] taskLengthCache;

        internal ScheduleXmlLoader()
        {
        }

        /// <summary>
        /// Opens the file read-only while letting other readers share it, parses it, and records
        /// the path as the schedule title. The stream is disposed on the success path and in the
        /// handler. An exception raised here, such as a missing file, is logged and yields null.
        /// </summary>
        internal global::Scheduling.Schedule LoadFromFile(string path)
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader textReader = new StreamReader(stream);
                global::Scheduling.Schedule schedule = LoadFromReader(textReader);
                // The title is assigned only when parsing succeeded; a null schedule means
                // LoadFromReader has already logged why.
                if (schedule != null) { schedule.Title = path; }
                if (stream != null) { stream.Dispose(); }
                return schedule;
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteError("Error: " + ex.Message);
                if (stream != null) { stream.Dispose(); }
                return null;
            }
        }

        /// <summary>
        /// Parses XML held in a string by encoding it as UTF-8 into a memory stream. This keeps the
        /// seekable-stream path that file loading uses, and CreateReader needs that because it
        /// rebuilds readers by seeking. The title is set to null because there is no path to
        /// record.
        /// </summary>
        internal global::Scheduling.Schedule LoadFromText(string text)
        {
            StreamReader textReader = null;
            try
            {
                textReader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));
                global::Scheduling.Schedule schedule = LoadFromReader(textReader);
                if (schedule != null) { schedule.Title = null; }
                if (textReader != null) { textReader.Dispose(); }
                return schedule;
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteError("Error: " + ex.Message);
                if (textReader != null) { textReader.Dispose(); }
                return null;
            }
        }

        /// <summary>
        /// Drives the whole load. Sections are read in an order set by their dependencies, not by
        /// their order in the document. Day ranges change the slot layout before anything measured
        /// in slots is read. Tasks come before task groups and covers, shift types before shift
        /// groups and patterns, contracts before employees, and employees before requests and fixed
        /// assignments, which look them up. The stream must be seekable.
        /// </summary>
        internal global::Scheduling.Schedule LoadFromReader(StreamReader textReader)
        {
            XmlReader reader = null;
            try
            {
                // ResetCaches leaves contracts alone, so they are cleared here as well. After a
                // successful load they stay in the dictionary until the next load on this
                // instance.
                ResetCaches();
                contracts.Clear();
                // This first reader serves only to index the root's children, and it consumes the
                // stream to the end.
                CreateReader(ref reader, textReader);
                IndexTopLevelElements(reader);
                // A second reader starts again from the beginning of the stream and is moved onto
                // the root element by the next call.
                CreateReader(ref reader, textReader);
                reader.ReadToFollowing(SchedulingHorizon);
                reader.GetAttribute("ID");
                // InfoLabel becomes the schedule name; it is null when the attribute is absent.
                string label = reader.GetAttribute("InfoLabel");
                // Steps inside the root, so from here on the section elements are read as
                // siblings.
                reader.ReadStartElement(SchedulingHorizon);
                // The results of these two MoveToSection calls are not tested, so StartDate and
                // EndDate are expected to be present. Their content is parsed with the invariant
                // culture, and unparseable text throws, which ends the load.
                MoveToSection(ref reader, textReader, "StartDate");
                DateTime startDate = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                MoveToSection(ref reader, textReader, "EndDate");
                DateTime endDate = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                // Both dates are cut back to midnight, so any time of day in either element is
                // dropped before the Schedule is built.
                startDate = new DateTime(startDate.Year, startDate.Month, startDate.Day);
                endDate = new DateTime(endDate.Year, endDate.Month, endDate.Day);
                // The comparison runs after truncation, so an end earlier in the day than the
                // start, but on the same date, is accepted. Equal dates pass as well.
                if (startDate > endDate)
                {
                    ErrorLogger.WriteError("Error: End date is earlier than start date (" + DescribeLocation(reader) + ").");
                    return null;
                }
                // Slot length in minutes used when IntervalLength is absent. It goes to the
                // Schedule constructor together with the truncated dates.
                int intervalLength = 15;
                // IntervalLength is parsed as an integer with the invariant culture; text such as
                // "7.5" throws and ends the load.
                if (MoveToSection(ref reader, textReader, "IntervalLength")) { intervalLength = int.Parse(reader.ReadElementContentAsString(), Culture); }
                global::Scheduling.Schedule schedule = new global::Scheduling.Schedule(startDate, endDate, intervalLength);
                schedule.Name = label;
                // Day ranges are read before tasks and shifts. ReadDayRanges calls
                // RecalculateSlots whenever it read at least one range, which changes the slot
                // layout that later span and slot conversions use.
                if (MoveToSection(ref reader, textReader, "DayRanges")) { ReadDayRanges(reader, schedule); }
                // Skill groups are read before covers and employees. ReadSkillGroup creates any
                // skill it names that is not yet known.
                if (MoveToSection(ref reader, textReader, "SkillGroups")) { ReadSkillGroups(reader, schedule); }
                if (MoveToSection(ref reader, textReader, "Tasks")) { ReadTasks(reader, schedule); }
                // No task in the document was marked as the break, so a default break task keyed
                // by BreakTaskKey is added, with auto-allocation off. This happens before
                // SortTasks, so the added task is sorted together with the document's tasks.
                if (schedule.BreakTask == null)
                {
                    global::Scheduling.Task2 breakTask = new global::Scheduling.Task2(BreakTaskKey);
                    breakTask.Label = "b";
                    breakTask.Name = "Break";
                    breakTask.Color = "pink";
                    breakTask.AutoAllocate = false;
                    schedule.AddTask(breakTask);
                    schedule.BreakTask = breakTask;
                }
                // Task groups are read only after this sort, so they are built from the final task
                // list. Covers, fixed tasks and the task-length cache are also read later and see
                // the same order.
                schedule.SortTasks();
                if (MoveToSection(ref reader, textReader, "TaskGroups")) { ReadTaskGroups(reader, schedule); }
                if (MoveToSection(ref reader, textReader, "ShiftTypes")) { ReadShiftTypes(reader, schedule, WarnOnObsolete); }
                // A document without ShiftTypes, or whose ShiftTypes held no entry, gets one
                // default shift type with ID and label "D". The calls follow the same order as
                // ReadShiftTypes: set patterns, add the type, sort, then index.
                if (schedule.ShiftPatternCount() == 0)
                {
                    CoveredShift defaultShift = new CoveredShift("D");
                    defaultShift.Label = "D";
                    defaultShift.Color = "LightGreen";
                    schedule.SetShiftPatterns(new CoveredShift[] { defaultShift });
                    schedule.AddShiftType(defaultShift);
                    schedule.SortShiftTypes();
                    schedule.IndexShiftPatterns();
                }
                // Shift groups are read after shift types because ReadShiftGroup looks each member
                // up by ID.
                if (MoveToSection(ref reader, textReader, "ShiftGroups")) { ReadShiftGroups(reader, schedule); }
                // Contracts must be in the dictionary before Employees is read, because each
                // ContractID is checked against it.
                if (MoveToSection(ref reader, textReader, "Contracts")) { ReadContracts(reader, schedule); }
                if (MoveToSection(ref reader, textReader, "Employees")) { ReadEmployees(reader, schedule, WarnOnObsolete); }
                // Rule entries are consumed and discarded.
                if (MoveToSection(ref reader, textReader, "Rules")) { ReadRules(reader); }
                // Both cover forms resolve task, task group and skill IDs, so this section is read
                // after those. A self-closing element is stepped over; otherwise the reader steps
                // inside, reads the covers and then the end tag.
                if (MoveToSection(ref reader, textReader, "CoverRequirements"))
                {
                    if (reader.IsEmptyElement) { reader.Read(); } else
                    { reader.ReadStartElement("CoverRequirements"); ReadCoverRequirements(reader, schedule); reader.ReadEndElement(); }
                }
                // The four obsolete request sections are still read when present, in this order
                // and before the newer Requests section. All of them apply requests to employees
                // that have already been read.
                if (MoveToSection(ref reader, textReader, "DayOffRequests"))
                {
                    if (WarnOnObsolete) { ErrorLogger.WriteError("Warning: DayOffRequests element is obsolete, use Requests instead."); }
                    ReadDayOffRequests(reader, schedule, WarnOnObsolete);
                }
                if (MoveToSection(ref reader, textReader, "DayOnRequests"))
                {
                    if (WarnOnObsolete) { ErrorLogger.WriteError("Warning: DayOnRequests element is obsolete, use Requests instead."); }
                    ReadDayOnRequests(reader, schedule, WarnOnObsolete);
                }
                if (MoveToSection(ref reader, textReader, "ShiftOffRequests"))
                {
                    if (WarnOnObsolete) { ErrorLogger.WriteError("Warning: ShiftOffRequests element is obsolete, use Requests instead."); }
                    ReadShiftOffRequests(reader, schedule, WarnOnObsolete);
                }
                if (MoveToSection(ref reader, textReader, "ShiftOnRequests"))
                {
                    if (WarnOnObsolete) { ErrorLogger.WriteError("Warning: ShiftOnRequests element is obsolete, use Requests instead."); }
                    ReadShiftOnRequests(reader, schedule, WarnOnObsolete);
                }
                if (MoveToSection(ref reader, textReader, "Requests")) { ReadRequests(reader, schedule); }
                // These two lists are filled while reading fixed assignments and handed together
                // to PrepareSchedule only after every other section has been applied.
                List<Shift> fixedShifts = new List<Shift>();
                List<NoShiftConstraint> noShifts = new List<NoShiftConstraint>();
                if (MoveToSection(ref reader, textReader, "FixedAssignments"))
                {
                    if (reader.IsEmptyElement) { reader.Read(); }
                    else
                    {
                        reader.ReadStartElement("FixedAssignments");
                        ReadFixedAssignments(reader, schedule, fixedShifts, noShifts);
                        reader.ReadEndElement();
                    }
                }
                // ReadFixedShiftTasks attaches fixed tasks straight to employees, whereas fixed
                // shifts wait in the lists above for PrepareSchedule.
                if (MoveToSection(ref reader, textReader, "FixedShiftTasks"))
                {
                    if (reader.IsEmptyElement) { reader.Read(); }
                    else
                    {
                        reader.ReadStartElement("FixedShiftTasks");
                        ReadFixedShiftTasks(reader, schedule);
                        reader.ReadEndElement();
                    }
                }

                // Final preparation runs only after every section has been read, with the fixed
                // shifts and no-shift windows collected above.
                schedule.PrepareSchedule(fixedShifts, noShifts);

                // Releases the caches so that spans, dates and task-length entries from this
                // document do not stay alive with the loader instance.
                ResetCaches();
                return schedule;
            }
            catch (Exception ex)
            {
                // Any exception during parsing abandons the whole load and returns null after the
                // message and stack trace are logged. That includes an XmlException from malformed
                // or unexpected markup, and a FormatException or ArgumentNullException from a bad
                // or missing number, date or time.
                ErrorLogger.WriteError("Error: " + ex.Message);
                ErrorLogger.WriteError(ex.StackTrace);
                return null;
            }
        }
        
        /// <summary>
        /// Empties the per-load caches. The task-length cache is dropped rather than cleared
        /// because its array sizes depend on the task and day counts of the schedule being loaded.
        /// </summary>
        private void ResetCaches()
        {
            spanCache.Clear();
            dateCache.Clear();
            problemDataCache.Clear();
            taskLengthCache = null;
        }
        
        /// <summary>
        /// Rewinds the underlying stream to just past the byte-order mark, where the stream starts
        /// with one, and drops the text reader's buffer, so that the new XmlReader starts at the
        /// first character. Without DiscardBufferedData, text that was already buffered would be
        /// read again from the wrong place.
        /// </summary>
        private void CreateReader(ref XmlReader reader, StreamReader textReader)
        {
            Byte[] preamble = textReader.CurrentEncoding.GetPreamble();
            // The preamble is the byte-order mark of the encoding the StreamReader currently
            // reports, three bytes for UTF-8. If the stream is shorter than that, or its first
            // bytes differ, reading restarts at offset zero.
            Byte[] head = new Byte[(preamble == null ? 0 : preamble.Length)];
            textReader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            int count = textReader.BaseStream.Read(head, 0, head.Length);
            textReader.BaseStream.Seek((count == head.Length && head.AsSpan().SequenceEqual(preamble) ? head.Length : 0), System.IO.SeekOrigin.Begin);
            textReader.DiscardBufferedData();
            XmlReaderSettings settings = new XmlReaderSettings();
            // Fragment conformance lets the reader accept content that is not wrapped in a single
            // document element.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            // Whitespace and comments must be skipped. Every reading loop in this class decides
            // when to stop by comparing reader.Name, and a whitespace or comment node between
            // elements would otherwise sit where an element or an end tag is expected.
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;
            reader = XmlReader.Create(textReader, settings);
        }
         
        /// <summary>
        /// Reads the whole document once and records the names of elements at depth 1, the direct
        /// children of the root. Depth rises on each non-empty start tag and falls on each end tag;
        /// an empty element leaves it unchanged because no end tag follows it. Example: for a root
        /// holding StartDate and an empty Tasks element, the root raises depth to 1, StartDate is
        /// recorded and raises it to 2, its end tag brings it back to 1, and Tasks is recorded
        /// without changing it.
        /// </summary>
        private void IndexTopLevelElements(XmlReader reader)
        {
            int depth = 0;
            topLevelElements.Clear();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (depth == 1) { topLevelElements[reader.Name] = true; }
                    if (!reader.IsEmptyElement) { depth++; }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    depth--;
                }
            }
        }

        /// <summary>
        /// Puts the reader on a root child named section and reports whether one exists. An absent
        /// section is answered from the index without reading. Otherwise the reader searches
        /// forward among the current node's following siblings. When the section lies earlier in
        /// the document, that search fails, so a new reader is created from the start of the
        /// stream, moved to the root and then down to the section. The reader is passed by ref
        /// because that rebuild replaces the caller's reader.
        /// </summary>
        private bool MoveToSection(ref XmlReader reader, StreamReader textReader, string section)
        {
            if (!topLevelElements.ContainsKey(section)) { return false; }
            // When the document lists sections in load order, the previous section's reader has
            // already stopped on the next sibling's start tag, so no search is needed.
            if (!reader.Name.Equals(section, StringComparison.Ordinal))
            {
                if (!reader.ReadToNextSibling(section))
                {
                    CreateReader(ref reader, textReader);
                    reader.ReadToFollowing(SchedulingHorizon);
                    // Searches below the root, which the index says holds the section.
                    return reader.ReadToDescendant(section);
                }
            }
            return true;
        }

        /// <summary>
        /// Moves past the current element and all its children, leaving the reader on the next
        /// sibling or on the parent's end tag. The caller's loop therefore stays aligned after an
        /// unknown element.
        /// </summary>
        private static void SkipElement(XmlReader reader)
        {
            reader.Skip();
        }

        /// <summary>
        /// Reads TaskGroup children and adds a group to the schedule only if at least one of its
        /// task IDs was known.
        /// </summary>
        private void ReadTaskGroups(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            // A self-closing element has no separate end tag, so the usual sequence of
            // ReadStartElement, child loop and ReadEndElement cannot run on it; reading past it is
            // enough. The same guard appears in most section readers below.
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("TaskGroups");
            while (!reader.Name.Equals("TaskGroups", StringComparison.Ordinal))
            {
                global::Scheduling.SkillSet taskGroup = ReadTaskGroup(reader, schedule);
                if (taskGroup.Tasks.Length != 0) { schedule.AddTaskGroup(taskGroup); }
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Builds a SkillSet from Task children by looking each ID up among the schedule's tasks,
        /// so tasks must already be read. An unknown ID is warned about and skipped, and the group
        /// keeps the order of its Task elements. Every child is read as a Task element, so any
        /// other element name inside a group makes ReadElementContentAsString throw, which ends the
        /// load.
        /// </summary>
        private global::Scheduling.SkillSet ReadTaskGroup(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            string groupId = reader.GetAttribute("ID");
            reader.ReadStartElement("TaskGroup");
            global::Scheduling.SkillSet taskGroup = new global::Scheduling.SkillSet(groupId);
            while (!reader.Name.Equals("TaskGroup", StringComparison.Ordinal))
            {
                string taskId = reader.ReadElementContentAsString("Task", "");
                global::Scheduling.Task2 task = schedule.FindTask(taskId);
                if (task == null) {
                    ErrorLogger.WriteError("Warning: Task: '" + taskId + "' in TaskGroup '" + groupId + "' is not defined (" + DescribeLocation(reader) + ").");
                }
                else { taskGroup.AddTask(task); }
            }
            reader.ReadEndElement();
            return taskGroup;
        }

        /// <summary>
        /// Reads Employee entries, each holding NoShift and Shift children, into the two lists
        /// passed in; LoadFromReader later gives them to PrepareSchedule. The caller has already
        /// stepped inside FixedAssignments and reads its end tag afterwards, so this loop stops on
        /// that end tag.
        /// </summary>
        private void ReadFixedAssignments(XmlReader reader, global::Scheduling.Schedule schedule, List<Shift> fixedShifts, List<NoShiftConstraint> noShifts)
        {
            while (!reader.Name.Equals("FixedAssignments", StringComparison.Ordinal))
            {
                // The ID attribute is the current form. The two obsolete forms below carry the ID
                // as the first child element and override the attribute when present.
                string employeeId = reader.GetAttribute("ID");

                reader.ReadStartElement("Employee");
                if (reader.Name.Equals("EmployeeID", StringComparison.Ordinal))
                {
                    if (WarnOnObsolete) { ErrorLogger.WriteError("Warning: <EmployeeID> element in <FixedAssignments> is obsolete. Use the ID attribute instead."); }
                    employeeId = reader.ReadElementContentAsString("EmployeeID", "");
                }
                else if (reader.Name.Equals("Employee", StringComparison.Ordinal))
                {
                    if (WarnOnObsolete) { ErrorLogger.WriteError("Warning: <Employee> element in <FixedAssignments> is obsolete. Use the ID attribute instead."); }
                    employeeId = reader.ReadElementContentAsString("Employee", "");

                }
                // An unknown employee is only warned about. The entry's children are still read so
                // the reader stays aligned; its NoShift entries are then dropped, but its Shift
                // entries are still recorded under the ID string.
                global::Scheduling.Employee employee = schedule.FindEmployee(employeeId);
                if (employee == null) { ErrorLogger.WriteError("Warning: Employee ID: '" + employeeId + "' in FixedAssignments not defined in Employees (" + DescribeLocation(reader) + ")."); }
                // This inner loop stops on the Employee end tag. A legacy <Employee> child was
                // consumed before the loop, so it cannot end the loop early.
                while (!reader.Name.Equals("Employee", StringComparison.Ordinal))
                {
                    string elementName = reader.Name;
                    if (elementName.Equals("NoShift", StringComparison.Ordinal))
                    {
                        // NoShift holds Start and then End, in that order. GetSlotRange turns them
                        // into a slot span, and only a non-null span whose Start is not after its
                        // End becomes a NoShiftConstraint.
                        reader.ReadStartElement("NoShift");
                        DateTime noShiftStart = DateTime.Parse(reader.ReadElementContentAsString("Start", ""), Culture);
                        DateTime noShiftEnd = DateTime.Parse(reader.ReadElementContentAsString("End", ""), Culture);
                        global::Scheduling.Span noShiftSpan = schedule.GetSlotRange(noShiftStart, noShiftEnd);
                        if (employee != null && noShiftSpan != null)
                        {
                            if (noShiftSpan.Start <= noShiftSpan.End)
                            {
                                noShifts.Add(new NoShiftConstraint(employee, noShiftSpan));
                            }
                        }
                        reader.ReadEndElement();
                    }
                    else if (elementName.Equals("Shift", StringComparison.Ordinal))
                    {
                        // valid collects every reason to drop this shift, but the element is read
                        // to its end tag in every case, so the reader stays aligned.
                        bool valid = true;
                        string externalId = reader.GetAttribute("ExternalID");
                        string typeText = reader.GetAttribute("type");
                        // Shifts default to Fixed. type="external", compared without regard to
                        // case, makes the shift SemiFixed; any other value drops it.
                        global::Scheduling.CoverMode coverMode = global::Scheduling.CoverMode.Fixed;
                        if (typeText != null)
                        {
                            if (typeText.Equals("external", StringComparison.OrdinalIgnoreCase))
                            {
                                coverMode = global::Scheduling.CoverMode.SemiFixed;
                            }
                            else
                            {
                                ErrorLogger.WriteError("Warning: Unexpected value '" + typeText + "' for attribute 'type' in Shift element in FixedAssignments (" + DescribeLocation(reader) + ").");
                                valid = false;
                            }
                        }
                        string addBreaksText = reader.GetAttribute("addBreaks");
                        // XmlConvert.ToBoolean accepts "true", "false", "1" and "0" and throws on
                        // anything else, which ends the load. A missing attribute means no breaks
                        // are added.
                        bool addBreaks = (addBreaksText != null && System.Xml.XmlConvert.ToBoolean(addBreaksText));
                        reader.ReadStartElement("Shift");
                        // The first child gives the day. A Date is checked against the horizon and
                        // turned into a day index. Under any other element name the content is
                        // read as a day index and checked with IsValidDay. The element name is not
                        // checked beyond that.
                        bool isDate = false;
                        if (reader.Name.Equals("Date", StringComparison.Ordinal)) { isDate = true; }
                        string dayText = reader.ReadElementContentAsString();
                        int day = -1;
                        if (isDate)
                        {
                            DateTime date = DateTime.Parse(dayText, Culture);
                            if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                            else
                            {
                                ErrorLogger.WriteError("Warning: Unable to assign fixed shift to employee '" + employeeId + "'. Date : '" + dayText + "' outside of scheduling range.");
                                valid = false;
                            }
                        }
                        else
                        {
                            day = int.Parse(dayText, Culture);
                            if (!schedule.IsValidDay(day))
                            {
                                ErrorLogger.WriteError("Warning: Unable to assign fixed shift to employee '" + employeeId + "'. Day : '" + day.ToString() + "' outside of scheduling range.");
                                valid = false;
                            }
                        }
                        // Start is a time of day parsed with TimeSpan.Parse; for example "07:30"
                        // is seven and a half hours.
                        TimeSpan startTime = TimeSpan.Parse(reader.ReadElementContentAsString("Start", ""));
                        List<ShiftSegmentRequest> parts = new List<ShiftSegmentRequest>(8);
                        // Zero or more Task children follow, each holding ID and then Length, with
                        // an optional WorkLength attribute. Without WorkLength the work length
                        // equals the length, so a 120-minute task counts 120 minutes of work. Task
                        // IDs are kept as strings and are not checked against the task list here.
                        while (reader.Name.Equals("Task", StringComparison.Ordinal))
                        {
                            string workLengthText = reader.GetAttribute("WorkLength");
                            reader.ReadStartElement("Task");
                            string taskId = reader.ReadElementContentAsString("ID", "");
                            double length = double.Parse(reader.ReadElementContentAsString("Length", ""), Culture);
                            double workLength = (workLengthText != null) ? double.Parse(workLengthText, Culture) : length;
                            parts.Add(new ShiftSegmentRequest(taskId, length, workLength));
                            reader.ReadEndElement();
                        }
                        reader.ReadEndElement();
                        if (valid)
                        {
                            // Only shifts that passed every check are recorded. The employee ID
                            // string, day index, start time, parts, cover mode, break flag and
                            // external ID go into the Shift as read.
                            fixedShifts.Add(new Shift(employeeId, day, startTime, parts, coverMode, addBreaks, externalId));
                        }
                    }
                    else
                    {
                        // Any child other than NoShift or Shift is warned about and skipped as a
                        // whole element.
                        ErrorLogger.WriteError("Warning: Unknown element : <" + reader.Name + ">  (" + DescribeLocation(reader) + ").");
                        SkipElement(reader);
                    }
                }
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Reads every Task child through ReadTask. The order here is not final, because
        /// LoadFromReader sorts the tasks afterwards.
        /// </summary>
        private void ReadTasks(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("Tasks");
            while (!reader.Name.Equals("Tasks", StringComparison.Ordinal)) { ReadTask(reader, schedule); }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Creates a task from its ID attribute and its optional Label, Name, Color, AutoAllocate
        /// and Break children. These may come in any order and may repeat, with the last value
        /// winning. A self-closing Task yields a task that has only its ID.
        /// </summary>
        private void ReadTask(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            string taskId = reader.GetAttribute("ID");
            bool isBreak = false;
            global::Scheduling.Task2 task = new global::Scheduling.Task2(taskId);
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement("Task");
                while (!reader.Name.Equals("Task", StringComparison.Ordinal))
                {
                    switch (reader.Name)
                    {
                        case "Label":
                            task.Label = reader.ReadElementContentAsString();
                            break;
                        case "Name":
                            task.Name = reader.ReadElementContentAsString();
                            break;
                        case "Color":
                            task.Color = reader.ReadElementContentAsString();
                            break;
                        case "AutoAllocate":
                            // Only "true", "false", "1" and "0" are accepted here; anything else
                            // throws and ends the load.
                            task.AutoAllocate = System.Xml.XmlConvert.ToBoolean(reader.ReadElementContentAsString());
                            break;
                        case "Break":
                            isBreak = XmlConvert.ToBoolean(reader.ReadElementContentAsString());
                            break;
                        default:
                            ErrorLogger.WriteError("Warning: Unknown element '" + reader.Name + "' in Task (" + DescribeLocation(reader) + ").");
                            SkipElement(reader);
                            break;
                    }
                }
                reader.ReadEndElement();
            }
            // A break task is never auto-allocated: the flag is overwritten after all children are
            // read, even if AutoAllocate was set to true. When a second break is declared, a
            // warning is written and the later task becomes the break task; both are still added
            // as tasks.
            if (isBreak)
            {
                task.AutoAllocate = false;
                if (schedule.BreakTask != null) { ErrorLogger.WriteError("Warning: More than one break task has been defined. The maximum number of break tasks that can be defined is one (" + DescribeLocation(reader) + ")."); }
                schedule.BreakTask = task;
            }
            schedule.AddTask(task);
        }

        /// <summary>
        /// Reads FixedTask entries and attaches their valid tasks to the employee for that day.
        /// Each entry names an employee and a day and holds one or more tasks placed at fixed
        /// positions. The caller has stepped inside FixedShiftTasks and reads its end tag. Minutes
        /// are converted to slots with the current slot length, so day ranges have already been
        /// applied.
        /// </summary>
        private void ReadFixedShiftTasks(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            while (!reader.Name.Equals("FixedShiftTasks", StringComparison.Ordinal))
            {
                // day stays -1 and employee stays null until a valid Day or Date child and a known
                // Employee child are seen. An entry missing either is dropped once it has been
                // read. When several are given, the last valid one is used.
                int day = -1;
                global::Scheduling.Employee employee = null;
                List<global::Scheduling.SortableEvent> events = new List<global::Scheduling.SortableEvent>();
                reader.ReadStartElement("FixedTask");
                while (!reader.Name.Equals("FixedTask", StringComparison.Ordinal))
                {
                    if (reader.Name.Equals("Employee", StringComparison.Ordinal))
                    {
                        string employeeId = reader.ReadElementContentAsString();
                        global::Scheduling.Employee found = schedule.FindEmployee(employeeId);
                        if (found == null) { ErrorLogger.WriteError("Warning: Employee: '" + employeeId + "' in <FixedTask> is not defined in <Employees> (" + DescribeLocation(reader) + ")."); }
                        else { employee = found; }
                    }
                    else if (reader.Name.Equals("Day", StringComparison.Ordinal))
                    {
                        string dayText = reader.ReadElementContentAsString();
                        int dayValue = int.Parse(dayText, Culture);
                        // An out-of-range Day is warned about and leaves any earlier valid day in
                        // place.
                        if (schedule.IsValidDay(dayValue)) { day = dayValue; }
                        else { ErrorLogger.WriteError("Warning: Day : '" + dayText + "' in <FixedTask> is outside of the scheduling range (" + DescribeLocation(reader) + ")."); }
                    }
                    else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                    {
                        string dateText = reader.ReadElementContentAsString();
                        DateTime date = DateTime.Parse(dateText, Culture);
                        if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                        else { ErrorLogger.WriteError("Warning: Date : '" + dateText + "' in <FixedTask> is outside of the scheduling range (" + DescribeLocation(reader) + ")."); }
                    }
                    else if (reader.Name.Equals("Task", StringComparison.Ordinal))
                    {
                        // splitShift is written 1-based in the document and stored 0-based, with
                        // -1 meaning the attribute was absent. For example, splitShift="2" is
                        // stored as 1.
                        int splitShift = -1;
                        string splitShiftText = reader.GetAttribute("splitShift");
                        if (splitShiftText != null) { splitShift = int.Parse(splitShiftText, Culture); splitShift--; }
                        global::Scheduling.Task2 task = null;
                        // -1 marks each position value as unset, and the checks after the Task
                        // element rely on that marker.
                        int length = -1;
                        int start = -1;
                        int startFromEnd = -1;
                        long startTicks = -1;
                        reader.ReadStartElement("Task");
                        while (!reader.Name.Equals("Task", StringComparison.Ordinal))
                        {
                            if (reader.Name.Equals("ID", StringComparison.Ordinal))
                            {
                                string taskId = reader.ReadElementContentAsString();
                                global::Scheduling.Task2 foundTask = schedule.FindTask(taskId);
                                // An unknown task ID is warned about. The task then stays null
                                // unless another ID child resolves, and the null is caught by the
                                // checks below.
                                if (foundTask == null) { ErrorLogger.WriteError("Warning: Task: '" + taskId + "' in <FixedTask> is not defined (" + DescribeLocation(reader) + ")."); }
                                else { task = foundTask; }
                            }
                            else if (reader.Name.Equals("Length", StringComparison.Ordinal))
                            {
                                // Length is rounded up to whole slots. With 15-minute slots, 50
                                // minutes becomes ceiling(3.33) = 4 slots.
                                length = (int)Math.Ceiling(double.Parse(reader.ReadElementContentAsString(), Culture) / schedule.SlotMinutes);
                            }
                            else if (reader.Name.Equals("StartTime", StringComparison.Ordinal))
                            {
                                // StartTime is kept as ticks from midnight. It is turned into a
                                // slot only after the whole FixedTask is read, when the day is
                                // known.
                                startTicks = TimeSpan.Parse(reader.ReadElementContentAsString()).Ticks;
                            }
                            else if (reader.Name.Equals("Start", StringComparison.Ordinal))
                            {
                                // Start is a number of minutes rounded down to whole slots. With
                                // 15-minute slots, 50 becomes slot 3.
                                start = (int)Math.Floor(double.Parse(reader.ReadElementContentAsString(), Culture) / schedule.SlotMinutes);
                            }
                            else if (reader.Name.Equals("StartFromEnd", StringComparison.Ordinal))
                            {
                                // StartFromEnd is rounded up and then reduced by one. With
                                // 15-minute slots, 60 minutes gives ceiling(4) - 1 = 3 and 20
                                // minutes gives ceiling(1.33) - 1 = 1. A value of zero gives -1,
                                // which triggers the warning and is then treated like an unset
                                // value.
                                startFromEnd = (int)Math.Ceiling(double.Parse(reader.ReadElementContentAsString(), Culture) / schedule.SlotMinutes) - 1;
                                if (startFromEnd < 0) { ErrorLogger.WriteError("Warning: StartFromEnd in <FixedTask> must be greater than zero (" + DescribeLocation(reader) + ")."); }
                            }
                            else
                            {
                                ErrorLogger.WriteError("Warning: Unknown element : <" + reader.Name + ">  (" + DescribeLocation(reader) + ").");
                                SkipElement(reader);
                            }
                        }
                        reader.ReadEndElement();
                        // The checks run in this order and only the first failure is reported:
                        // some start must be given, the length must be positive, the length must
                        // fit StartFromEnd, and the task must resolve. With 15-minute slots and
                        // StartFromEnd of 60 minutes (3), a 60-minute task passes because 4 - 3 =
                        // 1, while a 75-minute task is rejected because 5 - 3 = 2.
                        if (startTicks < 0 && start < 0 && startFromEnd < 0) { ErrorLogger.WriteError("Warning: Neither a valid StartTime, Start or StartFromEnd are defined in FixedTask (" + DescribeLocation(reader) + ")."); }
                        else if (length <= 0) { ErrorLogger.WriteError("Warning: Length is not defined in FixedTask (" + DescribeLocation(reader) + ")."); }
                        else if (startFromEnd >= 0 && (length - startFromEnd) >= 2) { ErrorLogger.WriteError("Warning: Length exceeds StartFromEnd in FixedTask (" + DescribeLocation(reader) + ")."); }
                        else if (task == null) { ErrorLogger.WriteError("Warning: Task is not defined in FixedTask (" + DescribeLocation(reader) + ")."); }
                        else
                        {
                            events.Add(new global::Scheduling.SortableEvent(splitShift, task, length, start, startFromEnd, startTicks));
                        }
                    }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Unknown element : <" + reader.Name + ">  (" + DescribeLocation(reader) + ").");
                        SkipElement(reader);
                    }
                }
                // The day and employee are known only once the whole FixedTask has been read, so
                // StartTime entries are placed on the timeline after this point.
                reader.ReadEndElement();
                if (day >= 0 && employee != null && events.Count > 0)
                {
                    DateTime dayDate = schedule.GetDayDate(day);
                    // The absolute start is the day's midnight in UTC plus the stored ticks; ticks
                    // for 07:30 give 07:30 on that day.
                    DateTime midnight = new DateTime(dayDate.Year, dayDate.Month, dayDate.Day, 0, 0, 0, 0, DateTimeKind.Utc);
                    for (int i = 0; i < events.Count; i++)
                    {
                        global::Scheduling.SortableEvent fixedEvent = events[i];
                        if (fixedEvent.StartTicks >= 0)
                        {
                            DateTime eventStart = midnight.AddTicks(fixedEvent.StartTicks);
                            global::Scheduling.Priority position = schedule.GetDayPosition(eventStart);
                            // GetDayPosition reports the slot for the time. Any level other than
                            // Lowest is treated as outside the scheduling range and the event is
                            // removed. Stepping i back after RemoveAt keeps the following event
                            // from being skipped.
                            if (position.Level != global::Scheduling.Priority.PriorityLevel.Lowest)
                            {
                                ErrorLogger.WriteError("Warning: Unable to add FixedShiftTask constraint. StartTime : '" + eventStart.ToString(DateTimeFormat) + "' is outside the scheduling range.");
                                events.RemoveAt(i);
                                i--;
                            }
                            else { fixedEvent.StartSlot = position.Slot; }
                        }
                    }
                    // Only entries that still have events after this filtering are attached to the
                    // employee.
                    if (events.Count > 0) { employee.AddFixedTasks(day, events); }
                }
            }
        }

        /// <summary>
        /// Reads each Contract child. Contracts are only stored in the loader's dictionary here;
        /// they reach employees later through GetProblemData.
        /// </summary>
        private void ReadContracts(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("Contracts");
            while (!reader.Name.Equals("Contracts", StringComparison.Ordinal)) { ReadContract(reader, schedule); }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Fills one Contract from its children, which may come in any order and may repeat.
        /// List-valued children append to the contract, and single-valued ones such as SplitShifts
        /// and MinRestTime overwrite. The label defaults to the ID. The contract is stored only
        /// after its end tag has been read.
        /// </summary>
        private void ReadContract(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            string contractId = reader.GetAttribute("ID");
            Contract contract = new Contract(contractId);
            contract.Label = contractId;
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement("Contract");
                while (!reader.Name.Equals("Contract", StringComparison.Ordinal))
                {
                    if (reader.Name.Equals("Label", StringComparison.Ordinal))
                    {
                        contract.Label = reader.ReadElementContentAsString();
                    }
                    else if (reader.Name.Equals("AllowTaskTransfers", StringComparison.Ordinal)) { contract.AllowTaskTransfers = System.Xml.XmlConvert.ToBoolean(reader.ReadElementContentAsString()); }
                    else if (reader.Name.Equals("Patterns", StringComparison.Ordinal))
                    {
                        if (WarnOnObsolete) { ErrorLogger.WriteError("Warning: <Patterns> element in <Contract> is obsolete. Use <Sequence> instead."); }
                        // The obsolete Patterns element and the newer Sequence element both add
                        // their constraints to the same Sequences list.
                        ReadPatterns(reader, schedule, contract.Sequences);
                    }
                    else if (reader.Name.Equals("Sequence", StringComparison.Ordinal)) { ReadSequence(reader, schedule, contract.Sequences); }
                    else if (reader.Name.Equals("ShiftStartTimes", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("ShiftStartTimes");
                            // Start and end entries share one reader method. Min and Max entries
                            // go to the request list and Range entries to the range list; isStart
                            // chooses the default window for ranges.
                            while (!reader.Name.Equals("ShiftStartTimes", StringComparison.Ordinal)) { ReadShiftTimeEntry(reader, schedule, contract.ShiftStartTimes, contract.ShiftStartRanges, true); }
                            reader.ReadEndElement();
                        }
                    }
                    else if (reader.Name.Equals("ShiftEndTimes", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("ShiftEndTimes");
                            while (!reader.Name.Equals("ShiftEndTimes", StringComparison.Ordinal)) { ReadShiftTimeEntry(reader, schedule, contract.ShiftEndTimes, contract.ShiftEndRanges, false); }
                            reader.ReadEndElement();
                        }
                    }
                    else if (reader.Name.Equals("ShiftStartEndTimes", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("ShiftStartEndTimes");
                            while (!reader.Name.Equals("ShiftStartEndTimes", StringComparison.Ordinal)) { ReadShiftStartEndTimes(reader, schedule, contract.ShiftStartEndTimes); }
                            reader.ReadEndElement();
                        }
                    }
                    else if (reader.Name.Equals("ShiftLengths", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("ShiftLengths");
                            while (!reader.Name.Equals("ShiftLengths", StringComparison.Ordinal))
                            {
                                // ReadShiftLength returns either kind of rule, depending on the
                                // units attribute of Length, or null for an invalid entry. The
                                // runtime type decides which contract list receives it.
                                object lengthRule = ReadShiftLength(reader, schedule);
                                if (lengthRule != null)
                                {
                                    global::Constraints.ShiftLengthRule shiftLength = lengthRule as global::Constraints.ShiftLengthRule;
                                    if (shiftLength != null) { contract.ShiftLengths.Add(shiftLength); }
                                    else
                                    {
                                        global::Constraints.WorkTimeConstraint workTime = lengthRule as global::Constraints.WorkTimeConstraint;
                                        if (workTime != null) { contract.WorkTimes.Add(workTime); }
                                    }
                                }
                            }
                            reader.ReadEndElement();
                        }
                    }
                    else if (reader.Name.Equals("TaskLengths", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("TaskLengths");
                            while (!reader.Name.Equals("TaskLengths", StringComparison.Ordinal))
                            {
                                // Entries come from GetOrCreateTaskLength, so equal entries,
                                // whether in this contract or another, can be the same object.
                                TaskLengthConstraint taskLength = ReadTaskLength(reader, schedule);
                                if (taskLength != null) { contract.TaskLengths.Add(taskLength); }
                            }
                            reader.ReadEndElement();
                        }
                    }
                    else if (reader.Name.Equals("BreakDefinitions", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("BreakDefinitions");
                            while (!reader.Name.Equals("BreakDefinitions", StringComparison.Ordinal))
                            {
                                ShiftPattern breakDefinition = ReadBreakDefinition(reader, schedule);
                                if (breakDefinition != null) { contract.BreakDefinitions.Add(breakDefinition); }
                            }
                            reader.ReadEndElement();
                        }
                    }
                    else if (reader.Name.Equals("Workload", StringComparison.Ordinal))
                    {
                        // Workload holds TimeUnits children. Each one yields an array with the
                        // minimum rule at index 0 and the maximum at index 1, either of which may
                        // be null, or null altogether for an invalid entry.
                        reader.ReadStartElement("Workload");
                        while (!reader.Name.Equals("Workload", StringComparison.Ordinal))
                        {
                            global::Constraints.WorkloadRule[] workloadRules = ReadWorkloadUnits(reader, schedule, WarnOnObsolete);
                            if (workloadRules != null)
                            {
                                for (int i = 0; i < workloadRules.Length; i++)
                                {
                                    global::Constraints.WorkloadRule rule = workloadRules[i];
                                    if (rule != null)
                                    {
                                        // A minimum of zero, compared with tolerance, is not kept.
                                        // Other rules are kept when their day range, clamped to
                                        // the horizon, is not empty; with 7 days, a rule over days
                                        // 3 to 9 would clamp to 3 through 6 and be kept. The rule
                                        // itself keeps its own start and end days.
                                        if (rule.Comparison != global::Scheduling.LimitKind.Min || !global::Scheduling.Tolerance.AreEqual(rule.Limit, 0.0))
                                        {
                                            int firstDay = rule.StartDay < 0 ? 0 : rule.StartDay;
                                            int lastDay = rule.EndDay >= schedule.DayCount ? (schedule.DayCount - 1) : rule.EndDay;
                                            if (firstDay <= lastDay) { contract.WorkloadRules.Add(rule); }
                                        }
                                    }
                                }
                            }
                        }
                        reader.ReadEndElement();
                    }
                    else if (reader.Name.Equals("SplitShifts", StringComparison.Ordinal))
                    {
                        // Defaults allow shifts and split parts from one slot up to 1440 minutes,
                        // a full day. The element's presence alone enables split shifts, and a
                        // later SplitShifts element replaces an earlier one.
                        double slotLength = schedule.SlotMinutes;
                        double minShiftLength = slotLength;
                        double maxShiftLength = 1440;
                        double minSplitLength = slotLength;
                        double maxSplitLength = 1440;
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("SplitShifts");
                            while (!reader.Name.Equals("SplitShifts", StringComparison.Ordinal))
                            {
                                if (reader.Name.Equals("MinShiftLength", StringComparison.Ordinal)) { minShiftLength = double.Parse(reader.ReadElementContentAsString(), Culture); }
                                else if (reader.Name.Equals("MaxShiftLength", StringComparison.Ordinal)) { maxShiftLength = double.Parse(reader.ReadElementContentAsString(), Culture); }
                                else if (reader.Name.Equals("MinSplitLength", StringComparison.Ordinal)) { minSplitLength = double.Parse(reader.ReadElementContentAsString(), Culture); }
                                else if (reader.Name.Equals("MaxSplitLength", StringComparison.Ordinal)) { maxSplitLength = double.Parse(reader.ReadElementContentAsString(), Culture); }
                                else
                                {
                                    ErrorLogger.WriteError("Warning: Unknown element : <" + reader.Name + ">  (" + DescribeLocation(reader) + ").");
                                    SkipElement(reader);
                                }
                            }
                            reader.ReadEndElement();
                        }
                        contract.SplitShifts = new global::Constraints.SplitShiftsRule(true, minShiftLength, maxShiftLength, minSplitLength, maxSplitLength, slotLength);
                    }
                    else if (reader.Name.Equals("UseIfNeeded", StringComparison.Ordinal))
                    {
                        SequenceConstraint useIfNeeded = ReadUseIfNeeded(reader, schedule, contract.Sequences);
                        if (useIfNeeded != null) { contract.UseIfNeeded.Add(useIfNeeded); }
                    }
                    else if (reader.Name.Equals("MinRestTime", StringComparison.Ordinal))
                    {
                        // Minimum rest is kept in minutes and also in slots rounded up. With
                        // 15-minute slots, 660 minutes is 44 slots and 670 minutes is
                        // ceiling(44.67) = 45.
                        double restMinutes = double.Parse(reader.ReadElementContentAsString(), Culture);
                        int restSlots = (int)Math.Ceiling(restMinutes / schedule.SlotMinutes);
                        contract.MinRestTime = new global::Scheduling.MinRestTimeConstraint(restMinutes, restSlots);
                    }
                    else if (reader.Name.Equals("MinRestInPeriod", StringComparison.Ordinal))
                    {
                        // MinRestInPeriod is hard unless it has a weight attribute; a weighted one
                        // is soft with that weight, and an unweighted one carries weight 0. The
                        // start and end attributes are required: DateTime.Parse throws on a
                        // missing one and the load ends.
                        string weightText = reader.GetAttribute("weight");
                        string label = reader.GetAttribute("label");
                        string startText = reader.GetAttribute("start");
                        string endText = reader.GetAttribute("end");
                        string splitShiftRestText = reader.GetAttribute("splitShiftRest");
                        bool isHard = true;
                        bool splitShiftRest = (splitShiftRestText != null) ? XmlConvert.ToBoolean(splitShiftRestText) : false;
                        DateTime periodStart = DateTime.Parse(startText, Culture);
                        DateTime periodEnd = DateTime.Parse(endText, Culture);
                        double weight;
                        if (weightText == null) { weight = 0; }
                        else
                        {
                            weight = double.Parse(weightText, Culture);
                            isHard = false;
                        }
                        // The element content is the rest in minutes, converted to ticks for the
                        // TimeSpan; 480 gives eight hours.
                        double restMinutesInPeriod = double.Parse(reader.ReadElementContentAsString("MinRestInPeriod", ""), Culture);
                        TimeSpan restLength = new TimeSpan((long)(TimeSpan.TicksPerMinute * restMinutesInPeriod));
                        int startDay = schedule.GetDayIndex(periodStart);
                        int endDay = schedule.GetDayIndex(periodEnd);
                        // The constraint is dropped only when its period lies wholly outside the
                        // horizon, meaning it ends at or before the schedule start or starts on a
                        // day index at or past DayCount. A period that partly overlaps the horizon
                        // is kept.
                        if (periodEnd <= schedule.StartDate || startDay >= schedule.DayCount)
                        {
                            ErrorLogger.WriteError("Warning: Not adding MinRestInPeriod constraint. Start and end times are outside planning horizon (start=" + periodStart.ToString("G") + " end=" + periodEnd.ToString("G") + ") (" + DescribeLocation(reader) + ").");
                        }
                        else
                        {
                            contract.MinRestInPeriods.Add(new global::Scheduling.MinRestConstraint(startDay, endDay, periodStart, periodEnd, weight, label, restLength, splitShiftRest, isHard));
                        }
                    }
                    else if (reader.Name.Equals("MinTot", StringComparison.Ordinal)) { ReadConstraint(reader, schedule, contract.Sequences, global::Scheduling.LimitKind.Min, false); }
                    else if (reader.Name.Equals("MaxTot", StringComparison.Ordinal)) { ReadConstraint(reader, schedule, contract.Sequences, global::Scheduling.LimitKind.Max, false); }
                    else if (reader.Name.Equals("MinSeq", StringComparison.Ordinal)) { ReadConstraint(reader, schedule, contract.Sequences, global::Scheduling.LimitKind.Min, true); }
                    else if (reader.Name.Equals("MaxSeq", StringComparison.Ordinal)) { ReadConstraint(reader, schedule, contract.Sequences, global::Scheduling.LimitKind.Max, true); }
                    else if (reader.Name.Equals("FixedDependentTasks", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("FixedDependentTasks");
                            while (!reader.Name.Equals("FixedDependentTasks", StringComparison.Ordinal))
                            {
                                // Each dependency is given by attributes only, and any element
                                // body is read and ignored. durationAfter is in minutes, 0 when
                                // absent, and is also stored rounded up to slots; 20 minutes at
                                // 15-minute slots gives 2.
                                string durationAfter = reader.GetAttribute("durationAfter");
                                string taskId = reader.GetAttribute("taskID");
                                string taskIdAfter = reader.GetAttribute("taskIDAfter");
                                double minutesAfter = durationAfter != null ? double.Parse(durationAfter, Culture) : 0;
                                if (reader.IsEmptyElement) { reader.Read(); }
                                else
                                {
                                    reader.ReadStartElement();
                                    reader.ReadEndElement();
                                }
                                global::Scheduling.Task2 task = schedule.FindTask(taskId);
                                // The first task must exist and cannot be the break task, and the
                                // following task must exist. Any failure drops the entry with a
                                // warning.
                                if (task == null) { ErrorLogger.WriteError("Warning: Task '" + taskId + "' in FixedDependentTask not defined (" + DescribeLocation(reader) + ")."); }
                                else if (task == schedule.BreakTask) { ErrorLogger.WriteError("Warning: The task in a FixedDependentTask constraint cannot be the break task (" + DescribeLocation(reader) + ")."); }
                                else
                                {
                                    global::Scheduling.Task2 taskAfter = schedule.FindTask(taskIdAfter);
                                    if (taskAfter == null) { ErrorLogger.WriteError("Warning: Task '" + taskIdAfter + "' in FixedDependentTask not defined (" + DescribeLocation(reader) + ")."); }
                                    else { contract.FixedDependentTasks.Add(new FixedDependency(task, taskAfter, minutesAfter, (int)Math.Ceiling(minutesAfter / schedule.SlotMinutes))); }
                                }
                            }
                            reader.ReadEndElement();
                        }
                    }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Unknown element : <" + reader.Name + ">  (" + DescribeLocation(reader) + ").");
                        SkipElement(reader);
                    }
                }
                reader.ReadEndElement();
            }
            // A duplicate contract ID keeps the first contract. AddContract writes its own
            // warning, and this call adds a second one that includes the position.
            if (!AddContract(contract)) { ErrorLogger.WriteError("Warning: Unable to add contract '" + contractId + "' because a contract with the same ID already exists (" + DescribeLocation(reader) + ")."); }
        }

        /// <summary>
        /// Reads one BreakDefinition into a ShiftPattern: its breaks, the shift types and day it
        /// applies to, and limits on shift length, work length, shift start and shift end. The
        /// defaults leave it unrestricted: lengths from 0 to the horizon's total minutes, starts
        /// from 00:00 to 24:00, and ends from 00:00 to the schedule's LocalSpan. It returns null if
        /// anything made it invalid.
        /// </summary>
        private ShiftPattern ReadBreakDefinition(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            List<int> shiftValues = new List<int>();
            // day is -1 when neither Date nor DayIndex is given, and a later Date or DayIndex
            // overrides an earlier one.
            int day = -1;
            double unused = 0;
            double minShiftLength = 0;
            double maxShiftLength = schedule.Span.TotalMinutes;
            double minWorkLength = 0;
            double maxWorkLength = schedule.Span.TotalMinutes;
            List<ShiftSegment> breaks = new List<ShiftSegment>();
            TimeSpan minShiftStart = new TimeSpan(0, 0, 0, 0);
            TimeSpan maxShiftStart = new TimeSpan(1, 0, 0, 0);
            TimeSpan minShiftEnd = new TimeSpan(0, 0, 0, 0);
            TimeSpan maxShiftEnd = schedule.LocalSpan;
            bool valid = true;
            string definitionId = reader.GetAttribute("ID");
            reader.ReadStartElement("BreakDefinition");
            while (!reader.Name.Equals("BreakDefinition", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Break", StringComparison.Ordinal))
                {
                    ShiftSegment breakSegment = ReadBreak(reader, schedule);
                    if (breakSegment != null) { breaks.Add(breakSegment); }
                }
                else if (reader.Name.Equals("Shift", StringComparison.Ordinal))
                {
                    // Shift children restrict the definition to the listed shift types, stored as
                    // their Value(). An unknown ID invalidates the whole definition.
                    string shiftId = reader.ReadElementContentAsString();
                    global::Constraints.Shift shiftType = schedule.FindShiftType(shiftId);
                    if (shiftType == null) { ErrorLogger.WriteError("Warning: Shift '" + shiftId + "' in BreakDefinition not defined (" + DescribeLocation(reader) + ")."); valid = false; }
                    else { shiftValues.Add(shiftType.Value()); }
                }
                else if (reader.Name.Equals("MinShiftLength", StringComparison.Ordinal)) { minShiftLength = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("MaxShiftLength", StringComparison.Ordinal)) { maxShiftLength = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("MinWorkLength", StringComparison.Ordinal)) { minWorkLength = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("MaxWorkLength", StringComparison.Ordinal)) { maxWorkLength = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("MinShiftStart", StringComparison.Ordinal))
                {
                    minShiftStart = TimeSpan.Parse(reader.ReadElementContentAsString());
                    // With tolerance on total hours, MinShiftStart must be below 24 hours and
                    // MaxShiftStart at most 24 hours. So 24:00 is rejected as a minimum but
                    // allowed as a maximum.
                    if (global::Scheduling.Tolerance.IsGreaterOrEqual(minShiftStart.TotalHours, 24.0)) { ErrorLogger.WriteError("Warning: BreakDefinition (" + DescribeLocation(reader) + ") MinShiftStart >= 24h (MinShiftStart=" + minShiftStart.ToString() + ")."); valid = false; }
                }
                else if (reader.Name.Equals("MaxShiftStart", StringComparison.Ordinal))
                {
                    maxShiftStart = TimeSpan.Parse(reader.ReadElementContentAsString());
                    if (global::Scheduling.Tolerance.IsGreater(maxShiftStart.TotalHours, 24.0)) { ErrorLogger.WriteError("Warning: BreakDefinition (" + DescribeLocation(reader) + ") MaxShiftStart > 24h (MaxShiftStart=" + maxShiftStart.ToString() + ")."); valid = false; }
                }
                else if (reader.Name.Equals("MinShiftEnd", StringComparison.Ordinal)) { minShiftEnd = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else if (reader.Name.Equals("MaxShiftEnd", StringComparison.Ordinal)) { maxShiftEnd = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                {
                    DateTime date = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                    // A Date outside the horizon, like a DayIndex outside 0 to DayCount - 1,
                    // invalidates the definition instead of being ignored.
                    if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                    else { ErrorLogger.WriteError("Warning: BreakDefinition->Date '" + date.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
                }
                else if (reader.Name.Equals("DayIndex", StringComparison.Ordinal))
                {
                    int dayIndex = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (dayIndex >= 0 && dayIndex < schedule.DayCount) { day = dayIndex; }
                    else { ErrorLogger.WriteError("Warning: BreakDefinition->DayIndex '" + dayIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            // The ShiftPattern is built before the cross-checks, because they read its Segments,
            // MaxWork and MinWork.
            ShiftPattern definition = new ShiftPattern(schedule, day, unused, minShiftLength, maxShiftLength, minWorkLength, maxWorkLength, breaks.ToArray(), minShiftStart, maxShiftStart, minShiftEnd, maxShiftEnd, shiftValues.ToArray(), definitionId);
            if (minShiftStart.Ticks > maxShiftStart.Ticks) { ErrorLogger.WriteError("Warning: Break definition (" + DescribeLocation(reader) + ") MinShiftStart > MaxShiftStart"); valid = false; }
            if (minShiftEnd.Ticks > maxShiftEnd.Ticks) { ErrorLogger.WriteError("Warning: Break definition (" + DescribeLocation(reader) + ") MinShiftEnd > MaxShiftEnd"); valid = false; }
            // Estimates the longest and shortest shift the breaks can fit: start from the first
            // segment's work-before bound, then add each segment's length and its work-after
            // bound. For a single segment with Length 30, MaxWorkBefore 240 and MaxWorkAfter 240,
            // the longest is 240 + 30 + 240 = 510, so a MaxWork of 600 triggers a warning about
            // shifts over 510 minutes. These checks only warn and do not make the definition
            // invalid.
            if (definition.Segments != null && definition.Segments.Length > 0)
            {
                double longest = definition.Segments[0].MaxWorkBefore;
                double shortest = definition.Segments[0].MinWorkBefore;
                for (int i = 0; i < definition.Segments.Length; i++)
                {
                    ShiftSegment segment = definition.Segments[i];
                    longest = longest + segment.Length + segment.MaxWorkAfter;
                    shortest = shortest + segment.Length + segment.MinWorkAfter;
                }
                if (global::Scheduling.Tolerance.IsLess(longest, definition.MaxWork) == true) { ErrorLogger.WriteError("Warning: Break definition (" + DescribeLocation(reader) + ") constraints will not allow breaks to be assigned if the shift is greater than " + longest.ToString("G", Culture) + " minutes long (this means shifts longer than " + longest.ToString("G", Culture) + " minutes cannot be created)."); }
                if (global::Scheduling.Tolerance.IsGreater(shortest, definition.MinWork)) { ErrorLogger.WriteError("Warning: Break definition (" + DescribeLocation(reader) + ") constraints will not allow breaks to be assigned if the shift is less than " + shortest.ToString("G", Culture) + " minutes long (this means shifts shorter than " + shortest.ToString("G", Culture) + " minutes cannot be created)."); }
            }
            if (valid) { return definition; }
            return null;
        }

        /// <summary>
        /// Reads one Break into a ShiftSegment. An empty Break element gives null and nothing is
        /// added. Length must be above zero, and WorkLength defaults to Length, so a 30-minute
        /// break without WorkLength counts as 30. The window defaults to 00:00 through LocalSpan,
        /// and work-before and work-after bounds left at -1 are passed on as -1.
        /// </summary>
        private ShiftSegment ReadBreak(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            if (reader.IsEmptyElement) { reader.Read(); return null; }
            bool hasWorkLength = false;
            double length = 0;
            double workLength = 0;
            TimeSpan minStart = new TimeSpan(0, 0, 0);
            TimeSpan maxEnd = schedule.LocalSpan;
            double minWorkBefore = -1;
            double maxWorkBefore = -1;
            double minWorkAfter = -1;
            double maxWorkAfter = -1;
            reader.ReadStartElement("Break");
            while (!reader.Name.Equals("Break", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Length", StringComparison.Ordinal)) { length = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("WorkLength", StringComparison.Ordinal))
                {
                    workLength = double.Parse(reader.ReadElementContentAsString(), Culture);
                    hasWorkLength = true;
                }
                else if (reader.Name.Equals("MinStart", StringComparison.Ordinal)) { minStart = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else if (reader.Name.Equals("MaxEnd", StringComparison.Ordinal)) { maxEnd = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else if (reader.Name.Equals("MinWorkBefore", StringComparison.Ordinal)) { minWorkBefore = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("MaxWorkBefore", StringComparison.Ordinal)) { maxWorkBefore = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("MinWorkAfter", StringComparison.Ordinal)) { minWorkAfter = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("MaxWorkAfter", StringComparison.Ordinal)) { maxWorkAfter = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (global::Scheduling.Tolerance.IsLessOrEqual(length, 0.0))
            {
                ErrorLogger.WriteError("Warning: Break 'Length' must be greater than zero (" + DescribeLocation(reader) + "). Break will not be added.");
                return null;
            }
            // WorkLength defaults to Length only when no WorkLength child was present, so an
            // explicit WorkLength of 0 is kept as 0.
            if (!hasWorkLength) { workLength = length; }
            return new ShiftSegment(schedule, length, workLength, minStart, maxEnd, minWorkBefore, maxWorkBefore, minWorkAfter, maxWorkAfter);
        }

        /// <summary>
        /// Reads one Shift entry inside ShiftStartEndTimes. Its scope comes from attributes: date
        /// or day selects one day, and day is read after date so it overrides it; startDate and
        /// endDate give a range of days. Each out-of-range attribute invalidates the entry. The
        /// children set the start and end windows, which default to starts from 00:00 to 24:00 and
        /// ends from 00:00 to LocalSpan. Day fields that are not set stay -1.
        /// </summary>
        private void ReadShiftStartEndTimes(XmlReader reader, global::Scheduling.Schedule schedule, List<ShiftStartEndTimesSpec> specs)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            bool valid = true;
            int day = -1;
            int startDay = -1;
            int endDay = -1;
            TimeSpan minStart = new TimeSpan(0, 0, 0, 0);
            TimeSpan maxStart = new TimeSpan(1, 0, 0, 0);
            TimeSpan minEnd = new TimeSpan(0, 0, 0, 0);
            TimeSpan maxEnd = schedule.LocalSpan;
            string dateText = reader.GetAttribute("date");
            if (dateText != null)
            {
                DateTime date = DateTime.Parse(dateText, Culture);
                if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                else { ErrorLogger.WriteError("Warning: ShiftStartEndTimes->Date '" + date.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
            }
            string dayText = reader.GetAttribute("day");
            if (dayText != null)
            {
                int dayIndex = int.Parse(dayText, Culture);
                if (dayIndex >= 0 && dayIndex < schedule.DayCount) { day = dayIndex; }
                else { ErrorLogger.WriteError("Warning: ShiftStartEndTimes->DayIndex '" + dayIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
            }
            string startDateText = reader.GetAttribute("startDate");
            if (startDateText != null)
            {
                DateTime startDate = DateTime.Parse(startDateText, Culture);
                if (schedule.IsInScheduleRange(startDate)) { startDay = schedule.GetDayIndex(startDate); }
                else { ErrorLogger.WriteError("Warning: ShiftStartEndTimes->StartDate '" + startDate.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
            }
            string endDateText = reader.GetAttribute("endDate");
            if (endDateText != null)
            {
                DateTime endDate = DateTime.Parse(endDateText, Culture);
                if (schedule.IsInScheduleRange(endDate)) { endDay = schedule.GetDayIndex(endDate); }
                else { ErrorLogger.WriteError("Warning: ShiftStartEndTimes->EndDate '" + endDate.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
            }
            // The element must be named Shift; ReadStartElement throws on any other name, which
            // ends the load.
            reader.ReadStartElement("Shift");
            while (!reader.Name.Equals("Shift", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("MinStart", StringComparison.Ordinal)) { minStart = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else if (reader.Name.Equals("MaxStart", StringComparison.Ordinal)) { maxStart = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else if (reader.Name.Equals("MinEnd", StringComparison.Ordinal)) { minEnd = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else if (reader.Name.Equals("MaxEnd", StringComparison.Ordinal)) { maxEnd = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (valid) { specs.Add(new ShiftStartEndTimesSpec(day, minStart, maxStart, minEnd, maxEnd, startDay, endDay)); }
        }

        /// <summary>
        /// Dispatches one child of ShiftStartTimes or ShiftEndTimes: Min and Max become time
        /// requests and Range becomes a window. Any other name is skipped with a warning.
        /// </summary>
        private void ReadShiftTimeEntry(XmlReader reader, global::Scheduling.Schedule schedule, List<global::Constraints.StartTimeRequest> requests, List<ShiftRangeSpec> ranges, bool isStart)
        {
            if (reader.Name.Equals("Min", StringComparison.Ordinal)) { ReadShiftTimeLimit(reader, schedule, requests, global::Scheduling.LimitKind.Min); }
            else if (reader.Name.Equals("Max", StringComparison.Ordinal)) { ReadShiftTimeLimit(reader, schedule, requests, global::Scheduling.LimitKind.Max); }
            else if (reader.Name.Equals("Range", StringComparison.Ordinal)) { ReadShiftTimeRange(reader, schedule, ranges, isStart); }
            else
            {
                ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                SkipElement(reader);
            }
        }

        /// <summary>
        /// Reads a Range window with an optional date or day attribute, where day overrides date.
        /// Start windows default to 00:00 through 24:00 and end windows to 00:00 through LocalSpan.
        /// An empty Range element is skipped without adding anything.
        /// </summary>
        private void ReadShiftTimeRange(XmlReader reader, global::Scheduling.Schedule schedule, List<ShiftRangeSpec> ranges, bool isStart)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            bool valid = true;
            int day = -1;
            TimeSpan min;
            TimeSpan max;
            if (isStart)
            {
                min = new TimeSpan(0, 0, 0, 0);
                max = new TimeSpan(1, 0, 0, 0);
            }
            else
            {
                min = new TimeSpan(0, 0, 0, 0);
                max = schedule.LocalSpan;
            }
            string dateText = reader.GetAttribute("date");
            if (dateText != null)
            {
                DateTime date = DateTime.Parse(dateText, Culture);
                if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                else { ErrorLogger.WriteError("Warning: ShiftStartEndRange->Date '" + date.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
            }
            string dayText = reader.GetAttribute("day");
            if (dayText != null)
            {
                int dayIndex = int.Parse(dayText, Culture);
                if (dayIndex >= 0 && dayIndex < schedule.DayCount) { day = dayIndex; }
                else { ErrorLogger.WriteError("Warning: ShiftStartEndRange->DayIndex '" + dayIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
            }
            reader.ReadStartElement("Range");
            while (!reader.Name.Equals("Range", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Min", StringComparison.Ordinal)) { min = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else if (reader.Name.Equals("Max", StringComparison.Ordinal)) { max = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (valid == true) { ranges.Add(new ShiftRangeSpec(day, min, max)); }
        }

        /// <summary>
        /// Reads one Min or Max time request. It is hard unless a Weight child appears, and in the
        /// hard case it carries the default weight of 1000 and a linear penalty. day is -1 unless
        /// Date or DayIndex gives one, and an out-of-range value invalidates the entry. The loop
        /// ends on either a Min or a Max end tag, so this one method serves both.
        /// </summary>
        private void ReadShiftTimeLimit(XmlReader reader, global::Scheduling.Schedule schedule, List<global::Constraints.StartTimeRequest> requests, global::Scheduling.LimitKind limit)
        {
            bool valid = true;
            string label = "";
            TimeSpan time = new TimeSpan(0, 0, 0);
            int day = -1;
            double weight = 1000;
            global::Scheduling.PenaltyFunction function = global::Scheduling.PenaltyFunction.Linear;
            bool isHard = true;
            reader.ReadStartElement();
            while (!reader.Name.Equals("Min", StringComparison.Ordinal) && !reader.Name.Equals("Max", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Time", StringComparison.Ordinal)) { time = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                else if (reader.Name.Equals("Weight", StringComparison.Ordinal)) { CurveWeight curve = ReadWeight(reader); function = curve.Function; weight = curve.Weight; isHard = false; }
                else if (reader.Name.Equals("Label", StringComparison.Ordinal)) { label = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                {
                    DateTime date = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                    if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                    else { ErrorLogger.WriteError("Warning: ShiftStartEndTime->Date '" + date.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
                }
                else if (reader.Name.Equals("DayIndex", StringComparison.Ordinal))
                {
                    int dayIndex = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (dayIndex >= 0 && dayIndex < schedule.DayCount) { day = dayIndex; }
                    else { ErrorLogger.WriteError("Warning: ShiftStartEndTime->DayIndex '" + dayIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (valid) { requests.Add(new global::Constraints.StartTimeRequest(day, time, limit, weight, function, label, isHard)); }
        }

        /// <summary>
        /// Reads one Min or Max task-length entry; any element name other than Min is treated as
        /// Max. The entry holds a task, a length in minutes, an optional day, a weight and a label.
        /// Unlike shift lengths it has no hard flag: the weight defaults to 1000 with a linear
        /// penalty. An unknown task ID invalidates it, and valid entries are shared through
        /// GetOrCreateTaskLength.
        /// </summary>
        private TaskLengthConstraint ReadTaskLength(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            global::Scheduling.LimitKind limit;
            if (reader.Name.Equals("Min", StringComparison.Ordinal)) { limit = global::Scheduling.LimitKind.Min; }
            else { limit = global::Scheduling.LimitKind.Max; }
            global::Scheduling.Task2 task = null;
            bool valid = true;
            string label = "";
            double length = 0;
            int day = -1;
            double weight = 1000;
            global::Scheduling.PenaltyFunction function = global::Scheduling.PenaltyFunction.Linear;
            reader.ReadStartElement();
            while (!reader.Name.Equals("Min", StringComparison.Ordinal) && !reader.Name.Equals("Max", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Task", StringComparison.Ordinal))
                {
                    string taskId = reader.ReadElementContentAsString();
                    task = schedule.FindTask(taskId);
                    if (task == null)
                    {
                        ErrorLogger.WriteError("Warning: Task: '" + taskId + "' in TaskLength constraint not defined (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else if (reader.Name.Equals("Length", StringComparison.Ordinal)) { length = double.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("Weight", StringComparison.Ordinal))
                {
                    CurveWeight curve = ReadWeight(reader);
                    function = curve.Function;
                    weight = curve.Weight;
                }
                else if (reader.Name.Equals("Label", StringComparison.Ordinal)) { label = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                {
                    DateTime date = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                    if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                    else { ErrorLogger.WriteError("Warning: TaskLength->Date '" + date.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
                }
                else if (reader.Name.Equals("DayIndex", StringComparison.Ordinal))
                {
                    int dayIndex = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (dayIndex >= 0 && dayIndex < schedule.DayCount) { day = dayIndex; }
                    else { ErrorLogger.WriteError("Warning: TaskLength->DayIndex '" + dayIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ")."); valid = false; }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (valid) { return GetOrCreateTaskLength(schedule, task, day, length, limit, weight, function, label); }
            return null;
        }

        /// <summary>
        /// Returns an existing TaskLengthConstraint with the same task, day, limit, penalty
        /// function, length, weight and label, or creates and records a new one. The first four
        /// values select a candidate list through the nested arrays, and the rest are compared by
        /// linear search: length and weight with tolerance, label exactly. With 7 days, an entry
        /// without a day has day -1 and is stored under day key 7, the extra slot after the real
        /// days.
        /// </summary>
        private TaskLengthConstraint GetOrCreateTaskLength(global::Scheduling.Schedule schedule, global::Scheduling.Task2 task, int day, double length, global::Scheduling.LimitKind limit, double weight, global::Scheduling.PenaltyFunction function, string label)
        {
            int dayKey = day < 0 ? schedule.DayCount : day;
            // Allocated on first use with one entry per task known at that moment.
            if (this.taskLengthCache == null) { this.taskLengthCache = new List<TaskLengthConstraint>[schedule.TaskCount()][][][]; }
            List<TaskLengthConstraint>[][][] byDay = this.taskLengthCache[task.Index];
            if (byDay == null) { byDay = new List<TaskLengthConstraint>[schedule.DayCount + 1][][]; this.taskLengthCache[task.Index] = byDay; }
            List<TaskLengthConstraint>[][] byLimit = byDay[dayKey];
            // Array sizes come from the number of enum names, and the (int) casts index into them.
            // This relies on LimitKind and PenaltyFunction values running from zero without gaps.
            if (byLimit == null) { byLimit = new List<TaskLengthConstraint>[Enum.GetNames(typeof(global::Scheduling.LimitKind)).Length][]; byDay[dayKey] = byLimit; }
            List<TaskLengthConstraint>[] byFunction = byLimit[(int)limit];
            if (byFunction == null) { byFunction = new List<TaskLengthConstraint>[Enum.GetNames(typeof(global::Scheduling.PenaltyFunction)).Length]; byLimit[(int)limit] = byFunction; }
            List<TaskLengthConstraint> candidates = byFunction[(int)function];
            if (candidates == null) { candidates = new List<TaskLengthConstraint>(); byFunction[(int)function] = candidates; }
            for (int i = 0; i < candidates.Count; i++)
            {
                TaskLengthConstraint candidate = candidates[i];
                // The label must match exactly, including case.
                if (global::Scheduling.Tolerance.AreEqual(candidate.Length, length) && global::Scheduling.Tolerance.AreEqual(candidate.Weight, weight) && candidate.Label.Equals(label)) { return candidate; }
            }
            TaskLengthConstraint created = new TaskLengthConstraint(task, day, length, limit, weight, function, label);
            candidates.Add(created);
            return created;
        }
        
        /// <summary>
        /// Reads one Min or Max shift-length entry. The units attribute on Length decides the
        /// result type: ShiftLength gives a ShiftLengthRule, while WorkTime or no attribute gives a
        /// WorkTimeConstraint. An unrecognised unit is warned about and leaves the previous unit in
        /// place. The entry is hard unless a Weight child is present, and an out-of-range Date or
        /// DayIndex makes it return null.
        /// </summary>
        private object ReadShiftLength(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            global::Scheduling.LimitKind limit;
            if (reader.Name.Equals("Min", StringComparison.Ordinal)) { limit = global::Scheduling.LimitKind.Min; }
            else { limit = global::Scheduling.LimitKind.Max; }
            bool valid = true;
            string label = "";
            double length = 0;
            int day = -1;
            double weight = 1000;
            bool isHard = true;
            global::Scheduling.PenaltyFunction function = global::Scheduling.PenaltyFunction.Linear;
            global::Constraints.WorkloadRule.WorkloadUnit unit = global::Constraints.WorkloadRule.WorkloadUnit.WorkTime;
            reader.ReadStartElement();
            while (!reader.Name.Equals("Min", StringComparison.Ordinal) && !reader.Name.Equals("Max", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Length", StringComparison.Ordinal))
                {
                    string unitText = reader.GetAttribute("units");
                    if (unitText != null)
                    {
                        if (unitText.Equals("ShiftLength", StringComparison.OrdinalIgnoreCase)) { unit = global::Constraints.WorkloadRule.WorkloadUnit.ShiftLength; }
                        else if (unitText.Equals("WorkTime", StringComparison.OrdinalIgnoreCase)) { unit = global::Constraints.WorkloadRule.WorkloadUnit.WorkTime; }
                        else { ErrorLogger.WriteError("Warning: Unknown unit attribute '" + unitText + "' (" + DescribeLocation(reader) + ")."); }
                    }
                    length = double.Parse(reader.ReadElementContentAsString(), Culture);
                }
                else if (reader.Name.Equals("Weight", StringComparison.Ordinal))
                {
                    CurveWeight curve = ReadWeight(reader);
                    function = curve.Function;
                    weight = curve.Weight;
                    isHard = false;
                }
                else if (reader.Name.Equals("Label", StringComparison.Ordinal))
                {
                    label = reader.ReadElementContentAsString();
                }
                else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                {
                    DateTime date = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                    if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                    else
                    {
                        ErrorLogger.WriteError("Warning: ShiftLength->Date '" + date.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else if (reader.Name.Equals("DayIndex", StringComparison.Ordinal))
                {
                    int dayIndex = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (dayIndex >= 0 && dayIndex < schedule.DayCount) { day = dayIndex; }
                    else
                    {
                        ErrorLogger.WriteError("Warning: ShiftLength->DayIndex '" + dayIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (valid)
            {
                if (unit == global::Constraints.WorkloadRule.WorkloadUnit.ShiftLength) { return new global::Constraints.ShiftLengthRule(day, length, limit, weight, function, label, isHard); }
                if (unit == global::Constraints.WorkloadRule.WorkloadUnit.WorkTime) { return new global::Constraints.WorkTimeConstraint(day, length, limit, weight, function, label, isHard); }
                return null;
            }
            return null;
        }
        
        /// <summary>
        /// Reads cover requirements in two forms, which may be mixed. Cov keeps its scope in
        /// attributes and its values in Min and Max children. CoverRequirement uses child elements
        /// for a time span and for Cover entries. Each becomes either per-slot ConstraintGroups
        /// added to the schedule's constraint groups or span constraints added through
        /// AddCoverConstraints. The caller has stepped inside CoverRequirements and reads its end
        /// tag.
        /// </summary>
        private void ReadCoverRequirements(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            // This is the schedule's own group list, and entries are added to it directly.
            List<ConstraintGroup> slotGroups = schedule.Constraints.Groups;
            while (!reader.Name.Equals("CoverRequirements", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Cov", StringComparison.Ordinal))
                {
                    bool valid = true;
                    string floatText = reader.GetAttribute("float");
                    string byDateText = reader.GetAttribute("bydate");
                    string byShiftEndText = reader.GetAttribute("byDateShiftEnd");
                    string consecutiveText = reader.GetAttribute("consecutive");
                    string coverId = reader.GetAttribute("ID");
                    string coverLabel = reader.GetAttribute("label");
                    // Each flag is read with XmlConvert.ToBoolean and defaults to false. float
                    // makes one set of span constraints instead of a group per slot; bydate and
                    // byDateShiftEnd count over days instead of slots; consecutive selects
                    // consecutive-task constraints.
                    bool isFloat = (floatText != null) ? System.Xml.XmlConvert.ToBoolean(floatText) : false;
                    bool byDate = (byDateText != null) ? System.Xml.XmlConvert.ToBoolean(byDateText) : false;
                    bool byShiftEnd = (byShiftEndText != null) ? System.Xml.XmlConvert.ToBoolean(byShiftEndText) : false;
                    bool consecutive = (consecutiveText != null) ? System.Xml.XmlConvert.ToBoolean(consecutiveText) : false;

                    string skillId = null;
                    global::Scheduling.PatternGroup.ScopeMode scope = global::Scheduling.PatternGroup.ScopeMode.Any;
                    // A single skill ID resolves in this order: a known skill gives Primary scope,
                    // a known skill group gives Secondary scope, and an unknown ID is created as a
                    // new skill with Primary scope. A comma list must match an existing skill
                    // group. A list that splits to nothing, such as a lone comma, invalidates the
                    // entry. Without the attribute, the scope stays Any and skillId stays null.
                    string skillText = reader.GetAttribute("skill");
                    if (skillText != null)
                    {
                        List<string> skillIds = SplitIds(skillText);
                        if (skillIds.Count == 1)
                        {
                            skillId = skillIds[0];
                            if (schedule.FindSkill(skillId) != null) { scope = global::Scheduling.PatternGroup.ScopeMode.Primary; }
                            else if (schedule.FindSkillGroup(skillId) != null) { scope = global::Scheduling.PatternGroup.ScopeMode.Secondary; }
                            else
                            {
                                scope = global::Scheduling.PatternGroup.ScopeMode.Primary;
                                schedule.AddSkill(new global::Scheduling.Skill(skillId, skillId));
                            }
                        }
                        else if (skillIds.Count > 1)
                        {
                            global::Scheduling.SkillGroup skillGroup = schedule.FindMatchingSkillGroup(skillIds);
                            if (skillGroup != null)
                            {
                                skillId = skillGroup.Name;
                                scope = global::Scheduling.PatternGroup.ScopeMode.Secondary;
                            }
                            else
                            {
                                ErrorLogger.WriteError("Warning: Unknown skill group: " + skillText + ". Unable to add cover constraint for this skill group (" + DescribeLocation(reader) + ").");
                                valid = false;
                            }
                        }
                        else
                        {
                            ErrorLogger.WriteError("Warning: Unknown skill or group: " + skillText + ". Unable to add cover constraint for this skill or group (" + DescribeLocation(reader) + ").");
                            valid = false;
                        }
                    }

                    // A single task ID resolves as a task, with GroupKind.Shift, or as a task
                    // group, with GroupKind.Day; an unknown ID invalidates the entry. A comma list
                    // is looked up, or created, as a task group. Without the attribute the task ID
                    // stays an empty string with GroupKind.Shift.
                    string taskId = "";
                    global::Scheduling.PatternGroup.GroupKind taskKind = global::Scheduling.PatternGroup.GroupKind.Shift;
                    string taskText = reader.GetAttribute("task");
                    if (taskText != null)
                    {
                        List<string> taskIds = SplitIds(taskText);
                        if (taskIds.Count == 1)
                        {
                            taskId = taskIds[0];
                            if (schedule.FindTask(taskId) != null) { taskKind = global::Scheduling.PatternGroup.GroupKind.Shift; }
                            else if (schedule.FindTaskGroup(taskId) != null) { taskKind = global::Scheduling.PatternGroup.GroupKind.Day; }
                            else
                            {
                                ErrorLogger.WriteError("Warning: Unknown task or group: " + taskId + ". Unable to add cover constraint for this task or group (" + DescribeLocation(reader) + ").");
                                valid = false;
                            }
                        }
                        else if (taskIds.Count > 1)
                        {
                            global::Scheduling.SkillSet taskGroup = schedule.GetOrCreateTaskGroup(taskIds);
                            if (taskGroup != null)
                            {
                                taskId = taskGroup.Id;
                                taskKind = global::Scheduling.PatternGroup.GroupKind.Day;
                            }
                            else
                            {
                                ErrorLogger.WriteError("Warning: Unknown task group: " + taskText + ". Unable to add cover constraint for this task group (" + DescribeLocation(reader) + ").");
                                valid = false;
                            }
                        }
                        else
                        {
                            ErrorLogger.WriteError("Warning: Unknown task or group: " + taskText + ". Unable to add cover constraint for this task or group (" + DescribeLocation(reader) + ").");
                            valid = false;
                        }
                    }

                    // start and end go through ParseDateCached, so repeated strings are parsed
                    // once per load. The attributes are required, because a missing one makes the
                    // cache lookup throw and ends the load.
                    string startText = reader.GetAttribute("start");
                    DateTime start = ParseDateCached(startText);
                    string endText = reader.GetAttribute("end");
                    DateTime end = ParseDateCached(endText);
                    List<global::Scheduling.ConstraintInput> inputs = new List<global::Scheduling.ConstraintInput>();
                    reader.ReadStartElement();
                    while (!reader.Name.Equals("Cov", StringComparison.Ordinal))
                    {
                        double value = -1;
                        global::Scheduling.PenaltyFunction function = global::Scheduling.PenaltyFunction.Linear;
                        double weight = 0;
                        // Any child name other than Min counts as Max. A weight attribute sets the
                        // weight and a function attribute the penalty shape; without either, the
                        // weight stays 0 with a linear penalty.
                        global::Scheduling.LimitKind limit = reader.Name.Equals("Min", StringComparison.Ordinal) ? global::Scheduling.LimitKind.Min : global::Scheduling.LimitKind.Max;
                        string weightText = reader.GetAttribute("weight");
                        if (weightText != null)
                        {
                            weight = double.Parse(weightText, Culture);
                            function = global::Scheduling.PenaltyFunction.Linear;
                        }
                        string functionText = reader.GetAttribute("function");
                        if (functionText != null) { function = ParseFunction(functionText, reader); }
                        value = double.Parse(reader.ReadElementContentAsString(), Culture);
                        // Only values of zero or more are kept; a Max of -1 is read and then
                        // dropped.
                        if (global::Scheduling.Tolerance.IsGreaterOrEqual(value, 0))
                        {
                            global::Scheduling.ConstraintInput input = new global::Scheduling.ConstraintInput(taskId, taskKind, skillId, scope, limit, coverId);
                            input.Label = coverLabel;
                            input.Value = value;
                            input.Kind = function;
                            input.Weight = weight;
                            input.Consecutive = consecutive;
                            input.ByDate = byDate;
                            input.ByShiftEnd = byShiftEnd;
                            inputs.Add(input);
                        }
                    }
                    reader.ReadEndElement();
                    // An entry with a failed resolution, or with no kept values, is dropped after
                    // its children have been consumed.
                    if (valid && inputs.Count > 0)
                    {
                        if (byDate || byShiftEnd)
                        {
                            // By-date covers use day indexes from GetDayIndexRange. A null range
                            // is reported using the original start and end text.
                            global::Scheduling.Span dateSpan = schedule.GetDayIndexRange(start, end);
                            if (dateSpan != null) { AddCoverConstraints(schedule, dateSpan, inputs); }
                            else { ErrorLogger.WriteError("Warning: Non-valid date range for cover constraint '" + startText + " to " + endText + "' (" + DescribeLocation(reader) + ")."); }
                        }
                        else
                        {
                            global::Scheduling.Span slotSpan = GetSpanCached(schedule, start, end);
                            if (slotSpan != null)
                            {
                                // Without float, each slot in the span gets its own
                                // ConstraintGroup, and all of these groups share the same inputs
                                // list object; slots 8 through 11 give four groups. With float,
                                // the span becomes one set of span constraints. A null slot span
                                // adds nothing and writes no warning.
                                if (isFloat == false)
                                {
                                    for (int slot = slotSpan.Start; slot <= slotSpan.End; slot++) { slotGroups.Add(new ConstraintGroup(slot, inputs)); }
                                }
                                else { AddCoverConstraints(schedule, slotSpan, inputs); }
                            }
                        }
                    }
                }
                else if (reader.Name.Equals("CoverRequirement", StringComparison.Ordinal))
                {
                    // CoverRequirement gives either Start and End times, turned into a slot span,
                    // or an Index child naming a single slot, which must be a valid slot.
                    reader.ReadStartElement("CoverRequirement");
                    bool requirementValid = true;
                    global::Scheduling.Span requirementSpan = null;
                    if (reader.Name.Equals("Start", StringComparison.Ordinal))
                    {
                        DateTime requirementStart = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                        DateTime requirementEnd = DateTime.Parse(reader.ReadElementContentAsString("End", ""), Culture);
                        requirementSpan = GetSpanCached(schedule, requirementStart, requirementEnd);
                    }
                    else
                    {
                        int slotIndex = int.Parse(reader.ReadElementContentAsString("Index", ""), Culture);
                        requirementSpan = new global::Scheduling.Span(slotIndex, slotIndex);
                        if (schedule.IsValidSlot(slotIndex) == false)
                        {
                            ErrorLogger.WriteError("Warning: Cover for index : " + slotIndex.ToString() + " not in scheduling period range (" + DescribeLocation(reader) + ").");
                            requirementValid = false;
                        }
                    }
                    List<global::Scheduling.ConstraintInput> covers = new List<global::Scheduling.ConstraintInput>();
                    while (!reader.Name.Equals("CoverRequirement", StringComparison.Ordinal))
                    {
                        // Each Cover child adds up to two inputs to the shared list.
                        ReadCover(reader, covers, schedule);
                    }
                    reader.ReadEndElement();
                    if (requirementValid == true && covers.Count > 0 && requirementSpan != null)
                    {
                        // A single-slot span, whether it comes from Index or from times that fall
                        // in one slot, becomes a ConstraintGroup. A longer span goes to
                        // AddCoverConstraints.
                        if (requirementSpan.Start == requirementSpan.End) { slotGroups.Add(new ConstraintGroup(requirementSpan.Start, covers)); }
                        else { AddCoverConstraints(schedule, requirementSpan, covers); }
                    }
                }
                else 
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
        }

        /// <summary>
        /// Parses a date with the invariant culture and remembers up to 8000 distinct strings; past
        /// that limit, new strings are parsed every time without being stored. The key is the raw
        /// text, so two spellings of the same instant are cached separately.
        /// </summary>
        private DateTime ParseDateCached(string text)
        {
            DateTime date;
            if (dateCache.TryGetValue(text, out date) == true) { return date; }
            date = DateTime.Parse(text, Culture);
            if (dateCache.Count < 8000) { dateCache.Add(text, date); }
            return date;
        }
        
        /// <summary>
        /// Returns the slot span for a start and end, caching by start and then by end. At most
        /// 8000 starts are kept, each with at most 4 ends; further ends for a known start are
        /// computed each time. A null span from GetSlotRange is cached like any other, so a
        /// repeated out-of-range interval is also answered from the cache.
        /// </summary>
        private global::Scheduling.Span GetSpanCached(global::Scheduling.Schedule schedule, DateTime start, DateTime end)
        {
            Dictionary<DateTime, global::Scheduling.Span> byEnd;
            global::Scheduling.Span span;
            if (spanCache.TryGetValue(start, out byEnd) == true)
            {
                if (byEnd.TryGetValue(end, out span) == true) { return span; }
                span = schedule.GetSlotRange(start, end);
                if (byEnd.Count < 4) { byEnd.Add(end, span); }
                return span;
            }
            global::Scheduling.Span created = schedule.GetSlotRange(start, end);
            if (spanCache.Count < 8000)
            {
                byEnd = new Dictionary<DateTime, global::Scheduling.Span>(4);
                if (byEnd.Count < 4) { byEnd.Add(end, created); }
                spanCache.Add(start, byEnd);
            }
            return created;
        }
        
        /// <summary>
        /// Turns cover inputs into span constraints from span.Start to span.End, which hold slots
        /// or day indexes depending on the caller. Negative values are skipped. The constraint type
        /// is chosen in priority order: consecutive first, then by-date or by-shift-end, otherwise
        /// a plain index span. Every constraint copies the skill, scope, limit value, label,
        /// penalty kind and weight from its input.
        /// </summary>
        private void AddCoverConstraints(global::Scheduling.Schedule schedule, global::Scheduling.Span span, List<global::Scheduling.ConstraintInput> inputs)
        {
            for (int i = 0; i < inputs.Count; i++)
            {
                global::Scheduling.ConstraintInput input = inputs[i];
                if (global::Scheduling.Tolerance.IsLess(input.Value, 0) == true) { continue; }
                // The target index is the task's index for GroupKind.Shift or the task group's
                // index for GroupKind.Day, and stays 0 for any other kind.
                int index = 0;
                if (input.TaskKind == global::Scheduling.PatternGroup.GroupKind.Shift) { index = schedule.FindTask(input.TaskId).Index; }
                else if (input.TaskKind == global::Scheduling.PatternGroup.GroupKind.Day) { index = schedule.FindTaskGroup(input.TaskId).Index; }
                if (input.Consecutive == true)
                {
                    global::Constraints.ConsecutiveTasksConstraint consecutiveRule = new global::Constraints.ConsecutiveTasksConstraint(input.TaskKind, input.Limit, span.Start, span.End, index, input.Id);
                    consecutiveRule.Skills = input.Skill;
                    consecutiveRule.SkillScope = input.SkillScope;
                    consecutiveRule.Limit = input.Value;
                    consecutiveRule.CoverLabel = input.Label;
                    consecutiveRule.Kind = input.Kind;
                    consecutiveRule.Weight = input.Weight;
                    schedule.AddConsecutiveRule(consecutiveRule);
                }
                else if (input.ByDate || input.ByShiftEnd)
                {
                    // The by-shift-end flag goes to the constructor, so one DaySpanConstraint type
                    // covers both by-date variants.
                    global::Constraints.DaySpanConstraint daySpanRule = new global::Constraints.DaySpanConstraint(input.TaskKind, input.Limit, span.Start, span.End, index, input.Id, input.ByShiftEnd);
                    daySpanRule.Skills = input.Skill;
                    daySpanRule.SkillScope = input.SkillScope;
                    daySpanRule.Limit = input.Value;
                    daySpanRule.CoverLabel = input.Label;
                    daySpanRule.Kind = input.Kind;
                    daySpanRule.Weight = input.Weight;
                    schedule.AddDaySpanRule(daySpanRule);
                }
                else
                {
                    global::Constraints.IndexSpanConstraint indexSpanRule = new global::Constraints.IndexSpanConstraint(input.TaskKind, input.Limit, span.Start, span.End, index, input.Id);
                    indexSpanRule.Skills = input.Skill;
                    indexSpanRule.SkillScope = input.SkillScope;
                    indexSpanRule.Limit = input.Value;
                    indexSpanRule.CoverLabel = input.Label;
                    indexSpanRule.Kind = input.Kind;
                    indexSpanRule.Weight = input.Weight;
                    schedule.AddIndexSpanRule(indexSpanRule);
                }
            }
        }
        
        /// <summary>
        /// Reads one Cover entry of a CoverRequirement. Its children are positional: an optional
        /// Skill or SkillGroup, then a Task or TaskGroup, then optional Min, Max and Label, in that
        /// order. A child out of this order is not matched, and the closing ReadEndElement then
        /// finds a start tag and throws, which ends the load. An unknown task or task group drops
        /// the whole Cover.
        /// </summary>
        private void ReadCover(XmlReader reader, List<global::Scheduling.ConstraintInput> covers, global::Scheduling.Schedule schedule)
        {
            string taskId = "";
            global::Scheduling.PatternGroup.GroupKind taskKind = global::Scheduling.PatternGroup.GroupKind.Shift;
            string skillId = null;
            global::Scheduling.PatternGroup.ScopeMode scope = global::Scheduling.PatternGroup.ScopeMode.Any;
            string label = null;
            bool consecutive = false;
            string coverId = null;
            // Attributes are read before ReadStartElement moves off the element, since they are no
            // longer available after that.
            if (reader.HasAttributes)
            {
                string consecutiveText = reader.GetAttribute("consecutive");
                if (consecutiveText != null) { consecutive = System.Xml.XmlConvert.ToBoolean(consecutiveText); }
                coverId = reader.GetAttribute("ID");
            }
            reader.ReadStartElement("Cover");
            if (reader.Name.Equals("Skill", StringComparison.Ordinal)) { scope = global::Scheduling.PatternGroup.ScopeMode.Primary; skillId = reader.ReadElementContentAsString(); }
            else if (reader.Name.Equals("SkillGroup", StringComparison.Ordinal)) { scope = global::Scheduling.PatternGroup.ScopeMode.Secondary; skillId = reader.ReadElementContentAsString(); }
            if (reader.Name.Equals("Task", StringComparison.Ordinal)) { taskKind = global::Scheduling.PatternGroup.GroupKind.Shift; taskId = reader.ReadElementContentAsString(); }
            else if (reader.Name.Equals("TaskGroup", StringComparison.Ordinal)) { taskKind = global::Scheduling.PatternGroup.GroupKind.Day; taskId = reader.ReadElementContentAsString(); }
            else { ErrorLogger.WriteError("Warning: Unknown cover type. (" + DescribeLocation(reader) + ")."); }
            // -1 marks a missing Min or Max. Each present value becomes its own input, so a Cover
            // with both gives two inputs that share task, skill, label and ID.
            double minValue = -1;
            double maxValue = -1;
            global::Scheduling.PenaltyFunction minFunction = global::Scheduling.PenaltyFunction.Linear;
            global::Scheduling.PenaltyFunction maxFunction = global::Scheduling.PenaltyFunction.Linear;
            double minWeight = 0;
            double maxWeight = 0;
            if (reader.Name.Equals("Min", StringComparison.Ordinal))
            {
                string minWeightText = reader.GetAttribute("weight");
                if (minWeightText != null)
                {
                    minWeight = double.Parse(minWeightText, Culture);
                    minFunction = global::Scheduling.PenaltyFunction.Linear;
                }
                string minFunctionText = reader.GetAttribute("function");
                if (minFunctionText != null) { minFunction = ParseFunction(minFunctionText, reader); }
                minValue = double.Parse(reader.ReadElementContentAsString(), Culture);
            }
            if (reader.Name.Equals("Max", StringComparison.Ordinal))
            {
                string maxWeightText = reader.GetAttribute("weight");
                if (maxWeightText != null)
                {
                    maxWeight = double.Parse(maxWeightText, Culture);
                    maxFunction = global::Scheduling.PenaltyFunction.Linear;
                }
                string maxFunctionText = reader.GetAttribute("function");
                if (maxFunctionText != null) { maxFunction = ParseFunction(maxFunctionText, reader); }
                maxValue = double.Parse(reader.ReadElementContentAsString(), Culture);
            }
            if (reader.Name.Equals("Label", StringComparison.Ordinal)) { label = reader.ReadElementContentAsString(); }
            reader.ReadEndElement();
            if (taskKind == global::Scheduling.PatternGroup.GroupKind.Shift && schedule.FindTask(taskId) == null)
            {
                ErrorLogger.WriteError("Warning: Unknown task: " + taskId + ". Unable to add cover constraint for this task (" + DescribeLocation(reader) + ").");
                return;
            }
            if (taskKind == global::Scheduling.PatternGroup.GroupKind.Day && schedule.FindTaskGroup(taskId) == null)
            {
                ErrorLogger.WriteError("Warning: Unknown task group: " + taskId + ". Unable to add cover constraint for this task group (" + DescribeLocation(reader) + ").");
                return;
            }
            if (global::Scheduling.Tolerance.IsGreaterOrEqual(minValue, 0))
            {
                global::Scheduling.ConstraintInput minInput = new global::Scheduling.ConstraintInput(taskId, taskKind, skillId, scope, global::Scheduling.LimitKind.Min, coverId);
                minInput.Label = label;
                minInput.Value = minValue;
                minInput.Kind = minFunction;
                minInput.Weight = minWeight;
                minInput.Consecutive = consecutive;
                minInput.ByDate = false;
                minInput.ByShiftEnd = false;
                covers.Add(minInput);
            }
            if (global::Scheduling.Tolerance.IsGreaterOrEqual(maxValue, 0))
            {
                global::Scheduling.ConstraintInput maxInput = new global::Scheduling.ConstraintInput(taskId, taskKind, skillId, scope, global::Scheduling.LimitKind.Max, coverId);
                maxInput.Label = label;
                maxInput.Value = maxValue;
                maxInput.Kind = maxFunction;
                maxInput.Weight = maxWeight;
                maxInput.Consecutive = consecutive;
                maxInput.ByDate = false;
                maxInput.ByShiftEnd = false;
                covers.Add(maxInput);
            }
        }

        /// <summary>
        /// Maps a function attribute to a PenaltyFunction without regard to case. An unknown name
        /// is reported and falls back to Linear.
        /// </summary>
        private global::Scheduling.PenaltyFunction ParseFunction(string text, XmlReader reader)
        {
            if (text.Equals("Linear", StringComparison.OrdinalIgnoreCase)) { return global::Scheduling.PenaltyFunction.Linear; }
            else if (text.Equals("Quadratic", StringComparison.OrdinalIgnoreCase)) { return global::Scheduling.PenaltyFunction.Quadratic; }
            else if (text.Equals("Constant", StringComparison.OrdinalIgnoreCase)) { return global::Scheduling.PenaltyFunction.Constant; }
            else { ErrorLogger.WriteError("Warning: Unknown function attribute '" + text + "' (" + DescribeLocation(reader) + ")."); }
            return global::Scheduling.PenaltyFunction.Linear;
        }
        
        /// <summary>
        /// Reads a Weight element: the function attribute gives the penalty shape, Linear when
        /// absent or unknown, and the content gives the weight. The content is always parsed, so an
        /// empty Weight element throws and ends the load.
        /// </summary>
        private CurveWeight ReadWeight(XmlReader reader)
        {
            double weight = 1000;
            global::Scheduling.PenaltyFunction function = global::Scheduling.PenaltyFunction.Linear;
            string functionText = reader.GetAttribute("function");
            if (functionText != null)
            {
                if (functionText.Equals("Linear", StringComparison.OrdinalIgnoreCase)) { function = global::Scheduling.PenaltyFunction.Linear; }
                else if (functionText.Equals("Quadratic", StringComparison.OrdinalIgnoreCase)) { function = global::Scheduling.PenaltyFunction.Quadratic; }
                else if (functionText.Equals("Constant", StringComparison.OrdinalIgnoreCase)) { function = global::Scheduling.PenaltyFunction.Constant; }
                else { ErrorLogger.WriteError("Warning: Unknown function attribute '" + functionText + "' (" + DescribeLocation(reader) + ")."); }
            }
            else { function = global::Scheduling.PenaltyFunction.Linear; }
            weight = double.Parse(reader.ReadElementContentAsString(), Culture);
            return new CurveWeight(function, weight);
        }
        
        /// <summary>
        /// Reads all DayRange entries first and then applies them in two passes. The first range
        /// without a day, which has Offset() below zero, is a template for every day: each day's
        /// window starts at that day's midnight plus the template's start time and lasts the
        /// template's number of slots. Ranges with a day then replace that day's window, and later
        /// ranges without a day are ignored.
        /// </summary>
        private void ReadDayRanges(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            List<global::Scheduling.PeriodWindow> ranges = new List<global::Scheduling.PeriodWindow>(14);
            reader.ReadStartElement("DayRanges");
            while (!reader.Name.Equals("DayRanges", StringComparison.Ordinal))
            {
                global::Scheduling.PeriodWindow range = ReadDayRange(reader, schedule);
                if (range != null) { ranges.Add(range); }
            }
            reader.ReadEndElement();
            foreach (global::Scheduling.PeriodWindow defaultRange in ranges)
            {
                if (defaultRange.Offset() < 0)
                {
                    for (int day = 0; day < schedule.DayCount; day++)
                    {
                        DateTime dayDate = schedule.GetDayDate(day);
                        DateTime midnight = new DateTime(dayDate.Year, dayDate.Month, dayDate.Day, 0, 0, 0, 0, DateTimeKind.Utc);
                        DateTime rangeStart = midnight.Add(defaultRange.StartDate().TimeOfDay);
                        // A template starting at 06:00 and lasting 64 slots of 15 minutes gives
                        // each day 06:00 to 22:00, since 64 * 15 = 960 minutes.
                        DateTime rangeEnd = rangeStart.AddMinutes(defaultRange.Length() * schedule.SlotMinutes);
                        schedule.Days[day] = new global::Scheduling.PeriodWindow(day, rangeStart, rangeEnd, defaultRange.Length());
                    }
                    break;
                }
            }
            foreach (global::Scheduling.PeriodWindow dayRange in ranges)
            {
                // If several dated ranges name the same day, the one later in the list replaces
                // the earlier.
                if (dayRange.Offset() >= 0 && dayRange.Offset() < schedule.Days.Length) { schedule.Days[dayRange.Offset()] = dayRange; }
            }
            // Slots are recalculated only when at least one range was read, so an empty section
            // leaves the default layout.
            if (ranges.Count > 0) { schedule.RecalculateSlots(); }
        }
        
        /// <summary>
        /// Reads one DayRange. Without Date or Day, it has day -1 and its date defaults to the
        /// schedule start, which makes it the template in ReadDayRanges. Times default to the whole
        /// day, 00:00 to 24:00, and an EndTime beyond 24 hours is warned about and clamped to
        /// 24:00. It returns null when the day or the times are invalid.
        /// </summary>
        private global::Scheduling.PeriodWindow ReadDayRange(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            int day = -1;
            bool valid = true;
            DateTime date = schedule.StartDate;
            DateTime rangeStart = new DateTime();
            TimeSpan startTime = new TimeSpan(0, 0, 0, 0);
            TimeSpan endTime = new TimeSpan(1, 0, 0, 0);
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement("DayRange");
                while (!reader.Name.Equals("DayRange", StringComparison.Ordinal))
                {
                    if (reader.Name.Equals("Date", StringComparison.Ordinal))
                    {
                        string dateText = reader.ReadElementContentAsString();
                        date = DateTime.Parse(dateText, Culture);
                        if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                        else { ErrorLogger.WriteError("Warning: DayRange Date '" + dateText + "' outside of scheduling range (" + DescribeLocation(reader) + ")."); valid = false; }
                    }
                    else if (reader.Name.Equals("Day", StringComparison.Ordinal))
                    {
                        day = int.Parse(reader.ReadElementContentAsString(), Culture);
                        if (schedule.IsValidDay(day)) { date = schedule.GetDayDate(day); }
                        else { ErrorLogger.WriteError("Warning: DayRange Day '" + day.ToString() + "' outside of scheduling range (" + DescribeLocation(reader) + ")."); valid = false; }
                    }
                    else if (reader.Name.Equals("StartTime", StringComparison.Ordinal)) { startTime = TimeSpan.Parse(reader.ReadElementContentAsString()); }
                    else if (reader.Name.Equals("EndTime", StringComparison.Ordinal))
                    {
                        endTime = TimeSpan.Parse(reader.ReadElementContentAsString());
                        if (global::Scheduling.Tolerance.IsGreater(endTime.TotalHours, 24.0)) { ErrorLogger.WriteError("Warning: DayRange EndTime > 1.00:00 (" + DescribeLocation(reader) + ")"); endTime = new TimeSpan(1, 0, 0, 0); }
                    }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Unknown element : <" + reader.Name + ">  (" + DescribeLocation(reader) + ").");
                        SkipElement(reader);
                    }
                }
                reader.ReadEndElement();
            }
            DateTime midnight = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0, DateTimeKind.Utc);
            if (valid) { rangeStart = midnight.Add(startTime); }
            int length = 0;
            // The length is a whole number of slots, truncated. At 15-minute slots, 08:00 to 16:10
            // gives 490 / 15 = 32.67, so 32 slots, and the end becomes 08:00 plus 480 minutes,
            // 16:00. Equal start and end pass this check with length 0; only a start after the end
            // is rejected.
            if (startTime.Ticks > endTime.Ticks) { ErrorLogger.WriteError("Warning: DayRange StartTime later or equal to EndTime (" + DescribeLocation(reader) + ")"); valid = false; }
            else { length = (int)(endTime.Subtract(startTime).TotalMinutes / schedule.SlotMinutes); }
            if (valid)
            {
                DateTime rangeEnd = rangeStart.AddMinutes(length * schedule.SlotMinutes);
                return new global::Scheduling.PeriodWindow(day, rangeStart, rangeEnd, length);
            }
            return null;
        }
        
        /// <summary>
        /// Reads one TimeUnits element into a two-element array holding the minimum rule at index 0
        /// and the maximum at index 1, with null where one is absent. Both rules share the period,
        /// which defaults to the whole horizon. PeriodStart and PeriodEnd accept a day index or a
        /// date, while the obsolete Region forms use separate index and date elements. An
        /// out-of-range bound, or an end before the start, makes the whole entry null and is
        /// logged.
        /// </summary>
        internal global::Constraints.WorkloadRule[] ReadWorkloadUnits(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            int startDay = 0;
            int endDay = schedule.DayCount - 1;
            global::Constraints.WorkloadRule minRule = null;
            global::Constraints.WorkloadRule maxRule = null;
            global::Constraints.WorkloadRule[] rules = new global::Constraints.WorkloadRule[2];
            bool invalid = false;
            reader.ReadStartElement("TimeUnits");
            while (!reader.Name.Equals("TimeUnits", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Min", StringComparison.Ordinal))
                {
                    // The Comparison is set here after ReadWorkloadLimit returns, since that
                    // method does not know which element it read.
                    minRule = ReadWorkloadLimit(reader, schedule);
                    minRule.Comparison = global::Scheduling.LimitKind.Min;
                }
                else if (reader.Name.Equals("Max", StringComparison.Ordinal))
                {
                    maxRule = ReadWorkloadLimit(reader, schedule);
                    maxRule.Comparison = global::Scheduling.LimitKind.Max;
                }
                else if (reader.Name.Equals("PeriodStart", StringComparison.Ordinal))
                {
                    string startText = reader.ReadElementContentAsString();
                    // TryParseDayOrDate has already logged the reason on failure, so only the flag
                    // is set here.
                    if (TryParseDayOrDate(reader, startText, schedule, out int parsedStart)) { startDay = parsedStart; } else { invalid = true; }
                }
                else if (reader.Name.Equals("PeriodEnd", StringComparison.Ordinal))
                {
                    string endText = reader.ReadElementContentAsString();
                    if (TryParseDayOrDate(reader, endText, schedule, out int parsedEnd)) { endDay = parsedEnd; } else { invalid = true; }
                }
                else if (reader.Name.Equals("RegionStart", StringComparison.Ordinal))
                {
                    if (warnObsolete) { ErrorLogger.WriteError("Warning: <RegionStart> element in <TimeUnits> is obsolete. Use <PeriodStart> instead."); }
                    int regionStart = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (regionStart >= 0 && regionStart < schedule.DayCount) { startDay = regionStart; }
                    else
                    {
                        ErrorLogger.WriteError("Warning: TimeUnits->RegionStart '" + regionStart.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        invalid = true;
                    }
                }
                else if (reader.Name.Equals("RegionStartDate", StringComparison.Ordinal))
                {
                    if (warnObsolete) { ErrorLogger.WriteError("Warning: <RegionStartDate> element in <TimeUnits> is obsolete. Use <PeriodStart> instead."); }
                    DateTime regionStartDate = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                    if (schedule.IsInScheduleRange(regionStartDate)) { startDay = schedule.GetDayIndex(regionStartDate); }
                    else
                    {
                        ErrorLogger.WriteError("Warning: TimeUnits->RegionStartDate '" + regionStartDate.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        invalid = true;
                    }
                }
                else if (reader.Name.Equals("RegionEnd", StringComparison.Ordinal))
                {
                    if (warnObsolete) { ErrorLogger.WriteError("Warning: <RegionEnd> element in <TimeUnits> is obsolete. Use <PeriodEnd> instead."); }
                    int regionEnd = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (regionEnd >= 0 && regionEnd < schedule.DayCount) { endDay = regionEnd; }
                    else
                    {
                        ErrorLogger.WriteError("Warning: TimeUnits->RegionEnd '" + regionEnd.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        invalid = true;
                    }
                }
                else if (reader.Name.Equals("RegionEndDate", StringComparison.Ordinal))
                {
                    if (warnObsolete) { ErrorLogger.WriteError("Warning: <RegionEndDate> element in <TimeUnits> is obsolete. Use <PeriodEnd> instead."); }
                    DateTime regionEndDate = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                    if (schedule.IsInScheduleRange(regionEndDate)) { endDay = schedule.GetDayIndex(regionEndDate); }
                    else
                    {
                        ErrorLogger.WriteError("Warning: TimeUnits->RegionEndDate '" + regionEndDate.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        invalid = true;
                    }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (invalid) return null;
            if (endDay < startDay)
            {
                ErrorLogger.WriteError("Warning: Workload end region '" + endDay.ToString() + "' is before start region '" + startDay.ToString() + "' (" + DescribeLocation(reader) + ").");
                return null;
            }
            if (minRule != null) { minRule.StartDay = startDay; minRule.EndDay = endDay; rules[0] = minRule; }
            if (maxRule != null) { maxRule.StartDay = startDay; maxRule.EndDay = endDay; rules[1] = maxRule; }
            return rules;
        }
        
        /// <summary>
        /// Reads one Min or Max workload limit. It starts as a WorkTime count of 0 with weight
        /// 10000 and IsHard set. A Weight child clears IsHard.
        /// </summary>
        private global::Constraints.WorkloadRule ReadWorkloadLimit(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            // The rule starts by covering the whole horizon; ReadWorkloadUnits then overwrites
            // StartDay and EndDay with the shared period.
            global::Constraints.WorkloadRule rule = new global::Constraints.WorkloadRule(0, schedule.DayCount - 1);
            reader.ReadStartElement();
            rule.Weight = 10000;
            rule.Kind = global::Scheduling.PenaltyFunction.Linear;
            rule.Limit = 0;
            rule.EndsByShift = false;
            rule.Unit = global::Constraints.WorkloadRule.WorkloadUnit.WorkTime;
            rule.IsHard = true;
            while (!reader.Name.Equals("Max", StringComparison.Ordinal) && !reader.Name.Equals("Min", StringComparison.Ordinal))
            {
                // The ID is read from each child element in turn, so the rule ends up with the ID
                // attribute of its last child, or null when that child has none.
                rule.Id = reader.GetAttribute("ID");
                if (reader.Name.Equals("Count", StringComparison.Ordinal))
                {
                    // units chooses between counting shift length and counting work time; an
                    // unknown value is warned about and the current unit is kept. byShiftEndTime
                    // sets EndsByShift, and the element content is the limit.
                    string unitText = reader.GetAttribute("units");
                    if (unitText != null)
                    {
                        if (unitText.Equals("ShiftLength", StringComparison.OrdinalIgnoreCase)) { rule.Unit = global::Constraints.WorkloadRule.WorkloadUnit.ShiftLength; }
                        else if (unitText.Equals("WorkTime", StringComparison.OrdinalIgnoreCase)) { rule.Unit = global::Constraints.WorkloadRule.WorkloadUnit.WorkTime; }
                        else { ErrorLogger.WriteError("Warning: Unknown unit attribute '" + unitText + "' (" + DescribeLocation(reader) + ")."); }
                    }
                    string byShiftEndText = reader.GetAttribute("byShiftEndTime");
                    if (byShiftEndText != null) { rule.EndsByShift = System.Xml.XmlConvert.ToBoolean(byShiftEndText); }
                    rule.Limit = double.Parse(reader.ReadElementContentAsString(), Culture);
                }
                else if (reader.Name.Equals("Weight", StringComparison.Ordinal))
                {
                    string functionText = reader.GetAttribute("function");
                    if (functionText != null)
                    {
                        if (functionText.Equals("Linear", StringComparison.OrdinalIgnoreCase)) { rule.Kind = global::Scheduling.PenaltyFunction.Linear; }
                        else if (functionText.Equals("Quadratic", StringComparison.OrdinalIgnoreCase)) { rule.Kind = global::Scheduling.PenaltyFunction.Quadratic; }
                        else if (functionText.Equals("Constant", StringComparison.OrdinalIgnoreCase)) { rule.Kind = global::Scheduling.PenaltyFunction.Constant; }
                        else { ErrorLogger.WriteError("Warning: Unknown function attribute '" + functionText + "' (" + DescribeLocation(reader) + ")."); }
                    }
                    else { rule.Kind = global::Scheduling.PenaltyFunction.Linear; }
                    rule.Weight = double.Parse(reader.ReadElementContentAsString(), Culture);
                    rule.IsHard = false;
                }
                else if (reader.Name.Equals("Label", StringComparison.Ordinal)) { rule.Label = reader.ReadElementContentAsString(); }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            return rule;
        }
        
        /// <summary>
        /// Reads one Employee and, unless it is marked as not in the roster, creates it and adds it
        /// to the schedule. Children are gathered first and applied only after the element is read,
        /// so they may come in any order. Contracts resolve to a shared ProblemData, unknown skills
        /// are created, valid tasks with a positive weight widen the schedule's weight range, and
        /// transfer groups with at least two tasks are kept.
        /// </summary>
        private void ReadEmployee(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            string employeeId = reader.GetAttribute("ID");
            bool inRoster = true;
            // The display name defaults to the ID.
            string name = employeeId;
            List<string> skillIds = new List<string>();
            List<global::Constraints.TaskAssignment> validTasks = null;
            List<global::Scheduling.TaskLink> dependentTasks = null;
            List<List<global::Scheduling.Task2>> transferGroups = new List<List<global::Scheduling.Task2>>();
            List<string> contractIds = new List<string>();
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement("Employee");
                while (!reader.Name.Equals("Employee", StringComparison.Ordinal))
                {
                    if (reader.Name.Equals("Name", StringComparison.Ordinal)) { name = reader.ReadElementContentAsString(); }
                    else if (reader.Name.Equals("InRoster", StringComparison.Ordinal))
                    {
                        if (warnObsolete) { ErrorLogger.WriteError("Warning: <InRoster> element in <Employee> is obsolete."); }
                        inRoster = reader.ReadElementContentAsBoolean();
                    }
                    else if (reader.Name.Equals("ContractID", StringComparison.Ordinal))
                    {
                        string contractId = reader.ReadElementContentAsString();
                        // A contract ID listed twice is warned about for each repeat and kept
                        // once. An unknown one is warned about and left out, so it never reaches
                        // GetProblemData.
                        if (!contractIds.Contains(contractId))
                        {
                            if (this.FindContract(contractId) == null) { ErrorLogger.WriteError("Warning: ContractID '" + contractId + "' (for employee " + employeeId + ") not defined (" + DescribeLocation(reader) + ")."); }
                            else { contractIds.Add(contractId); }
                        }
                        else { ErrorLogger.WriteError("Warning: ContractID '" + contractId + "' is defined more than once for employee " + employeeId + " (" + DescribeLocation(reader) + ")."); }
                    }
                    else if (reader.Name.Equals("Skills", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("Skills");
                            while (!reader.Name.Equals("Skills", StringComparison.Ordinal))
                            {
                                string skillId = reader.ReadElementContentAsString("Skill", "");
                                skillIds.Add(skillId);
                            }
                            reader.ReadEndElement();
                        }
                    }
                    else if (reader.Name.Equals("ValidTasks", StringComparison.Ordinal))
                    {
                        // The list is created even for an empty ValidTasks element, so an empty
                        // element still gives the employee an empty valid-task set, which differs
                        // from leaving the element out.
                        if (validTasks == null) { validTasks = new List<global::Constraints.TaskAssignment>(); }
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("ValidTasks");
                            while (!reader.Name.Equals("ValidTasks", StringComparison.Ordinal))
                            {
                                double taskWeight = 0;
                                global::Scheduling.PenaltyFunction taskFunction = global::Scheduling.PenaltyFunction.Linear;
                                string weightText = reader.GetAttribute("weight");
                                string functionText = reader.GetAttribute("function");
                                // weight defaults to 0 and function to Linear. A Task with an
                                // unknown ID is skipped after its element has been read, so
                                // continuing leaves the loop aligned.
                                if (weightText != null) { taskWeight = double.Parse(weightText, Culture); taskFunction = global::Scheduling.PenaltyFunction.Linear; }
                                if (functionText != null)
                                {
                                    if (functionText.Equals("Linear", StringComparison.OrdinalIgnoreCase)) { taskFunction = global::Scheduling.PenaltyFunction.Linear; }
                                    else if (functionText.Equals("Quadratic", StringComparison.OrdinalIgnoreCase)) { taskFunction = global::Scheduling.PenaltyFunction.Quadratic; }
                                    else if (functionText.Equals("Constant", StringComparison.OrdinalIgnoreCase)) { taskFunction = global::Scheduling.PenaltyFunction.Constant; }
                                    else { ErrorLogger.WriteError("Warning: Unknown function attribute '" + functionText + "' (" + DescribeLocation(reader) + ")."); }
                                }
                                string taskId = reader.ReadElementContentAsString("Task", "");
                                global::Scheduling.Task2 validTask = schedule.FindTask(taskId);
                                if (validTask == null)
                                {
                                    ErrorLogger.WriteError("Warning: Task '" + taskId + "' in ValidTasks not defined (" + DescribeLocation(reader) + ").");
                                    continue;
                                }
                                validTasks.Add(new global::Constraints.TaskAssignment(validTask, taskWeight, taskFunction));
                            }
                            reader.ReadEndElement();
                        }
                    }
                    else if (reader.Name.Equals("ValidTaskTransfers", StringComparison.Ordinal))
                    {
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("ValidTaskTransfers");
                            while (!reader.Name.Equals("ValidTaskTransfers", StringComparison.Ordinal))
                            {
                                // Each TaskGroup inside ValidTaskTransfers lists tasks between
                                // which transfers are allowed. Unknown IDs are warned about,
                                // duplicates are dropped, and groups left with fewer than two
                                // tasks are discarded.
                                List<global::Scheduling.Task2> transferGroup = new List<global::Scheduling.Task2>();
                                reader.ReadStartElement("TaskGroup");
                                while (!reader.Name.Equals("TaskGroup", StringComparison.Ordinal))
                                {
                                    string transferTaskId = reader.ReadElementContentAsString("Task", "");
                                    global::Scheduling.Task2 transferTask = schedule.FindTask(transferTaskId);
                                    if (transferTask == null) { ErrorLogger.WriteError("Warning: Task '" + transferTaskId + "' in TaskGroup not defined (" + DescribeLocation(reader) + ")."); }
                                    else if (!transferGroup.Contains(transferTask)) { transferGroup.Add(transferTask); }
                                }
                                reader.ReadEndElement();
                                if (transferGroup.Count > 1) { transferGroups.Add(transferGroup); }
                            }
                            reader.ReadEndElement();
                        }
                    }
                    else if (reader.Name.Equals("DependentTasks", StringComparison.Ordinal))
                    {
                        if (dependentTasks == null) { dependentTasks = new List<global::Scheduling.TaskLink>(); }
                        if (reader.IsEmptyElement) { reader.Read(); }
                        else
                        {
                            reader.ReadStartElement("DependentTasks");
                            while (!reader.Name.Equals("DependentTasks", StringComparison.Ordinal))
                            {
                                // Dependencies are given by attributes, with any body ignored.
                                // Durations are in minutes, 0 when absent, and are also stored
                                // rounded up to slots; 35 minutes at 15-minute slots gives 3. Only
                                // taskID is looked up here; taskIDBefore and taskIDAfter are
                                // passed on as strings.
                                string weightText = reader.GetAttribute("weight");
                                string durationBefore = reader.GetAttribute("durationBefore");
                                string durationAfter = reader.GetAttribute("durationAfter");
                                string taskId = reader.GetAttribute("taskID");
                                string taskIdBefore = reader.GetAttribute("taskIDBefore");
                                string taskIdAfter = reader.GetAttribute("taskIDAfter");
                                string label = reader.GetAttribute("label");
                                double weight = weightText != null ? double.Parse(weightText, Culture) : 0;
                                double minutesBefore = durationBefore != null ? double.Parse(durationBefore, Culture) : 0;
                                double minutesAfter = durationAfter != null ? double.Parse(durationAfter, Culture) : 0;
                                if (reader.IsEmptyElement) { reader.Read(); }
                                else
                                {
                                    reader.ReadStartElement();
                                    reader.ReadEndElement();
                                }
                                global::Scheduling.Task2 task = schedule.FindTask(taskId);
                                if (task == null)
                                {
                                    ErrorLogger.WriteError("Warning: Task '" + taskId + "' in DependentTasks not defined (" + DescribeLocation(reader) + ").");
                                    continue;
                                }
                                dependentTasks.Add(new global::Scheduling.TaskLink(task, taskIdBefore, taskIdAfter, weight, minutesBefore, minutesAfter, label, (int)Math.Ceiling(minutesBefore / schedule.SlotMinutes), (int)Math.Ceiling(minutesAfter / schedule.SlotMinutes)));
                            }
                            reader.ReadEndElement();
                        }
                    }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                        SkipElement(reader);
                    }
                }
                reader.ReadEndElement();
            }
            // An employee whose InRoster is false is read completely and then discarded, so none
            // of its contracts, skills or tasks affect the schedule.
            if (!inRoster) { return; }
            // Employees with the same set of contracts share one ProblemData.
            global::Scheduling.ProblemData problemData = GetProblemData(contractIds, schedule);
            global::Scheduling.Employee employee = new global::Scheduling.Employee(employeeId, schedule, problemData);
            employee.Name = name;
            foreach (string skillId in skillIds)
            {
                // A skill first seen on an employee is created with its ID as both ID and name.
                if (schedule.FindSkill(skillId) == null) { schedule.AddSkill(new global::Scheduling.Skill(skillId, skillId)); }
                employee.AddSkill(skillId);
            }
            if (validTasks != null)
            {
                employee.ValidTasks = new global::Constraints.ValidTasksEmployee(validTasks.ToArray());
                List<global::Constraints.TaskAssignment> weightedTasks = new List<global::Constraints.TaskAssignment>();
                foreach (global::Constraints.TaskAssignment assignment in validTasks)
                {
                    // Only weights above zero count as weighted and feed UpdateWeightRange. The
                    // full list, zero weights included, goes into ValidTasks.
                    if (global::Scheduling.Tolerance.IsGreater(assignment.Weight, 0))
                    {
                        weightedTasks.Add(assignment);
                        schedule.UpdateWeightRange(assignment.Weight);
                    }
                }
                if (weightedTasks.Count > 0) { employee.WeightedValidTasks = new global::Constraints.WeightedValidTasks(weightedTasks.ToArray()); }
            }
            if (dependentTasks != null)
            {
                // Dependency weights above zero also widen the schedule's weight range.
                employee.DependentTasks = new global::Constraints.DependentTasksConstraint(dependentTasks.ToArray(), schedule);
                foreach (global::Scheduling.TaskLink link in dependentTasks) { if (global::Scheduling.Tolerance.IsGreater(link.Weight, 0)) { schedule.UpdateWeightRange(link.Weight); } }
            }
            // FinishSetup is called after skills, valid tasks and dependencies have been assigned;
            // task transfers are assigned after it, and the employee is added last.
            employee.FinishSetup();
            if (transferGroups.Count > 0) { employee.TaskTransfers = new global::Constraints.TaskTransferConstraint(transferGroups); }
            schedule.AddEmployee(employee);
        }
        
        /// <summary>
        /// Reads one SkillGroup from its Skill children. A skill not yet known is created with its
        /// ID as both ID and name. Any child not named Skill makes ReadElementContentAsString
        /// throw.
        /// </summary>
        private global::Scheduling.SkillGroup ReadSkillGroup(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            string groupId = reader.GetAttribute("ID");
            reader.ReadStartElement("SkillGroup");
            global::Scheduling.SkillGroup skillGroup = new global::Scheduling.SkillGroup(groupId);
            while (!reader.Name.Equals("SkillGroup", StringComparison.Ordinal))
            {
                string skillId = reader.ReadElementContentAsString("Skill", "");
                global::Scheduling.Skill skill = schedule.FindSkill(skillId);
                if (skill == null)
                {
                    skill = new global::Scheduling.Skill(skillId, skillId);
                    schedule.AddSkill(skill);
                }
                skillGroup.AddSkill(skill);
            }
            reader.ReadEndElement();
            return skillGroup;
        }
        
        /// <summary>
        /// Reads every Employee child through ReadEmployee; contracts have to be loaded already.
        /// </summary>
        private void ReadEmployees(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("Employees");
            while (!reader.Name.Equals("Employees", StringComparison.Ordinal)) { ReadEmployee(reader, schedule, warnObsolete); }
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Reads each SkillGroup and adds it to the schedule, including groups with no skills.
        /// </summary>
        private void ReadSkillGroups(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("SkillGroups");
            while (!reader.Name.Equals("SkillGroups", StringComparison.Ordinal))
            {
                schedule.AddSkillGroup(ReadSkillGroup(reader, schedule));
            }
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Collects the shift types and then registers them in a fixed order: the whole array as
        /// shift patterns, each type on its own, a sort, and indexing. LoadFromReader uses the same
        /// order for its default shift.
        /// </summary>
        private void ReadShiftTypes(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            List<global::Constraints.CoveredShift> shiftTypes = new List<global::Constraints.CoveredShift>();
            reader.ReadStartElement("ShiftTypes");
            while (!reader.Name.Equals("ShiftTypes", StringComparison.Ordinal))
            {
                global::Constraints.CoveredShift shiftType = ReadShiftType(reader, schedule, warnObsolete);
                if (shiftType != null) { shiftTypes.Add(shiftType); }
            }
            schedule.SetShiftPatterns(shiftTypes.ToArray());
            foreach (global::Constraints.CoveredShift shiftType in shiftTypes) { schedule.AddShiftType(shiftType); }
            schedule.SortShiftTypes();
            schedule.IndexShiftPatterns();
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Reads one Shift definition. Label and Color are stored, while Name and Resources are
        /// read and discarded. Any timing child sets hasBounds, and only then are TimeLimits built,
        /// provided the bounds pass their checks. Defaults are a length from 0 to the horizon's
        /// total minutes, starts from 00:00 to 24:00 and ends from 00:00 to LocalSpan. A shift type
        /// is returned whether it has bounds or not.
        /// </summary>
        private global::Constraints.CoveredShift ReadShiftType(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            global::Constraints.CoveredShift shiftType = new global::Constraints.CoveredShift(reader.GetAttribute("ID"));
            double minLength = 0;
            double maxLength = schedule.Span.TotalMinutes;
            TimeSpan minStart = new TimeSpan(0, 0, 0, 0);
            TimeSpan maxStart = new TimeSpan(1, 0, 0, 0);
            TimeSpan minEnd = new TimeSpan(0, 0, 0, 0);
            TimeSpan maxEnd = schedule.LocalSpan;
            bool hasBounds = false;
            bool valid = true;
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement("Shift");
                while (!reader.Name.Equals("Shift", StringComparison.Ordinal))
                {
                    switch (reader.Name)
                    {
                        case "Label":
                            shiftType.Label = reader.ReadElementContentAsString();
                            break;
                        case "Name":
                            reader.ReadElementContentAsString();
                            break;
                        case "Color":
                            shiftType.Color = reader.ReadElementContentAsString();
                            break;
                        case "EndsAfter":
                            // EndsAfter is the obsolete form. It sets the latest start, and sets
                            // the earliest end one slot after it, passed through RoundDownToSlot.
                            // With 15-minute slots, EndsAfter 08:00 gives MaxStart 08:00 and hands
                            // 08:15 to RoundDownToSlot for MinEnd.
                            maxStart = TimeSpan.Parse(reader.ReadElementContentAsString());
                            TimeSpan afterStart = maxStart.Add(new TimeSpan(0, schedule.SlotMinutes, 0));
                            minEnd = schedule.RoundDownToSlot(afterStart);
                            hasBounds = true;
                            if (warnObsolete) { ErrorLogger.WriteError("Warning: <EndsAfter> element in <Shift> is obsolete. Use <MaxStart> and <MinEnd> instead."); }
                            break;
                        case "MinLength":
                            minLength = double.Parse(reader.ReadElementContentAsString(), Culture);
                            hasBounds = true;
                            break;
                        case "MaxLength":
                            maxLength = double.Parse(reader.ReadElementContentAsString(), Culture);
                            hasBounds = true;
                            break;
                        case "MinStart":
                            minStart = TimeSpan.Parse(reader.ReadElementContentAsString());
                            hasBounds = true;
                            // With tolerance, MinStart must be below 24 hours and MaxStart at most
                            // 24 hours. A violation leaves the shift type without bounds.
                            if (global::Scheduling.Tolerance.IsGreaterOrEqual(minStart.TotalHours, 24.0))
                            {
                                ErrorLogger.WriteError("Warning: Shift definition (" + DescribeLocation(reader) + ") MinStart >= 24h (MinStart=" + minStart.ToString() + ").");
                                valid = false;
                            }
                            break;
                        case "MaxStart":
                            maxStart = TimeSpan.Parse(reader.ReadElementContentAsString());
                            hasBounds = true;
                            if (global::Scheduling.Tolerance.IsGreater(maxStart.TotalHours, 24.0))
                            {
                                ErrorLogger.WriteError("Warning: Shift definition (" + DescribeLocation(reader) + ") MaxStart > 24h (MaxStart=" + maxStart.ToString() + ").");
                                valid = false;
                            }
                            break;
                        case "MinEnd":
                            minEnd = TimeSpan.Parse(reader.ReadElementContentAsString());
                            hasBounds = true;
                            break;
                        case "MaxEnd":
                            maxEnd = TimeSpan.Parse(reader.ReadElementContentAsString());
                            hasBounds = true;
                            break;
                        case "Resources":
                            if (warnObsolete) { ErrorLogger.WriteError("Warning: <Resources> element in <Shift> is obsolete."); }
                            reader.ReadStartElement();
                            while (!reader.Name.Equals("Resources", StringComparison.Ordinal))
                            {
                                // Resource values are still parsed, so a non-numeric Resource
                                // throws and ends the load even though the value is discarded.
                                double.Parse(reader.ReadElementContentAsString("Resource", ""), Culture);
                            }
                            reader.ReadEndElement();
                            break;
                        default:
                            ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> in <Shift> (" + DescribeLocation(reader) + ").");
                            SkipElement(reader);
                            break;
                    }
                }
                reader.ReadEndElement();
                // Start and end windows must not be inverted. Either inversion leaves the shift
                // type without bounds, but it is still returned.
                if (hasBounds)
                {
                    if (minStart.Ticks > maxStart.Ticks)
                    {
                        ErrorLogger.WriteError("Warning: Shift definition (" + DescribeLocation(reader) + ") MinStart > MaxStart");
                        valid = false;
                    }
                    if (minEnd.Ticks > maxEnd.Ticks)
                    {
                        ErrorLogger.WriteError("Warning: Shift definition (" + DescribeLocation(reader) + ") MinEnd > MaxEnd");
                        valid = false;
                    }
                    if (valid) { shiftType.Bounds = new global::Scheduling.TimeLimits(schedule, minLength, maxLength, minStart, maxStart, minEnd, maxEnd); }
                }
            }
            return shiftType;
        }

        /// <summary>
        /// Adds a contract under its ID unless the ID is already taken; in that case the first
        /// contract stays and false is returned.
        /// </summary>
        private bool AddContract(Contract contract)
        {
            string contractId = contract.Id;
            if (this.contracts.ContainsKey(contractId)) { ErrorLogger.WriteError("Warning: Unable to add contract '" + contractId + "' because a contract with the same ID already exists."); return false; }
            this.contracts.Add(contractId, contract);
            return true;
        }
        
        /// <summary>
        /// Returns null for an unknown ID.
        /// </summary>
        private Contract FindContract(string contractId)
        {
            Contract contract;
            this.contracts.TryGetValue(contractId, out contract);
            return contract;
        }
        
        /// <summary>
        /// Returns the shared problem data for an employee's set of contracts. A cached entry is
        /// reused when it has the same number of names and each of them is in the list, so order
        /// does not matter; this relies on ReadEmployee having removed duplicate IDs. For example,
        /// contracts A,B and B,A share one entry. New data merges all listed contracts and is added
        /// to the cache.
        /// </summary>
        private global::Scheduling.ProblemData GetProblemData(List<string> contractIds, global::Scheduling.Schedule schedule)
        {
            if (contractIds.Count == 0)
            {
                string[] names = new string[1];
                // The new GUID, in its 32-digit form without hyphens, names the data. It is never
                // cached, so each employee without a contract gets its own ProblemData.
                names[0] = Guid.NewGuid().ToString("N");
                return new global::Scheduling.ProblemData(names);
            }
            foreach (global::Scheduling.ProblemData cached in this.problemDataCache)
            {
                if (cached.Names.Length == contractIds.Count)
                {
                    bool allFound = true;
                    foreach (string cachedName in cached.Names) { if (!contractIds.Contains(cachedName)) { allFound = false; break; } }
                    if (allFound) { return cached; }
                }
            }
            global::Scheduling.ProblemData data = new global::Scheduling.ProblemData(contractIds.ToArray());
            
            List<global::Constraints.StartTimeRequest> startTimes = new List<global::Constraints.StartTimeRequest>();
            List<ShiftRangeSpec> startRanges = new List<ShiftRangeSpec>();
            List<global::Constraints.StartTimeRequest> endTimes = new List<global::Constraints.StartTimeRequest>();
            List<ShiftRangeSpec> endRanges = new List<ShiftRangeSpec>();
            List<ShiftStartEndTimesSpec> startEndTimes = new List<ShiftStartEndTimesSpec>();
            List<global::Constraints.ShiftLengthRule> shiftLengths = new List<global::Constraints.ShiftLengthRule>();
            List<global::Constraints.WorkTimeConstraint> workTimes = new List<global::Constraints.WorkTimeConstraint>();
            List<ShiftPattern> breakDefinitions = new List<ShiftPattern>();
            List<TaskLengthConstraint> taskLengths = new List<TaskLengthConstraint>();
            List<SequenceConstraint> useIfNeeded = new List<SequenceConstraint>();
            List<FixedDependency> fixedDependencies = new List<FixedDependency>();
            bool allowTransfers = true;
            StringBuilder contractNames = new StringBuilder();
            List<SequenceConstraint> sequences = new List<SequenceConstraint>();
            // Merge rules: SplitShifts and MinRestTime take the last contract that sets them; task
            // transfers are allowed only if every contract allows them; workload rules and rest
            // periods are gathered into one constraint each; all list-valued settings are
            // concatenated in contract order.
            for (int i = 0; i < contractIds.Count; i++)
            {
                string contractId = contractIds[i];
                Contract contract = this.FindContract(contractId);
                if (contract == null) { continue; }
                // Labels are joined with ", ", so contracts labelled A and B give the description
                // "A, B".
                if (i > 0) { contractNames.Append(", "); }
                contractNames.Append(contract.Label);
                if (contract.AllowTaskTransfers == false) { allowTransfers = false; }
                if (contract.SplitShifts != null) { data.SplitShifts = contract.SplitShifts; }
                if (contract.MinRestTime != null) { data.MinRestTime = contract.MinRestTime; }
                if (contract.WorkloadRules.Count > 0)
                {
                    if (data.Workload == null) { data.Workload = new global::Constraints.WorkloadConstraint(schedule); }
                    foreach (global::Constraints.WorkloadRule rule in contract.WorkloadRules) { data.Workload.AddRule(rule); }
                }
                if (contract.MinRestInPeriods.Count > 0)
                {
                    if (data.MinRestInPeriod == null) { data.MinRestInPeriod = new global::Constraints.MinRestInPeriodConstraint(schedule); }
                    foreach (global::Scheduling.MinRestConstraint rest in contract.MinRestInPeriods) { data.MinRestInPeriod.AddConstraint(rest); }
                }
                startTimes.AddRange(contract.ShiftStartTimes);
                startRanges.AddRange(contract.ShiftStartRanges);
                endTimes.AddRange(contract.ShiftEndTimes);
                endRanges.AddRange(contract.ShiftEndRanges);
                startEndTimes.AddRange(contract.ShiftStartEndTimes);
                shiftLengths.AddRange(contract.ShiftLengths);
                workTimes.AddRange(contract.WorkTimes);
                breakDefinitions.AddRange(contract.BreakDefinitions);
                taskLengths.AddRange(contract.TaskLengths);
                useIfNeeded.AddRange(contract.UseIfNeeded);
                fixedDependencies.AddRange(contract.FixedDependentTasks);
                sequences.AddRange(contract.Sequences);
            }
            data.Description = contractNames.ToString();
            data.TaskTransfers = new global::Constraints.TaskTransfersRule(allowTransfers);
            // Without any SplitShifts element, the data gets a disabled split-shift rule instead
            // of null.
            if (data.SplitShifts == null) { data.SplitShifts = new global::Constraints.SplitShiftsRule(false); }
            // Reset runs once, after the rules from every contract have been added.
            if (data.Workload != null) { data.Workload.Reset(); }
            if (data.MinRestInPeriod != null) { data.MinRestInPeriod.Reset(); }
            // Each constraint object is built only when its list is non-empty, so a null property
            // means the contract set held none of that kind.
            if (taskLengths.Count > 0) { data.TaskLength = new global::Constraints.TaskLengthRule(schedule, taskLengths); }
            if (useIfNeeded.Count > 0) { data.UseIfNeeded = new global::Constraints.UseIfNeededEmployee(useIfNeeded); }
            if (breakDefinitions.Count > 0) { data.Breaks = new global::Scheduling.BreaksConstraint(schedule, breakDefinitions); }
            if (shiftLengths.Count > 0) { data.ShiftLength = new global::Constraints.ShiftLengthConstraint(schedule, shiftLengths); }
            if (workTimes.Count > 0) { data.ShiftWorkTime = new global::Constraints.ShiftWorkTimeRule(schedule, workTimes); }
            if (startTimes.Count > 0) { data.ShiftStartTime = new global::Constraints.ShiftStartTimeRule(schedule, startTimes); }
            if (startRanges.Count > 0) { data.ShiftStartRange = new global::Constraints.ShiftStartRangeConstraint(schedule, startRanges); }
            if (endTimes.Count > 0) { data.ShiftEndTime = new global::Constraints.ShiftEndTimeConstraint(schedule, endTimes); }
            if (endRanges.Count > 0) { data.ShiftEndRange = new global::Constraints.ShiftEndRangeConstraint(schedule, endRanges); }
            if (startEndTimes.Count > 0) { data.ShiftStartEndTimes = new global::Constraints.ShiftStartEndTimesConstraint(schedule, startEndTimes); }
            if (fixedDependencies.Count > 0) { data.FixedDependentTasks = new global::Scheduling.FixedDependentTasksConstraint(schedule, fixedDependencies); }
            if (sequences.Count > 0) { data.SequenceRequests = new global::Constraints.SequenceRequests(schedule, sequences); }
            this.problemDataCache.Add(data);
            return data;
        }

        /// <summary>
        /// Splits a comma-separated list, trims each part and drops empty ones. " A, ,B " gives A
        /// and B, and a lone comma gives an empty list, which the callers here reject.
        /// </summary>
        internal static List<string> SplitIds(string text)
        {
            string[] parts = text.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> ids = new List<string>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                string id = parts[i].Trim();
                if (!string.IsNullOrEmpty(id)) { ids.Add(id); }
            }
            return ids;
        }

        /// <summary>
        /// Reads each ShiftGroup and adds it only if at least one member shift type was known.
        /// </summary>
        internal static void ReadShiftGroups(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("ShiftGroups");
            while (!reader.Name.Equals("ShiftGroups", StringComparison.Ordinal))
            {
                global::Constraints.ShiftSet shiftGroup = ReadShiftGroup(reader, schedule);
                if (shiftGroup.Shifts.Length != 0) { schedule.AddShiftGroup(shiftGroup); }
            }
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Builds a ShiftSet from Shift children by ID, so shift types must be read first. Unknown
        /// IDs are warned about and skipped.
        /// </summary>
        private static global::Constraints.ShiftSet ReadShiftGroup(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            string groupId = reader.GetAttribute("ID");
            reader.ReadStartElement("ShiftGroup");
            global::Constraints.ShiftSet shiftGroup = new global::Constraints.ShiftSet(groupId);
            while (!reader.Name.Equals("ShiftGroup", StringComparison.Ordinal))
            {
                string shiftId = reader.ReadElementContentAsString("Shift", "");
                global::Constraints.Shift shiftType = schedule.FindShiftType(shiftId);
                if (shiftType == null) { ErrorLogger.WriteError("Warning: Unable to add ShiftType: '" + shiftId + "' to ShiftGroup '" + groupId + "' because the ShiftType is not defined (" + DescribeLocation(reader) + ")."); }
                else { shiftGroup.AddShift(shiftType); }
            }
            reader.ReadEndElement();
            return shiftGroup;
        }
        
        /// <summary>
        /// Reads the attribute-based request forms OffDay, OnDay, OffShift and OnShift, in any mix
        /// and order.
        /// </summary>
        internal static void ReadRequests(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("Requests");
            while (!reader.Name.Equals("Requests", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("OffDay", StringComparison.Ordinal)) { ReadDayRequest(reader, schedule, true); }
                else if (reader.Name.Equals("OnDay", StringComparison.Ordinal)) { ReadDayRequest(reader, schedule, false); }
                else if (reader.Name.Equals("OffShift", StringComparison.Ordinal)) { ReadShiftRequest(reader, schedule, true); }
                else if (reader.Name.Equals("OnShift", StringComparison.Ordinal)) { ReadShiftRequest(reader, schedule, false); }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element : <" + reader.Name + ">  (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Applies one OffDay or OnDay request. The weight attribute is required: a missing one
        /// makes double.Parse throw and the load ends. date accepts a day index or a date. A
        /// request without employee or date is read and silently ignored, and an unknown employee
        /// is warned about.
        /// </summary>
        private static void ReadDayRequest(XmlReader reader, global::Scheduling.Schedule schedule, bool isOff)
        {
            string dateText = reader.GetAttribute("date");
            double weight = double.Parse(reader.GetAttribute("weight"), Culture);
            string employeeId = reader.GetAttribute("employee");
            int day = -1;
            bool valid = true;
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement();
                reader.ReadEndElement();
            }
            if (dateText != null) { if (TryParseDayOrDate(reader, dateText, schedule, out day) == false) { valid = false; } }
            if (valid && employeeId != null && day >= 0)
            {
                global::Scheduling.Employee employee = schedule.FindEmployee(employeeId);
                if (employee == null)
                {
                    ErrorLogger.WriteError("Warning: Unable to add day on/off. Unknown employee: " + employeeId);
                    return;
                }
                if (isOff) { global::Constraints.ShiftRequests.SetDayOff(employee, day, weight); }
                else { global::Constraints.ShiftRequests.SetDayOn(employee, day, weight); }
            }
        }
        
        /// <summary>
        /// Applies one OffShift or OnShift request, handling weight, date and employee as day
        /// requests do. An off request names exactly one shift type. An on request accepts a shift
        /// type, a shift group or a comma list: one resolved type calls SetShiftOn, and several
        /// types reuse a matching existing shift group when there is one or are otherwise added as
        /// a list of shifts.
        /// </summary>
        private static void ReadShiftRequest(XmlReader reader, global::Scheduling.Schedule schedule, bool isOff)
        {
            string shiftId = reader.GetAttribute("shift");
            string dateText = reader.GetAttribute("date");
            double weight = double.Parse(reader.GetAttribute("weight"), Culture);
            string employeeId = reader.GetAttribute("employee");
            int day = -1;
            bool valid = true;
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement();
                reader.ReadEndElement();
            }
            if (dateText != null) { if (TryParseDayOrDate(reader, dateText, schedule, out day) == false) { valid = false; } }
            if (valid && employeeId != null && day >= 0)
            {
                global::Scheduling.Employee employee = schedule.FindEmployee(employeeId);
                if (employee == null)
                {
                    ErrorLogger.WriteError("Warning: Unable to add shift on/off. Unknown employee: " + employeeId);
                    return;
                }
                if (isOff)
                {
                    global::Constraints.Shift shiftType = schedule.FindShiftType(shiftId);
                    if (shiftType == null)
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift off. Unknown ShiftType: " + shiftId);
                        return;
                    }
                    global::Constraints.ShiftRequests.SetShiftOff(employee, shiftType, day, weight);
                }
                else
                {
                    List<global::Constraints.Shift> shiftTypes = ResolveShiftTypes(SplitIds(shiftId), schedule, reader);
                    if (shiftTypes == null)
                    {
                        ErrorLogger.WriteError("Warning: '" + shiftId + "' is not a valid shift group, shift type or list of shift types (" + DescribeLocation(reader) + ").");
                        return;
                    }
                    // A single-member result, including a group that holds one shift type, is
                    // treated as a plain shift-on request.
                    if (shiftTypes.Count == 1)
                    {
                        global::Constraints.ShiftRequests.SetShiftOn(employee, shiftTypes[0], day, weight);
                        return;
                    }
                    global::Constraints.ShiftSet shiftGroup = schedule.FindMatchingShiftGroup(shiftTypes);
                    if (shiftGroup != null) { global::Constraints.ShiftRequests.AddGroup(employee, shiftGroup, day, weight); return; }
                    global::Constraints.ShiftRequests.AddGroupOfShifts(employee, shiftTypes, day, weight);
                }
            }
        }

        /// <summary>
        /// Turns IDs into shift types. A single ID is tried as a shift group first, giving its
        /// members, and then as a shift type. Several IDs must each be shift types, and unknown or
        /// repeated ones are warned about and skipped; "E, L, E" gives E and L with a duplicate
        /// warning. Returns null for an empty list or when nothing resolved.
        /// </summary>
        internal static List<global::Constraints.Shift> ResolveShiftTypes(List<string> ids, global::Scheduling.Schedule schedule, XmlReader reader)
        {
            if (ids.Count == 0) { return null; }
            if (ids.Count == 1)
            {
                string id = ids[0];
                global::Constraints.ShiftSet shiftGroup = schedule.FindShiftGroup(id);
                if (shiftGroup != null) { return new List<global::Constraints.Shift>(shiftGroup.Shifts); }
                global::Constraints.Shift shiftType = schedule.FindShiftType(id);
                if (shiftType != null) { return new List<global::Constraints.Shift> { shiftType }; }
                ErrorLogger.WriteError("Warning: '" + id + "' is not a defined ShiftType or ShiftGroup ID (" + DescribeLocation(reader) + ").");
                return null;
            }
            List<global::Constraints.Shift> shiftTypes = new List<global::Constraints.Shift>(ids.Count);
            foreach (string shiftId in ids)
            {
                global::Constraints.Shift found = schedule.FindShiftType(shiftId);
                if (found == null) { ErrorLogger.WriteError("Warning: Undefined ShiftType: '" + shiftId + "' (" + DescribeLocation(reader) + ")."); }
                else if (shiftTypes.Contains(found)) { ErrorLogger.WriteError("Warning: Duplicate ShiftType: '" + shiftId + "' (" + DescribeLocation(reader) + ")."); }
                else { shiftTypes.Add(found); }
            }
            if (shiftTypes.Count > 0) { return shiftTypes; }
            return null;
        }
        
        /// <summary>
        /// Reads one Sequence element into up to two sequence constraints and offers each to the
        /// list through SequenceConstraint.TryAdd, which may decline one as always satisfied.
        /// </summary>
        internal static void ReadSequence(XmlReader reader, global::Scheduling.Schedule schedule, List<SequenceConstraint> sequences)
        {
            SequenceConstraint[] limits = ReadSequenceLimits(reader, schedule);
            if (limits != null)
            {
                for (int i = 0; i < limits.Length; i++)
                {
                    if (limits[i] == null) { continue; }
                    if (!SequenceConstraint.TryAdd(schedule, limits[i], sequences)) { ErrorLogger.WriteError("Warning: Not adding constraint because the constraint will always be satisfied (" + DescribeLocation(reader) + ")."); }
                }
            }
        }
        
        /// <summary>
        /// Reads the Min, Max, PeriodStart, PeriodEnd and Pattern children of a Sequence. Both
        /// limits share the period, which defaults to the whole horizon, and the patterns. Returns
        /// an array of two nulls for an empty element, and null for an invalid period or when no
        /// pattern was read.
        /// </summary>
        private static SequenceConstraint[] ReadSequenceLimits(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            int periodStart = 0;
            int periodEnd = schedule.DayCount - 1;
            bool invalid = false;
            SequenceConstraint minLimit = null;
            SequenceConstraint maxLimit = null;
            List<Pattern> patterns = new List<Pattern>();
            SequenceConstraint[] limits = new SequenceConstraint[2];
            if (reader.IsEmptyElement) { reader.Read(); return limits; }
            reader.ReadStartElement("Sequence");
            while (!reader.Name.Equals("Sequence", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Min", StringComparison.Ordinal))
                {
                    minLimit = ReadSequenceLimit(reader, schedule);
                    minLimit.Direction = global::Scheduling.LimitKind.Min;
                }
                else if (reader.Name.Equals("Max", StringComparison.Ordinal))
                {
                    maxLimit = ReadSequenceLimit(reader, schedule);
                    maxLimit.Direction = global::Scheduling.LimitKind.Max;
                }
                else if (reader.Name.Equals("PeriodStart", StringComparison.Ordinal))
                {
                    string startText = reader.ReadElementContentAsString();
                    if (TryParseDayOrDate(reader, startText, schedule, out int parsedStart)) { periodStart = parsedStart; } else { invalid = true; }
                }
                else if (reader.Name.Equals("PeriodEnd", StringComparison.Ordinal))
                {
                    string endText = reader.ReadElementContentAsString();
                    if (TryParseDayOrDate(reader, endText, schedule, out int parsedEnd)) { periodEnd = parsedEnd; } else { invalid = true; }
                }
                else if (reader.Name.Equals("Pattern", StringComparison.Ordinal))
                {
                    Pattern[] readPatterns = ReadSequencePattern(reader, schedule);
                    if (readPatterns != null && readPatterns.Length != 0) { patterns.AddRange(readPatterns); }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (invalid) { return null; }
            if (periodEnd < periodStart)
            {
                ErrorLogger.WriteError("Warning: Sequence end period '" + periodEnd.ToString() + "' is before the start period '" + periodStart.ToString() + "' (" + DescribeLocation(reader) + ").");
                return null;
            }
            if (patterns.Count == 0) { return null; }
            if (minLimit != null)
            {
                minLimit.WindowStart = periodStart;
                minLimit.WindowEnd = periodEnd;
                minLimit.Patterns = patterns;
                limits[0] = minLimit;
            }
            if (maxLimit != null)
            {
                maxLimit.WindowStart = periodStart;
                maxLimit.WindowEnd = periodEnd;
                // When both limits exist, the maximum gets copies of the patterns, so the two
                // constraints never share Pattern objects.
                if (minLimit == null) { maxLimit.Patterns = patterns; }
                else
                {
                    maxLimit.Patterns = new List<Pattern>(patterns.Count);
                    for (int i = 0; i < patterns.Count; i++) { maxLimit.Patterns.Add(patterns[i].Copy()); }
                }
                limits[1] = maxLimit;
            }
            return limits;
        }

        /// <summary>
        /// Reads a Min or Max limit from attributes only: count is the limit, weight and function
        /// the penalty, and label the description. Defaults are limit 0, weight 10000 and a linear
        /// penalty. The caller sets Direction and the window.
        /// </summary>
        private static SequenceConstraint ReadSequenceLimit(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            SequenceConstraint limit = new SequenceConstraint(0, schedule.DayCount - 1);
            limit.Weight = 10000;
            limit.CostFunction = global::Scheduling.PenaltyFunction.Linear;
            limit.Limit = 0;
            string weightText = reader.GetAttribute("weight");
            string functionText = reader.GetAttribute("function");
            string labelText = reader.GetAttribute("label");
            string countText = reader.GetAttribute("count");
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement();
                reader.ReadEndElement();
            }
            if (countText != null) { limit.Limit = int.Parse(countText, Culture); }
            if (weightText != null)
            {
                limit.Weight = double.Parse(weightText, Culture);
                limit.CostFunction = global::Scheduling.PenaltyFunction.Linear;
            }
            // function is applied after weight, so it wins; weight alone keeps the linear default.
            if (functionText != null) { limit.CostFunction = ParseFunctionKind(functionText, reader); }
            limit.Description = labelText != null ? labelText : "";
            return limit;
        }

        /// <summary>
        /// Reads a Pattern into one Pattern object per start step. Start and StartExcludes take
        /// comma lists that mix day indexes, weekday names and dates. Every other child is one
        /// position of the pattern: content "-" is Off, "*" is Ignore and "$" is On; otherwise
        /// Shift means Include and NotShift means Exclude of the named shift type, shift group or
        /// comma list. Any unresolved ID discards the whole pattern.
        /// </summary>
        private static Pattern[] ReadSequencePattern(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            bool valid = true;
            List<string> ids = new List<string>();
            List<Pattern.PatternState> stateList = new List<Pattern.PatternState>();
            List<PatternStep> steps = new List<PatternStep>();
            bool[] excluded = null;
            bool[] included = null;
            reader.ReadStartElement("Pattern");
            while (!reader.Name.Equals("Pattern", StringComparison.Ordinal))
            {
                string elementName = reader.Name;
                if (elementName.Equals("Start", StringComparison.Ordinal))
                {
                    if (included == null) { included = new bool[schedule.DayCount]; }
                    List<string> startValues = SplitIds(reader.ReadElementContentAsString());
                    foreach (string startValue in startValues)
                    {
                        // Each value is classified in this order: an integer, then a weekday name,
                        // otherwise it is parsed as a date, which throws on text that is none of
                        // these.
                        if (IsDayIndex(startValue))
                        {
                            PatternStep dayStep = ParseDayStep(elementName, startValue, reader, schedule);
                            if (dayStep != null)
                            {
                                included[dayStep.DayIndex] = true;
                                steps.Add(dayStep);
                            }
                            continue;
                        }
                        if (IsWeekdayName(startValue))
                        {
                            PatternStep weekdayStep = ParseWeekdayStep(elementName, startValue, reader, schedule);
                            if (weekdayStep != null)
                            {
                                // A weekday marks every seventh day from its first occurrence;
                                // with a Wednesday start, Monday is index 5 and marks days 5, 12,
                                // 19 and so on. The step itself stays a single Weekday step
                                // instead of one step per day.
                                for (int day = weekdayStep.DayIndex; day < included.Length; day += 7) { included[day] = true; }
                                steps.Add(weekdayStep);
                            }
                            continue;
                        }
                        PatternStep dateStep = ParseDateStep(elementName, startValue, reader, schedule);
                        if (dateStep != null)
                        {
                            included[dateStep.DayIndex] = true;
                            steps.Add(dateStep);
                        }
                    }
                    continue;
                }
                if (elementName.Equals("StartExcludes", StringComparison.Ordinal))
                {
                    if (reader.IsEmptyElement) { reader.Read(); }
                    else
                    {
                        // StartExcludes only marks days; once all children are read, the steps are
                        // rebuilt from the marks.
                        if (excluded == null) { excluded = new bool[schedule.DayCount]; }
                        List<string> excludeValues = SplitIds(reader.ReadElementContentAsString());
                        foreach (string excludeValue in excludeValues)
                        {
                            if (IsDayIndex(excludeValue))
                            {
                                PatternStep dayStep = ParseDayStep(elementName, excludeValue, reader, schedule);
                                if (dayStep != null) { excluded[dayStep.DayIndex] = true; }
                                continue;
                            }
                            if (IsWeekdayName(excludeValue))
                            {
                                PatternStep weekdayStep = ParseWeekdayStep(elementName, excludeValue, reader, schedule);
                                if (weekdayStep != null)
                                {
                                    for (int day = weekdayStep.DayIndex; day < excluded.Length; day += 7) { excluded[day] = true; }
                                }
                                continue;
                            }
                            PatternStep dateStep = ParseDateStep(elementName, excludeValue, reader, schedule);
                            if (dateStep != null) { excluded[dateStep.DayIndex] = true; }
                        }
                    }
                    continue;
                }
                // Any other child is a pattern position, and its content is kept in ids to be
                // resolved after all positions are known.
                string content = reader.ReadElementContentAsString();
                ids.Add(content);
                if (content.Equals("-", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.Off); }
                else if (content.Equals("*", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.Ignore); }
                else if (content.Equals("$", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.On); }
                else if (elementName.Equals("Shift", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.Include); }
                else if (elementName.Equals("NotShift", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.Exclude); }
            }
            reader.ReadEndElement();
            Pattern.PatternState[] states = stateList.ToArray();
            global::Scheduling.ValueHolder[] values = new global::Scheduling.ValueHolder[states.Length];
            for (int i = 0; i < ids.Count; i++)
            {
                Pattern.PatternState state = states[i];
                if (state != Pattern.PatternState.Include && state != Pattern.PatternState.Exclude) { continue; }
                string idText = ids[i];
                List<string> shiftIds = SplitIds(idText);
                if (shiftIds.Count == 0) { ErrorLogger.WriteError("Warning: '" + idText + "' is not a defined Shift or ShiftGroup ID (" + DescribeLocation(reader) + ")."); valid = false; }
                else if (shiftIds.Count > 1)
                {
                    // A comma list becomes a shift group, created if needed, and Include or
                    // Exclude becomes AnyOf or NoneOf.
                    global::Constraints.ShiftSet listGroup = schedule.GetOrCreateShiftGroup(shiftIds);
                    if (listGroup != null)
                    {
                        values[i] = listGroup;
                        if (state == Pattern.PatternState.Include) { states[i] = Pattern.PatternState.AnyOf; }
                        else if (state == Pattern.PatternState.Exclude) { states[i] = Pattern.PatternState.NoneOf; }
                    }
                    else { ErrorLogger.WriteError("Warning: '" + idText + "' is not a valid list of shift type IDs (" + DescribeLocation(reader) + ")."); valid = false; }
                }
                else
                {
                    string singleId = shiftIds[0];
                    // A single ID is tried as a shift type first and then as a shift group; a
                    // group also switches Include or Exclude to the group form.
                    global::Constraints.Shift shiftType = schedule.FindShiftType(singleId);
                    if (shiftType != null) { values[i] = shiftType; }
                    else
                    {
                        global::Constraints.ShiftSet shiftGroup = schedule.FindShiftGroup(singleId);
                        if (shiftGroup != null)
                        {
                            values[i] = shiftGroup;
                            if (state == Pattern.PatternState.Include) { states[i] = Pattern.PatternState.AnyOf; }
                            else if (state == Pattern.PatternState.Exclude) { states[i] = Pattern.PatternState.NoneOf; }
                        }
                        else
                        {
                            ErrorLogger.WriteError("Warning: '" + idText + "' in constraint Sequences is not a defined Shift or ShiftGroup ID (" + DescribeLocation(reader) + ").");
                            valid = false;
                        }
                    }
                }
            }
            // With exclusions, the listed steps are replaced by one specific-day step for each day
            // that is included and not excluded, and no Start at all means every day is included.
            // With 14 days, no Start, StartExcludes Saturday and day 0 a Monday, days 5 and 12 are
            // excluded, leaving 12 steps.
            if (excluded != null)
            {
                steps.Clear();
                if (included == null)
                {
                    included = new bool[schedule.DayCount];
                    for (int day = 0; day < included.Length; day++) { included[day] = true; }
                }
                for (int day = 0; day < included.Length; day++)
                {
                    if (!included[day] || excluded[day]) { continue; }
                    PatternStep dayStep = new PatternStep();
                    dayStep.DayIndex = day;
                    dayStep.Kind = Pattern.StartDayType.SpecificDay;
                    steps.Add(dayStep);
                }
            }
            else if (included == null)
            {
                PatternStep anyStep = new PatternStep();
                anyStep.Kind = Pattern.StartDayType.AnyDay;
                steps.Add(anyStep);
            }
            // The first step's pattern is built once, and each further step gets a copy with its
            // own first day, start type and weekday, so no two steps share a Pattern.
            if (valid && steps.Count > 0)
            {
                Pattern[] result = new Pattern[steps.Count];
                PatternStep first = steps[0];
                Pattern firstPattern = new Pattern(first.DayIndex, first.DayOfWeek, first.Kind, states, values);
                result[0] = firstPattern;
                for (int i = 1; i < steps.Count; i++)
                {
                    PatternStep step = steps[i];
                    Pattern copy = firstPattern.Copy();
                    copy.FirstDay = step.DayIndex;
                    copy.StartType = step.Kind;
                    copy.WeekStart = step.DayOfWeek;
                    result[i] = copy;
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// True when the text parses as an integer, negative values included; ParseDayStep then
        /// checks the range.
        /// </summary>
        private static bool IsDayIndex(string text)
        {
            int value;
            return int.TryParse(text, out value);
        }
        
        /// <summary>
        /// English weekday names, matched without regard to case; ParseWeekday accepts the same
        /// set.
        /// </summary>
        private static bool IsWeekdayName(string text)
        {
            return text.Equals("Monday", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Tuesday", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Wednesday", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Thursday", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Friday", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Saturday", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Sunday", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a date into a specific-day step, or returns null with a warning when the date is
        /// outside the horizon. DateTime.Parse throws on unparseable text.
        /// </summary>
        private static PatternStep ParseDateStep(string elementName, string text, XmlReader reader, global::Scheduling.Schedule schedule)
        {
            DateTime date = DateTime.Parse(text, Culture);
            if (!schedule.IsInScheduleRange(date))
            {
                ErrorLogger.WriteError("Warning: In element <" + elementName + "> '" + text + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                return null;
            }
            PatternStep step = new PatternStep();
            step.DayIndex = schedule.GetDayIndex(date);
            step.Kind = Pattern.StartDayType.SpecificDay;
            step.Date = date;
            return step;
        }

        /// <summary>
        /// Turns a weekday name into a Weekday step. Its DayIndex is the first day of the horizon
        /// that falls on that weekday, and its DayOfWeek keeps the name.
        /// </summary>
        private static PatternStep ParseWeekdayStep(string elementName, string text, XmlReader reader, global::Scheduling.Schedule schedule)
        {
            WeekdayIndex weekday = ParseWeekday(text, elementName, reader, schedule);
            if (weekday == null) { return null; }
            PatternStep step = new PatternStep();
            step.DayIndex = weekday.Index;
            step.DayOfWeek = weekday.DayOfWeek;
            step.Kind = Pattern.StartDayType.Weekday;
            return step;
        }

        /// <summary>
        /// Maps a weekday name to its DayOfWeek and its offset from the schedule start date's
        /// weekday. Unknown names are warned about and give null.
        /// </summary>
        private static WeekdayIndex ParseWeekday(string text, string elementName, XmlReader reader, global::Scheduling.Schedule schedule)
        {
            DayOfWeek dayOfWeek;
            int index;
            WeekdayOrder order = GetWeekdayOrder(schedule.StartDate);
            if (text.Equals("Monday", StringComparison.OrdinalIgnoreCase)) { dayOfWeek = DayOfWeek.Monday; index = order.GetMondayIndex(); }
            else if (text.Equals("Tuesday", StringComparison.OrdinalIgnoreCase)) { dayOfWeek = DayOfWeek.Tuesday; index = order.GetTuesdayIndex(); }
            else if (text.Equals("Wednesday", StringComparison.OrdinalIgnoreCase)) { dayOfWeek = DayOfWeek.Wednesday; index = order.GetWednesdayIndex(); }
            else if (text.Equals("Thursday", StringComparison.OrdinalIgnoreCase)) { dayOfWeek = DayOfWeek.Thursday; index = order.GetThursdayIndex(); }
            else if (text.Equals("Friday", StringComparison.OrdinalIgnoreCase)) { dayOfWeek = DayOfWeek.Friday; index = order.GetFridayIndex(); }
            else if (text.Equals("Saturday", StringComparison.OrdinalIgnoreCase)) { dayOfWeek = DayOfWeek.Saturday; index = order.GetSaturdayIndex(); }
            else if (text.Equals("Sunday", StringComparison.OrdinalIgnoreCase)) { dayOfWeek = DayOfWeek.Sunday; index = order.GetSundayIndex(); }
            else
            {
                ErrorLogger.WriteError("Warning: Unknown value in <" + elementName + "> : '" + text + "' (" + DescribeLocation(reader) + ").");
                return null;
            }
            return new WeekdayIndex(dayOfWeek, index);
        }
        
        /// <summary>
        /// Gives each weekday's offset, from 0 to 6, counted from startDate's weekday: the number
        /// of days from the start until that weekday first occurs. For a Saturday start, Saturday
        /// is 0, Sunday 1 and Monday 2.
        /// </summary>
        private static WeekdayOrder GetWeekdayOrder(DateTime startDate)
        {
            switch (startDate.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    WeekdayOrder fromMonday = new WeekdayOrder();
                    fromMonday.SetMondayIndex(0);
                    fromMonday.SetTuesdayIndex(1);
                    fromMonday.SetWednesdayIndex(2);
                    fromMonday.SetThursdayIndex(3);
                    fromMonday.SetFridayIndex(4);
                    fromMonday.SetSaturdayIndex(5);
                    fromMonday.SetSundayIndex(6);
                    return fromMonday;
                case DayOfWeek.Tuesday:
                    WeekdayOrder fromTuesday = new WeekdayOrder();
                    fromTuesday.SetMondayIndex(6);
                    fromTuesday.SetTuesdayIndex(0);
                    fromTuesday.SetWednesdayIndex(1);
                    fromTuesday.SetThursdayIndex(2);
                    fromTuesday.SetFridayIndex(3);
                    fromTuesday.SetSaturdayIndex(4);
                    fromTuesday.SetSundayIndex(5);
                    return fromTuesday;
                case DayOfWeek.Wednesday:
                    WeekdayOrder fromWednesday = new WeekdayOrder();
                    fromWednesday.SetMondayIndex(5);
                    fromWednesday.SetTuesdayIndex(6);
                    fromWednesday.SetWednesdayIndex(0);
                    fromWednesday.SetThursdayIndex(1);
                    fromWednesday.SetFridayIndex(2);
                    fromWednesday.SetSaturdayIndex(3);
                    fromWednesday.SetSundayIndex(4);
                    return fromWednesday;
                case DayOfWeek.Thursday:
                    WeekdayOrder fromThursday = new WeekdayOrder();
                    fromThursday.SetMondayIndex(4);
                    fromThursday.SetTuesdayIndex(5);
                    fromThursday.SetWednesdayIndex(6);
                    fromThursday.SetThursdayIndex(0);
                    fromThursday.SetFridayIndex(1);
                    fromThursday.SetSaturdayIndex(2);
                    fromThursday.SetSundayIndex(3);
                    return fromThursday;
                case DayOfWeek.Friday:
                    WeekdayOrder fromFriday = new WeekdayOrder();
                    fromFriday.SetMondayIndex(3);
                    fromFriday.SetTuesdayIndex(4);
                    fromFriday.SetWednesdayIndex(5);
                    fromFriday.SetThursdayIndex(6);
                    fromFriday.SetFridayIndex(0);
                    fromFriday.SetSaturdayIndex(1);
                    fromFriday.SetSundayIndex(2);
                    return fromFriday;
                case DayOfWeek.Saturday:
                    WeekdayOrder fromSaturday = new WeekdayOrder();
                    fromSaturday.SetMondayIndex(2);
                    fromSaturday.SetTuesdayIndex(3);
                    fromSaturday.SetWednesdayIndex(4);
                    fromSaturday.SetThursdayIndex(5);
                    fromSaturday.SetFridayIndex(6);
                    fromSaturday.SetSaturdayIndex(0);
                    fromSaturday.SetSundayIndex(1);
                    return fromSaturday;
                case DayOfWeek.Sunday:
                    WeekdayOrder fromSunday = new WeekdayOrder();
                    fromSunday.SetMondayIndex(1);
                    fromSunday.SetTuesdayIndex(2);
                    fromSunday.SetWednesdayIndex(3);
                    fromSunday.SetThursdayIndex(4);
                    fromSunday.SetFridayIndex(5);
                    fromSunday.SetSaturdayIndex(6);
                    fromSunday.SetSundayIndex(0);
                    return fromSunday;
                // DayOfWeek has exactly seven named values and all are handled above, so this
                // branch runs only for a value outside the enum; it uses Monday-first offsets.
                default:
                    WeekdayOrder fallback = new WeekdayOrder();
                    fallback.SetMondayIndex(0);
                    fallback.SetTuesdayIndex(1);
                    fallback.SetWednesdayIndex(2);
                    fallback.SetThursdayIndex(3);
                    fallback.SetFridayIndex(4);
                    fallback.SetSaturdayIndex(5);
                    fallback.SetSundayIndex(6);
                    return fallback;
            }
        }

        /// <summary>
        /// Turns a day index into a specific-day step, or returns null with a warning when it lies
        /// outside 0 to DayCount - 1. int.Parse throws on non-numeric text.
        /// </summary>
        private static PatternStep ParseDayStep(string elementName, string text, XmlReader reader, global::Scheduling.Schedule schedule)
        {
            int day = int.Parse(text, Culture);
            if ((day < 0) || (day >= schedule.DayCount))
            {
                ErrorLogger.WriteError("Warning: In element <" + elementName + "> '" + day.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                return null;
            }
            PatternStep step = new PatternStep();
            step.DayIndex = day;
            step.Kind = Pattern.StartDayType.SpecificDay;
            return step;
        }

        /// <summary>
        /// Reads one UseIfNeeded element, entirely from attributes, into a maximum-zero sequence
        /// constraint over a one-position pattern that may start on any day. By default the penalty
        /// is constant with weight 100000. The matched state is the shift type, shift group or list
        /// named by shift or shiftGroup, or plain On when neither is given.
        /// </summary>
        internal static SequenceConstraint ReadUseIfNeeded(XmlReader reader, global::Scheduling.Schedule schedule, List<SequenceConstraint> sequences)
        {
            int windowStart = 0;
            int windowEnd = schedule.DayCount - 1;
            bool invalid = false;
            SequenceConstraint constraint = new SequenceConstraint(windowStart, windowEnd);
            constraint.Direction = global::Scheduling.LimitKind.Max;
            constraint.Weight = 100000;
            constraint.CostFunction = global::Scheduling.PenaltyFunction.Constant;
            constraint.Limit = 0;
            string weightText = reader.GetAttribute("weight");
            string labelText = reader.GetAttribute("label");
            string functionText = reader.GetAttribute("function");
            string startText = reader.GetAttribute("start");
            string startDateText = reader.GetAttribute("startDate");
            string endText = reader.GetAttribute("end");
            string endDateText = reader.GetAttribute("endDate");
            string shiftText = reader.GetAttribute("shift");
            string shiftGroupText = reader.GetAttribute("shiftGroup");
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement("UseIfNeeded");
                reader.ReadEndElement();
            }
            if (weightText != null) { constraint.Weight = double.Parse(weightText, Culture); }
            if (labelText != null) { constraint.Description = labelText; }
            if (functionText != null)
            {
                if (functionText.Equals("Linear", StringComparison.OrdinalIgnoreCase)) { constraint.CostFunction = global::Scheduling.PenaltyFunction.Linear; }
                else if (functionText.Equals("Quadratic", StringComparison.OrdinalIgnoreCase)) { constraint.CostFunction = global::Scheduling.PenaltyFunction.Quadratic; }
                else if (functionText.Equals("Constant", StringComparison.OrdinalIgnoreCase)) { constraint.CostFunction = global::Scheduling.PenaltyFunction.Constant; }
                else { ErrorLogger.WriteError("Warning: Unknown function attribute '" + functionText + "' (" + DescribeLocation(reader) + ")."); }
            }
            if (startText != null)
            {
                int startIndex = int.Parse(startText, Culture);
                if (startIndex >= 0 && startIndex < schedule.DayCount) { windowStart = startIndex; }
                else
                {
                    ErrorLogger.WriteError("Warning: UseIfNeeded->WindowStart '" + startIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                    invalid = true;
                }
            }
            // startDate is read after start, and endDate after end, so a date overrides its index
            // twin when both are given.
            if (startDateText != null)
            {
                DateTime startDate = DateTime.Parse(startDateText, Culture);
                if (schedule.IsInScheduleRange(startDate)) { windowStart = schedule.GetDayIndex(startDate); }
                else
                {
                    ErrorLogger.WriteError("Warning: UseIfNeeded->WindowStartDate '" + startDate.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                    invalid = true;
                }
            }
            if (endText != null)
            {
                int endIndex = int.Parse(endText, Culture);
                if (endIndex >= 0 && endIndex < schedule.DayCount) { windowEnd = endIndex; }
                else
                {
                    ErrorLogger.WriteError("Warning: UseIfNeeded->WindowEnd '" + endIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                    invalid = true;
                }
            }
            if (endDateText != null)
            {
                DateTime endDate = DateTime.Parse(endDateText, Culture);
                if (schedule.IsInScheduleRange(endDate)) { windowEnd = schedule.GetDayIndex(endDate); }
                else
                {
                    ErrorLogger.WriteError("Warning: UseIfNeeded->WindowEndDate '" + endDate.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                    invalid = true;
                }
            }
            // shift prefers a shift type for a single ID and a created-if-needed group for a list.
            // shiftGroup prefers an existing shift group and falls back to a shift type. A value
            // that splits to nothing invalidates the entry.
            bool valid = true;
            Pattern.PatternState[] states = new Pattern.PatternState[1];
            global::Scheduling.ValueHolder[] values = new global::Scheduling.ValueHolder[1];
            if (shiftText != null)
            {
                List<string> shiftIds = SplitIds(shiftText);
                if (shiftIds.Count == 1)
                {
                    string shiftId = shiftIds[0];
                    global::Constraints.Shift shiftType = schedule.FindShiftType(shiftId);
                    if (shiftType == null)
                    {
                        ErrorLogger.WriteError("Warning: ShiftType '" + shiftText + "', in constraint UseIfNeeded is not defined (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                    else
                    {
                        states[0] = Pattern.PatternState.Include;
                        values[0] = shiftType;
                    }
                }
                else if (shiftIds.Count > 1)
                {
                    global::Constraints.ShiftSet shiftGroup = schedule.GetOrCreateShiftGroup(shiftIds);
                    if (shiftGroup == null)
                    {
                        ErrorLogger.WriteError("Warning: ShiftGroup '" + shiftText + "', in constraint UseIfNeeded is not valid (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                    else
                    {
                        states[0] = Pattern.PatternState.AnyOf;
                        values[0] = shiftGroup;
                    }
                }
                else { valid = false; }
            }
            else if (shiftGroupText != null)
            {
                List<string> groupIds = SplitIds(shiftGroupText);
                if (groupIds.Count == 1)
                {
                    string groupId = groupIds[0];
                    global::Constraints.ShiftSet namedGroup = schedule.FindShiftGroup(groupId);
                    if (namedGroup != null)
                    {
                        states[0] = Pattern.PatternState.AnyOf;
                        values[0] = namedGroup;
                    }
                    else
                    {
                        global::Constraints.Shift namedShift = schedule.FindShiftType(groupId);
                        if (namedShift == null)
                        {
                            ErrorLogger.WriteError("Warning: ShiftType or ShiftGroup '" + shiftGroupText + "', in constraint UseIfNeeded is not defined (" + DescribeLocation(reader) + ").");
                            valid = false;
                        }
                        else
                        {
                            states[0] = Pattern.PatternState.Include;
                            values[0] = namedShift;
                        }
                    }
                }
                else if (groupIds.Count > 1)
                {
                    global::Constraints.ShiftSet listGroup = schedule.GetOrCreateShiftGroup(groupIds);
                    if (listGroup == null)
                    {
                        ErrorLogger.WriteError("Warning: ShiftGroup '" + shiftGroupText + "', in constraint UseIfNeeded not defined (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                    else
                    {
                        states[0] = Pattern.PatternState.AnyOf;
                        values[0] = listGroup;
                    }
                }
                else { valid = false; }
            }
            else { states[0] = Pattern.PatternState.On; }
            if (!valid | invalid) { return null; }
            if (windowEnd < windowStart)
            {
                ErrorLogger.WriteError("Warning: UseIfNeeded end window '" + windowEnd.ToString() + "' is before match start window '" + windowStart.ToString() + "' (" + DescribeLocation(reader) + ").");
                return null;
            }
            Pattern pattern = new Pattern(0, DayOfWeek.Sunday, Pattern.StartDayType.AnyDay, states, values);
            constraint.WindowStart = windowStart;
            constraint.WindowEnd = windowEnd;
            constraint.Patterns = new List<Pattern>() { pattern };
            // The constraint is offered to the contract's sequence list and also returned, so the
            // caller adds it to the UseIfNeeded list whether or not TryAdd accepted it.
            if (!SequenceConstraint.TryAdd(schedule, constraint, sequences)) { ErrorLogger.WriteError("Warning: Not adding constraint because the constraint will always be satisfied (" + DescribeLocation(reader) + ")."); }
            return constraint;
        }
        
        /// <summary>
        /// Reads MinTot, MaxTot, MinSeq or MaxSeq from attributes and turns it into one sequence
        /// constraint. value is the count; the weight defaults to 100000 with a linear penalty;
        /// label is the description; start and end give an optional window as an index or a date.
        /// shift says what a day must hold: "-" for off, "$" for working, or a shift type, shift
        /// group or comma list. Without shift, a day counts when it is worked.
        /// </summary>
        internal static void ReadConstraint(XmlReader reader, global::Scheduling.Schedule schedule, List<SequenceConstraint> sequences, global::Scheduling.LimitKind limit, bool isSequence)
        {
            string weightText = reader.GetAttribute("weight");
            string functionText = reader.GetAttribute("function");
            string shiftText = reader.GetAttribute("shift");
            string labelText = reader.GetAttribute("label");
            string startText = reader.GetAttribute("start");
            string endText = reader.GetAttribute("end");
            string valueText = reader.GetAttribute("value");
            if (reader.IsEmptyElement) { reader.Read(); }
            else
            {
                reader.ReadStartElement();
                reader.ReadEndElement();
            }
            int value = 0;
            double weight = 100000;
            global::Scheduling.PenaltyFunction function = global::Scheduling.PenaltyFunction.Linear;
            string label = (labelText != null) ? labelText : "";
            int windowStart = 0;
            int windowEnd = (schedule.DayCount - 1);
            Pattern.PatternState state = Pattern.PatternState.On;
            global::Scheduling.ValueHolder target = null;
            bool valid = true;
            if (valueText != null) { value = int.Parse(valueText, Culture); }
            if (weightText != null)
            {
                weight = double.Parse(weightText, Culture);
                function = global::Scheduling.PenaltyFunction.Linear;
            }
            if (functionText != null) { function = ParseFunctionKind(functionText, reader); }
            // A bad window bound falls back to the edge of the horizon instead of invalidating the
            // constraint; the out value from a failed parse is overwritten.
            if (startText != null) { if (TryParseDayOrDate(reader, startText, schedule, out windowStart) == false) { windowStart = 0; } }
            if (endText != null) { if (TryParseDayOrDate(reader, endText, schedule, out windowEnd) == false) { windowEnd = (schedule.DayCount - 1); } }
            if (shiftText != null)
            {
                List<string> shiftIds = SplitIds(shiftText);
                if (shiftIds.Count == 1)
                {
                    string shiftId = shiftIds[0];
                    if (shiftId.Equals("-", StringComparison.Ordinal))
                    {
                        state = Pattern.PatternState.Off;
                    }
                    else if (shiftId.Equals("$", StringComparison.Ordinal))
                    {
                        state = Pattern.PatternState.On;
                    }
                    else
                    {
                        target = schedule.FindShiftType(shiftId);
                        if (target != null)
                        {
                            state = Pattern.PatternState.Include;
                        }
                        else
                        {
                            target = schedule.FindShiftGroup(shiftId);
                            if (target != null)
                            {
                                state = Pattern.PatternState.AnyOf;
                            }
                            else
                            {
                                ErrorLogger.WriteError("Warning: '" + shiftText + "' is not a defined Shift or ShiftGroup ID (" + DescribeLocation(reader) + ").");
                                valid = false;
                            }
                        }
                    }
                }
                else if (shiftIds.Count > 1)
                {
                    target = schedule.GetOrCreateShiftGroup(shiftIds);
                    if (target != null)
                    {
                        state = Pattern.PatternState.AnyOf;
                    }
                    else
                    {
                        ErrorLogger.WriteError("Warning: '" + shiftText + "' is not a valid list of shift type IDs (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: '" + shiftText + "' is not a defined Shift or ShiftGroup ID (" + DescribeLocation(reader) + ").");
                    valid = false;
                }
            }
            // A start after the end, for example start 10 and end 3, is rejected.
            if (windowEnd < windowStart)
            {
                ErrorLogger.WriteError("Warning: Constraint end window '" + windowEnd.ToString() + "' is before constraint start window '" + windowStart.ToString() + "' (" + DescribeLocation(reader) + ").");
                valid = false;
            }
            if (!valid) { return; }
            SequenceConstraint constraint = new SequenceConstraint(windowStart, windowEnd);
            constraint.Weight = weight;
            constraint.CostFunction = function;
            constraint.Description = label;
            // Totals count matches of a one-day pattern against the limit; MaxTot with value 5 on
            // shift N counts N days against a maximum of 5.
            if (!isSequence)
            {
                constraint.Direction = limit;
                constraint.Limit = value;
                Pattern single = new Pattern(0, DayOfWeek.Sunday, Pattern.StartDayType.AnyDay, new Pattern.PatternState[] { state }, new global::Scheduling.ValueHolder[] { target });
                constraint.Patterns = new List<Pattern>() { single };
            }
            else
            {
                // Run-length limits are expressed as forbidden patterns with a maximum of 0.
                constraint.Direction = global::Scheduling.LimitKind.Max;
                constraint.Limit = 0;
                if (limit == global::Scheduling.LimitKind.Max)
                {
                    // MaxSeq forbids a run one longer than allowed: value 3 on shift N gives the
                    // pattern N N N N, which must not occur.
                    Pattern.PatternState[] runStates = new Pattern.PatternState[value + 1];
                    for (int i = 0; i < runStates.Length; i++) { runStates[i] = state; }
                    global::Scheduling.ValueHolder[] runValues = new global::Scheduling.ValueHolder[value + 1];
                    if (target != null) { for (int i = 0; i < runValues.Length; i++) { runValues[i] = target; } }
                    Pattern run = new Pattern(0, DayOfWeek.Sunday, Pattern.StartDayType.AnyDay, runStates, runValues);
                    constraint.Patterns = new List<Pattern>() { run };
                }
                else
                {
                    // MinSeq forbids each run that is too short and framed by a non-matching day
                    // on both sides: value 3 on N gives the patterns boundary N boundary and
                    // boundary N N boundary. The boundary is the opposite state: Exclude for
                    // Include, NoneOf for AnyOf, On for Off and Off for On. A value of 0 or 1
                    // yields no pattern.
                    List<Pattern> shortRuns = new List<Pattern>(value);
                    Pattern.PatternState boundary = Pattern.PatternState.Off;
                    if (state == Pattern.PatternState.Off) { boundary = Pattern.PatternState.On; }
                    else if (state == Pattern.PatternState.On) { boundary = Pattern.PatternState.Off; }
                    else if (state == Pattern.PatternState.Include) { boundary = Pattern.PatternState.Exclude; }
                    else if (state == Pattern.PatternState.AnyOf) { boundary = Pattern.PatternState.NoneOf; }
                    for (int runLength = 1; runLength < value; runLength++)
                    {
                        int size = runLength + 2;
                        Pattern.PatternState[] runStates = new Pattern.PatternState[size];
                        for (int i = 1; i < runStates.Length - 1; i++) { runStates[i] = state; }
                        runStates[0] = boundary;
                        runStates[runStates.Length - 1] = boundary;
                        global::Scheduling.ValueHolder[] runValues = new global::Scheduling.ValueHolder[size];
                        // The target is put on every position, boundaries included, so an Exclude
                        // or NoneOf boundary refers to the same shift or group.
                        if (target != null) { for (int i = 0; i < runValues.Length; i++) { runValues[i] = target; } }
                        shortRuns.Add(new Pattern(0, DayOfWeek.Sunday, Pattern.StartDayType.AnyDay, runStates, runValues));
                    }
                    constraint.Patterns = shortRuns;
                }
            }
            if (!SequenceConstraint.TryAdd(schedule, constraint, sequences)) { ErrorLogger.WriteError("Warning: Not adding constraint because the constraint will always be satisfied (" + DescribeLocation(reader) + ")."); }
        }
        
        /// <summary>
        /// Reads the text as a day index when it is an integer, otherwise as a date, and checks
        /// either one against the horizon. On failure it writes a warning and returns false, and
        /// day may still hold a value, so callers supply their own default. Non-integer text that
        /// is not a date makes DateTime.Parse throw.
        /// </summary>
        internal static bool TryParseDayOrDate(XmlReader reader, string text, global::Scheduling.Schedule schedule, out int day)
        {
            if (!int.TryParse(text, out day))
            {
                DateTime date = DateTime.Parse(text, Culture);
                if (schedule.IsInScheduleRange(date))
                {
                    day = schedule.GetDayIndex(date);
                    return true;
                }
                ErrorLogger.WriteError("Warning: Date '" + date.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                return false;
            }
            if (day < 0 || day >= schedule.DayCount)
            {
                ErrorLogger.WriteError("Warning: Index '" + day.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Same mapping as ParseFunction, used by the static readers: Linear, Quadratic or Constant
        /// without regard to case, otherwise a warning and Linear.
        /// </summary>
        private static global::Scheduling.PenaltyFunction ParseFunctionKind(string text, XmlReader reader)
        {
            if (text.Equals("Linear", StringComparison.OrdinalIgnoreCase)) { return global::Scheduling.PenaltyFunction.Linear; }
            else if (text.Equals("Quadratic", StringComparison.OrdinalIgnoreCase)) { return global::Scheduling.PenaltyFunction.Quadratic; }
            else if (text.Equals("Constant", StringComparison.OrdinalIgnoreCase)) { return global::Scheduling.PenaltyFunction.Constant; }
            ErrorLogger.WriteError("Warning: Unknown function '" + text + "' (" + DescribeLocation(reader) + ").");
            return global::Scheduling.PenaltyFunction.Linear;
        }

        /// <summary>
        /// Formats the reader's current line and position for messages. The cast relies on the
        /// reader implementing IXmlLineInfo, which readers from XmlReader.Create do. Callers often
        /// report after consuming an element, so the position may already be past the element in
        /// question.
        /// </summary>
        internal static string DescribeLocation(XmlReader reader)
        {
            IXmlLineInfo lineInfo = (IXmlLineInfo)reader;
            return "line " + lineInfo.LineNumber.ToString() + ", pos " + lineInfo.LinePosition.ToString();
        }
        
        /// <summary>
        /// Obsolete Patterns form: ReadMatch reads each Match child, and its limits are offered to
        /// the sequence list as in ReadSequence.
        /// </summary>
        internal static void ReadPatterns(XmlReader reader, global::Scheduling.Schedule schedule, List<SequenceConstraint> sequences)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("Patterns");
            while (!reader.Name.Equals("Patterns", StringComparison.Ordinal))
            {
                SequenceConstraint[] limits = ReadMatch(reader, schedule);
                if (limits != null)
                {
                    for (int i = 0; i < limits.Length; i++)
                    {
                        if (limits[i] == null) { continue; }
                        if (!SequenceConstraint.TryAdd(schedule, limits[i], sequences)) { ErrorLogger.WriteError("Warning: Not adding constraint because the constraint will always be satisfied (" + DescribeLocation(reader) + ")."); }
                    }
                }
            }
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Obsolete counterpart of ReadSequenceLimits. It reads Min and Max limits with Count,
        /// Weight and Label children; a region given by RegionStart and RegionEnd indexes or by
        /// RegionStartDate and RegionEndDate dates; and Pattern children. Validation, and the
        /// sharing and copying of patterns between the two limits, follow the same rules.
        /// </summary>
        private static SequenceConstraint[] ReadMatch(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            int regionStart = 0;
            int regionEnd = schedule.DayCount - 1;
            bool invalid = false;
            SequenceConstraint minLimit = null;
            SequenceConstraint maxLimit = null;
            List<Pattern> patterns = new List<Pattern>();
            SequenceConstraint[] limits = new SequenceConstraint[2];
            if (reader.IsEmptyElement) { reader.Read(); return limits; }
            reader.ReadStartElement("Match");
            while (!reader.Name.Equals("Match", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Min", StringComparison.Ordinal))
                {
                    minLimit = ReadMatchLimit(reader, schedule);
                    minLimit.Direction = global::Scheduling.LimitKind.Min;
                }
                else if (reader.Name.Equals("Max", StringComparison.Ordinal))
                {
                    maxLimit = ReadMatchLimit(reader, schedule);
                    maxLimit.Direction = global::Scheduling.LimitKind.Max;
                }
                else if (reader.Name.Equals("RegionStart", StringComparison.Ordinal))
                {
                    int startIndex = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (startIndex >= 0 && startIndex < schedule.DayCount) { regionStart = startIndex; }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Match->RegionStart '" + startIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        invalid = true;
                    }
                }
                else if (reader.Name.Equals("RegionStartDate", StringComparison.Ordinal))
                {
                    DateTime startDate = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                    if (schedule.IsInScheduleRange(startDate)) { regionStart = schedule.GetDayIndex(startDate); }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Match->RegionStartDate '" + startDate.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        invalid = true;
                    }
                }
                else if (reader.Name.Equals("RegionEnd", StringComparison.Ordinal))
                {
                    int endIndex = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (endIndex >= 0 && endIndex < schedule.DayCount) { regionEnd = endIndex; }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Match->RegionEnd '" + endIndex.ToString() + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        invalid = true;
                    }
                }
                else if (reader.Name.Equals("RegionEndDate", StringComparison.Ordinal))
                {
                    DateTime endDate = DateTime.Parse(reader.ReadElementContentAsString(), Culture);
                    if (schedule.IsInScheduleRange(endDate)) { regionEnd = schedule.GetDayIndex(endDate); }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Match->RegionEndDate '" + endDate.ToString(DateFormat, Culture) + "' is outside of the planning period (" + DescribeLocation(reader) + ").");
                        invalid = true;
                    }
                }
                else if (reader.Name.Equals("Pattern", StringComparison.Ordinal))
                {
                    Pattern[] readPatterns = ReadMatchPattern(reader, schedule);
                    if (readPatterns != null && readPatterns.Length != 0) { patterns.AddRange(readPatterns); }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (invalid) { return null; }
            if (regionEnd < regionStart)
            {
                ErrorLogger.WriteError("Warning: Match end window '" + regionEnd.ToString() + "' is before match start window '" + regionStart.ToString() + "' (" + DescribeLocation(reader) + ").");
                return null;
            }
            if (patterns.Count == 0) { return null; }
            if (minLimit != null)
            {
                minLimit.WindowStart = regionStart;
                minLimit.WindowEnd = regionEnd;
                minLimit.Patterns = patterns;
                limits[0] = minLimit;
            }
            if (maxLimit != null)
            {
                maxLimit.WindowStart = regionStart;
                maxLimit.WindowEnd = regionEnd;
                if (minLimit == null) { maxLimit.Patterns = patterns; }
                else
                {
                    maxLimit.Patterns = new List<Pattern>(patterns.Count);
                    for (int i = 0; i < patterns.Count; i++) { maxLimit.Patterns.Add(patterns[i].Copy()); }
                }
                limits[1] = maxLimit;
            }
            return limits;
        }
        
        /// <summary>
        /// Reads the Count, Weight and Label children of a Min or Max limit. Defaults are limit 0,
        /// weight 10000 and a linear penalty, and a Weight without a function attribute resets the
        /// penalty to Linear.
        /// </summary>
        private static SequenceConstraint ReadMatchLimit(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            SequenceConstraint limit = new SequenceConstraint(0, schedule.DayCount - 1);
            reader.ReadStartElement();
            limit.Weight = 10000;
            limit.CostFunction = global::Scheduling.PenaltyFunction.Linear;
            limit.Limit = 0;
            while (!reader.Name.Equals("Max", StringComparison.Ordinal) && !reader.Name.Equals("Min", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Count", StringComparison.Ordinal)) { limit.Limit = int.Parse(reader.ReadElementContentAsString(), Culture); }
                else if (reader.Name.Equals("Weight", StringComparison.Ordinal))
                {
                    string functionText = reader.GetAttribute("function");
                    if (functionText != null) { limit.CostFunction = ParseFunctionKind(functionText, reader); }
                    else { limit.CostFunction = global::Scheduling.PenaltyFunction.Linear; }
                    limit.Weight = double.Parse(reader.ReadElementContentAsString(), Culture);
                }
                else if (reader.Name.Equals("Label", StringComparison.Ordinal)) { limit.Description = reader.ReadElementContentAsString(); }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            return limit;
        }
        
        /// <summary>
        /// Obsolete pattern reader. Starts are separate elements: Start holds a day index,
        /// StartDate a date and StartDay a weekday, or a Starts container holds Day, Date and
        /// DayOfWeek children; StartExcludes holds the same three. Positions also accept ShiftGroup
        /// and NotGroup, read as AnyOf and NoneOf. Steps and copies are then built as in
        /// ReadSequencePattern.
        /// </summary>
        private static Pattern[] ReadMatchPattern(XmlReader reader, global::Scheduling.Schedule schedule)
        {
            bool valid = true;
            List<string> ids = new List<string>();
            List<Pattern.PatternState> stateList = new List<Pattern.PatternState>();
            List<PatternStep> steps = new List<PatternStep>();
            bool[] excluded = null;
            bool[] included = null;
            reader.ReadStartElement("Pattern");
            while (!reader.Name.Equals("Pattern", StringComparison.Ordinal))
            {
                string elementName = reader.Name;
                if (elementName.Equals("Start", StringComparison.Ordinal))
                {
                    if (included == null) { included = new bool[schedule.DayCount]; }
                    PatternStep step = ParseDayStep(reader.Name, reader.ReadElementContentAsString(), reader, schedule);
                    if (step != null)
                    {
                        included[step.DayIndex] = true;
                        steps.Add(step);
                    }
                }
                else if (elementName.Equals("StartDate", StringComparison.Ordinal))
                {
                    if (included == null) { included = new bool[schedule.DayCount]; }
                    PatternStep step = ParseDateStep(reader.Name, reader.ReadElementContentAsString(), reader, schedule);
                    if (step != null)
                    {
                        included[step.DayIndex] = true;
                        steps.Add(step);
                    }
                }
                else if (elementName.Equals("StartDay", StringComparison.Ordinal))
                {
                    if (included == null) { included = new bool[schedule.DayCount]; }
                    PatternStep step = ParseWeekdayStep(reader.Name, reader.ReadElementContentAsString(), reader, schedule);
                    if (step != null)
                    {
                        for (int day = step.DayIndex; day < included.Length; day += 7) { included[day] = true; }
                        steps.Add(step);
                    }
                }
                else if (elementName.Equals("Starts", StringComparison.Ordinal))
                {
                    if (reader.IsEmptyElement) { reader.Read(); }
                    else
                    {
                        if (included == null) { included = new bool[schedule.DayCount]; }
                        reader.ReadStartElement("Starts");
                        while (!reader.Name.Equals("Starts", StringComparison.Ordinal))
                        {
                            if (reader.Name.Equals("Day", StringComparison.Ordinal))
                            {
                                PatternStep step = ParseDayStep(reader.Name, reader.ReadElementContentAsString(), reader, schedule);
                                if (step != null)
                                {
                                    included[step.DayIndex] = true;
                                    steps.Add(step);
                                }
                            }
                            else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                            {
                                PatternStep step = ParseDateStep(reader.Name, reader.ReadElementContentAsString(), reader, schedule);
                                if (step != null)
                                {
                                    included[step.DayIndex] = true;
                                    steps.Add(step);
                                }
                            }
                            else if (reader.Name.Equals("DayOfWeek", StringComparison.Ordinal))
                            {
                                PatternStep step = ParseWeekdayStep(reader.Name, reader.ReadElementContentAsString(), reader, schedule);
                                if (step != null)
                                {
                                    for (int day = step.DayIndex; day < included.Length; day += 7) { included[day] = true; }
                                    steps.Add(step);
                                }
                            }
                            else
                            {
                                ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                                SkipElement(reader);
                            }
                        }
                        reader.ReadEndElement();
                    }
                }
                else if (elementName.Equals("StartExcludes", StringComparison.Ordinal))
                {
                    if (reader.IsEmptyElement) { reader.Read(); }
                    else
                    {
                        if (excluded == null) { excluded = new bool[schedule.DayCount]; }
                        reader.ReadStartElement("StartExcludes");
                        while (!reader.Name.Equals("StartExcludes", StringComparison.Ordinal))
                        {
                            if (reader.Name.Equals("Day", StringComparison.Ordinal))
                            {
                                PatternStep step = ParseDayStep(reader.Name, reader.ReadElementContentAsString(), reader, schedule);
                                if (step != null) { excluded[step.DayIndex] = true; }
                            }
                            else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                            {
                                PatternStep step = ParseDateStep(reader.Name, reader.ReadElementContentAsString(), reader, schedule);
                                if (step != null) { excluded[step.DayIndex] = true; }
                            }
                            else if (reader.Name.Equals("DayOfWeek", StringComparison.Ordinal))
                            {
                                PatternStep step = ParseWeekdayStep(reader.Name, reader.ReadElementContentAsString(), reader, schedule);
                                if (step != null)
                                {
                                    for (int day = step.DayIndex; day < excluded.Length; day += 7) { excluded[day] = true; }
                                }
                            }
                            else
                            {
                                ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                                SkipElement(reader);
                            }
                        }
                        reader.ReadEndElement();
                    }
                }
                else
                {
                    string content = reader.ReadElementContentAsString();
                    ids.Add(content);
                    if (content.Equals("-", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.Off); }
                    else if (content.Equals("*", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.Ignore); }
                    else if (content.Equals("$", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.On); }
                    else if (elementName.Equals("Shift", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.Include); }
                    else if (elementName.Equals("NotShift", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.Exclude); }
                    else if (elementName.Equals("ShiftGroup", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.AnyOf); }
                    else if (elementName.Equals("NotGroup", StringComparison.Ordinal)) { stateList.Add(Pattern.PatternState.NoneOf); }
                }
            }
            reader.ReadEndElement();
            Pattern.PatternState[] states = stateList.ToArray();
            global::Scheduling.ValueHolder[] values = new global::Scheduling.ValueHolder[states.Length];
            for (int i = 0; i < ids.Count; i++)
            {
                Pattern.PatternState state = states[i];
                if (state != Pattern.PatternState.Include && state != Pattern.PatternState.Exclude && state != Pattern.PatternState.AnyOf && state != Pattern.PatternState.NoneOf) { continue; }
                string idText = ids[i];
                List<string> shiftIds = SplitIds(idText);
                if (shiftIds.Count == 0) { ErrorLogger.WriteError("Warning: '" + idText + "' is not a defined Shift or ShiftGroup ID (" + DescribeLocation(reader) + ")."); valid = false; }
                else if (shiftIds.Count > 1)
                {
                    global::Constraints.ShiftSet listGroup = schedule.GetOrCreateShiftGroup(shiftIds);
                    if (listGroup != null)
                    {
                        values[i] = listGroup;
                        if (state == Pattern.PatternState.Include) { states[i] = Pattern.PatternState.AnyOf; }
                        else if (state == Pattern.PatternState.Exclude) { states[i] = Pattern.PatternState.NoneOf; }
                    }
                    else { ErrorLogger.WriteError("Warning: '" + idText + "' is not a valid list of shift type IDs (" + DescribeLocation(reader) + ")."); valid = false; }
                }
                else
                {
                    string singleId = shiftIds[0];
                    // For Include and Exclude, a single ID is tried as a shift type first and then
                    // as a group. For AnyOf and NoneOf the group is tried first, and a shift type
                    // found instead switches the state back to Include or Exclude.
                    if (state == Pattern.PatternState.Include || state == Pattern.PatternState.Exclude)
                    {
                        global::Constraints.Shift shiftType = schedule.FindShiftType(singleId);
                        if (shiftType != null) { values[i] = shiftType; }
                        else
                        {
                            global::Constraints.ShiftSet shiftGroup = schedule.FindShiftGroup(singleId);
                            if (shiftGroup != null)
                            {
                                values[i] = shiftGroup;
                                if (state == Pattern.PatternState.Include) { states[i] = Pattern.PatternState.AnyOf; }
                                else if (state == Pattern.PatternState.Exclude) { states[i] = Pattern.PatternState.NoneOf; }
                            }
                            else
                            {
                                ErrorLogger.WriteError("Warning: '" + idText + "' in constraint Patterns is not a defined Shift or ShiftGroup ID (" + DescribeLocation(reader) + ").");
                                valid = false;
                            }
                        }
                    }
                    else if (state == Pattern.PatternState.AnyOf || state == Pattern.PatternState.NoneOf)
                    {
                        global::Constraints.ShiftSet shiftGroup = schedule.FindShiftGroup(singleId);
                        if (shiftGroup != null) { values[i] = shiftGroup; }
                        else
                        {
                            global::Constraints.Shift shiftType = schedule.FindShiftType(singleId);
                            if (shiftType != null)
                            {
                                values[i] = shiftType;
                                if (state == Pattern.PatternState.AnyOf) { states[i] = Pattern.PatternState.Include; }
                                else if (state == Pattern.PatternState.NoneOf) { states[i] = Pattern.PatternState.Exclude; }
                            }
                            else
                            {
                                ErrorLogger.WriteError("Warning: ShiftGroup '" + singleId + "', in constraint Patterns not defined (" + DescribeLocation(reader) + ").");
                                valid = false;
                            }
                        }
                    }
                }
            }
            if (excluded != null)
            {
                steps.Clear();
                if (included == null)
                {
                    included = new bool[schedule.DayCount];
                    for (int day = 0; day < included.Length; day++) { included[day] = true; }
                }
                for (int day = 0; day < included.Length; day++)
                {
                    if (!included[day] || excluded[day]) { continue; }
                    PatternStep dayStep = new PatternStep();
                    dayStep.DayIndex = day;
                    dayStep.Kind = Pattern.StartDayType.SpecificDay;
                    steps.Add(dayStep);
                }
            }
            else if (included == null)
            {
                PatternStep anyStep = new PatternStep();
                anyStep.Kind = Pattern.StartDayType.AnyDay;
                steps.Add(anyStep);
            }
            if (valid && steps.Count > 0)
            {
                Pattern[] result = new Pattern[steps.Count];
                PatternStep first = steps[0];
                Pattern firstPattern = new Pattern(first.DayIndex, first.DayOfWeek, first.Kind, states, values);
                result[0] = firstPattern;
                for (int i = 1; i < steps.Count; i++)
                {
                    PatternStep step = steps[i];
                    Pattern copy = firstPattern.Copy();
                    copy.FirstDay = step.DayIndex;
                    copy.StartType = step.Kind;
                    copy.WeekStart = step.DayOfWeek;
                    result[i] = copy;
                }
                return result;
            }
            return null;
        }
        
        /// <summary>
        /// Obsolete DayOffRequests section; ReadDayOff applies each DayOff child.
        /// </summary>
        internal static void ReadDayOffRequests(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("DayOffRequests");
            while (!reader.Name.Equals("DayOffRequests", StringComparison.Ordinal)) { ReadDayOff(reader, schedule, warnObsolete); }
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Obsolete DayOnRequests section; ReadDayOn applies each DayOn child.
        /// </summary>
        internal static void ReadDayOnRequests(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("DayOnRequests");
            while (!reader.Name.Equals("DayOnRequests", StringComparison.Ordinal)) { ReadDayOn(reader, schedule, warnObsolete); }
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Obsolete ShiftOffRequests section; ReadShiftOff applies each ShiftOff child.
        /// </summary>
        internal static void ReadShiftOffRequests(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("ShiftOffRequests");
            while (!reader.Name.Equals("ShiftOffRequests", StringComparison.Ordinal)) { ReadShiftOff(reader, schedule, warnObsolete); }
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Obsolete ShiftOnRequests section; ReadShiftOn applies each ShiftOn child.
        /// </summary>
        internal static void ReadShiftOnRequests(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("ShiftOnRequests");
            while (!reader.Name.Equals("ShiftOnRequests", StringComparison.Ordinal)) { ReadShiftOn(reader, schedule, warnObsolete); }
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Applies one obsolete DayOff request. weight is a required attribute. The employee comes
        /// from EmployeeID or Employee and the day from Day or Date, with the last one read
        /// winning. The request is applied only with a valid day and a known employee, and a
        /// missing employee or day drops it silently.
        /// </summary>
        private static void ReadDayOff(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            double weight = double.Parse(reader.GetAttribute("weight"), Culture);
            string employeeId = null;
            int day = -1;
            bool valid = true;
            reader.ReadStartElement();
            while (!reader.Name.Equals("DayOff", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("EmployeeID", StringComparison.Ordinal)) { employeeId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Employee", StringComparison.Ordinal)) { employeeId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Day", StringComparison.Ordinal))
                {
                    day = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (!schedule.IsValidDay(day))
                    {
                        ErrorLogger.WriteError("Warning: Unable to add day off. Day : " + day.ToString() + " outside of scheduling period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                {
                    string dateText = reader.ReadElementContentAsString();
                    DateTime date = DateTime.Parse(dateText, Culture);
                    if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Unable to add day off. Date : " + dateText + " outside of scheduling period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (valid && day >= 0 && employeeId != null)
            {
                global::Scheduling.Employee employee = schedule.FindEmployee(employeeId);
                if (employee == null)
                {
                    ErrorLogger.WriteError("Warning: Unable to add day off. Unknown employee: " + employeeId);
                    return;
                }
                global::Constraints.ShiftRequests.SetDayOff(employee, day, weight);
            }
        }
        
        /// <summary>
        /// Same as ReadDayOff, but for DayOn; it calls SetDayOn.
        /// </summary>
        private static void ReadDayOn(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            double weight = double.Parse(reader.GetAttribute("weight"), Culture);
            string employeeId = null;
            int day = -1;
            bool valid = true;
            reader.ReadStartElement();
            while (!reader.Name.Equals("DayOn", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("EmployeeID", StringComparison.Ordinal)) { employeeId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Employee", StringComparison.Ordinal)) { employeeId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Day", StringComparison.Ordinal))
                {
                    day = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (!schedule.IsValidDay(day))
                    {
                        ErrorLogger.WriteError("Warning: Unable to add day on. Day : " + day.ToString() + " outside of scheduling period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                {
                    string dateText = reader.ReadElementContentAsString();
                    DateTime date = DateTime.Parse(dateText, Culture);
                    if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Unable to add day on. Date : " + dateText + " outside of scheduling period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (valid && day >= 0 && employeeId != null)
            {
                global::Scheduling.Employee employee = schedule.FindEmployee(employeeId);
                if (employee == null)
                {
                    ErrorLogger.WriteError("Warning: Unable to add day on. Unknown employee: " + employeeId);
                    return;
                }
                global::Constraints.ShiftRequests.SetDayOn(employee, day, weight);
            }
        }
        
        /// <summary>
        /// Obsolete ShiftOff request: like ReadDayOff, plus a shift type from ShiftTypeID or Shift,
        /// which must be given and must resolve.
        /// </summary>
        private static void ReadShiftOff(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            double weight = double.Parse(reader.GetAttribute("weight"), Culture);
            string employeeId = null;
            string shiftId = null;
            int day = -1;
            bool valid = true;
            reader.ReadStartElement();
            while (!reader.Name.Equals("ShiftOff", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("EmployeeID", StringComparison.Ordinal)) { employeeId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Employee", StringComparison.Ordinal)) { employeeId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("ShiftTypeID", StringComparison.Ordinal)) { shiftId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Shift", StringComparison.Ordinal)) { shiftId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Day", StringComparison.Ordinal))
                {
                    day = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (!schedule.IsValidDay(day))
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift off. Day : " + day.ToString() + " outside of scheduling period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                {
                    string dateText = reader.ReadElementContentAsString();
                    DateTime date = DateTime.Parse(dateText, Culture);
                    if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift off. Date : " + dateText + " outside of scheduling period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (valid && day >= 0 && employeeId != null && shiftId != null)
            {
                global::Scheduling.Employee employee = schedule.FindEmployee(employeeId);
                if (employee == null)
                {
                    ErrorLogger.WriteError("Warning: Unable to add shift off. Unknown Employee: " + employeeId);
                    return;
                }
                global::Constraints.Shift shiftType = schedule.FindShiftType(shiftId);
                if (shiftType == null)
                {
                    ErrorLogger.WriteError("Warning: Unable to add shift off. Unknown ShiftType: " + shiftId);
                    return;
                }
                global::Constraints.ShiftRequests.SetShiftOff(employee, shiftType, day, weight);
            }
        }
        
        /// <summary>
        /// Obsolete ShiftOn request. The shift is named by ShiftTypeID or Shift for one type, by
        /// ShiftGroupID for an existing group, or by a ShiftGroup element that lists Shift children
        /// inline. The last of these elements read decides which form is applied, and unknown
        /// inline members are warned about and left out.
        /// </summary>
        private static void ReadShiftOn(XmlReader reader, global::Scheduling.Schedule schedule, bool warnObsolete)
        {
            double weight = double.Parse(reader.GetAttribute("weight"), Culture);
            string employeeId = null;
            int day = -1;
            bool valid = true;
            string shiftElement = null;
            string shiftId = null;
            List<global::Constraints.Shift> groupShifts = new List<global::Constraints.Shift>();
            reader.ReadStartElement();
            while (!reader.Name.Equals("ShiftOn", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("EmployeeID", StringComparison.Ordinal)) { employeeId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("Employee", StringComparison.Ordinal)) { employeeId = reader.ReadElementContentAsString(); }
                else if (reader.Name.Equals("ShiftGroupID", StringComparison.Ordinal) || reader.Name.Equals("ShiftTypeID", StringComparison.Ordinal) || reader.Name.Equals("Shift", StringComparison.Ordinal))
                {
                    shiftElement = reader.Name;
                    shiftId = reader.ReadElementContentAsString();
                }
                else if (reader.Name.Equals("ShiftGroup", StringComparison.Ordinal))
                {
                    shiftElement = reader.Name;
                    reader.ReadStartElement("ShiftGroup");
                    while (!reader.Name.Equals("ShiftGroup", StringComparison.Ordinal))
                    {
                        string memberId = reader.ReadElementContentAsString("Shift", "");
                        global::Constraints.Shift member = schedule.FindShiftType(memberId);
                        if (member == null) { ErrorLogger.WriteError("Warning: ShiftType: '" + memberId + " not defined (" + DescribeLocation(reader) + ")."); }
                        else { groupShifts.Add(member); }
                    }
                    reader.ReadEndElement();
                }
                else if (reader.Name.Equals("Day", StringComparison.Ordinal))
                {
                    day = int.Parse(reader.ReadElementContentAsString(), Culture);
                    if (!schedule.IsValidDay(day))
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift on. Day : " + day.ToString() + " outside of scheduling period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else if (reader.Name.Equals("Date", StringComparison.Ordinal))
                {
                    string dateText = reader.ReadElementContentAsString();
                    DateTime date = DateTime.Parse(dateText, Culture);
                    if (schedule.IsInScheduleRange(date)) { day = schedule.GetDayIndex(date); }
                    else
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift on. Date : " + dateText + " outside of scheduling period (" + DescribeLocation(reader) + ").");
                        valid = false;
                    }
                }
                else
                {
                    ErrorLogger.WriteError("Warning: Unknown element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    SkipElement(reader);
                }
            }
            reader.ReadEndElement();
            if (valid && day >= 0 && employeeId != null && shiftElement != null)
            {
                if (shiftElement.Equals("ShiftTypeID", StringComparison.Ordinal) || shiftElement.Equals("Shift", StringComparison.Ordinal))
                {
                    global::Scheduling.Employee employee = schedule.FindEmployee(employeeId);
                    if (employee == null)
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift on. Unknown Employee: " + employeeId);
                        return;
                    }
                    global::Constraints.Shift shiftType = schedule.FindShiftType(shiftId);
                    if (shiftType == null)
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift on. Unknown ShiftType: " + shiftId);
                        return;
                    }
                    global::Constraints.ShiftRequests.SetShiftOn(employee, shiftType, day, weight);
                }
                else if (shiftElement.Equals("ShiftGroupID", StringComparison.Ordinal))
                {
                    global::Scheduling.Employee employee = schedule.FindEmployee(employeeId);
                    if (employee == null)
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift group on. Unknown Employee: " + employeeId);
                        return;
                    }
                    global::Constraints.ShiftSet shiftGroup = schedule.FindShiftGroup(shiftId);
                    if (shiftGroup == null)
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift group on. Unknown ShiftGroup: " + shiftId);
                        return;
                    }
                    global::Constraints.ShiftRequests.AddGroup(employee, shiftGroup, day, weight);
                }
                else if (shiftElement.Equals("ShiftGroup", StringComparison.Ordinal))
                {
                    global::Scheduling.Employee employee = schedule.FindEmployee(employeeId);
                    if (employee == null)
                    {
                        ErrorLogger.WriteError("Warning: Unable to add shift group on. Unknown Employee: " + employeeId);
                        return;
                    }
                    global::Constraints.ShiftRequests.AddGroupOfShifts(employee, groupShifts, day, weight);
                }
            }
        }
        
        /// <summary>
        /// Rule children are read and discarded. Any other child writes an error and stops the
        /// loop; the ReadEndElement that follows then finds a start tag instead of the Rules end
        /// tag, so XmlReader throws and the load ends.
        /// </summary>
        internal static void ReadRules(XmlReader reader)
        {
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.ReadStartElement("Rules");
            while (!reader.Name.Equals("Rules", StringComparison.Ordinal))
            {
                if (reader.Name.Equals("Rule", StringComparison.Ordinal)) { reader.ReadElementContentAsString(); }
                else
                {
                    ErrorLogger.WriteError("Error: Unexpected element <" + reader.Name + "> (" + DescribeLocation(reader) + ").");
                    break;
                }
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// A weight and its penalty shape, read together from a Weight element by ReadWeight.
        /// </summary>
        private class CurveWeight
        {
            internal global::Scheduling.PenaltyFunction Function;

            internal double Weight;

            internal CurveWeight(global::Scheduling.PenaltyFunction function, double weight)
            {
                this.Function = function;
                this.Weight = weight;
            }
        }

        /// <summary>
        /// One start position for a pattern: a specific day index, a weekday with its first day
        /// index, or any day, as Kind says. Date is recorded only for steps built from dates.
        /// </summary>
        private class PatternStep
        {
            internal DateTime Date;

            internal DayOfWeek DayOfWeek;

            internal int DayIndex;

            internal Pattern.StartDayType Kind;
        }

        /// <summary>
        /// A weekday paired with its first day index in the horizon, as returned by ParseWeekday.
        /// </summary>
        private class WeekdayIndex
        {
            internal DayOfWeek DayOfWeek;

            internal int Index;

            internal WeekdayIndex(DayOfWeek dayOfWeek, int index)
            {
                this.DayOfWeek = dayOfWeek;
                this.Index = index;
            }
        }

        /// <summary>
        /// Offsets from the schedule start for each weekday, filled by GetWeekdayOrder and read by
        /// ParseWeekday.
        /// </summary>
        private class WeekdayOrder
        {
            private int mondayIndex;

            private int wednesdayIndex;

            private int fridayIndex;

            private int sundayIndex;

            private int tuesdayIndex;

            private int thursdayIndex;

            private int saturdayIndex;

            internal int GetMondayIndex()
            {
                return this.mondayIndex;
            }

            internal void SetMondayIndex(int index)
            {
                this.mondayIndex = index;
            }

            internal int GetTuesdayIndex()
            {
                return this.tuesdayIndex;
            }

            internal void SetTuesdayIndex(int index)
            {
                this.tuesdayIndex = index;
            }

            internal int GetWednesdayIndex()
            {
                return this.wednesdayIndex;
            }

            internal void SetWednesdayIndex(int index)
            {
                this.wednesdayIndex = index;
            }

            internal int GetThursdayIndex()
            {
                return this.thursdayIndex;
            }

            internal void SetThursdayIndex(int index)
            {
                this.thursdayIndex = index;
            }

            internal int GetFridayIndex()
            {
                return this.fridayIndex;
            }

            internal void SetFridayIndex(int index)
            {
                this.fridayIndex = index;
            }

            internal int GetSaturdayIndex()
            {
                return this.saturdayIndex;
            }

            internal void SetSaturdayIndex(int index)
            {
                this.saturdayIndex = index;
            }

            internal int GetSundayIndex()
            {
                return this.sundayIndex;
            }

            internal void SetSundayIndex(int index)
            {
                this.sundayIndex = index;
            }
        }
    }
}
