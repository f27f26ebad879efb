using System;
using System.IO;
using DordaVio.Toolset;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Leds.Conditions;

namespace DordaVio.Toolset.Setups.Leds.Conditions
{
    /// <summary>
    /// A test to determine if a channel value fits some condition.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class ChannelConditionInfo : ConditionInfo<ChannelKey, ChannelRequirement>
    {
        /// <summary>
        /// Written first by Serialize; Deserialize rejects any stream whose version is higher than
        /// this, so raise it whenever the stored layout changes.
        /// </summary>
        private const int s_currentVersion = 2;

        /// <summary>
        /// Occurs when the <see cref="ChannelCondition.Value"/> is changed.
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// Occurs when the <see cref="ChannelCondition.UserUnit"/> is changed.
        /// </summary>
        public event EventHandler UserUnitChanged;
        /// <summary>
        /// Occurs when the <see cref="ChannelCondition.Comparison"/> operator is changed.
        /// </summary>
        public event EventHandler ComparisonChanged;

        /// <summary>
        /// The callback runs on every assignment rather than once per transaction, so listeners see
        /// each intermediate value as it is set.
        /// </summary>
        static readonly SmartProperty<VariableQuantityValue,
            ChannelConditionInfo> s_value =
            CreateProperty((ChannelConditionInfo condition) =>
            condition.Value,
            new SetupElementData<ChannelConditionInfo, VariableQuantityValue>
            (
            (ChannelConditionInfo condition, VariableQuantityValue value) =>
                {
                    // We want to know about value changes, even if they
                    // are all in a single transaction, so we can't let the
                    // default change notification happen once at the end
                    // of the transaction. We have to respond immediately.
                    condition.OnValueChanged(EventArgs.Empty);
                }
                ));

        /// <summary>
        /// The comparison operator currently in effect for the condition.
        /// </summary>
        static readonly SmartProperty<ChpComparisonOperand,
            ChannelConditionInfo> s_comparison =
            CreateProperty(
                (ChannelConditionInfo condition) => condition.Comparison,
                new EnumData<ChannelConditionInfo, ChpComparisonOperand>
                (
                (ChannelConditionInfo condition, ChpComparisonOperand comparison) =>
                {
                    // Fires immediately on each change so the enabled state of the value can
                    // follow IsTrue/IsFalse selections as they happen.
                    condition.OnComparisonChanged(EventArgs.Empty);
                }
                ));

        static readonly SmartProperty<string,
            ChannelConditionInfo> s_userUnit =
            CreateProperty(
                (ChannelConditionInfo condition) => condition.UserUnit,
                new PersistedStringData<ChannelConditionInfo>
                (
                 (ChannelConditionInfo condition, string userUnit) =>
                {
                    // Keeps the channel in step with the unit text as soon as it changes,
                    // including during undo and deserialization.
                    condition.OnUserUnitChanged(EventArgs.Empty);
                }
                ));

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static ChannelConditionInfo()
        {
            // Validation errors on the source link are also reported against the value and
            // comparison properties. The unit is not linked, so unit problems never show up there.
            LinkErrorsFromSource(s_value);
            LinkErrorsFromSource(s_comparison);
        }

        private VariableQuantityValue m_value;

        /// <summary>
        /// Constructs a new <see cref="ChannelConditionInfo"/> instance.
        /// </summary>
        internal ChannelConditionInfo()
        {
            // Defaults are a UInt32 value, an empty unit and Equal. They go through the smart
            // properties so the change callbacks hook the value's events from the start.
            s_value.SetValue(this, new VariableQuantityValue(DataType.U32));
            s_userUnit.SetValue(this, string.Empty);
            s_comparison.SetValue(this, ChpComparisonOperand.Equal);
        }

        /// <summary>
        /// Deserializes the content of this instance using the given reader.
        /// </summary>
        /// <param name="reader"></param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Version 1 streams lack the base-class layout and are read by Upgrade instead. Every
            // version then reads value, unit and comparison in the same order.
            int version = reader.ReadInt32();
            // check version & throw exception if needed 
            if (version > s_currentVersion)
            {
                // A stream from a newer format cannot be read safely, so it is rejected rather
                // than partly parsed.
                throw new IOException(PersistenceVersionTooNew);
            }

            if (version == 1)
            {
                Upgrade(reader);
            }
            else
            {
                base.Deserialize(reader);
            }

            // This order must match Serialize exactly: value, then user unit, then comparison.
            s_value.Read(this, reader);
            s_userUnit.Read(this, reader);
            s_comparison.Read(this, reader);
        }


        /// <summary>
        /// Serializes the content of this instance to the given writer.
        /// </summary>
        /// <param name="writer"></param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version must come before the base data because Deserialize reads it first to
            // choose between Upgrade and the base reader.
            writer.Write(s_currentVersion);
            base.Serialize(writer);

            s_value.Write(this, writer);
            s_userUnit.Write(this, writer);
            s_comparison.Write(this, writer);
        }

        /// <summary>
        /// Called back after the initialization of this condition is complete.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Runs after base initialization so the source requirement picks up the quantity of
            // the value that was just loaded or defaulted.
            UpdateQuantityRequirement();
        }

        /// <summary>
        /// Called when the enabled state of this changes.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnIsEnabledChanged(EventArgs e)
        {
            base.OnIsEnabledChanged(e);
            UpdateValueIsEnabled();
        }

        /// <summary>
        /// Called when the source of this is about to change.
        /// </summary>
        protected override void OnSourceChanging()
        {
            // Syncs from the current source before the base class switches it.
            UpdateFromSource();
            base.OnSourceChanging();
        }

        /// <summary>
        /// Ensures that the local state of this matches the source.
        /// </summary>
        void UpdateFromSource()
        {
            // Without a resolved Channel nothing is copied and the local value, unit and type stay
            // as they were.
            if (Source != null && this.Setup != null)
            {
                Channel src = this.Setup.ResolveResource(Source) as Channel;
                if (src != null)
                {
                    if (Value.Quantity != src.Quantity)
                    {
                        Value.Quantity = src.Quantity;
                    }
                    // The unit is looked up only for a known quantity. An Unknown quantity keeps
                    // its previous unit.
                    if (Value.Quantity != Quantity.Unknown)
                    {
                        this.Value.Unit =
                            MetadataContext.Current.ChannelDatabase.GetInformation(new ChannelIdentifier(src.Name, src.Quantity)).Unit;
                    }
                    // The requirement must be updated after the quantity is copied, so it carries
                    // the channel's quantity and not the old one.
                    UpdateQuantityRequirement();
                    // The data type is converted last, after quantity and unit have been set on
                    // the current value. ChangeDataType gives a value that replaces the stored
                    // one.
                    Value = VariableQuantityValue.ChangeDataType(this.Value, src.DataType);
                    UserUnit = src.UserUnit;
                }
            }
        }

        /// <summary>
        /// The value to compare the signal against.  If the value type is Boolean, this
        /// property will have no effect, and the <see cref="Comparison"/> will determine
        /// whether this condition's test will pass when the signal is one or off.
        /// </summary>
        public VariableQuantityValue Value
        {
            get { return s_value.GetValue(this); }
            private set
            {
                // The set and the channel update are grouped under one undo token, so a single
                // undo reverts both.
                using (UndoRedoToken undo = GetUndoToken(ConditionsResources.SetValueUndoToken))
                {
                    s_value.SetValue(this, value);
                    UpdateChannel();
                }
            }
        }

        private void OnValueChanged(EventArgs e)
        {
            // Moves the event hooks from the previous value object to the new one. Otherwise edits
            // to the old object would still revalidate this condition, and edits to the new one
            // would go unnoticed.
            UnhookValuePropertyEvents();
            HookupValuePropertyEvents();
            UpdateChannel();
            if (ValueChanged != null)
            {
                ValueChanged(this, e);
            }
        }


        /// <summary>
        /// The units to use for conditions that are not bit fields.
        /// </summary>
        public string UserUnit
        {
            get { return s_userUnit.GetValue(this); }
            set
            {
                // A condition locked by its parent rejects edits with an exception instead of
                // ignoring them.
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // If the unit is unchanged, no undo entry is recorded and no change callback runs.
                if (s_userUnit.GetValue(this) != value)
                {
                    using (UndoRedoToken undo = GetUndoToken(ConditionsResources.SetUserUnitUndoToken))
                    {
                        s_userUnit.SetValue(this, value);
                        UpdateChannel();
                    }
                }
            }
        }

        private void OnUserUnitChanged(EventArgs e)
        {
            UpdateChannel();
            if (UserUnitChanged != null)
            {
                UserUnitChanged(this, e);
            }
        }



        /// <summary>
        /// This is safe to call when nothing is hooked. It clears m_value so events are never
        /// removed twice.
        /// </summary>
        void UnhookValuePropertyEvents()
        {
            if (m_value != null)
            {
                m_value.QuantityChanged -= m_value_QuantityChanged;
                m_value.ContentsChanged -= m_value_PropertyChanged;
                m_value.UnitChanged -= m_value_PropertyChanged;
                m_value = null;
            }
        }

        void HookupValuePropertyEvents()
        {
            VariableQuantityValue newValue = this.Value;
            if (newValue != null)
            {
                m_value = newValue;
                m_value.QuantityChanged += m_value_QuantityChanged;
                m_value.ContentsChanged += m_value_PropertyChanged;
                m_value.UnitChanged += m_value_PropertyChanged;
            }
        }

        /// <summary>
        /// Edits made inside the value object do not pass through the property setter, so
        /// validation and the channel must be refreshed here.
        /// </summary>
        void m_value_PropertyChanged(object sender, EventArgs e)
        {
            s_value.Revalidate(this);
            UpdateChannel();
        }

        void m_value_QuantityChanged(object sender, EventArgs e)
        {
            // Outside initialization and undo/redo, a quantity change is pushed back to the source
            // requirement. During undo/redo the requirement is restored by its own undo record,
            // and before initialization Setup may not be available yet.
            if (this.HasBeenInitialized && !this.Setup.IsPerformingUndoOrRedo)
            {
                this.SourceRequirement.Quantity = this.Value.Quantity;
            }

            s_value.Revalidate(this);
            UpdateChannel();
        }

        /// <summary>
        /// The operand to use when comparing the signal to the value.
        /// </summary>
        public ChpComparisonOperand Comparison
        {
            get { return s_comparison.GetValue(this); }
            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }
                // Unlike Value and UserUnit, this setter does not open an undo token of its own.
                if (s_comparison.GetValue(this) != value)
                {
                    s_comparison.SetValue(this, value);
                    UpdateChannel();
                }
            }
        }

        private void OnComparisonChanged(EventArgs e)
        {
            UpdateChannel();
            UpdateValueIsEnabled();
            if (ComparisonChanged != null)
            {
                ComparisonChanged(this, e);
            }
        }

        void UpdateValueIsEnabled()
        {
            // A disabled condition leaves the value's enabled state as it is. Re-enabling calls
            // this again through OnIsEnabledChanged.
            if (IsEnabled)
            {
                // Boolean tests ignore the comparison value, so the value is disabled while one of
                // them is selected.
                if ((this.Comparison == ChpComparisonOperand.IsTrue) ||
                    (this.Comparison == ChpComparisonOperand.IsFalse))
                {
                    s_value.Disable(this);
                }
                else
                {
                    s_value.Enable(this);
                }
            }
        }

        /// <summary>
        /// Called to update <paramref name="requirement"/> to refer to the given key
        /// as this element is linked to it as its source.
        /// </summary>
        /// <param name="requirement"></param>
        /// <param name="key"></param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void UpdateSourceRequirement(ChannelRequirement requirement, ChannelKey key)
        {
            requirement.Key = key;
        }

        void UpdateQuantityRequirement()
        {
            SourceRequirement.Quantity = this.Value.Quantity;
        }

    }

}
