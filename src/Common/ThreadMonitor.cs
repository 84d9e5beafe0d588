using System.Diagnostics;
using System.Threading;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// Records the threads that the application starts, so they can be told apart when monitoring.
    /// </summary>
    public class ThreadMonitor
    {
        /// <summary>
        /// Writes the thread's name and managed id through System.Diagnostics.Trace.
        /// </summary>
        /// <param name="thread">The thread to record</param>
        public static void LogThreadID(Thread thread)
        {
            Trace.WriteLine(string.Format("Thread {0} has managed id {1}", thread.Name, thread.ManagedThreadId), "ThreadMonitor");
        }
    }
}
