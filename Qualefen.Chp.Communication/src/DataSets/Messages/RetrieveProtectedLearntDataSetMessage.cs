/*
 * Retrieve request for a protected learnt dataset, sharing the base name-only body. The command
 * token and description are its only differences.
 */
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    public class RetrieveProtectedLearntDataSetMessage : RetrieveDataSetMessage
    {
        #region Fields
        public new const string CommandToken = "PROT NV RETRIEVE";
        #endregion  // Fields


        #region Construction / Destruction

        public RetrieveProtectedLearntDataSetMessage()
        {
        }

        /// <summary>
        /// Passes the reader to the base constructor, which reads the name and throws
        /// ArgumentNullException for a null reader.
        /// </summary>
        public RetrieveProtectedLearntDataSetMessage(DordaVio.ByteStreamReader reader)
            : base(reader)
        {
        }


        #endregion  // Construction / Destruction
    

        #region Properties

        public override string Description => string.Format(
            CultureInfo.CurrentCulture,
            @"Retrieve protected learnt dataset ({0})",
            DataSetName);

        #endregion  // Properties


        #region Serialization
        
        /// <summary>
        /// Supplies the learnt token for serialization.
        /// </summary>
        protected override string GetCommandToken()
        {
            return CommandToken;
        }

        #endregion  // Serialization
    }
}
