namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Setups.Streams;
    using System;
    using System.Globalization;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// A class representing a comparison of serial streams.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class SerialStreamRenderer : StreamRenderer
    {
        internal SerialStreamRenderer( SerialStream stream )
            : base( stream )
        {
            Populate( stream );
        }

        /// <summary>
        /// Gets the serial stream identifier data type.
        /// </summary>
        public String IdDataType
        {
            get;
            private set;
        }

        /// <summary>
        /// Populates the items for comparing serial streams.
        /// </summary>
        /// <param name="stream">
        /// The serial stream to compare.
        /// </param>
        private void Populate( SerialStream stream )
        {
            // Port, interface, data bits, stop bits and parity are folded into one string, so any
            // one differing shows the whole port line as different.
            Port = string.Format( CultureInfo.CurrentCulture, ComparisonResources.SerialPortInformationFormat,
                                  ComparisonFormatter.FormatPortAndBaudRate( stream.SerialPort, stream.BaudRate ),
                                  EnumLabelConverter.Format( stream.Interface ),
                                  EnumLabelConverter.Format( stream.DataBits ),
                                  EnumLabelConverter.Format( stream.StopBits ),
                                  EnumLabelConverter.Format( stream.Parity ) );

            // The id data type is kept separate so it can be compared on its own.
            IdDataType = EnumLabelConverter.Format( stream.IdDataType );

            // Packets are added in stream order; each is cast to SerialPacket, so a packet of
            // another type throws InvalidCastException.
            foreach( SerialPacket packet in stream.Packets )
            {
                Children.Add( new SerialPacketRenderer( packet ) );
            }
        }
    }
}
