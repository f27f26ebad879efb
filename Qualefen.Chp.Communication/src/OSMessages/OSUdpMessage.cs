using System;
using System.Diagnostics.CodeAnalysis;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// A utility message that is sent/responded to directly to/by O/S code 
    /// and follows the standard pattern of:
    /// - 32-bit integer specifying the message
    /// - 32-bit integers specifying additional info
    /// - 32-bit integer specifying the error code response
    /// </summary>
    public abstract class OSUdpMessage
    {
        #region Public
        /// <summary>
        /// Gets the display name of the message (suitable for using as the command name 
        /// in an application command.)
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// Encodes the outgoing message.
        /// </summary>
        /// <param name="writer">The writer for serializing data to an underlying stream.</param>
        public abstract void EncodeMessage(ByteStreamWriter writer);

        /// <summary>
        /// Decodes the O/S response message.
        /// </summary>
        /// <param name="reader">The reader for deserializing data from an underlying stream.</param>
        /// <returns><c>True</c> if the response whas an acceptance.</returns>
        public virtual bool DecodeResponse(ByteStreamReader reader)
        {
            // NOTE: This is used for the majority of O/S Utility messages.
            // Simple requests generally respond with a message that just contains an error code
            // which we interpret as a success/fail.
            if (reader == null)
            {
                // A null reader is a caller error and throws, while an unreadable reply only
                // returns false.
                throw new ArgumentNullException(nameof(reader));
            }
            else
            {
                // The factory returns null for unknown ids or bad data, and the as-cast also
                // yields null for other message types, so both fall through to false.
                var response = UtilityMessageFactory.Deserialize(reader) as AcknowledgementMessage;

                // Valid messages we understand
                if (response != null)
                {
                    // Return 'True' if request response code was 'None' (0) - otherwise return 'false'
                    return response.ErrorCode == OSError.None;
                }
            }

            // Unknown message so return 'False'
            return false;
        }
        #endregion

        #region Protected
        /// <summary>
        /// Creates a new <see cref="OSUdpMessage"/> that specified value for the <see cref="DisplayName"/>.
        /// </summary>
        /// <param name="displayName">The display name of the message (suitable for using as part of an application command.)</param>
        /// <exception cref="ArgumentNullException"><paramref name="displayName"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        protected OSUdpMessage(string displayName)
        {
            // An empty name is rejected as well as null, though both throw ArgumentNullException.
            if (string.IsNullOrEmpty(displayName))
            {
                throw new ArgumentNullException(nameof(displayName));
            }
            else
            {
                DisplayName = displayName;
            }
        }

        /// <summary>
        /// Creates a new <see cref="OSUdpMessage"/>.
        /// </summary>
        [Obsolete("Use the constructor that supplies a display name for the message")]
        protected OSUdpMessage()
        {
            // The fallback display name is the runtime type name, so a subclass rename changes
            // what users see.
            DisplayName = GetType().Name;
        }
        #endregion
    }
}
