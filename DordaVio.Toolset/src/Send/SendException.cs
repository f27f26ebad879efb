using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Represents an exception encountered while sending a message.
    /// </summary>
    [Serializable]
    public class SendException : Exception
    {
        /// <summary>
        /// Key under which LocalizedMessage is stored during serialization; it must match in
        /// GetObjectData and the deserializing constructor.
        /// </summary>
        private const string s_localizedMessage = "LocalizedMessage";

        /// <summary>
        /// Initialises a new instance of the <see cref="SendException"/> class.
        /// </summary>
        /// <param name="localizedMessage">
        /// A localized message describing the exception.
        /// </param>
        /// <param name="message">
        /// A non-localized message describing the exception.
        /// </param>
        public SendException(string localizedMessage, string message)
            : base(message)
        {
            LocalizedMessage = localizedMessage;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="SendException"/> class.
        /// </summary>
        /// <param name="messages">
        /// Collection of messages.
        /// Each subsequent message will be concatenated with newline characters between them.
        /// </param>
        public SendException(IEnumerable<string> messages)
            : base(string.Join(Environment.NewLine, messages))
        {
            // Messages built from a list have no separate localized form, so the joined text
            // serves as both.
            LocalizedMessage = Message;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="SendException"/> class.
        /// </summary>
        /// <param name="localizedMessage">
        /// A localized message describing the exception.
        /// </param>
        /// <param name="message">
        /// A non-localized message describing the exception.
        /// </param>
        /// <param name="innerException">
        /// The exception that caused this exception.
        /// </param>
        public SendException(string localizedMessage, string message, Exception innerException)
            : base(message, innerException)
        {
            LocalizedMessage = localizedMessage;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="SendException"/> class.
        /// </summary>
        /// <param name="info">
        /// The deserialized <see cref="SerializationInfo"/> from which to initialize the <see cref="SendException"/>.
        /// </param>
        /// <param name="context">
        /// The serialized <see cref="StreamingContext"/> from which to initialize the <see cref="SendException"/>.
        /// </param>
        protected SendException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads back the value written by GetObjectData; a missing entry makes GetString
            // throw, so both sides must keep the same key.
            LocalizedMessage = info.GetString(s_localizedMessage);
        }

        /// <summary>
        /// Gets a localized message describing the exception.
        /// </summary>
        public string LocalizedMessage { get; }

        /// <summary>
        /// Returns serialization information with data about the exception.
        /// </summary>
        /// <param name="info">
        /// The <see cref="SerializationInfo"/> with data about the exception being thrown.
        /// </param>
        /// <param name="context">
        /// The <see cref="StreamingContext"/> containing contextual information about the source or destination.
        /// </param> 
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Checked before the base call so a null argument is reported as this method's own
            // parameter.
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            base.GetObjectData(info, context);
            // Stored with an explicit string type so a null LocalizedMessage round-trips as null.
            info.AddValue(s_localizedMessage, LocalizedMessage, typeof(string));
        }
    }
}
