using System;
using System.Diagnostics;
using System.Globalization;

namespace DordaVio.Diagnostics
{
    /// <summary>
    /// The log of the current AppDomain. Entries are handed to the handlers of <see cref="Added"/>
    /// (an <see cref="XmlLogWriter"/> writes them to its file, the CalTool journal forwards them).
    /// </summary>
    public static class Log
    {
        private static readonly string[] s_severityNames =
        {
            "Trace", "Verbose", "Debug", "Information", "Warning", "Error", "Critical",
        };

        private const string s_source = "Log";

        /// <summary>
        /// Raised, on the thread that adds it, for every entry added to the log.
        /// </summary>
        public static event EventHandler<LogEventArgs> Added;

        /// <summary>
        /// Adds an entry. The parameter values, when any are given, are put into the description's
        /// {0}, {1}, ... placeholders; without them the description is taken as it stands.
        /// </summary>
        public static void Add(Severity severity, string source, string description, params object[] parameterValues)
        {
            if (parameterValues != null && parameterValues.Length > 0 && description != null)
            {
                description = string.Format(CultureInfo.InvariantCulture, description, parameterValues);
            }

            Added?.Invoke(null, new LogEventArgs(DateTime.Now, severity, source, description));
        }

        /// <summary>
        /// Adds an exception as an error entry, with its type, message, stack trace and inner exceptions.
        /// </summary>
        public static void Add(string source, Exception exception)
        {
            Add(Severity.Error, source, exception.GetDetailedDescription());
        }

        /// <summary>
        /// Marks the start of the program's (or AppDomain's) log with an entry naming the process.
        /// </summary>
        public static void Start()
        {
            using (var process = Process.GetCurrentProcess())
            {
                Add(Severity.Information, s_source, "Log started: {0} (process {1}, AppDomain '{2}')",
                    process.ProcessName, process.Id, AppDomain.CurrentDomain.FriendlyName);
            }
        }

        /// <summary>
        /// Marks the end of the log; the writers are disposed after it.
        /// </summary>
        public static void End()
        {
            Add(Severity.Information, s_source, "Log ended");
        }

        /// <summary>
        /// The name of the level of a severity (one name for all its aliases).
        /// </summary>
        internal static string GetName(Severity severity)
        {
            var index = (int)severity;
            return (index >= 0 && index < s_severityNames.Length)
                ? s_severityNames[index]
                : index.ToString(CultureInfo.InvariantCulture);
        }
    }
}
