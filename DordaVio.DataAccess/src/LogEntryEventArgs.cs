/*
 * Carries one log entry string to subscribers of a log event and exposes it through a read-only
 * property.
 */
using System;

namespace DordaVio.DataAccess
{
	/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/LogEntryEventArgs/Docs/*'/>
    public sealed class LogEntryEventArgs : EventArgs
    {
        private string m_logEntry;

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/LogEntryEventArgs/Constructors/LogEntryEventArgs/*'/>
        public LogEntryEventArgs(string logEntry)
        {
            // Stored as given, null included; there is no setter, so the entry is fixed after
            // construction.
            m_logEntry = logEntry;
        }

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryServerTypes/LogEntryEventArgs/Properties/LogEntry/*'/>
        public string LogEntry
        {
            get { return m_logEntry; }
        }
    }
}
