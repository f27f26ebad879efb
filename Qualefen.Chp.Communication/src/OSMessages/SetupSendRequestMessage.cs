/*
 * Asks the device for permission to send a setup, and encodes only the 32-bit message identifier.
 * The reply is decoded as an acknowledgement and logged by its error code as accepted, refused
 * (NotPermitted), unsupported, or unexpected. The result is true only for an acknowledgement whose
 * code is OSError.None.
 */
using System;
using Qualefen.Chp.Communication.Properties;
using DordaVio;
using DordaVio.Diagnostics;

namespace Qualefen.Chp.Communication.OSMessages
{
    public sealed class SetupSendRequestMessage : OSUdpMessage
    {
        /// <summary>
        /// Taken from the class name with nameof, so renaming the class also changes the source
        /// shown on every log entry from this message.
        /// </summary>
        private const string s_logSource = nameof(SetupSendRequestMessage);

        public SetupSendRequestMessage()
            : base(Resources.DisplayName_SetupSendRequestMessage)
        {
        }

        public override void EncodeMessage(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            else
            {
                writer.Write<uint>((uint)UtilityMessageId.SetupSendRequest);
            }
        }

        public override bool DecodeResponse(ByteStreamReader reader)
        {
            // NOTE: We override this because the default implementation assumes clients will be processing the ackgnowledgement messages, which they won't be.
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            else
            {
                var response = UtilityMessageFactory.Deserialize(reader) as AcknowledgementMessage;

                // Valid messages we understand
                if (response != null)
                {
                    if (response.ErrorCode == OSError.None)
                    {
                        Log.Add(Severity.Debug, s_logSource, "Setup send request accepted");
                    }
                    else if (response.ErrorCode == OSError.NotPermitted)
                    {
                        Log.Add(Severity.Warning, s_logSource, "Setup send request refused");
                    }
                    else if (response.ErrorCode == OSError.OperationUnsupported)
                    {
                        Log.Add(Severity.Warning, s_logSource, "Device does not support setup send request messages");
                    }
                    else
                    {
                        Log.Add(Severity.Error, s_logSource, "Unexpected response from device while attempting to request to send a setup", response.ErrorCode);
                    }
                }

                // Both a null reply (unknown or not an acknowledgement) and any nonzero code give
                // false. For example, an OperationUnsupported reply logs a warning and returns
                // false, the same outcome as the base OSUdpMessage.DecodeResponse.
                return response != null && response.ErrorCode == OSError.None;
            }
        }
    }
}
