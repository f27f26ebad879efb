using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Reports that the extractable part of the protected dataset has been deleted.
    /// The monitor will switch to "no dataset" after sending the message.
    /// </summary>
    public class DeletedProtectedDataSetMessage : DataSetResponseMessage
    {
        /// <summary>
        /// The message's command token.
        /// </summary>
        public const string CommandToken = "REMOVED";

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DeletedProtectedDataSetMessage()
        { }

        /// <summary>
        /// Constructs the message from a stream of bytes.
        /// </summary>
        internal DeletedProtectedDataSetMessage( ByteReader reader )
        {
            // The layout is a 32-bit error code followed by a 28-byte dataset name. SerializeBody
            // writes the same order.
            ErrorCode = ( OSError )reader.Read<uint>();
            DataSetName = reader.ReadAsciiString( 28 );
        }

        /// <inheritdoc/>
        protected override void SerializeBody( ByteWriter writer )
        {
            if( writer == null )
            {
                throw new System.ArgumentNullException( "writer" );
            }
            // A negative ErrorCode throws here instead of being sent as a wrapped unsigned value.
            writer.Write<uint>( checked( ( uint )ErrorCode ) );
            writer.WriteAsciiString( DataSetName, 28 );
        }

        /// <inheritdoc/>
        protected override string GetCommandToken()
        {
            // This token identifies the device's report that the protected dataset was removed.
            return CommandToken;
        }

        /// <summary>
        /// Holds the name of the dataset.
        /// </summary>
        public string DataSetName { get; set; }

        /// <inheritdoc/>
        internal override string Description
        {
            get
            {
                // Built with the current culture, so this text is for display only.
                return string.Format( CultureInfo.CurrentCulture, "Deleted protected dataset ({0})", DataSetName );
            }
        }
    }
}
