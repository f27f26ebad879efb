/*
 * Retrieve request for a protected dataset, identical in body to RetrieveDataSetMessage. Only the
 * command token and description differ.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class RetrieveProtectedDataSetMessage : RetrieveDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "PROT RETRIEVE";
        #endregion  // Fields


        #region Construction / Destruction

        public RetrieveProtectedDataSetMessage()
        {
        }

        /// <summary>
        /// Chains to the base reader so the name is decoded exactly as for the plain retrieve
        /// request.
        /// </summary>
        internal RetrieveProtectedDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Retrieve protected dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization

        /// <summary>
        /// Overridden so serialization uses the protected token rather than the base one.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
