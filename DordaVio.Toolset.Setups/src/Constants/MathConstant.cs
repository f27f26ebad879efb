/*
 * Defines a unit-less constant whose value is a VariableQuantityValue of type F64, so the quantity
 * actually lives in that value. Setting Quantity writes only to the value, and the value's
 * QuantityChanged event copies it back into base.Quantity and then raises this class's own
 * QuantityChanged. Deserialize reapplies the quantity after the base data has been read. Name and
 * NameChanged expose the base name with a public event, and Export hands the writing to
 * MathConstantFactory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Constants
{
    /// <summary>
    /// Specifies a unit-less constant.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class MathConstant : Constant
    {
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="MathConstant"/> class.
        /// </summary>
        public MathConstant()
            : base(string.Empty)
        {
            // The value must be created first, because the Quantity setter casts Value to
            // VariableQuantityValue.
            Value = new VariableQuantityValue(DataType.F64);
            // The handler is attached only on the next line, so this assignment does not reach
            // Value_QuantityChanged.
            Quantity = Value.Quantity;

            ((VariableQuantityValue)Value).QuantityChanged += Value_QuantityChanged;
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            // The quantity is pushed back through the setter after base.Deserialize; the setter
            // throws InvalidCastException if the value is not a VariableQuantityValue.
            Quantity = Value.Quantity;
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        /// <summary>
        /// Exports the definition of this constant to a writer.
        /// </summary>
        /// <param name="writer">The writer to export to.</param>
        public void Export(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // Export writes nothing itself; the factory writes the definition of this constant.
            MathConstantFactory.Export(writer, this);
        }

        /// <inheritdoc/>
        public new Quantity Quantity
        {
            get
            {
                // This reads base.Quantity, which changes only when Value_QuantityChanged copies
                // the value's quantity into it.
                return base.Quantity;
            }
            set
            {
                ((VariableQuantityValue)Value).Quantity = value;
            }
        }

        /// <summary>
        /// Event notifying a change to the quantity of the resource.
        /// </summary>
        public event EventHandler QuantityChanged;

        /// <summary>
        /// If there are no subscribers, the event is not raised.
        /// </summary>
        private void OnQuantityChanged(EventArgs e)
        {
            if (QuantityChanged != null) { QuantityChanged(this, e); }
        }

        private void Value_QuantityChanged(object sender, EventArgs e)
        {
            // base.Quantity is updated before the event is raised, so handlers read the new
            // quantity.
            base.Quantity = Value.Quantity;
            OnQuantityChanged(EventArgs.Empty);
        }

        /// <inheritdoc/>
        public new string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }

        /// <inheritdoc/>
        public event EventHandler NameChanged;

        /// <inheritdoc/>
        protected override void OnNameChanged(EventArgs e)
        {
            // The base handling runs before the public NameChanged event is raised.
            base.OnNameChanged(e);
            if (NameChanged != null) { NameChanged(this, e); }
        }
    }
}
