/*
 * Event data carrying one received offload message; the constructor rejects null, so Message is
 * never null for handlers.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;

    public class MessageReceivedEventArgs : EventArgs
    {
        readonly OffloadMessage m_message;

        public MessageReceivedEventArgs(OffloadMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            m_message = message;
        }

        public OffloadMessage Message
        {
            get { return m_message; }
        }
    }
}
