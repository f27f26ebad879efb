/*
 * Base for OS utility messages: Serialize writes the message identifier as an unsigned 32-bit
 * value and then lets the subclass write its body. checked makes a negative identifier throw
 * OverflowException.
 */
namespace DordaVio.Toolset.Ethernet.OSMessages
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    public abstract class UtilityMessage
    {
        public void Serialize(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.Write(checked((uint)this.GetMessageIdentifier()));
            this.SerializeBody(writer);
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public abstract UtilityMessageId GetMessageIdentifier();

        protected abstract void SerializeBody(ByteWriter writer);
    }
}
