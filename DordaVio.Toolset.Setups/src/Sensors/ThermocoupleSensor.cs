/*
 * Wraps a selected thermocouple input as a sensor whose output is a ThermocoupleChannel, keeping
 * two hidden requirements in sync: one keyed by the selected input, one keyed by the output
 * channel's name and carrying input rates. The channel is given resolvers bound to this sensor, so
 * its voltage key comes from ThermocoupleInput.VoltageKey of the current Input and its reference
 * temperature from the input resolved in the setup. Input changes update the input requirement
 * and, once initialized, ask the channel to refresh its reference requirement. Output name changes
 * and input rate changes update the output requirement. Only the version, base data and output are
 * serialized, and both requirements are derived again after reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors {

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class ThermocoupleSensor : Sensor {
        // version 1 - Initial version
        private const int s_currentVersion = 1;

        internal ThermocoupleSensor () {

            // Required on the system but not exclusive, so other elements may use the same
            // thermocouple input.
            s_inputRequirement.SetValue(
                this,
                new ThermocoupleInputRequirement(
                    FixedRequirements.RequiredOnSystem
                ) {
                    IsRequiredOnSystem = true,
                    IsExclusive = false
                }
            );

            // The method groups become delegates bound to this sensor, letting the channel query
            // the sensor's current Input without holding the sensor itself.
            Func<ChannelKey> voltageResolver = ResolveVoltage;
            Func<ChannelKey> referenceTemperatureResolver = ResolveReferenceTemperature;
            s_output.SetValue(
                this,
                new ThermocoupleChannel(voltageResolver, referenceTemperatureResolver)
            );
            s_outputRequirement.SetValue(
                this,
                new ChannelRequirement(
                    KeyValidation.None,
                    FixedRequirements.RequiredOnSystem
                )
            );
            // Keeps the output requirement's key matching the channel name whenever it is renamed.
            Output.NameChanged += Output_NameChanged;
        }

        protected override void Deserialize (BinaryReader reader) {
            if (reader == null) {
                throw new ArgumentNullException("reader");
            }

            int version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);
            s_output.Read(this, reader);
            // Requirements are not serialized, so they are rebuilt from the restored Input and
            // output name.
            UpdateInputRequirement();
            UpdateOutputRequirementKey(Output.Name);
        }


        protected override void Serialize (BinaryWriter writer) {
            if (writer == null) {
                throw new ArgumentNullException("writer");
            }

            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_output.Write(this, writer);
        }


        public static Guid Category {
            get { 
                // The category is derived from the ThermocoupleInput type, grouping this sensor
                // with thermocouple-compatible inputs.
                return IOElement.CategoryFromType(typeof(ThermocoupleInput));
            }
        }

        public override Guid GetCategory () {
            return Category;
        }
        
        protected override string GetUriTypeName () {
            return "Thermocouple Sensor";
        }
        
        public ThermocoupleChannel Output {
            get {
                return s_output.GetValue(this);
            }
        }

        private ThermocoupleInputRequirement InputRequirement {
            get {
                return s_inputRequirement.GetValue(this);
            }
        }

        private ChannelRequirement OutputRequirement {
            get {
                return s_outputRequirement.GetValue(this);
            }
        }
		
        /// <summary>
        /// Yields nothing when the output has no name, otherwise exactly one key built from that
        /// name.
        /// </summary>
        public override IEnumerable<ChannelKey> GetOutputChannelKeys () {
            string name = Output.Name;
            if (!String.IsNullOrEmpty(name)) {
                yield return new ChannelKey(name);
            }
        }

        private void Output_NameChanged (object sender, EventArgs e) {
            UpdateOutputRequirementKey(Output.Name);
        }

        protected override void OnInputRatesChanged (int minimum, int maximum) {
            UpdateOutputRequirementRates(minimum, maximum);
        }
        
        private void UpdateOutputRequirementKey (string name) {
            ChannelRequirement requirement = OutputRequirement;
            // An empty or null name clears the key instead of creating a key with an empty name.
            requirement.Key = String.IsNullOrEmpty(name) ? 
                null : 
                new ChannelKey(name);
        }

        private void UpdateOutputRequirementRates (int minimum, int maximum) {
            ChannelRequirement requirement = OutputRequirement;
            // Only real changes are written, inside an undo token, so unchanged rates add no undo
            // step.
            if (requirement.Maximum != maximum || requirement.Minimum != minimum) {
                using (GetUndoToken(SensorResources.SetRatesUndoToken)) {
                    requirement.Maximum = maximum;
                    requirement.Minimum = minimum;
                }
            }
        }

        protected override void OnInputChanged (EventArgs args) {
            UpdateInputRequirement();

            base.OnInputChanged(args);

            // If we've been loaded and we previously had a valid input,
            // the output requirements will have been restored during deserialization
            // and we don't need to redo it here (and might overwrite a change).
            // We test if we've been initialized before changing to capture effects
            // from undo.
            if (HasBeenInitialized) {
                Output.InputsChanged();
            }
        }

        /// <summary>
        /// Revalidating the output requirement lets it react to the new input key.
        /// </summary>
        private void UpdateInputRequirement () {
            InputRequirement.Key = Input;
            s_outputRequirement.Revalidate(this);
        }

        /// <summary>
        /// Returns null when no input is selected or the key does not resolve to a
        /// ThermocoupleInput in the setup.
        /// </summary>
        private ChannelKey ResolveReferenceTemperature () {
            ChannelKey referenceTemperature = null;
            if (Input != null) {
                ThermocoupleInput input = Setup.ResolveResource<ThermocoupleInput>(Input);
                if (input != null) {
                    referenceTemperature = input.ReferenceTemperature;
                }
            }
            return referenceTemperature;
        }

        /// <summary>
        /// Yields null with no input, which the channel treats as no voltage input.
        /// </summary>
        private ChannelKey ResolveVoltage () {
            if (Input == null) {
                return null;
            } else {
                return ThermocoupleInput.VoltageKey(Input);
            }
        }
        
        // Property types
        private static readonly SmartProperty<ThermocoupleChannel, ThermocoupleSensor> 
            s_output;
        private static readonly SmartProperty<
            ThermocoupleInputRequirement, ThermocoupleSensor
        > s_inputRequirement;
        private static readonly SmartProperty<ChannelRequirement, ThermocoupleSensor> 
            s_outputRequirement;

        static ThermocoupleSensor () {
            s_output = CreateProperty(
                (ThermocoupleSensor sensor) => sensor.Output,
                new SetupElementData<ThermocoupleSensor, ThermocoupleChannel>()
            );

            s_inputRequirement = CreateHiddenProperty(
                new SmartPropertyData<
                        ThermocoupleSensor, ThermocoupleInputRequirement
                > ()
            );
            // The output requirement cannot be locked, unlike the defaults of the other
            // properties.
            s_outputRequirement = CreateHiddenProperty(
                new SmartPropertyData<ThermocoupleSensor, ChannelRequirement>() {
                    SupportsLocking = false
                }
            );
        }
    }
}
