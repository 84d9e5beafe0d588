using System;
using System.Diagnostics;

namespace Torrimex.Toolkit.ExceptionManagement
{
    /// <summary>
    /// Publishes exceptions that have been caught and handled, so they are not lost.
    /// </summary>
    public class ExceptionManager
    {
        /// <summary>
        /// Writes the whole exception, with its inner exceptions and stack traces, through
        /// System.Diagnostics.Trace as an error.
        /// </summary>
        /// <param name="exception">The exception to publish</param>
        public static void Publish(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }
    }
}
