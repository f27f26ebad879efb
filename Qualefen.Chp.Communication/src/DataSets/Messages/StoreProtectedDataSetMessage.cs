/*
 * Store request for a protected dataset, with the same body of name and length-prefixed data as
 * StoreDataSetMessage.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class StoreProtectedDataSetMessage : StoreDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "PROT STORE";
        #endregion  // Fields


        #region Construction / Destruction

        public StoreProtectedDataSetMessage()
        {
        }

        /// <summary>
        /// The base constructor does all the reading, including the null-reader check.
        /// </summary>
        internal StoreProtectedDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Store protected dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization

        /// <summary>
        /// Gives serialization the protected store token in place of the base one, since
        /// SerializeBody is inherited unchanged.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
