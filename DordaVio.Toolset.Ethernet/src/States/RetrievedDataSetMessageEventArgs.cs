using Qualefen.Chp.Communication.DataSets.Messages;

namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// The event args for the retrieved dataset response event.
    /// </summary>
    internal class RetrievedDataSetMessageEventArgs : System.EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RetrievedDataSetMessageEventArgs"/> class.
        /// </summary>
        /// <param name="response">The response.</param>
        public RetrievedDataSetMessageEventArgs(RetrievedDataSetMessage response)
        {
            // The response is stored as given and is read-only after construction; a null response
            // is passed through unchecked.
            Response = response;
        }

        /// <summary>
        /// Gets the response.
        /// </summary>
        /// <value>The response.</value>
        public RetrievedDataSetMessage Response { get; private set; }
    }
}
