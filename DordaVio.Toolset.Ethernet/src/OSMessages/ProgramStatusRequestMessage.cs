/*
 * Builds a utility request with an empty body that asks the device for its programming status. It
 * is identified as ProgramStatusRequest and never counts as a response to another message.
 */
namespace DordaVio.Toolset.Ethernet.OSMessages
{
    public class ProgramStatusRequestMessage : UtilityMessage
    {
        public ProgramStatusRequestMessage()
        { }

        protected override void SerializeBody( ByteWriter writer )
        { }

        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.ProgramStatusRequest;
        }

        public override bool IsResponseFor( UtilityMessageId messageId )
        {
            return false;
        }
    }
}
