using System;

namespace DordaVio.Diagnostics
{
    /// <summary>
    /// One entry of the log, as passed to the handlers of <see cref="Log.Added"/>.
    /// </summary>
    [Serializable]
    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(DateTime time, Severity severity, string source, string description)
        {
            Time = time;
            Severity = severity;
            Source = source;
            Description = description;
        }

        /// <summary>The local time at which the entry was added.</summary>
        public DateTime Time { get; }

        public Severity Severity { get; }

        /// <summary>The name of the part of the program that added the entry.</summary>
        public string Source { get; }

        /// <summary>The text of the entry, with its parameter values already put in.</summary>
        public string Description { get; }
    }
}
