using Torrimex.Navsuite.Logging;

namespace Torrimex.Navsuite.TraceLoggingFilters
{
    /// <summary>
    /// The trace filters of the suite, one per component.
    /// </summary>
    public class TraceLogFilters
    {
        /// <summary>
        /// Filters the CommandQueue's statistics and settings through the "CommandQueue" switch.
        /// </summary>
        public static readonly TraceLogFilter CommandQueue =
            new TraceLogFilter("CommandQueue", "CommandQueue statistics and settings");
    }
}
