/*
 * Message with no body and no token. Both serialization hooks throw NotSupportedException, so an
 * instance can be described but never serialized.
 */
using System;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class UnrecognizedDataSetMessage : DataSetMessage
    {
        #region Construction / Destruction

        public UnrecognizedDataSetMessage()
        {
        }

        #endregion  // Construction / Destruction
    

        #region Properties

        /// <summary>
        /// Fixed text, since this message carries no dataset name.
        /// </summary>
        public override string Description => "Unrecognized dataset";

        #endregion  // Properties


        #region Serialization
        
        protected override void SerializeBody(DordaVio.ByteStreamWriter writer)
        {
            throw new NotSupportedException();
        }

        protected override string GetCommandToken()
        {
            throw new NotSupportedException();
        }

        #endregion  // Serialization
    }
}
