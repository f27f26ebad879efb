using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    /// <summary>
    /// Deletes extractable part of the protected dataset. Only supported if the device
    /// does not hold an active log. The monitor will switch to "no dataset" after sending
    /// the message.
    /// </summary>
    public class DeleteProtectedDataSetMessage : DataSetMessage
    {
        /// <summary>
        /// The message's command token.
        /// </summary>
        public const string CommandToken = "PROT REMOVE";

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DeleteProtectedDataSetMessage()
        { }

        /// <summary>
        /// Constructs the message from a stream of bytes.
        /// </summary>
        internal DeleteProtectedDataSetMessage( ByteReader reader )
        {
            // The body is only the 28-byte dataset name. The dynamic and learnt variants inherit
            // this layout and change only the token.
            DataSetName = reader.ReadAsciiString( 28 );
        }

        /// <inheritdoc/>
        protected override void SerializeBody( ByteWriter writer )
        {
            if( writer == null )
            {
                throw new System.ArgumentNullException( "writer" );
            }
            writer.WriteAsciiString( DataSetName, 28 );
        }

        /// <inheritdoc/>
        protected override string GetCommandToken()
        {
            // Subclasses override this token, so the body here must stay common to all of them.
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
                return string.Format( CultureInfo.CurrentCulture, "Delete protected dataset ({0})", DataSetName );
            }
        }
    }
}
