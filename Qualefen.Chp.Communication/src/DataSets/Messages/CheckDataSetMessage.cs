using DordaVio;
using System;
using System.Globalization;

namespace Qualefen.Chp.Communication.DataSets.Messages
{
    /// <summary>
    /// Message sent to a substation station profile identifying the name of a dataset
    /// that the master station profile wishes to check is registered by the substation
    /// </summary>
    public class CheckDataSetMessage : DataSetMessage
    {
        #region Command Token
        /// <summary>
        /// Token code for dataset checking messages
        /// </summary>
        public const string CommandToken = "CHECK";
        #endregion

        /// <summary>
        /// Gets or sets the name of the dataset to check
        /// </summary>
        /// <value>The name of the dataset to check.</value>
        public string DataSetName { get; set; }

        #region Serialization

        /// <summary>
        /// Creates a new instance of the <see cref="CheckDataSetMessage"/> class.
        /// </summary>
        public CheckDataSetMessage()
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="CheckDataSetMessage"/> class.
        /// Because this is the end of command a byte reader is requred to
        /// deserialize the message.
        /// </summary>
        internal CheckDataSetMessage(ByteStreamReader reader)
        {
            DataSetName = reader.ReadAsciiString(DataSetNameLengthBytes);
        }

        /// <summary>
        /// Serializes the message body starting after the <see cref="DataSetMessage.CommandToken"/>.
        /// </summary>
        /// <param name="writer">Stream to write to</param>
        protected override void SerializeBody(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }

            writer.WriteAsciiString(DataSetName, DataSetNameLengthBytes);
        }

        /// <summary>
        /// Returns the command token
        /// </summary>
        /// <returns>Command token string</returns>
        protected override string GetCommandToken()
        {
            return CheckDataSetMessage.CommandToken;
        }
        #endregion

        public override string Description
        {
            get
            {
                return String.Format(CultureInfo.CurrentCulture, "Check dataset ({0})", this.DataSetName);
            }
        }
    }
}
