/*
 * Store request for a protected learnt dataset, reusing the base body of name plus length-prefixed
 * data.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class StoreProtectedLearntDataSetMessage : StoreDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "PROT NV STORE";
        #endregion  // Fields


        #region Construction / Destruction

        public StoreProtectedLearntDataSetMessage()
        {
        }
        
        /// <summary>
        /// Chains to the base reader so the name, length and data bytes are decoded exactly as for
        /// a plain store request.
        /// </summary>
        internal StoreProtectedLearntDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Store protected learnt dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization
        
        /// <summary>
        /// Returns the learnt token used when serializing.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
