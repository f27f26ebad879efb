using DordaVio;
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    /// <summary>
    /// Message sent to a substation station profile identifying the name of a dataset
    /// that the master station profile wishes to check is registered by the substation
    /// </summary>
    public class CheckDynamicDataSetMessage : CheckDataSetMessage
    {
        /// <summary>
        /// Token code for dynamic dataset checking messages
        /// </summary>
        new public const string CommandToken = "DYN CHECK";

        /// <summary>
        /// Creates a new instance of the <see cref="CheckDynamicDataSetMessage"/> class.
        /// </summary>
        public CheckDynamicDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="CheckDynamicDataSetMessage"/> class.
        /// </summary>
        public CheckDynamicDataSetMessage(ByteStreamReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return CheckDynamicDataSetMessage.CommandToken;
        }

        public override string Description
        {
            get
            {
                return String.Format(CultureInfo.CurrentCulture, "Check dynamic dataset ({0})", this.DataSetName);
            }
        }
    }
}
