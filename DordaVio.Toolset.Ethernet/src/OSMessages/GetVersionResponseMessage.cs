/*
 * Carries the device's list of product version records in reply to a GetVersionRequest. The body
 * is a uint record count followed by that many ProductVersionInfo records of two uints each. The
 * reading constructor and SerializeBody use the same layout. NumberOfRecords is derived from Data
 * rather than stored, so the written count always matches the array length.
 */
using System.Collections.Generic;
using DordaVio;

namespace DordaVio.Toolset.Ethernet.OSMessages
{
    public class GetVersionResponseMessage : UtilityMessage
    {
        public uint NumberOfRecords
        {
            get
            {
                // A null Data array serializes as a count of zero with no records after it.
                return (Data == null) ? 0 : (uint) Data.Length;
            }
        }

        public ProductVersionInfo[] Data { get; set; }

        public GetVersionResponseMessage()
        { }

        public GetVersionResponseMessage( ByteReader reader )
        {
            if( reader == null )
            {
                throw new System.ArgumentNullException( "reader" );
            }
            uint numberOfRecords = reader.Read<uint>();
            var records = new List<ProductVersionInfo>();
            // Records are read in stream order, so Data[0] is the first record on the wire and
            // each pass consumes eight bytes.
            for( uint i = 0; i < numberOfRecords; i++ )
            {
                records.Add( new ProductVersionInfo( reader ) );
            }
            Data = records.ToArray();
        }

        protected override void SerializeBody( ByteWriter writer )
        {
            if( writer == null )
            {
                throw new System.ArgumentNullException( "writer" );
            }
            writer.Write<uint>( NumberOfRecords );
            for( int i = 0; i < NumberOfRecords; i++ )
            {
                Data[ i ].Serialize( writer );
            }
        }

        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.GetVersionResponse;
        }

        public override bool IsResponseFor( UtilityMessageId messageId )
        {
            return ( messageId == UtilityMessageId.GetVersionRequest );
        }
    }
}
