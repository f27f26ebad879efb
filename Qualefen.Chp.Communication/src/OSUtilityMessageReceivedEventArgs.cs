using System;
using System.Net;
using Qualefen.Chp.Communication.OSMessages;

namespace Qualefen.Chp.Communication
{
    /// <summary>
    /// The arguments used for the utility message received event.
    /// </summary>
    public class OSUtilityMessageReceivedEventArgs : EventArgs
    {
        #region Constructor
        /// <summary>
        /// Creates a new <see cref="OSUtilityMessageReceivedEventArgs"/> instance.
        /// </summary>
        /// <param name="message">The message that triggered the event.</param>
        /// <param name="source">The source endpoint that sent the message.</param>
        public OSUtilityMessageReceivedEventArgs(UtilityMessage message, IPEndPoint source)
        {
            // Validate.
            if (message == null)
            {
                // Both arguments are required, so handlers can read Message and Source without
                // checking for null.
                throw new ArgumentNullException(nameof(message));
            }
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Set the instance fields
            this.Message = message;
            // Assigned only here. The private setters keep both values fixed after construction.
            this.Source = source;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the message that triggered the event.
        /// </summary>
        public UtilityMessage Message { get; private set; }

        /// <summary>
        /// Gets the source that originated the message. 
        /// </summary>
        public IPEndPoint Source { get; private set; }
        #endregion
    }
}
