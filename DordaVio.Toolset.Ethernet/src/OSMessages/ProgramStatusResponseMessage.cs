/*
 * Reports the device's programming progress in reply to a ProgramStatusRequest. The body has a
 * fixed layout: a 28-byte ASCII product name, a ProgrammingState value, a uint percentage, a
 * 28-byte ASCII stage string, a uint result code and a 500-byte ASCII error string. The reading
 * constructor and SerializeBody walk these fields in the same order. A change to one of them must
 * be made to the other as well, or every later field shifts.
 */
using DordaVio;

namespace DordaVio.Toolset.Ethernet.OSMessages
{
    public class ProgramStatusResponseMessage : UtilityMessage
    {
        const int s_chpFileNameSize = 28; // PROTECTED_HEADER_FILE_NAME_SIZE
        const int s_maxErrStringSize = 500; // maximum length returned by OS API

        public string Product { get; set; }

        public ProgrammingState State { get; set; }

        public uint PercentCompleted { get; set; }

        public string StageString { get; set; }

        public OSError Result { get; set; }

        public string ErrorString { get; set; }

        public ProgramStatusResponseMessage()
        { }

        public ProgramStatusResponseMessage( ByteReader reader )
        {
            if( reader == null )
            {
                throw new System.ArgumentNullException( "reader" );
            }
            Product = reader.ReadAsciiString( s_chpFileNameSize );
            State = reader.Read<ProgrammingState>();
            PercentCompleted = reader.Read<uint>();
            StageString = reader.ReadAsciiString( s_chpFileNameSize );
            // The raw uint is range-checked into an int before the cast to OSError, so a value
            // above int.MaxValue throws OverflowException instead of wrapping to a negative code.
            Result = ( OSError )checked( ( int )reader.Read<uint>() );
            ErrorString = reader.ReadAsciiString( s_maxErrStringSize );
        }

        protected override void SerializeBody( ByteWriter writer )
        {
            if( writer == null )
            {
                throw new System.ArgumentNullException( "writer" );
            }
            writer.WriteAsciiString( Product, s_chpFileNameSize );
            writer.Write<ProgrammingState>( State );
            writer.Write<uint>( PercentCompleted );
            writer.WriteAsciiString( StageString, s_chpFileNameSize );
            // The checked conversion throws OverflowException rather than writing a Result value
            // that does not fit in a uint.
            writer.Write<uint>( checked( ( uint )Result ) );
            writer.WriteAsciiString( ErrorString, s_maxErrStringSize );
        }

        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.ProgramStatusResponse;
        }

        public override bool IsResponseFor( UtilityMessageId messageId )
        {
            return ( messageId == UtilityMessageId.ProgramStatusRequest );
        }
    }
}
