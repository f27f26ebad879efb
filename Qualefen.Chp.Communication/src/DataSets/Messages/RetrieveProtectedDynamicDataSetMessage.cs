/*
 * Retrieve request combining the protected and dynamic kinds. It inherits the name-only body and
 * the base decoding, and supplies its own token.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class RetrieveProtectedDynamicDataSetMessage : RetrieveDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "PROT DYN RETRIEVE";
        #endregion  // Fields


        #region Construction / Destruction

        public RetrieveProtectedDynamicDataSetMessage()
        {
        }

        public RetrieveProtectedDynamicDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Retrieve protected dynamic dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization
        
        /// <summary>
        /// SerializeBody is inherited unchanged, so this override is the only thing that
        /// distinguishes this request from the base retrieve request.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
