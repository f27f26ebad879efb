/*
 * Store request combining the protected and dynamic kinds. Body layout and data handling come
 * entirely from StoreDataSetMessage.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class StoreProtectedDynamicDataSetMessage : StoreDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "PROT DYN STORE";
        #endregion  // Fields


        #region Construction / Destruction

        public StoreProtectedDynamicDataSetMessage()
        {
        }
        
        internal StoreProtectedDynamicDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        /// <summary>
        /// A null name formats as empty parentheses.
        /// </summary>
        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Store protected dynamic dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization
        
        /// <summary>
        /// The only wire difference from the base store request is the token returned here, because
        /// SerializeBody is inherited unchanged.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
