using System;

using Qualefen.Chp.Communication.DataSets.Messages;

namespace Qualefen.Chp.Communication.DataSets
{
    /// <summary>
    /// Carries a <see cref="DataSetMessage"/> received on a data set socket.
    /// </summary>
    public class DataSetMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance for the message received.
        /// </summary>
        /// <param name="message">The message received.</param>
        public DataSetMessageReceivedEventArgs(DataSetMessage message)
        {
            Message = message;
        }

        /// <summary>
        /// Gets the message received.
        /// </summary>
        public DataSetMessage Message { get; private set; }
    }
}
