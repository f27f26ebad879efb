/*
 * Header-only offload message: both body methods do nothing, so a serialized instance is just the
 * 36-byte header carrying its command token and a length of 36.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using DordaVio;

    public class UnknownResponseMessage : OffloadMessage
    {
        public const string CommandToken = "UNKNOWN RESPONSE\n";

        protected override void SerializeBody(ByteStreamWriter writer)
        {
        }

        protected override void DeserializeBody(ByteStreamReader reader)
        {
        }

        protected override string Command
        {
            get 
            { 
                return CommandToken; 
            }
        }
    }
}
