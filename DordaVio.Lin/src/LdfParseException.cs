using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Serialization;

namespace DordaVio.Lin
{
    /// <summary>
    /// An exception raised when parsing a Lin Description file fails.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{LineNumber}: {Error}")]
    public class LdfParseException : Exception
    {
        /// <summary>
        /// These keys name the extra fields in serialized data; renaming either stops older
        /// serialized exceptions from loading.
        /// </summary>
        private const string s_errorPropertyName = "Error";
        private const string s_lineNumberPropertyName = "LineNumber";

        /// <summary>
        /// Constructors a <see cref="LdfParseException"/>.
        /// </summary>
        public LdfParseException()
        {
        }

        /// <summary>
        /// Constructors a <see cref="LdfParseException"/>.
        /// </summary>
        /// <param name="message">The message string.</param>
        public LdfParseException(string message)
        {
            // Base Exception message stays unset here; Message is overridden and built from Error
            // and LineNumber instead.
            Error = message;
        }

        /// <summary>
        /// Constructors a <see cref="LdfParseException"/>.
        /// </summary>
        /// <param name="message">The message string.</param>
        /// <param name="lineNumber">The line in the file that could not be parsed.</param>
        public LdfParseException(string message, Int32 lineNumber)
        {
            Error = message;
            // A line number of zero is what the parameterless and message only constructors leave,
            // so zero means no line was given.
            LineNumber = lineNumber;
        }

        /// <summary>
        /// Constructors a <see cref="LdfParseException"/>.
        /// </summary>
        /// <param name="message">The message string.</param>
        /// <param name="innerException">The underlying exception that caused the parsing to fail.</param>
        [Obsolete("Use the constructor that also passes a line number", true)]
        public LdfParseException(string message, Exception innerException) : base(message, innerException)
        {
            // Marked obsolete as an error so new code must pass a line number; LineNumber stays
            // zero on this path.
            Error = message;
        }

        /// <summary>
        /// Constructors a <see cref="LdfParseException"/>.
        /// </summary>
        /// <param name="message">The message string.</param>
        /// <param name="lineNumber">The line in the file that could not be parsed.</param>
        /// <param name="innerException">The underlying exception that caused the parsing to fail.</param>
        public LdfParseException(string message, Int32 lineNumber, Exception innerException) : base(message, innerException)
        {
            Error = message;
            LineNumber = lineNumber;
        }

        /// <summary>
        /// Constructs a <see cref="LdfParseException"/> from serialized data.
        /// </summary>
        protected LdfParseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Both fields must be read back with the same keys and types written in GetObjectData,
            // or deserialization throws.
            Error = info.GetString(s_errorPropertyName);
            LineNumber = info.GetInt32(s_lineNumberPropertyName);
        }

        /// <summary>
        /// Stores the exception data for serialization.
        /// </summary>
        /// <param name="info">The serialization information.</param>
        /// <param name="context">The serialization context.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call must come first so the standard exception fields are stored along with
            // the two added ones.
            base.GetObjectData(info, context);
            info.AddValue(s_errorPropertyName, Error);
            info.AddValue(s_lineNumberPropertyName, LineNumber);
        }

        /// <summary>
        /// Gets the exception message.
        /// </summary>
        public override string Message
        {
            get
            {
                // The message is formatted on each read from the LineXY resource with the line
                // number first and the error second, using the current culture.
                return String.Format(CultureInfo.CurrentCulture, LdfResources.LineXY, LineNumber, Error);
            }
        }

        /// <summary>The error string</summary>
        public string Error { get; private set; }

        /// <summary>The line number in the file that could not be parsed.</summary>
        public Int32 LineNumber { get; private set; }
    }
}
