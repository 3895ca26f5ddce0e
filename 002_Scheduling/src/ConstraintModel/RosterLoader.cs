using System;
using NORRELIX.ShiftSolver.Tools;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ConstraintModel
{
    /// <summary>
    /// Reads a saved roster in the Solution XML format into a SolutionLoader, one Shift request per
    /// Shift element under each Employee.
    /// </summary>
    internal class RosterLoader
    {
        internal const string SolutionElementName = "Solution";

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

        internal SolutionLoader LoadFromFile(string x)
        {
            XmlReaderSettings x1 = new XmlReaderSettings();
            // Fragment conformance lets the reader accept input without a single document root or
            // XML declaration.
            x1.ConformanceLevel = ConformanceLevel.Fragment;
            x1.IgnoreWhitespace = true;
            x1.IgnoreComments = true;

            XmlReader t;

            FileStream fs = null;
            try
            {
                // FileShare.Read lets other readers keep the file open while it is parsed.
                fs = new FileStream(x, FileMode.Open, FileAccess.Read, FileShare.Read);
                t = XmlReader.Create(fs, x1);
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteError("Error: " + ex.Message);
                fs?.Dispose();
                return null;
            }

            // Parse errors are caught inside LoadFromXmlReader, so the stream is always disposed
            // here.
            SolutionLoader m = LoadFromXmlReader(t);

            fs?.Dispose();

            return m;
        }

        internal SolutionLoader LoadFromReader(StreamReader r)
        {
            try
            {
                XmlReaderSettings x = new XmlReaderSettings();
                x.ConformanceLevel = ConformanceLevel.Fragment;
                x.IgnoreWhitespace = true;
                x.IgnoreComments = true;
                XmlReader t = XmlReader.Create(r, x);

                return Parse(t);
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteError("Error: " + ex.Message);
                return null;
            }
        }

        internal SolutionLoader LoadFromXmlReader(XmlReader r)
        {
            try
            {
                return Parse(r);
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteError("Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Header children are optional but must appear in this exact order; a child that is out of
        /// order is not consumed and is then taken as an Employee element.
        /// </summary>
        private SolutionLoader Parse(XmlReader x)
        {
            string s = null;

            x.MoveToContent();
            x.ReadStartElement(SolutionElementName);

            if (x.Name.Equals("ProblemFile", StringComparison.Ordinal))
            {
                s = x.ReadElementContentAsString();
            }

            if (x.Name.Equals("Penalty", StringComparison.Ordinal))
            {
                x.ReadElementContentAsString(); // ignore.
            }

            if (x.Name.Equals("TimeStamp", StringComparison.Ordinal))
            {
                x.ReadElementContentAsString(); // ignore.
            }

            if (x.Name.Equals("Author", StringComparison.Ordinal))
            {
                x.ReadElementContentAsString(); // ignore.
            }

            if (x.Name.Equals("Reference", StringComparison.Ordinal))
            {
                x.ReadElementContentAsString(); // ignore.
            }

            if (x.Name.Equals("Machine", StringComparison.Ordinal))
            {
                x.ReadElementContentAsString(); // ignore.
            }

            if (x.Name.Equals("SolveTime", StringComparison.Ordinal))
            {
                x.ReadElementContentAsString(); // ignore.
            }

            // The problem file name is null when the ProblemFile element is absent.
            this.solution = new SolutionLoader(s);

            while ((!x.EOF) && (!x.Name.Equals(SolutionElementName, StringComparison.Ordinal)))
            {
                // The employee ID is read before ReadStartElement moves the reader past the
                // attributes.
                string id = x.GetAttribute("ID");

                // An empty Employee element has no shifts and is skipped.
                if (x.IsEmptyElement)
                {
                    x.Read(); // Move to next element.
                    continue;
                }

                x.ReadStartElement("Employee");

                // Loops until the Employee end tag; every child must be a Shift element, or
                // ReadStartElement throws and the whole load returns null.
                while (!x.Name.Equals("Employee", StringComparison.Ordinal))
                {
                    string externalID = null;

                    if (x.Name.Equals("Shift", StringComparison.Ordinal))
                    {
                        externalID = x.GetAttribute("ExternalID");
                    }

                    x.ReadStartElement("Shift");

                    // Day, Start and each Task's ID and Length must appear in this order inside a
                    // Shift.
                    int day = int.Parse(x.ReadElementContentAsString("Day", ""), ScheduleXmlLoader.Culture);

                    // Start is parsed with the current culture, not ScheduleXmlLoader.Culture.
                    TimeSpan start = TimeSpan.Parse(x.ReadElementContentAsString("Start", "")); // permited to be negative.

                    List<ShiftSegmentRequest> tsks = new List<ShiftSegmentRequest>(8);

                    Shift sh;

                    while (x.Name.Equals("Task", StringComparison.Ordinal))
                    {
                        x.ReadStartElement("Task");
                        string sid = x.ReadElementContentAsString("ID", "");
                        double l = double.Parse(x.ReadElementContentAsString("Length", ""), ScheduleXmlLoader.Culture);
                        // Length is used as both values of the segment request, so each task gets
                        // a fixed length.
                        tsks.Add(new ShiftSegmentRequest(sid, l, l));
                        x.ReadEndElement();
                    }

                    x.ReadEndElement();

                    sh = new Shift(id, day, start, tsks, Scheduling.CoverMode.Normal, true, externalID);

                    this.solution.AddRequest(sh);
                }

                x.ReadEndElement();
            }

            return this.solution;
        }
    }
}
