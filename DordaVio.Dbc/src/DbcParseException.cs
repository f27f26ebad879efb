using System;

namespace DordaVio.Dbc
{
    /// <summary>
    /// Thrown when a DBC file cannot be read: a missing or invalid file, a required section that
    /// is absent, or a value that does not parse. The message names the line where it applies.
    /// </summary>
    public class DbcParseException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Message</param>
        public DbcParseException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="innerException">Exception this error is the result of</param>
        public DbcParseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
