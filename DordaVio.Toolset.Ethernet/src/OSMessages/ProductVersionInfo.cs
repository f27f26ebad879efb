/*
 * Holds one product/version pair as it appears in a GetVersionResponseMessage body: two
 * consecutive uints, the product number first and the version number second. The reading
 * constructor and Serialize use the same order and byte order as the reader or writer they are
 * given, so a written record reads back unchanged.
 */
using DordaVio;

namespace DordaVio.Toolset.Ethernet.OSMessages
{
    /// <summary>
    /// Product version information.
    /// </summary>
    public class ProductVersionInfo
    {
        public uint ProductNumber { get; set; }

        public uint VersionNumber { get; set; }

        public ProductVersionInfo()
        { }

        public ProductVersionInfo(ByteReader reader)
        {
            if( reader == null )
            {
                throw new System.ArgumentNullException( "reader" );
            }
            ProductNumber = reader.Read<uint>();
            VersionNumber = reader.Read<uint>();
        }

        internal void Serialize( ByteStreamWriter writer )
        {
            if( writer == null )
            {
                throw new System.ArgumentNullException( "writer" );
            }
            writer.Write<uint>( ProductNumber );
            writer.Write<uint>( VersionNumber );
        }
    }
}
