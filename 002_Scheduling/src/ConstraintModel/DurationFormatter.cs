using System;
using System.Xml.Linq;

namespace ConstraintModel
{
    /// <summary>
    /// Turns numbers of minutes and XML text into readable text for reports.
    /// </summary>
    internal static class DurationFormatter
    {
        /// <summary>
        /// Minutes as hours and minutes, rounded to the whole minute. For example, 90 gives "1:30"
        /// and -45 gives "-0:45".
        /// </summary>
        internal static string Format(double minutes)
        {
            long total = (long)Math.Round(Math.Abs(minutes), MidpointRounding.AwayFromZero);
            string sign = (minutes < 0 && total > 0) ? "-" : "";
            return sign + (total / TimeSpan.MinutesPerHour).ToString() + ":" + (total % TimeSpan.MinutesPerHour).ToString("00");
        }

        /// <summary>
        /// The XML document indented one element per line, its declaration kept as written.
        /// </summary>
        internal static string IndentXml(string xml)
        {
            XDocument document = XDocument.Parse(xml);
            string body = document.ToString(SaveOptions.None);
            if (document.Declaration == null)
            {
                return body;
            }
            return document.Declaration.ToString() + Environment.NewLine + body;
        }
    }
}
