/*
 * Acknowledgement utility message whose body is two unsigned 32-bit values: the operation being
 * acknowledged, then an OSError code. The reader constructor reads them in the same order
 * SerializeBody writes them, and UtilityMessage.Serialize puts the message identifier in front.
 */
namespace DordaVio.Toolset.Ethernet.OSMessages
{
    using System;

    public class AcknowledgementMessage : UtilityMessage
    {
        public AcknowledgementMessage()
        {
        }

        public AcknowledgementMessage(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // checked makes a received value above int.MaxValue throw OverflowException instead of
            // wrapping to a negative enum value.
            this.RequestedOperation = (UtilityMessageId)checked((int)reader.Read<uint>());
            this.ErrorCode = (OSError)checked((int)reader.Read<uint>());
        }

        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // checked makes a negative enum value throw OverflowException rather than being
            // written as a large unsigned number.
            writer.Write(checked((uint)this.RequestedOperation));
            writer.Write(checked((uint)this.ErrorCode));
        }

        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.Acknowledgment;
        }

        public UtilityMessageId RequestedOperation
        {
            get;
            set;
        }

        public OSError ErrorCode
        {
            get;
            set;
        }
    }
}
