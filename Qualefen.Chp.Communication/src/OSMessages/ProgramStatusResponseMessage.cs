using System;
using System.Linq;
using DordaVio;

namespace Qualefen.Chp.Communication.OSMessages
{
    /// <summary>
    /// The ProgramStatusResponse utility message (L1 -> EM)
    /// </summary>
    public class ProgramStatusResponseMessage : UtilityMessage
    {
        #region Private Constants
        /// <summary>
        /// The number of bytes in CHP file names (i.e. the size of the strings in the serialized message)).
        /// </summary>
        private const int s_chpFileNameSize = 28;

        /// <summary>
        /// The maximum number of bytes in an error string.
        /// </summary>
        private const int s_maxErrStringSize = 500;
        #endregion
        #region Public
        /// <summary>
        /// Gets or sets the 'Product' property.
        /// This is a text string of the code file (or just CHP when there is nothing being programmed).
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the 'State' property.
        /// This is the coded load state of the IDU/LIM
        /// </summary>
        public ProgrammingState State { get; set; }

        /// <summary>
        /// Gets or sets the 'PercentCompleted' property.
        /// This is the percentage completion of the coded load
        /// </summary>
        public uint PercentCompleted { get; set; }

        /// <summary>
        /// Gets or sets the 'StageString' property.
        /// This is text string of the program now being loaded
        /// </summary>
        public string StageString { get; set; }

        /// <summary>
        /// Gets or sets the 'Result' property.
        /// This is Success (0), Failed (!=0) - See eOS_Error for failure codes.
        /// </summary>
        public OSError Result { get; set; }

        /// <summary>
        /// Gets or sets the 'ErrorString' property.
        /// This is an error string derived from the  code value stored at eOS_Error.
        /// </summary>
        public string ErrorString { get; set; }

        #endregion

        #region Protected Methods
        /// <summary>
        /// Serializes the body of the message to an output stream.
        /// </summary>
        /// <param name="writer">The writer for placing data on the underlying stream.</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // The fixed field widths give a body of 28 + 4 + 4 + 28 + 4 + 500 = 568 bytes after
            // the id. The order must match the reading constructor.
            writer.WriteAsciiString(Product, s_chpFileNameSize);
            writer.Write(State);
            writer.Write(PercentCompleted);
            writer.WriteAsciiString(StageString, s_chpFileNameSize);
            // The checked cast throws OverflowException when Result is negative rather than
            // wrapping it into a large unsigned code.
            writer.Write(checked((uint)Result));
            writer.WriteAsciiString(ErrorString, s_maxErrStringSize);
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Gets the 32-bit message ID for ProgramStatusResponse Utility message.
        /// </summary>
        /// <returns>Returns the message ID.</returns>
        public override UtilityMessageId GetMessageIdentifier()
        {
            return UtilityMessageId.ProgramStatusResponse;
        }

        /// <summary>
        /// Determines whether this message is a valid response to a request of the specified 
        /// message type.
        /// </summary>
        /// <param name="messageId">The message identifier of a message.</param>
        /// <returns><c>true</c> if this message is a valid response; otherwise, <c>false</c>.</returns>
        public override bool IsResponseFor(UtilityMessageId messageId)
        {
            // Only a ProgramStatusRequest may be answered by this message.
            return messageId == UtilityMessageId.ProgramStatusRequest;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new <see cref="ProgramStatusResponseMessage"/>
        /// </summary>
        public ProgramStatusResponseMessage()
        {
        }

        /// <summary>
        /// Deserializes a new <see cref="ProgramStatusResponseMessage"/> from an 
        /// input stream
        /// </summary>
        /// <param name="reader">The reader for getting data from the underlying stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        public ProgramStatusResponseMessage(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            // Each string takes its full fixed width whatever its text length, so the later fields
            // stay at fixed offsets.
            Product = reader.ReadAsciiString(s_chpFileNameSize);
            State = reader.Read<ProgrammingState>();
            PercentCompleted = reader.Read<uint>();
            StageString = reader.ReadAsciiString(s_chpFileNameSize);
            // The checked cast throws OverflowException when a wire value is above int.MaxValue.
            // The factory does not catch that, because it only catches InvalidDataException.
            Result = (OSError)checked((int)reader.Read<uint>());
            ErrorString = reader.ReadAsciiString(s_maxErrStringSize);
        }

        #endregion
    }
}
