/*
 * Hands a received offload message to event handlers. The constructor rejects null, and the
 * message is kept in a readonly field, so it cannot be replaced afterwards.
 */
using System;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    public class MessageReceivedEventArgs : EventArgs
    {
        #region Constructor
        public MessageReceivedEventArgs(OffloadMessage message)
        {
            if(message == null)
            {
                throw new ArgumentNullException("message");
            }

            m_message = message;
        }
        #endregion

        public OffloadMessage Message { get { return m_message; } }

        #region Member data
        private readonly OffloadMessage m_message;
        #endregion
    }
}
