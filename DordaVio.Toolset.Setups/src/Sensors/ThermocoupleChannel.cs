/*
 * Builds a temperature channel from a thermocouple voltage by applying a swappable math function
 * (gain/offset, one-dimensional lookup table or coefficients) to the voltage input, then adding a
 * reference temperature channel in the evaluation tree. Both input keys come from resolver
 * delegates given by the owner and are called again on every use, so the channel always follows
 * the owner's current input. Per-instance state is held through static SmartProperty descriptors:
 * function type, function, voltage unit and a hidden reference-temperature requirement. That
 * requirement's key is refreshed on initialization, on usage changes and when the owner calls
 * InputsChanged, and it is cleared while the channel is not in use. Serialization stores a
 * version, the base data, the function type, the function and the voltage unit, and reading
 * rebuilds the function for the stored type before filling it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Calibration;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors {

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class ThermocoupleChannel : BaseMathChannel {
        // version 1 - Initial version
        private const int s_currentVersion = 1;

        /// <summary>
        /// Both resolvers are required and are called on every key lookup; a resolver may return
        /// null when no input is selected, and every caller here checks for that.
        /// </summary>
        internal ThermocoupleChannel (
            Func<ChannelKey> resolveVoltage,
            Func<ChannelKey> resolveReferenceTemperature
        ) {
            if (resolveVoltage == null) {
                throw new ArgumentNullException("resolveVoltage");
            }
            if (resolveReferenceTemperature == null) {
                throw new ArgumentNullException("resolveReferenceTemperature");
            }

            m_resolveVoltage = resolveVoltage;
            m_resolveReferenceTemperature = resolveReferenceTemperature;
            // CreateFunction does not record the type, so the type is set alongside it to keep
            // FunctionType and Function describing the same function.
            s_functionType.SetValue(this, FunctionType.GainOffset);
            CreateFunction(FunctionType.GainOffset);
            // The reference temperature must exist on the system as a temperature quantity; its
            // key stays unset until UpdateReferenceTemperatureRequirements assigns one.
            s_referenceTemperatureRequirement.SetValue(
                this,
                new ChannelRequirement(
                    KeyValidation.None,
                    FixedRequirements.RequiredOnSystem
                ) {
                    Quantity = Quantity.Temperature,
                    QuantityConstraintApplies = true
                }
            );
            s_voltageUnit.SetValue(this, Unit.Volt);
            Quantity = Quantity.Temperature;
            OutputUnit = Unit.DegreeCelsius;
        }

        protected override void Deserialize (BinaryReader reader) {
            if (reader == null) {
                throw new ArgumentNullException("reader");
            }

            // Only versions above s_currentVersion are rejected; version 1 and anything lower go
            // on to the base data.
            int version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            // Reading the type and creating an empty function of that type comes first, so that
            // s_function.Read has an instance of the right class to fill; the order must match
            // Serialize.
            s_functionType.Read(this, reader);
            CreateFunction(s_functionType.GetValue(this));
            s_function.Read(this, reader);
            s_voltageUnit.Read(this, reader);
            Function.InputsChanged += Function_InputsChanged;
        }


        protected override void Serialize (BinaryWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException("writer");
            }

            // Same field order that Deserialize reads back.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_functionType.Write(this, writer);
            s_function.Write(this, writer);
            s_voltageUnit.Write(this, writer);
        }

        public event EventHandler FunctionTypeChanged;

        public FunctionType FunctionType {
            get {
                return s_functionType.GetValue(this);
            }
            set {
                if (!IsEditable) {
                    throw new NotEditableException();
                }

                // Nothing happens when the type is unchanged; otherwise function replacement and
                // type change share one undo token, so they are undone together.
                if (s_functionType.GetValue(this) != value) {
                    using(GetUndoToken(ChannelResources.ChangeFunctionTypeUndoMessage)) {
                        // The new function is in place before the type is stored, so
                        // FunctionTypeChanged handlers (raised through the EnumData callback)
                        // already see the matching Function.
                        CreateFunction(value);
                        s_functionType.SetValue(this, value);
                    }
                }
            }
        }

        private void OnFunctionTypeChanged (EventArgs e) {
            if (FunctionTypeChanged != null) {
                FunctionTypeChanged(this, e);
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public MathFunction Function {
            get {
                return s_function.GetValue(this);
            }
        }

        protected override MathFunction GetFunction () {
            return Function;
        }

        /// <summary>
        /// Resolved on every read and may be null when the owner has no input selected.
        /// </summary>
        public ChannelKey Voltage {
            get {
                return m_resolveVoltage();
            }
        }

        public event EventHandler VoltageChanged;

        private void OnVoltageChanged (EventArgs e) {
            if (VoltageChanged != null) {
                VoltageChanged(this, e);
            }
        }

        /// <summary>
        /// Stored through s_voltageUnit, whose EnumData callback raises VoltageUnitChanged.
        /// </summary>
        public Unit VoltageUnit {
            get {
                return s_voltageUnit.GetValue(this);
            }
            set {
                if (!IsEditable) {
                    throw new NotEditableException();
                }

                s_voltageUnit.SetValue(this, value);
            }
        }

        public event EventHandler VoltageUnitChanged;

        private void OnVoltageUnitChanged (EventArgs e) {
            if (VoltageUnitChanged != null) {
                VoltageUnitChanged(this, e);
            }
        }

        /// <summary>
        /// Passed as a delegate to each function's constructor, so functions always see the current
        /// voltage key.
        /// </summary>
        public override ChannelKey GetKeyInput () {
            return m_resolveVoltage();
        }

        /// <summary>
        /// Called by the owning sensor after its input changes, so the reference requirement
        /// follows the newly resolved reference temperature.
        /// </summary>
        internal void InputsChanged () {
            UpdateReferenceTemperatureRequirements(m_resolveReferenceTemperature());
        }
		
		private void UpdateReferenceTemperatureRequirements (ChannelKey key) {
            s_referenceTemperatureRequirement.GetValue(this).Key = key;
		}
		
        /// <summary>
        /// The voltage key is added with Int32.MaxValue; the reference temperature is added with
        /// its channel's MaximumRate, or Int32.MaxValue when the key resolves to no channel in the
        /// setup. A null key from either resolver is left out.
        /// </summary>
        protected override IDictionary<ChannelKey,int> GetChannelInputInformation () {
            IDictionary<ChannelKey,int> channels = base.GetChannelInputInformation();
            ChannelKey key = m_resolveVoltage();
            if (key != null) {
                channels.Add(key, Int32.MaxValue);
            }
            key = m_resolveReferenceTemperature();
            if (key != null) {
                Channel channel = Setup.ResolveResource<Channel>(key);
                int period = channel == null ? Int32.MaxValue : channel.MaximumRate;
                channels.Add(key, period);
            }

            return channels;
        }

        /// <summary>
        /// Non-constant inputs are matched by name, voltage first: a match gives ThermoVoltage data
        /// in VoltageUnit, and a reference temperature match gives Temperature data in OutputUnit
        /// (degrees Celsius by default). For example, with a reference key named "CJC", asking for
        /// "CJC" yields Temperature data in OutputUnit. Constants and unmatched names fall through
        /// to the base class.
        /// </summary>
        protected override MathInputData GetMathInputDataForInput (string name, bool isConstant) {
            MathInputData data = null;
            if (!isConstant) {
                ChannelKey key = m_resolveVoltage();
                if (key != null && key.Name == name) {
                    data = new ThermocoupleMathInputData(key, Quantity.ThermoVoltage) { Unit = VoltageUnit };
                }
                else {
                    key = m_resolveReferenceTemperature();
                    if (key != null && key.Name == name) {
                        data = new ThermocoupleMathInputData(key, Quantity.Temperature) { Unit = OutputUnit };
                    }
                }
            }

            return data ?? base.GetMathInputDataForInput(name, isConstant);
        }

        private void Function_InputsChanged (object sender, EventArgs e) {
            UpdateInputs();
        }


        /// <summary>
        /// The old function is unsubscribed and OnFunctionChanging raised before the switch runs,
        /// so an unrecognized type throws after that has already happened.
        /// </summary>
        private void CreateFunction (FunctionType type) {
            if (Function != null) {
                Function.InputsChanged -= Function_InputsChanged;
                OnFunctionChanging();
            }

            switch (type) {
            case FunctionType.GainOffset:
                s_function.SetValue(this, new GainOffsetFunction(GetKeyInput));
                break;

            case FunctionType.UnidimensionalLookupTable:
                // The lookup table function also receives GetChannelName in addition to the key
                // delegate.
                s_function.SetValue(
                    this, 
                    new UnidimensionalLookupTableFunction(GetKeyInput, GetChannelName)
                );
                break;

            case FunctionType.Coefficients:
                s_function.SetValue(this, new CoefficientsFunction(GetKeyInput));
                break;

            default:
                throw new UnexpectedEnumValueException(
                    "type", 
                    (int)type, 
                    typeof(FunctionType));
            }

            // Subscribing here lets later changes to the function's inputs trigger UpdateInputs on
            // the channel.
            Function.InputsChanged += Function_InputsChanged;
            OnFunctionChanged();
        }

        [SuppressMessage(
            "Microsoft.Reliability", 
            "CA2000:Dispose objects before losing scope",
            Justification = "Caller to dispose of returned object"
        )]
        protected override MathNode GenerateEvaluationTree () {
            // Building the tree needs a reference temperature, so an unselected one throws instead
            // of producing a partial tree.
            ChannelKey referenceTemperature = m_resolveReferenceTemperature();
            if (referenceTemperature == null) {
                throw new InvalidOperationException("No reference temperature input is selected.");
            }
            MathNode temperature = base.GenerateEvaluationTree();
            // The result is the function output plus the reference channel's value: if the
            // function gives 23.5 from the voltage and the reference reads 21, the channel
            // evaluates to 44.5.
            MathNode node = new BinaryNode(
                temperature, 
                new ChannelNode() { 
                    Name = referenceTemperature.Name
                }, 
                MathOperator.Plus
            );
            return node;
        }

        protected override void OnInitialized () {
            base.OnInitialized();
            
            // Sets the requirement key once the channel is initialized, because the resolver can
            // only give a key after the owner's state is in place.
            UpdateReferenceTemperatureRequirements(m_resolveReferenceTemperature());
		}

        protected override void OnUsageChanged (EventArgs e) {
            base.OnUsageChanged(e);

            // An unused channel drops its reference requirement key, so it places no demand on the
            // system; becoming used again restores the resolved key.
            if (InUse) {
                UpdateReferenceTemperatureRequirements(m_resolveReferenceTemperature());
            }
            else {
                UpdateReferenceTemperatureRequirements(null);
            }
        }



        // Property types
        private static readonly SmartProperty<
            DordaVio.Toolset.Setups.Functions.FunctionType, ThermocoupleChannel
        > s_functionType;
        private static readonly SmartProperty<
            MathFunction, ThermocoupleChannel
        > s_function;
        private static readonly SmartProperty<Unit, ThermocoupleChannel> s_voltageUnit;
        private static readonly SmartProperty<
            ChannelRequirement, ThermocoupleChannel
        > s_referenceTemperatureRequirement;

        // Member variables
        private readonly Func<ChannelKey> m_resolveVoltage;
        private readonly Func<ChannelKey> m_resolveReferenceTemperature;

        /// <summary>
        /// The EnumData callbacks raise the change events whenever function type or voltage unit is
        /// set; the reference requirement is hidden and has no change callback.
        /// </summary>
        static ThermocoupleChannel () {
            s_functionType = CreateProperty(
                (ThermocoupleChannel channel) => channel.FunctionType,
                new EnumData<ThermocoupleChannel, FunctionType>(
                    (ThermocoupleChannel channel, FunctionType functionType) => 
                        channel.OnFunctionTypeChanged(EventArgs.Empty)
                )
            );
            s_function = CreateProperty(
                (ThermocoupleChannel channel) => channel.Function,
                new SetupElementData<ThermocoupleChannel, MathFunction>()
            );
            s_voltageUnit = CreateProperty(
                (ThermocoupleChannel channel) => channel.VoltageUnit,
                new EnumData<ThermocoupleChannel, Unit>(
                    (ThermocoupleChannel channel, Unit functionType) => 
                        channel.OnVoltageUnitChanged(EventArgs.Empty)
                )
            );
            s_referenceTemperatureRequirement =
                CreateHiddenProperty(
                    new SmartPropertyData<ThermocoupleChannel, ChannelRequirement>()
                );
        }

        /// <summary>
        /// Input data for the voltage and reference inputs; it only records the quantity, and it
        /// rejects a null key.
        /// </summary>
        private sealed class ThermocoupleMathInputData : MathInputData {
            // Version log:
            // Version 1 - Initial version
            private const int s_currentVersion = 1;

            internal ThermocoupleMathInputData (ChannelKey channel, Quantity quantity) {
                if (channel == null) {
                    throw new ArgumentNullException("channel");
                }
                Quantity = quantity;
            }

            protected override void Deserialize (BinaryReader reader) {
                if (reader == null) {
                    throw new ArgumentNullException("reader");
                }

                // Same rule as the outer class: only versions newer than this class's own
                // s_currentVersion are rejected.
                int version = reader.ReadInt32();
                if (version > s_currentVersion) {
                    throw new IOException(PersistenceVersionTooNew);
                }
                base.Deserialize(reader);
            }

            protected override void Serialize (BinaryWriter writer) {
                if (writer == null) {
                    throw new ArgumentNullException("writer");
                }

                writer.Write(s_currentVersion);

                base.Serialize(writer);
            }
        }
    }
}
