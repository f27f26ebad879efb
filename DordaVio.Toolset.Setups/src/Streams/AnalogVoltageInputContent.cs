using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Base class for defining analog voltage input packet contents.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class AnalogVoltageInputContent : PacketContent
    {
        /// <summary>
        /// The version of the persistnece format for <see cref="AnalogVoltageInputContent"/>.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Makes code easier to read."),
        SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1311:StaticReadonlyFieldsMustBeginWithUpperCaseLetter", Justification = "This will change in the near future.")]
        private const int s_currentVersion = 2;

        /// <summary>
        /// Backs the events exposed by this class.
        /// </summary>
        private EventHandler onDataTypeChanged;

        /// <summary>
        /// Backs the events exposed by this class.
        /// </summary>
        private EventHandler onGainChanged;

        /// <summary>
        /// Backs the events exposed by this class.
        /// </summary>
        private EventHandler onOffsetChanged;

        /// <summary>
        /// Backs the events exposed by this class.
        /// </summary>
        private EventHandler onUnitChanged;

        /// <summary>
        /// Backs the events exposed by this class.
        /// </summary>
        private EventHandler onTerminationChanged;

        /// <summary>
        /// Backs the events exposed by this class.
        /// </summary>
        private EventHandler onTerminationResistanceChanged;

        /// <summary>
        /// Backs the events exposed by this class.
        /// </summary>
        private EventHandler onSensorTypeChanged;

        #region Properties

        /// <summary>
        /// Identifies the <see cref="DataType"/> property.
        /// </summary>
        private static readonly SmartProperty<DataType, AnalogVoltageInputContent> s_dataType =
            CreateProperty<DataType, AnalogVoltageInputContent>(
                content => content.DataType,
                new EnumData<AnalogVoltageInputContent, DataType>((content, dataTypeValue) => content.OnDataTypeChanged(EventArgs.Empty)));

        /// <summary>
        /// Gets or sets the data type of the stream.
        /// </summary>
        /// <exception cref="NotEditableException">The instance is not editable.</exception>
        /// <value>The data type of the stream.</value>
        public DataType DataType
        {
            get { return s_dataType.GetValue(this); }
            set
            {
                // Every setter checks editability first, so a read-only instance throws even when
                // the new value equals the current one.
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // Assigning the current value is a no-op: no undo entry is recorded and neither
                // the preview hook nor the changed event runs.
                if (s_dataType.GetValue(this) != value)
                {
                    // The store and the preview hook run inside one undo token, so anything a
                    // derived class changes in the hook is undone together with this value.
                    using (GetUndoToken(StreamsResources.SetDataTypeUndoToken))
                    {
                        s_dataType.SetValue(this, value);
                        // The hook runs after the store, so overrides read the new value through
                        // the property getter.
                        OnPreviewDataTypeChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Identifies the <see cref="Gain"/> property.
        /// </summary>
        private static readonly SmartProperty<double, AnalogVoltageInputContent> s_gain = CreateProperty<double, AnalogVoltageInputContent>(
                 content => content.Gain,
                 new PersistedDoubleData<AnalogVoltageInputContent>((content, gain) => content.OnGainChanged(EventArgs.Empty)));

        /// <summary>
        /// Gets or sets the gain of the stream. This value is multiplied with the measured value.
        /// </summary>
        /// <exception cref="NotEditableException">The instance is not editable.</exception>
        /// <value>The gain of the stream.</value>
        public double Gain
        {
            get { return s_gain.GetValue(this); }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // This is exact double equality, so a value that differs only in the last bit
                // still counts as a change and records an undo entry.
                if (s_gain.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetGainUndoToken))
                    {
                        // The changed event is raised by the callback given to the property's data
                        // object, not by this setter, so it fires whatever path stores the value.
                        s_gain.SetValue(this, value);
                        OnPreviewGainChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Identifies the <see cref="Offset"/> property.
        /// </summary>
        private static readonly SmartProperty<double, AnalogVoltageInputContent> s_offset =
            CreateProperty<double, AnalogVoltageInputContent>(
                content => content.Offset,
                new PersistedDoubleData<AnalogVoltageInputContent>((content, offset) => content.OnOffsetChanged(EventArgs.Empty)));

        /// <summary>
        /// Gets or sets the offset of the stream. The <see cref="Gain"/> is multiplied with the measured value before the offset is added or subtracted.
        /// </summary>
        /// <exception cref="NotEditableException">The instance is not editable.</exception>
        /// <value>The offset of the stream.</value>
        public double Offset
        {
            get { return s_offset.GetValue(this); }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // Exact double comparison, as for Gain: any bitwise difference records an undo
                // entry.
                if (s_offset.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetOffsetUndoToken))
                    {
                        s_offset.SetValue(this, value);
                        OnPreviewOffsetChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Identifies the <see cref="Unit"/> property.
        /// </summary>
        private static readonly SmartProperty<Unit, AnalogVoltageInputContent> s_unit =
            CreateProperty<Unit, AnalogVoltageInputContent>(
                content => content.Unit,
                new EnumData<AnalogVoltageInputContent, Unit>((content, unitValue) => content.OnUnitChanged(EventArgs.Empty), new UnitValidation<AnalogVoltageInputContent>(content => Quantity.ElectricPotential)));

        /// <summary>
        /// Gets or sets the unit of the values after applying the signal scaling.
        /// </summary>
        /// <exception cref="NotEditableException">The instance is not editable.</exception>
        /// <value>The unit of the values after applying the signal scaling.</value>
        public Unit Unit
        {
            get { return s_unit.GetValue(this); }
            set 
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // The validation attached to this property checks the unit against electric
                // potential; the setter itself accepts any value.
                if (s_unit.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetUnitUndoToken))
                    {
                        s_unit.SetValue(this, value);
                        OnPreviewUnitChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Identifies the <see cref="Termination"/> property.
        /// </summary>
        private static readonly SmartProperty<AnalogIOTermination, AnalogVoltageInputContent> s_termination =
            CreateProperty<AnalogIOTermination, AnalogVoltageInputContent>(
                content => content.Termination,
                new EnumData<AnalogVoltageInputContent, AnalogIOTermination>((content, termination) => content.OnTerminationChanged(EventArgs.Empty)));

        /// <summary>
        /// Gets or sets the expected termination.
        /// </summary>
        /// <value>The expected termination.</value>
        public AnalogIOTermination Termination
        {
            get { return s_termination.GetValue(this); }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // Termination and resistance are set one at a time, so between the two assignments
                // OnValidate may report a mismatch that the second assignment clears.
                if (s_termination.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetTerminationUndoToken))
                    {
                        s_termination.SetValue(this, value);
                        OnPreviewTerminationChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Identifies the <see cref="TerminationResistance"/> property.
        /// </summary>
        private static readonly SmartProperty<int, AnalogVoltageInputContent> s_terminationResistance =
            CreateProperty<int, AnalogVoltageInputContent>(
                content => content.TerminationResistance,
                new PersistedIntegerData<AnalogVoltageInputContent>((content, terminationResistance) => content.OnTerminationResistanceChanged(EventArgs.Empty)));

        /// <summary>
        /// Gets or sets the termination resistance.
        /// </summary>
        /// <value>The termination resistance.</value>
        public int TerminationResistance
        {
            get { return s_terminationResistance.GetValue(this); }
            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // Zero means "no resistance" and is the value OnValidate expects whenever
                // Termination is None.
                if (s_terminationResistance.GetValue(this) != value)
                {
                    using (GetUndoToken(StreamsResources.SetTerminationResistanceUndoToken))
                    {
                        s_terminationResistance.SetValue(this, value);
                        OnPreviewTerminationResistanceChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Identifies the <see cref="SensorType"/> property.
        /// </summary>
        private static readonly SmartProperty<AnalogVoltageSensorType, AnalogVoltageInputContent> s_sensorType =
            CreateProperty<AnalogVoltageSensorType, AnalogVoltageInputContent>(
                content => content.SensorType,
                new EnumData<AnalogVoltageInputContent, AnalogVoltageSensorType>((content, sensorType) => content.OnSensorTypeChanged(EventArgs.Empty)));

        /// <summary>
        /// Gets or sets the type of the analog voltage sensor.
        /// </summary>
        /// <exception cref="NotEditableException">The instance is not editable.</exception>
        /// <value>The type of the analog voltage sensor.</value>
        public AnalogVoltageSensorType SensorType
        {
            get { return s_sensorType.GetValue(this); }
            set
            {
                // Unlike the other setters, this one neither compares with the old value, nor
                // opens an undo token, nor calls OnPreviewSensorTypeChanged, so that hook is never
                // invoked from here.
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                s_sensorType.SetValue(this, value);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed", Justification = "This is used internally by this library, that thinks this is fine.")]
        protected AnalogVoltageInputContent(bool measuresAreInBits)
            : base(measuresAreInBits)
        {
            // Defaults: a raw reading maps unchanged with gain 1 and offset 0, e.g. 3.2 stays 3.2.
            // A Float data type fails OnValidate until a derived class or the user picks an
            // integer type.
            s_dataType.SetValue(this, DataType.F32);
            s_gain.SetValue(this, 1);
            s_offset.SetValue(this, 0);
            // The defaults are stored directly, bypassing the setters, so no undo entries are
            // created and no editability check is made during construction.
            s_unit.SetValue(this, Unit.Empty);
            s_termination.SetValue(this, AnalogIOTermination.None);
            s_terminationResistance.SetValue(this, 0);
            s_sensorType.SetValue(this, AnalogVoltageSensorType.Standard);
        }

        /// <summary>
        /// Reads the state of the instance from the specified reader.
        /// </summary>
        /// <param name="reader">The reader to read from.</param>
        /// <exception cref="ArgumentNullException"><paramref name="reader"/> is null.</exception>
        /// <exception cref="IOException">The persisted version is newer than this format supports.</exception>
        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // The version is read before the base state because Serialize writes it first; this
            // order must match Serialize exactly.
            int version = reader.ReadInt32();
            // Older versions are accepted; only a newer format is rejected, before anything else
            // is read.
            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            // Fields are read in the same order Serialize writes them; reordering either list
            // corrupts every later field.
            s_dataType.Read(this, reader);
            s_gain.Read(this, reader);
            s_offset.Read(this, reader);
            s_unit.Read(this, reader);
            s_termination.Read(this, reader);
            s_terminationResistance.Read(this, reader);
            // Version 1 streams have no sensor type, so the constructor default Standard remains
            // for them.
            if (version > 1)
            {
                s_sensorType.Read(this, reader);
            }
        }

        /// <summary>
        /// Writes the state of the instance to the specified writer.
        /// </summary>
        /// <param name="writer">The writer to write to.</param>
        /// <exception cref="ArgumentNullException"><paramref name="writer"/> is null.</exception>
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Raising s_currentVersion requires a matching version branch in Deserialize for any
            // field added after this line.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_dataType.Write(this, writer);
            s_gain.Write(this, writer);
            s_offset.Write(this, writer);
            s_unit.Write(this, writer);
            s_termination.Write(this, writer);
            s_terminationResistance.Write(this, writer);
            // Sensor type is always written last, which is what lets version 1 readers stop one
            // field earlier.
            s_sensorType.Write(this, writer);
        }

        /// <summary>
        /// Occurs when the data type for the analog voltage input has changed.
        /// </summary>
        public event EventHandler DataTypeChanged
        {
            add
            {
                // Lock-free add: the handler is combined into a snapshot and published only if the
                // field still holds that snapshot, otherwise the loop retries with the newer
                // value.
                EventHandler original;
                EventHandler result = onDataTypeChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Combine(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onDataTypeChanged, combined, original);
                }
                while (result != original);
            }

            remove
            {
                EventHandler original;
                EventHandler result = onDataTypeChanged;
                do
                {
                    original = result;
                    // Removing a handler that was never added leaves the delegate unchanged, and
                    // the loop ends after one pass.
                    EventHandler combined = (EventHandler)Delegate.Remove(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onDataTypeChanged, combined, original);
                }
                while (result != original);
            }
        }

        /// <summary>
        /// Raises the <see cref="DataTypeChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnDataTypeChanged(EventArgs e)
        {
            // The field is read twice, so a concurrent remove between the null check and the call
            // can leave a null delegate to invoke.
            if (onDataTypeChanged != null)
            {
                onDataTypeChanged(this, e);
            }
        }

        /// <summary>
        /// Called when the data type is changed, right after the new value has been set.
        /// </summary>
        protected virtual void OnPreviewDataTypeChanged()
        {
        }

        /// <summary>
        /// Occurs when the gain of the stream has changed.
        /// </summary>
        public event EventHandler GainChanged
        {
            add
            {
                EventHandler original;
                EventHandler result = onGainChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Combine(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onGainChanged, combined, original);
                }
                while (result != original);
            }

            remove
            {
                EventHandler original;
                EventHandler result = onGainChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Remove(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onGainChanged, combined, original);
                }
                while (result != original);
            }
        }

        /// <summary>
        /// Raises the <see cref="GainChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnGainChanged(EventArgs e)
        {
            if (onGainChanged != null)
            {
                onGainChanged(this, e);
            }
        }

        /// <summary>
        /// Called when the gain is changed, right after the new value has been set.
        /// </summary>
        protected virtual void OnPreviewGainChanged()
        {
        }

        /// <summary>
        /// Occurs when the offset of the stream has changed.
        /// </summary>
        public event EventHandler OffsetChanged
        {
            add
            {
                EventHandler original;
                EventHandler result = onOffsetChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Combine(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onOffsetChanged, combined, original);
                }
                while (result != original);
            }

            remove
            {
                EventHandler original;
                EventHandler result = onOffsetChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Remove(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onOffsetChanged, combined, original);
                }
                while (result != original);
            }
        }

        /// <summary>
        /// Raises the <see cref="OffsetChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnOffsetChanged(EventArgs e)
        {
            if (onOffsetChanged != null)
            {
                onOffsetChanged(this, e);
            }
        }

        /// <summary>
        /// Called when the offset is changed, right after the new value has been set.
        /// </summary>
        protected virtual void OnPreviewOffsetChanged()
        {
        }

        /// <summary>
        /// Occurs when the unit of the values after applying the signal scaling has changed.
        /// </summary>
        public event EventHandler UnitChanged
        {
            add
            {
                EventHandler original;
                EventHandler result = onUnitChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Combine(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onUnitChanged, combined, original);
                }
                while (result != original);
            }

            remove
            {
                EventHandler original;
                EventHandler result = onUnitChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Remove(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onUnitChanged, combined, original);
                }
                while (result != original);
            }
        }

        /// <summary>
        /// Raises the <see cref="UnitChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnUnitChanged(EventArgs e)
        {
            if (onUnitChanged != null)
            {
                onUnitChanged(this, e);
            }
        }

        /// <summary>
        /// Called when the unit is changed, right after the new value has been set.
        /// </summary>
        protected virtual void OnPreviewUnitChanged()
        {
        }

        /// <summary>
        /// Occurs when the expected termination has changed.
        /// </summary>
        public event EventHandler TerminationChanged
        {
            add
            {
                EventHandler original;
                EventHandler result = onTerminationChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Combine(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onTerminationChanged, combined, original);
                }
                while (result != original);
            }

            remove
            {
                EventHandler original;
                EventHandler result = onTerminationChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Remove(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onTerminationChanged, combined, original);
                }
                while (result != original);
            }
        }

        /// <summary>
        /// Raises the <see cref="TerminationChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnTerminationChanged(EventArgs e)
        {
            if (onTerminationChanged != null)
            {
                onTerminationChanged(this, e);
            }
        }

        /// <summary>
        /// Called when the expected termination is changed, right after the new value has been set.
        /// </summary>
        protected virtual void OnPreviewTerminationChanged()
        {
        }

        /// <summary>
        /// Occurs when the expected termination resistance has changed.
        /// </summary>
        public event EventHandler TerminationResistanceChanged
        {
            add
            {
                EventHandler original;
                EventHandler result = onTerminationResistanceChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Combine(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onTerminationResistanceChanged, combined, original);
                }
                while (result != original);
            }

            remove
            {
                EventHandler original;
                EventHandler result = onTerminationResistanceChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Remove(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onTerminationResistanceChanged, combined, original);
                }
                while (result != original);
            }
        }

        /// <summary>
        /// Raises the <see cref="TerminationResistanceChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnTerminationResistanceChanged(EventArgs e)
        {
            if (onTerminationResistanceChanged != null)
            {
                onTerminationResistanceChanged(this, e);
            }
        }

        /// <summary>
        /// Called when the expected termination resistance is changed, right after the new value has been set.
        /// </summary>
        protected virtual void OnPreviewTerminationResistanceChanged()
        {
        }

        /// <summary>
        /// Occurs when the analog voltage sensor type has changed.
        /// </summary>
        public event EventHandler SensorTypeChanged
        {
            add
            {
                EventHandler original;
                EventHandler result = onSensorTypeChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Combine(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onSensorTypeChanged, combined, original);
                }
                while (result != original);
            }

            remove
            {
                EventHandler original;
                EventHandler result = onSensorTypeChanged;
                do
                {
                    original = result;
                    EventHandler combined = (EventHandler)Delegate.Remove(original, value);
                    result = System.Threading.Interlocked.CompareExchange(ref onSensorTypeChanged, combined, original);
                }
                while (result != original);
            }
        }

        /// <summary>
        /// Raises the <see cref="SensorTypeChanged"/> event.
        /// </summary>
        /// <param name="args">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnSensorTypeChanged(EventArgs args)
        {
            if (onSensorTypeChanged != null)
            {
                onSensorTypeChanged(this, args);
            }
        }

        /// <summary>
        /// Extension point for derived classes concerning the sensor type.
        /// </summary>
        protected virtual void OnPreviewSensorTypeChanged()
        {
        }
        #endregion

        /// <summary>
        /// Ensures the instance is valid. If it is not valid then the diagnostics property is updated to reflect the issue.
        /// </summary>
        protected override void OnValidate()
        {
            // Only the errors this method sets itself are cleared before revalidating; errors from
            // the base class are left to base.OnValidate.
            ClearErrorsForProperty(s_dataType);
            ClearErrorsForProperty(s_termination);
            ClearErrorsForProperty(s_terminationResistance);

            base.OnValidate();

            // The size must be in the same unit as Length: bits when MeasuresAreInBits is set,
            // otherwise the DataType's Size. For example, a 16-bit type with Length 12 bits
            // passes, and Length 20 fails.
            int dataTypeSize = MeasuresAreInBits ? DataType.SizeInBits() : DataType.Size();

            // Floating-point types are always rejected here, so the size check runs only for
            // integer types.
            if (DataType.IsFloatingPoint())
            {
                AddErrorForProperty(s_dataType, new ValidationResult(this, StreamsResources.UnsupportedFloatingPointDataType, ValidationSeverity.Error));
            }
            else if (dataTypeSize < Length)
            {
                AddErrorForProperty(s_dataType, new ValidationResult(this, StreamsResources.DataTypeNotBigEnoughForData, ValidationSeverity.Error));
            }

            // Termination and resistance must agree: None requires 0 ohms, and any other
            // termination requires a nonzero value. Both properties get an error, so either one
            // can be edited to resolve it.
            if (Termination == AnalogIOTermination.None && TerminationResistance != 0)
            {
                AddErrorForProperty(s_termination, new ValidationResult(this, StreamsResources.TerminationMustNotBeNone, ValidationSeverity.Error));
                AddErrorForProperty(s_terminationResistance, new ValidationResult(this, StreamsResources.TerminationResistanceMustNotBeDefined, ValidationSeverity.Error));
            }
            else if (Termination != AnalogIOTermination.None && TerminationResistance == 0)
            {
                AddErrorForProperty(s_termination, new ValidationResult(this, StreamsResources.TerminationMustBeNone, ValidationSeverity.Error));
                AddErrorForProperty(s_terminationResistance, new ValidationResult(this, StreamsResources.TerminationResistanceMustBeDefined, ValidationSeverity.Error));
            }
        }
    }
}
