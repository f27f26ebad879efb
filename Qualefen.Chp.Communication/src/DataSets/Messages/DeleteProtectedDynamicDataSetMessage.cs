/*
 * Same request as DeleteProtectedDataSetMessage, with its body read and written by the base class,
 * but identified on the wire by its own command token.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class DeleteProtectedDynamicDataSetMessage : DeleteProtectedDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "PROT DYN REMOVE";
        #endregion  // Fields
 

        #region Construction / Destruction

        public DeleteProtectedDynamicDataSetMessage()
        {
        }

        internal DeleteProtectedDynamicDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Delete protected dynamic dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization
        
        /// <summary>
        /// The new const only hides the base constant for code that names this type. This override
        /// is what makes serialization use the dynamic token.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
