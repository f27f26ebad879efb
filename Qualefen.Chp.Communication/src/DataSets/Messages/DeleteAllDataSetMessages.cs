using DordaVio;
namespace Qualefen.Chp.Communication.DataSets.Messages
{
    /// <summary>
    /// Message to delete all static datasets
    /// </summary>
    public class DeleteAllDataSetsMessage : DataSetMessage
    {
        /// <summary>
        /// Token code for substation datasetd communications
        /// </summary>
        public const string CommandToken = "DELETE ALL";

        /// <summary>
        /// Creates a new instance of the <see cref="DeleteAllDataSetsMessage"/> class
        /// </summary>
        public DeleteAllDataSetsMessage()
        {
        }

        /// <summary>
        /// Serializes the message body
        /// </summary>
        /// <param name="writer">Stream to write to</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
        }

        /// <summary>
        /// Gets the command token
        /// </summary>
        /// <returns>The token string to use as command</returns>
        protected override string GetCommandToken()
        {
            return DeleteAllDataSetsMessage.CommandToken;
        }

        public override string Description
        {
            get { return "Delete all datasets"; }
        }
    }

    /// <summary>
    /// Message to delete all dynamic datasets
    /// </summary>
    public class DeleteAllDynamicDataSetsMessage : DeleteAllDataSetsMessage
    {
        /// <summary>
        /// Token code for deleting all dynamic datasets
        /// </summary>
        new public const string CommandToken = "DYN DELETE ALL";

        /// <summary>
        /// Creates a new instance of the <see cref="DeleteAllDynamicDataSetsMessage"/> class
        /// </summary>
        public DeleteAllDynamicDataSetsMessage()
        {
        }

        /// <summary>
        /// Gets the command token
        /// </summary>
        /// <returns>The token string to use as command</returns>
        protected override string GetCommandToken()
        {
            return DeleteAllDynamicDataSetsMessage.CommandToken;
        }

        public override string Description
        {
            get { return "Delete all dynamic datasets"; }
        }
    }
}
