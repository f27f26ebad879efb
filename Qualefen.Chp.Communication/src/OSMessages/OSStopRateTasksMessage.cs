/*
 * Sends a request to stop the rate tasks as a bare 32-bit message identifier with no body, and
 * reads the reply only to log it. When the reply decodes as an acknowledgement, its error code
 * picks a debug, warning or error log entry; any other reply is ignored. The decode result is true
 * in every case, so callers never see a refusal as a failure.
 */
using System;
using Qualefen.Chp.Communication.Properties;
using DordaVio;
using DordaVio.Diagnostics;

namespace Qualefen.Chp.Communication.OSMessages
{
    public sealed class OSStopRateTasksMessage : OSUdpMessage
    {
        private const string s_logSource = "OSStopSyncTasksMessage";

        public OSStopRateTasksMessage()
            : base(Resources.DisplayName_OSStopRateTasksMessage)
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
                // The whole request is this one unsigned 32-bit identifier, because the base class
                // leaves encoding entirely to the subclass.
                writer.Write<uint>((uint)UtilityMessageId.StopRateTasksRequest);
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
                // A reply the factory cannot decode, or one of any other message type, gives null
                // here and skips all logging.
                var response = UtilityMessageFactory.Deserialize(reader) as AcknowledgementMessage;

                // Valid messages we understand
                if (response != null)
                {
                    if (response.ErrorCode == OSError.None)
                    {
                        Log.Add(Severity.Debug, s_logSource, "Rate tasks have been stopped");
                    }
                    else if (response.ErrorCode == OSError.OperationUnsupported)
                    {
                        Log.Add(Severity.Warning, s_logSource, "OS does not support stopping the rate tasks");
                    }
                    else
                    {
                        Log.Add(Severity.Error, s_logSource, "Unexpected response from OS while attempting to stop the rate tasks ({0})", response.ErrorCode);
                    }
                }

                return true;
            }
        }
    }
}
