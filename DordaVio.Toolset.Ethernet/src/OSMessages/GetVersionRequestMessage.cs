/*
 * Builds a utility request with an empty body that asks the device for its product versions. It is
 * never treated as a response to another message.
 */
namespace DordaVio.Toolset.Ethernet.OSMessages
{
    public class GetVersionRequestMessage : UtilityMessage
    {
        public GetVersionRequestMessage()
        { }

        protected override void SerializeBody( ByteWriter writer )
        { }

        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.GetVersionRequest;
        }

        public override bool IsResponseFor( UtilityMessageId messageId )
        {
            return false;
        }
    }
}
