/*
 * Offload request carrying one file path under the READ command token; its body is just the path
 * string.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System;
    using DordaVio;

    public class ReadDataSetMessage : OffloadMessage
    {
        public const string CommandToken = "READ\n";

        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // Uses the ASCII string overload without a width, unlike the fixed 32-byte fields, and
            // DeserializeBody reads it back with the matching overload.
            writer.WriteAsciiString(FullPath);
        }

        protected override void DeserializeBody(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            FullPath = reader.ReadAsciiString();
        }

        protected override string Command
        {
            get { return CommandToken; }
        }

        /// <summary>
        /// Full path
        /// </summary>
        public string FullPath { get; set; }
    }
}
