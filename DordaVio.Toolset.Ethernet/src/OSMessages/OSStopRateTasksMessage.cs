namespace DordaVio.Toolset.Ethernet.OSMessages
{
    using System;
    using Diagnostics;
    using Properties;

    /// <summary>
    /// Represents a Stop Rate Tasks message.
    /// <para>This message has the <see cref="OSAcknowledgeMessage"/> as an associated response message.</para>
    /// </summary>
    internal sealed class OSStopRateTasksMessage : OSUdpMessage
    {
        /// <summary>
        /// The log source text differs from the class name, so log entries for this message appear
        /// under that text.
        /// </summary>
        private const string s_logSource = "OSStopSyncTasksMessage";

        /// <summary>
        /// Initializes a new instance of the <see cref="OSStopRateTasksMessage"/> class.
        /// <para>This class has the <see cref="OSAcknowledgeMessage"/> as an associated response message.</para>
        /// </summary>
        public OSStopRateTasksMessage()
            : base(Resources.DisplayName_OSStopRateTasksMessage)
        {
        }

        /// <summary>
        /// Encodes the message into the specified <see cref="ByteWriter"/>.
        /// </summary>
        /// <param name="writer">The writer to encode the message into.</param>
        public override void EncodeMessage(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            const int MessageId = (int)OSCommand.StopRateTasks;
            writer.Write((UInt32)MessageId);
        }

        /// <summary>
        /// Decodes the response from the specified <see cref="ByteReader"/>.
        /// </summary>
        /// <param name="reader">The reader to retrieve the response from.</param>
        /// <returns>
        /// <c>true</c> if the response was decoded correctly; otherwise <c>false</c>.
        /// </returns>
        public override bool DecodeResponse(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Any utility message that is not an acknowledgement is ignored apart from being read.
            UtilityMessage message = UtilityMessageFactory.Deserialize(reader);
            AcknowledgementMessage response = message as AcknowledgementMessage;

            if (response != null)
            {
                // An error code other than None is logged but is not treated as a decode failure.
                if (response.ErrorCode == OSError.None)
                {
                    Log.Add(Severity.Information, s_logSource, "Rate tasks have been stopped");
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

            // Always reports success, whatever response arrived, so callers cannot learn the
            // outcome from this return value.
            return true;
        }
    }
}
