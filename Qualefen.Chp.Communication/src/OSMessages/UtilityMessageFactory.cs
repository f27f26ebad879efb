using System;
using System.IO;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// Creates utility messages from their serialized form.
    /// </summary>
    public static class UtilityMessageFactory
    {
        #region Public Methods
        /// <summary>
        /// Deserializes a utility message from an input stream.
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <returns>The deserialized message, or <c>null</c> if the message is unknown or invalid.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public static UtilityMessage Deserialize(ByteStreamReader reader)
        {
            // Reads the id, then hands the same reader to the matching type, which reads the rest
            // of the body.
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            try
            {
                // An id above int.MaxValue throws OverflowException, which the
                // catch below turns into null.
                UtilityMessageId messageId = (UtilityMessageId)checked((int)reader.Read<uint>());

                switch (messageId)
                {
                    case UtilityMessageId.Acknowledgment:
                        return new AcknowledgementMessage(reader);
                    case UtilityMessageId.AcknowledgementWithString:
                        return new AcknowledgementMessageWithString(reader);
                    case UtilityMessageId.SetupWatchListRequest:
                        return new SetupWatchListRequestMessage(reader);
                    case UtilityMessageId.WatchRequestMessage:
                        // Body-less messages are built without reading, so any bytes after their
                        // id stay unread.
                        return new WatchRequestMessage();
                    case UtilityMessageId.WatchDataResponseMessage:
                        return new WatchDataResponseMessage(reader);
                    case UtilityMessageId.SetupAlternateWatchListRequest:
                        return new SetupAlternateWatchListRequestMessage(reader);
                    case UtilityMessageId.AlternateWatchRequestMessage:
                        return new AlternateWatchRequestMessage();
                    case UtilityMessageId.AlternateWatchDataResponseMessage:
                        return new AlternateWatchDataResponseMessage(reader);
                    case UtilityMessageId.SetTime:
                        return new SetTimeMessage(reader);
                    case UtilityMessageId.GetTime:
                        return new GetTimeMessage();
                    case UtilityMessageId.GetTimeResponse:
                        return new GetTimeResponseMessage(reader);
                    case UtilityMessageId.ResetRequest:
                        return new ResetRequestMessage();
                    case UtilityMessageId.GetResetTime:
                        return new GetResetTimeMessage();
                    case UtilityMessageId.GetResetTimeResponse:
                        return new GetResetTimeResponseMessage(reader);
                    case UtilityMessageId.ProgramStatusRequest:
                        return new ProgramStatusRequestMessage();
                    case UtilityMessageId.ProgramStatusResponse:
                        return new ProgramStatusResponseMessage(reader);
                    case UtilityMessageId.Rename:
                        return new RenameMessage(reader);
                    case UtilityMessageId.ChangeIP:
                        return new ChangeIPMessage(reader);
                    case UtilityMessageId.Associate:
                        return new AssociateMessage(reader);
                    case UtilityMessageId.WiFiConnection:
                        return new WiFiConnectionMessage(reader);
                    case UtilityMessageId.GetVersionRequest:
                        return new GetVersionRequestMessage();
                    case UtilityMessageId.GetVersionResponse:
                        return new GetVersionResponseMessage(reader);
                    // An unknown id yields null rather than throwing, and callers treat null as an
                    // unrecognised reply.
                    default:
                        // Unknown or unsupported message.
                        return null;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is OverflowException)
            {
                // Only InvalidDataException and OverflowException are turned into null. Other
                // failures from a body read still propagate.
                return null;
            }
        }

        /// <summary>
        /// Reads the message identifier from an input stream.
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <returns>The message identifier, or <see cref="UtilityMessageId.None"/> if it could not be read.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public static UtilityMessageId GetId(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            try
            {
                // Consumes the id, so the reader is then positioned at the body.
                return (UtilityMessageId)checked((int)reader.Read<uint>());
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is OverflowException)
            {
                // Unreadable or out-of-range data maps to UtilityMessageId.None instead of throwing.
                return UtilityMessageId.None;
            }
        }
        #endregion
    }
}
