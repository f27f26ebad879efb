using Qualefen.Chp.Communication.DataSets.Messages;

namespace DordaVio.Toolset.Ethernet.States
{
    /// <summary>
    /// The event args for the checked dataset response event.
    /// </summary>
    internal class CheckedDataSetMessageEventArgs : System.EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CheckedDataSetMessageEventArgs"/> class.
        /// </summary>
        /// <param name="response">The response.</param>
        public CheckedDataSetMessageEventArgs(CheckedDataSetMessage response)
        {
            // The response is stored as given and never replaced, since the setter is private;
            // null is not rejected here.
            Response = response;
        }

        /// <summary>
        /// Gets the response.
        /// </summary>
        /// <value>The response.</value>
        public CheckedDataSetMessage Response { get; private set; }
    }
}
