using System.Diagnostics;

namespace Torrimex.Navsuite.Logging
{
    /// <summary>
    /// Writes trace lines through System.Diagnostics.Trace, filtered by a TraceSwitch that an
    /// application's config file, or code, sets.
    /// </summary>
    public class TraceLogFilter
    {
        private TraceSwitch _TraceSwitch;

        /// <param name="switchName">The name of the TraceSwitch, as the config file names it</param>
        /// <param name="description">What the switch filters</param>
        public TraceLogFilter(string switchName, string description)
        {
            _TraceSwitch = new NamedTraceSwitch(switchName, description);
        }

        /// <summary>
        /// The switch that filters this output; its ToString gives its name and level.
        /// </summary>
        public TraceSwitch TraceSwitch
        {
            get { return _TraceSwitch; }
        }

        /// <summary>
        /// Writes the message whatever the switch's level.
        /// </summary>
        public void WriteLine(string message)
        {
            Trace.WriteLine(message, _TraceSwitch.DisplayName);
        }

        /// <summary>
        /// Writes the message only when the switch is at the given level or above.
        /// </summary>
        public void WriteLine(TraceLevel level, string message)
        {
            if (_TraceSwitch.Level >= level)
            {
                WriteLine(message);
            }
        }

        /// <summary>
        /// A TraceSwitch that reports its name and level.
        /// </summary>
        private class NamedTraceSwitch : TraceSwitch
        {
            public NamedTraceSwitch(string displayName, string description)
                : base(displayName, description) {}

            public override string ToString()
            {
                return DisplayName + " = " + Level;
            }
        }
    }
}
