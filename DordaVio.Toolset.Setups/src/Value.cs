using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Setups.Comparison;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    ///     An object that describes a value as the value, its <see cref="DordaVio.Toolset.DataType"/>, <see cref="DordaVio.Quantity"/> and optionally <see cref="DordaVio.Unit"/>.
    /// </summary>
    /// <remarks>
    ///     This class also provides basic versioning of its persisted form.
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class Value : FixedUnitValue
    {
        /// <summary>
        /// Bump this when fields are added to the persisted form; newer streams are rejected on
        /// read.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="Value"/> class in the <see cref="Toolset.DataType" /> provided, with no quantity.
        /// </summary>
        /// <param name="dataType">The data type.</param>
        public Value(DataType dataType) :
            this(dataType, Quantity.None)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Value"/> class in the <see cref="Toolset.DataType" /> and <see cref="Quantity" /> provided.
        /// </summary>
        /// <param name="dataType">The data type.</param>
        /// <param name="quantity">The quantity.</param>
        public Value(DataType dataType, Quantity quantity) :
            base(dataType, quantity, UnitsDatabase.Instance.DefaultUnit(quantity), Unit.None)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Value"/> class.
        /// Creates a new instance of the <see cref="Value"/> class in the <see cref="Toolset.DataType" />, <see cref="Quantity" /> and <see cref="DordaVio.Unit" /> provided.
        /// </summary>
        /// <param name="dataType">The data type.</param>
        /// <param name="quantity">The quantity.</param>
        /// <param name="storageUnit">The unit to use when serializing the value.</param>
        public Value(DataType dataType, Quantity quantity, Unit storageUnit) :
            base(dataType, quantity, UnitsDatabase.Instance.DefaultUnit(quantity), storageUnit)
        {
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version number comes first, then the base data; Serialize uses the same order.
            Int32 version = reader.ReadInt32();
            if(version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);

            base.Serialize(writer);
        }

        /// <summary>
        /// Gets or sets the <see cref="DordaVio.Unit"/> of the value.
        /// </summary>
        /// <value>The <see cref="DordaVio.Unit"/> of the value.</value>
        public Unit Unit
        {
            get { return base.Unit; }
            set { base.Unit = value; }
        }

        /// <summary>
        /// Occurs when the <see cref="Unit"/> of the value is changed.
        /// </summary>
        public new event EventHandler UnitChanged;

        /// <summary>
        /// This raises the event that this class declares with new, not the base class event, so
        /// handlers attached through the base type are not called here.
        /// </summary>
        protected override void OnUnitChanged(EventArgs e)
        {
            if (UnitChanged != null)
            {
                UnitChanged(this, e);
            }
        }

        /// <summary>
        /// Changes the <paramref name="existing"/> <see cref="Value"/> to be of <see cref="DordaVio.Toolset.DataType"/> and <see cref="Quantity"/> but with the same <see cref="Value.Contents"/>.
        /// </summary>
        /// <param name="existing">The existing <see cref="Value"/> to change.</param>
        /// <param name="quantity">The new <see cref="Quantity"/> to transform the <paramref name="existing"/> <see cref="Value"/> to.</param>
        /// <param name="dataType">The new <see cref="DordaVio.Toolset.DataType"/> to transform the <paramref name="existing"/> <see cref="Value"/> to.</param>
        /// <returns>A new type of the <see cref="Value"/> as required by <paramref name="quantity"/> and <paramref name="dataType"/>.</returns>
        public static Value ChangeQuantityAndDataType(Value existing, Quantity quantity, DataType dataType)
        {
            // A null input is returned as null. If neither the quantity nor the data type changes,
            // the same instance is returned and no copy is made.
            Value newValue = existing;
            if (existing != null)
            {
                Quantity existingQuantity = existing.Quantity;
                if (existingQuantity != quantity || existing.DataType != dataType)
                {
                    // Contents are carried over as they are. The unit is kept only when the
                    // quantity is unchanged; otherwise the default unit for the new quantity is
                    // used.
                    newValue = new Value(dataType, quantity)
                               {
                                   Contents = existing.Contents,
                                   Unit = existingQuantity == quantity ? existing.Unit : UnitsDatabase.Instance.DefaultUnit(quantity)
                               };
                }
            }

            return newValue;
        }
    }
}
