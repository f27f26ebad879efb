using System;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    /// <summary>
    /// This object is sent to a remote device to instruct it to read a file from the
    /// mounted file system
    /// </summary>
    public class ReadDataSetMessage : OffloadMessage
    {
        #region Constructor and destructor
        /// <summary>
        /// Asks the device to read the file at FullPath and return it in a
        /// ReadDataSetResponseMessage.
        /// </summary>
        public ReadDataSetMessage() { }
        #endregion

        #region OffloadMessage
        protected override void SerializeBody(ByteWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Serialize the file path with a length field on it
            writer.WriteAsciiString(FullPath);            
        }

        protected override void DeserializeBody(ByteReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Note that we use the length field to know how much of the 
            // command field was valid. The rest is uninitialized.
            FullPath = reader.ReadAsciiString();
        }

        protected override string Command
        {
            get { return CommandToken; }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Unlike the status fields, the path has no length limit here; its length travels with it
        /// on the wire.
        /// </summary>
        public String FullPath { get; set; }

        /// <summary>
        /// Fits within the 32 character command field of the header.
        /// </summary>
        public const string CommandToken = "READ\n";
        #endregion
    }
}
