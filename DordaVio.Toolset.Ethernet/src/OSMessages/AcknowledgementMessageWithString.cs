/*
 * Acknowledgement that adds an ASCII error string after the two base fields, using a size of 500
 * for both reading and writing.
 */
namespace DordaVio.Toolset.Ethernet.OSMessages
{
    public class AcknowledgementMessageWithString : AcknowledgementMessage
    {
        private const int s_maxErrStringSize = 500;

        public AcknowledgementMessageWithString()
        {
        }

        public AcknowledgementMessageWithString(ByteReader reader)
            : base(reader)
        {
            // The base constructor has already read the two values and thrown on a null reader, so
            // the string is read from the position that follows.
            this.ErrorString = reader.ReadAsciiString(s_maxErrStringSize);
        }

        protected override void SerializeBody(ByteWriter writer)
        {
            // The base fields are written first, matching the order in which the reader
            // constructor reads them.
            base.SerializeBody(writer);
            writer.WriteAsciiString(this.ErrorString, s_maxErrStringSize);
        }

        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.AcknowledgementWithString;
        }

        public string ErrorString
        {
            get;
            set;
        }
    }
}
