using System;
using System.Runtime.InteropServices;
using DordaVio;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    /// <summary>
    /// Fixed-size header of a 32 character ASCII command followed by a 32-bit total message length,
    /// 36 bytes in all.
    /// </summary>
    public class MessageHeader
    {
        #region Constants
        private const int s_maxCommandLength = 32;
        /// <summary>
        /// Same value as HeaderLength, held once at type load; both must change together if the
        /// layout changes.
        /// </summary>
        private static readonly int s_messageSize = s_maxCommandLength + Marshal.SizeOf(typeof(UInt32));
        #endregion

        #region Public nd Properties
        public string Command 
        { 
            get { return m_command; }
            set
            {
                // The command field is fixed at 32 characters, so a longer token could not be
                // written without loss.
                if (value != null && value.Length > s_maxCommandLength)
                {
                    throw new ArgumentException("String value is too long.");
                }

                m_command = value;
            }
        }

        /// <summary>
        /// Counts header plus body bytes, not the body alone.
        /// </summary>
        public UInt32 OverallMessageLength
        {
            get { return m_overallMessageLength; }
            set { m_overallMessageLength = value; }
        }

        public static int HeaderLength
        {
            get { return MessageHeader.s_maxCommandLength + Marshal.SizeOf(typeof(UInt32)); }
        }
        #endregion

        /// <summary>
        /// Causes serialization of the header to commence. At the end of this serialization process, 
        /// the length of the message has not yet been written - the client of this class must
        /// use the static function <see cref="WriteMessageBytesIntoStream"/> to write the length before
        /// it can be considered to be fully serialized.
        /// </summary>
        /// <param name="writer">
        /// A populated <see cref="ByteWriter"/> into which the command information will be serialized
        /// </param>
        public void Serialize(ByteStreamWriter writer)
        {
            if(writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Encode the string as an ASCII array
            writer.WriteAsciiString(Command, s_maxCommandLength);

            // We cannot write the message size at this stage because we don't know the length of the body part of the
            // message yet. It will be filled in at the end of the serialization process as a whole by the main message
            // class and will overwrite this dummy piece of information
            writer.Write(OverallMessageLength);
        }

        /// <summary>
        /// Causes deserialization of a search header 
        /// </summary>
        /// <param name="reader">
        /// A populated <see cref="ByteReader"/> from which data will be read and inserted into this object.  A null
        /// reference will cause an <see cref="ArgumentNullException"/> to be thrown. 
        /// </param>
        public void Deserialize(ByteStreamReader reader)
        {
            if(reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Order must match Serialize: command first, then length, or the two fields would be
            // swapped.
            Command = reader.ReadAsciiString(s_maxCommandLength);
            OverallMessageLength = reader.Read<UInt32>();
        }

        /// <summary>
        /// A method which can be used to write the number of bytes that make up the 
        /// message, whic still allowing serialization to continue.  The call stack for serializing
        /// a message is as follows:
        ///     1) The message calls <see cref="Serialize"/> on the header
        ///     2) the header serializes the command
        ///     3) The message calls the derived object serialization which writes its data
        ///     4) The header writes the number of bytes written in this last operation
        /// </summary>
        /// <param name="writer">
        /// A populated <see cref="ByteWriter"/> into which the header will be serialized.  A null reference will cause
        /// an <see cref="ArgumentNullException"/> to be thrown.
        /// </param>
        /// <param name="overallBytesInMessage">
        /// The length in bytes of the whole message
        /// </param>
        public static void WriteMessageBytesIntoStream(ByteStreamWriter writer, UInt32 overallBytesInMessage)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Skips the command field to land on the length field; the stream must be positioned
            // at the start of the header when this is called.
            writer.Stream.Position += MessageHeader.s_maxCommandLength;
            // Leaves the stream just after the length field; the caller has to restore the
            // position itself.
            writer.Write(overallBytesInMessage);
        }

        /// <summary>
        /// Returns the total size of a message
        /// </summary>
        public static int Size
        {
            get { return s_messageSize; }
        }

        #region Member data
        private string m_command;
        private UInt32 m_overallMessageLength;
        #endregion
    }
}
