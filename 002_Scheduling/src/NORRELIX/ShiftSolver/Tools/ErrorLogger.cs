using System;
using System.IO;

namespace NORRELIX.ShiftSolver.Tools
{
    /// <summary>
    /// Logs errors to the output writer (if defined)
    /// </summary>
    public class ErrorLogger
    {
        /// <summary>
        /// Public and settable so callers can redirect or silence error output; setting it to null
        /// drops every message.
        /// </summary>
        public static TextWriter Out = Console.Out;

        /// <summary>
        /// Write an error message
        /// </summary>
        /// <param name="message"></param>
        internal static void WriteError ( String message )
        {
            if (Out != null)
            {
                Out.WriteLine ( message );
                // Flushed at once so the message appears before a caller returns null and perhaps
                // exits.
                Out.Flush ();
            }
        }
    }
}
