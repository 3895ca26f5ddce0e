/*
 * Reads a solution XML into a SolutionLoader. The input has a Solution root, then optional header
 * elements, then Employee elements whose Shift children hold a Day, a Start and any number of Task
 * entries. LoadFromFile, LoadFromReader and LoadFromXmlReader each build or take an XmlReader and
 * hand it to Parse. Any exception during reading or parsing is logged and turns the result into
 * null. Parse keeps its result in the solution field, and each call replaces it.
 */
using System;
using NORRELIX.ShiftSolver.Tools;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ConstraintModel
{
    internal class RosterLoader
    {
        /// <summary>
        /// Name of the root element. Parse's employee loop also stops when it reaches this name,
        /// which happens at the closing tag.
        /// </summary>
        internal const string SolutionElementName = "Solution";

        /// <summary>
        /// Holds the result of the most recent Parse call.
        /// </summary>
        private SolutionLoader solution = null;

        /// <summary>
        /// Ignored.
        /// </summary>
        [Obsolete("This field is no longer used and will be removed in future versions. To validate the XML use " +
            "instead NORRELIX.ShiftSolver.Tools.XmlValidator.IsXmlValid(string xmlFilePath, string schemaFilePath).")]
        internal bool XmlValidationEnabled = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        internal RosterLoader()
        {
        }

        /// <summary>
        /// A failure to open the file is logged and returns null. The stream is disposed after
        /// parsing whether Parse succeeded or not, because LoadFromXmlReader catches its own
        /// exceptions and never rethrows.
        /// </summary>
        internal SolutionLoader LoadFromFile(string path)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // Fragment conformance lets the reader accept more than one top-level node. Skipping
            // whitespace and comments keeps reader.Name on the element names that Parse checks.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;

            XmlReader reader;

            FileStream fs = null;
            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                reader = XmlReader.Create(fs, settings);
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteError("Error: " + ex.Message);
                fs?.Dispose();
                return null;
            }

            SolutionLoader result = LoadFromXmlReader(reader);

            fs?.Dispose();

            return result;
        }

        /// <summary>
        /// Uses the same reader settings as LoadFromFile. Any exception, including one thrown
        /// inside Parse, is logged and yields null.
        /// </summary>
        internal SolutionLoader LoadFromReader(StreamReader reader)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.IgnoreWhitespace = true;
                settings.IgnoreComments = true;
                XmlReader xmlReader = XmlReader.Create(reader, settings);

                return Parse(xmlReader);
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteError("Error: " + ex.Message);
                return null;
            }
        }

        internal SolutionLoader LoadFromXmlReader(XmlReader reader)
        {
            try
            {
                return Parse(reader);
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteError("Error: " + ex.Message);
                return null;
            }
        }

        private SolutionLoader Parse(XmlReader reader)
        {
            string problemFile = null;

            // MoveToContent skips declaration nodes. ReadStartElement throws unless the first
            // element is Solution, and that exception ends in a logged null.
            reader.MoveToContent();
            reader.ReadStartElement(SolutionElementName);

            // The header elements are optional, but they are consumed only in this exact order.
            // Only ProblemFile is kept; the others are read and discarded.
            if (reader.Name.Equals("ProblemFile", StringComparison.Ordinal))
            {
                problemFile = reader.ReadElementContentAsString();
            }

            if (reader.Name.Equals("Penalty", StringComparison.Ordinal))
            {
                reader.ReadElementContentAsString(); // ignore.
            }

            if (reader.Name.Equals("TimeStamp", StringComparison.Ordinal))
            {
                reader.ReadElementContentAsString(); // ignore.
            }

            if (reader.Name.Equals("Author", StringComparison.Ordinal))
            {
                reader.ReadElementContentAsString(); // ignore.
            }

            if (reader.Name.Equals("Reference", StringComparison.Ordinal))
            {
                reader.ReadElementContentAsString(); // ignore.
            }

            if (reader.Name.Equals("Machine", StringComparison.Ordinal))
            {
                reader.ReadElementContentAsString(); // ignore.
            }

            if (reader.Name.Equals("SolveTime", StringComparison.Ordinal))
            {
                reader.ReadElementContentAsString(); // ignore.
            }

            // The loader is built after the header so that ProblemFile is known. If that element
            // is absent, problemFile stays null.
            this.solution = new SolutionLoader(problemFile);

            // Each pass handles one Employee element. The loop ends at end of input or at the
            // closing Solution tag.
            while ((!reader.EOF) && (!reader.Name.Equals(SolutionElementName, StringComparison.Ordinal)))
            {
                string employeeId = reader.GetAttribute("ID");

                // An empty Employee element holds no shifts, so it is skipped after reading its
                // ID.
                if (reader.IsEmptyElement)
                {
                    reader.Read(); // Move to next element.
                    continue;
                }

                reader.ReadStartElement("Employee");

                // Shifts are read until the reader reaches the Employee end tag. Any other child
                // element makes ReadStartElement("Shift") throw.
                while (!reader.Name.Equals("Employee", StringComparison.Ordinal))
                {
                    string externalID = null;

                    if (reader.Name.Equals("Shift", StringComparison.Ordinal))
                    {
                        externalID = reader.GetAttribute("ExternalID");
                    }

                    reader.ReadStartElement("Shift");

                    // Day is parsed with the loader's culture, while Start is parsed by
                    // TimeSpan.Parse with no culture given.
                    int day = int.Parse(reader.ReadElementContentAsString("Day", ""), ScheduleXmlLoader.Culture);

                    TimeSpan start = TimeSpan.Parse(reader.ReadElementContentAsString("Start", "")); // permited to be negative.

                    List<ShiftSegmentRequest> segments = new List<ShiftSegmentRequest>(8);

                    // Reads zero or more Task elements, each containing ID and then Length.
                    while (reader.Name.Equals("Task", StringComparison.Ordinal))
                    {
                        reader.ReadStartElement("Task");
                        string taskId = reader.ReadElementContentAsString("ID", "");
                        double length = double.Parse(reader.ReadElementContentAsString("Length", ""), ScheduleXmlLoader.Culture);
                        // The single Length value is passed as both length arguments.
                        segments.Add(new ShiftSegmentRequest(taskId, length, length));
                        reader.ReadEndElement();
                    }

                    reader.ReadEndElement();

                    // Every shift is added with CoverMode.Normal and with the ID attribute of its
                    // enclosing Employee element.
                    this.solution.AddRequest(new Shift(employeeId, day, start, segments, Scheduling.CoverMode.Normal, true, externalID));
                }

                reader.ReadEndElement();
            }

            return this.solution;
        }
    }
}
