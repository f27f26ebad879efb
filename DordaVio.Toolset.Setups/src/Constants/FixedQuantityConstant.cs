using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Constants
{
    /// <summary>
    /// Specifies a system constant with a fixed quantity.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class FixedQuantityConstant : Constant
    {
        /// <summary>
        /// Written before the base data. Deserialize rejects streams from a newer version.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="FixedQuantityConstant"/> class.
        /// </summary>
        /// <param name="name">The name to use for the constant.</param>
        /// <param name="quantity">The quantity to use for the constant.</param>
        /// <param name="dataType">The data type to use for the constant.</param>
        public FixedQuantityConstant(string name, Quantity quantity, DataType dataType)
            : base(name)
        {
            // The quantity is stored on the constant and baked into a Value created once with the
            // given data type. Nothing in this class changes either afterwards.
            Quantity = quantity;
            Value = new Value(dataType, quantity);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Read before the base data, in the same order Serialize writes it.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(System.IO.BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }
    }
}
