using System;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The SetTime utility message (UI->L1).
    /// </summary>
    public class SetTimeMessage : UtilityMessage
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the 'time' to set.
        /// This is an equivalent to the UNIX time_t format.
        /// wire format is seconds since Jan 01 1970. (UTC)
        /// </summary>
        public DateTime Time { get; set; }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Serializes the body of the message to an output stream.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            // The body is a single signed 32-bit count of seconds since the epoch.
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // Written as seconds offset from January 1, 1970.
            int timestamp = (int)(Time - DordaVio.Time.UnixEpoch).TotalSeconds;
            // The cast truncates fractional seconds, so 1.9 s past the epoch is sent as 1. A
            // DateTime before the epoch becomes negative, and one past 2038 overflows the int
            // unchecked.
            writer.Write(timestamp);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for SetTime Utility message (0x06).
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.SetTime;
        }

        /// <summary>
        /// This message type is not a valid response to a request of the specified 
        /// message type.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>False</c> in all cases since this message is not a response.</returns>
        public override bool IsResponseFor(UtilityMessageId messageId)
        {
            return false;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="SetTimeMessage"/>
        /// </summary>
        public SetTimeMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="SetTimeMessage"/> from an input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public SetTimeMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // Written as seconds offset from January 1, 1970.
            int rawTimestamp = reader.Read<int>();
            // Negative raw values give times before the epoch. The Kind of the result follows
            // DordaVio.Time.UnixEpoch.
            Time = DordaVio.Time.UnixEpoch.AddSeconds(rawTimestamp);
        }

        #endregion
    }
}
