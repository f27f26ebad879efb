namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    using System;

    /// <summary>
    /// Represents the response to a <see cref="DeleteAllDataSetsMessage"/>.
    /// </summary>
    public class DeletedAllDataSetsMessage : DataSetResponseMessage
    {
        /// <summary>
        /// Command message token.
        /// </summary>
        public const string CommandToken = "DELETED ALL";

        /// <summary>
        /// Initializes a new instance of the <see cref="DeletedAllDataSetsMessage"/> class.
        /// </summary>
        public DeletedAllDataSetsMessage()
        {
        }

        /// <summary>
        /// The body is a single 4-byte error code, mirroring SerializeBody.
        /// </summary>
        internal DeletedAllDataSetsMessage(ByteReader reader)
        {
            ErrorCode = (OSError)reader.Read<uint>();
        }

        internal override string Description
        {
            get { return "Deleted all datasets"; }
        }

        /// <summary>
        /// Serializes the body of this message to the given writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // The checked cast throws OverflowException if the error code's underlying value
            // cannot be represented as a uint. The plain cast in CheckedDataSetMessage does not do
            // this.
            writer.Write(checked((uint)ErrorCode));
        }

        /// <summary>
        /// Gets the command token.
        /// </summary>
        /// <returns>The command token.</returns>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }
    }
}
