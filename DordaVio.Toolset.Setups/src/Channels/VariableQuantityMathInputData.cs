/*
 * Math input data whose quantity has a public setter. Its persisted form begins with a version
 * number ahead of the base data, and a QuantityChanged event is raised when the base reports a
 * quantity change.
 */
using System;
using System.IO;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents a <see cref="MathInputData"/> with a variable <see cref="MathInputData.Quantity"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class VariableQuantityMathInputData : MathInputData
    {
        #region Methods
        #region IndividualSetup elements

        private const int s_currentVersion = 1;

        #endregion

        #region Constructors and the destructor

        protected VariableQuantityMathInputData()
        {
        }

        #endregion

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The reader is used without a null check, so a null reader fails at this call.
            var version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                // Versions up to the current one are accepted, and a higher one throws before any
                // base data is read.
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
        }

        #region SetupElement

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }
        #endregion

        #region Math

        /// <summary>
        /// Hides the base property to expose a public setter that forwards to the base.
        /// </summary>
        public new Quantity Quantity
        {
            get
            {
                return base.Quantity;
            }

            set
            {
                base.Quantity = value;
            }
        }

        public event EventHandler QuantityChanged;

        /// <summary>
        /// The override does not call the base method, so raising QuantityChanged is all that
        /// happens here.
        /// </summary>
        protected override void OnQuantityChanged(EventArgs e)
        {
            var handler = this.QuantityChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion
        #endregion
    }
}
