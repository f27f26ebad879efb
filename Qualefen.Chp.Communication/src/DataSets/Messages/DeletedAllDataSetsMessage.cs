/*
 * Response reporting the outcome of deleting all datasets. Its body is a single uint error code,
 * read into ErrorCode by the internal constructor and written back by SerializeBody.
 */
using System;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class DeletedAllDataSetsMessage : DataSetResponseMessage
    {
        #region Fields
        public const string CommandToken = "DELETED ALL";
        #endregion  // Fields


        #region Construction / Destruction

        public DeletedAllDataSetsMessage()
        {
        }

        internal DeletedAllDataSetsMessage(DordaVio.ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            ErrorCode = (OSError)reader.Read<uint>();
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => $@"Deleted all datasets";

        #endregion  // Properties


        #region Serialization
        
        protected override void SerializeBody(DordaVio.ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            // The checked context makes the conversion throw OverflowException rather than wrap if
            // the error code's value lies outside the uint range, so an out-of-range code is never
            // sent truncated.
            writer.Write(checked((uint)ErrorCode));
        }

        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
