/*
 * Store request sent under the dynamic token. The name and length-prefixed data are decoded by the
 * base constructor and encoded by the inherited SerializeBody.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class StoreDynamicDataSetMessage : StoreDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "DYN STORE";
        #endregion  // Fields


        #region Construction / Destruction

        public StoreDynamicDataSetMessage()
        {
        }
        
        public StoreDynamicDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Store dynamic dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization

        /// <summary>
        /// Overridden so serialization picks the dynamic token; the hiding constant alone would
        /// leave the base token in use.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
