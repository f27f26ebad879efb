/*
 * Describes a dataset-store reply holding an OS error code, the dataset name and the count of
 * bytes written. Its field order is the error code as a UInt32, a 28-byte ASCII name, then a
 * 32-bit count. The retrieved reply puts its error code last instead, so the reader constructor
 * and SerializeBody here must match each other and not that class.
 */
using System;
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
    public class StoredDataSetMessage : DataSetResponseMessage
    {
        public const string CommandToken = "STORED";

        public StoredDataSetMessage()
        {
        }

        internal StoredDataSetMessage(ByteReader reader)
        {
            ErrorCode = (OSError)reader.Read<UInt32>();
            DataSetName = reader.ReadAsciiString(28);
            BytesWritten = reader.Read<int>();
        }

        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.Write((UInt32)ErrorCode);
            writer.WriteAsciiString(DataSetName, 28);
            writer.Write(BytesWritten);
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        public string DataSetName { get; set; }

        public int BytesWritten { get; set; }

        internal override string Description
        {
            get { return string.Format(CultureInfo.CurrentCulture, "Stored dataset ({0})", DataSetName); }
        }
    }
}
