namespace DordaVio.Toolset.Setups.Streams
{
    using System;
    using System.IO;

    /// <summary>
    /// Serves as a base class for content that can record digital level inputs.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class DigitalLevelInputContent : PacketContent
    {
        /// <summary>
        /// The current version of the <see cref="DigitalLevelInputContent"/> class for persistence.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initialized a new <see cref="DigitalLevelInputContent"/> instance.
        /// </summary>
        /// <param name="measuresAreInBits"><c>true</c> if measures are in bits, <c>false</c> if measures are in bytes.</param>
        protected DigitalLevelInputContent(bool measuresAreInBits)
            : base(measuresAreInBits)
        {
            // The initial type is stored directly rather than through the DataType setter, so
            // construction needs no editability check, opens no undo step and triggers no
            // OnPreviewDataTypeChanged.
            s_dataType.SetValue(this, DataType.U32);
        }

        /// <summary>
        /// Called when the element is being deserialized.
        /// </summary>
        /// <param name="reader">The <see cref="BinaryReader"/> used to read the serialized data.</param>
        /// <exception cref="IOException">The stored settings version is higher than supported by this build.</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version is read first and gates everything after it. The read order below must
            // match Serialize exactly: this class's version, then the base data, then the data
            // type.
            var version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                // Data written by a newer build is rejected rather than read with a layout this
                // class does not know.
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            s_dataType.Read(this, reader);
        }

        /// <summary>
        /// Called when the element is being serialized.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter"/> used to serialize the data.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_dataType.Write(this, writer);
        }

        /// <summary>
        /// This <see cref="SmartProperty{TValue}"/> keeps track of the <see cref="DataType"/> property.
        /// </summary>
        private static readonly SmartProperty<DataType, DigitalLevelInputContent> s_dataType = CreateProperty(
            content => content.DataType,
            new EnumData<DigitalLevelInputContent, DataType>(
                (content, dataTypeValue) => content.OnDataTypeChanged(EventArgs.Empty)));

        /// <summary>
        /// Gets or sets the <see cref="DataType"/> in which the data will be recorded.
        /// </summary>
        public DataType DataType
        {
            get
            {
                return s_dataType.GetValue(this);
            }

            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // Assigning the current value does nothing: it opens no undo step and calls no
                // override.
                if (s_dataType.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetDataTypeUndoToken))
                    {
                        s_dataType.SetValue(this, value);
                        // This runs after the new value is stored and inside the undo scope.
                        // Overrides therefore see the new DataType, and any work they do joins the
                        // same undo step.
                        OnPreviewDataTypeChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the <see cref="DataType"/> property of the <see cref="DigitalLevelInputContent"/> has changed.
        /// </summary>
        public event EventHandler DataTypeChanged;

        /// <summary>
        /// Raises the <see cref="DataTypeChanged"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data. </param>
        private void OnDataTypeChanged(EventArgs e)
        {
            if (DataTypeChanged != null)
            {
                DataTypeChanged(this, e);
            }
        }

        /// <summary>
        /// Called when the <see cref="DataType"/> is about to change.
        /// </summary>
        protected virtual void OnPreviewDataTypeChanged()
        {
        }

        /// <summary>
        /// Called when the element is being validated.
        /// </summary>
        protected override void OnValidate()
        {
            // First clear the data type property
            ClearErrorsForProperty(s_dataType);

            // Then call base which performs validation of required devices, etc.
            base.OnValidate();

            // Then do remaining validation
            var minimumDataTypeSize = MeasuresAreInBits ? DataType.SizeInBits() : DataType.Size();
            // Floating-point types are rejected whatever their size. The size check below runs
            // only for non-floating types.
            if (DataType.IsFloatingPoint())
            {
                AddErrorForProperty(
                    s_dataType,
                    new ValidationResult(this, StreamsResources.UnsupportedFloatingPointDataType, ValidationSeverity.Error));
            }
            else if (minimumDataTypeSize < Length)
            {
                // Size and Length are compared in the same unit, bits or bytes, chosen by
                // MeasuresAreInBits. For example, UInt32 in bits gives 32, so a Length of 40 is
                // reported.
                AddErrorForProperty(
                    s_dataType,
                    new ValidationResult(this, StreamsResources.DataTypeNotBigEnoughForData, ValidationSeverity.Error));
            }
        }
    }
}
