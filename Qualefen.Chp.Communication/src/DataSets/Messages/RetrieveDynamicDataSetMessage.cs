/*
 * Retrieve request sent under the dynamic command token. The body, which is the dataset name
 * alone, is read by the base constructor and written by the inherited SerializeBody.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class RetrieveDynamicDataSetMessage : RetrieveDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "DYN RETRIEVE";
        #endregion  // Fields
        

        #region Construction / Destruction

        public RetrieveDynamicDataSetMessage()
        {
        }

        public RetrieveDynamicDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Retrieve dynamic dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization

        /// <summary>
        /// Returning the hiding constant here is what makes serialization emit the dynamic token
        /// instead of the base retrieve token.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
