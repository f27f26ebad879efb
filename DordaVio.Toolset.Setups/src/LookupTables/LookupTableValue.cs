using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups.LookupTables
{
    /// <summary>
    ///     Class that describes a value for use when overriding a look-up table.
    /// </summary>
    /// <remarks>
    ///     This class also provides basic versioning of its persisted form.
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LookupTableValue : Value
    {
        /// <summary>
        /// Bump this when fields are added to the persisted form; newer streams are rejected on
        /// read.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        private static readonly SmartProperty<Int32, LookupTableValue> s_row;
        private static readonly SmartProperty<Int32, LookupTableValue> s_column;

        /// <summary>
        /// The change callbacks raise RowChanged or ColumnChanged whenever the stored value is set,
        /// including during construction and reading.
        /// </summary>
        static LookupTableValue()
        {
            s_row = CreateProperty<Int32, LookupTableValue>(
                tableValue => tableValue.Row,
                new PersistedIntegerData<LookupTableValue>((tableValue, value) => tableValue.OnRowChanged(EventArgs.Empty)));

            s_column = CreateProperty<Int32, LookupTableValue>(
                tableValue => tableValue.Column,
                new PersistedIntegerData<LookupTableValue>((tableValue, value) => tableValue.OnColumnChanged(EventArgs.Empty)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupTableValue"/> class.
        /// </summary>
        public LookupTableValue()
            : this(0, 0, 0)
        {}

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupTableValue"/> class.
        /// </summary>
        /// <param name="row">The row (or x-axis value) for value when used as a second or third axis value.</param>
        /// <param name="column">The column (or y-axis value) for value when used as a second or third axis value.</param>
        /// <param name="value">The value.</param>
        public LookupTableValue(Int32 row, Int32 column, Double value) : base(DataType.F64, Quantity.Dimensionless)
        {
            s_row.SetValue(this, row);
            s_column.SetValue(this, column);
            Contents = value;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version number comes first, then the Value data, then row and column, and this
            // order must match Serialize.
            Int32 version = reader.ReadInt32();
            if(version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            // Row is read before Column, which matches the write order.
            s_row.Read(this, reader);
            s_column.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_row.Write(this, writer);
            s_column.Write(this, writer);
        }

        /// <summary>
        /// Sets the look-up table quantity for this value to that passed.
        /// Required for internal operation only.
        /// </summary>
        /// <param name="quantity">The quantity.</param>
        internal void SetQuantity (Quantity quantity)
        { Quantity = quantity; }

        private void OnRowChanged(EventArgs e)
        { if(RowChanged != null) RowChanged(this, e); }

        /// <summary>
        ///     Gets or sets the row (or x-axis value) for value when used as a second or third axis value.
        /// </summary>
        /// <value>The row.</value>
        public Int32 Row
        {
            get { return s_row.GetValue(this); }
            set
            {
                // The check uses IsEditable rather than IsReadOnly, unlike the requirement class.
                if(!IsEditable)
                {
                    throw new NotEditableException();
                }
                s_row.SetValue(this, value);
            }
        }

        /// <summary>
        ///     Occurs when the <see cref="Row"/> value changes.
        /// </summary>
        public event EventHandler RowChanged;

        private void OnColumnChanged(EventArgs e)
        { if(ColumnChanged != null) ColumnChanged(this, e); }

        /// <summary>
        ///     Gets or sets the column (or y-axis value) for value when used as a second or third axis value.
        /// </summary>
        /// <value>The column.</value>
        public Int32 Column
        {
            get { return s_column.GetValue(this); }
            set
            {
                if(!IsEditable)
                {
                    throw new NotEditableException();
                }
                s_column.SetValue(this, value);
            }
        }

        /// <summary>
        ///     Occurs when the <see cref="Column"/> value changes.
        /// </summary>
        public event EventHandler ColumnChanged;
    }
}
