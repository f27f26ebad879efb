/*
 * Variant of the protected-dataset removal request that shares the base body layout, which is the
 * name field alone, and differs only in its command token and description text.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class DeleteProtectedLearntDataSetMessage : DeleteProtectedDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "PROT NV REMOVE";
        #endregion  // Fields
 

        #region Construction / Destruction

        public DeleteProtectedLearntDataSetMessage()
        {
        }

        internal DeleteProtectedLearntDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Delete protected learnt dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization
        
        /// <summary>
        /// Serialization asks this method for the token, so without the override the message would
        /// go out under the base removal token despite the hiding constant.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
