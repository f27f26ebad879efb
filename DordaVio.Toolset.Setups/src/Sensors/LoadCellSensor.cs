using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaVio;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors
{
    /// <summary>
    /// A <see cref="Sensor"/> that represents a load cell sensor attached to a load cell IO channel.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class LoadCellSensor : Sensor
    {
        /// <summary>
        /// Version written first by Serialize and checked by Deserialize; raise it whenever the
        /// layout after the base data changes.
        /// </summary>
        private const int s_currentVersion = 1;

        #region Constructor

            internal LoadCellSensor()
            {

                // The load cell input must be present on the system and may be shared with other
                // sensors.
                s_inputRequirement.SetValue(
                    this,
                    new LoadCellInputRequirement(FixedRequirements.None)
                        {
                            IsRequiredOnSystem = true,
                            IsExclusive = false
                        });

                // The math variable "x" carries the mV/V value taken from the resolved input
                // channel.
                VariableMathInputData inputData = new VariableMathInputData("x", "mV/V");
                s_sensorChannel.SetValue(
                    this,
                    new SensorChannel(
                        inputData,
                        () => { return ResolveMillivoltsPerVolt(); })
                        {
                            Quantity = Quantity.Voltage,
                            OutputUnit = Unit.None
                        }
                );

                s_outputRequirement.SetValue(
                    this,
                    new ChannelRequirement(KeyValidation.None, FixedRequirements.None));

                // Keeps the output requirement key in step with the channel name after
                // construction.
                SensorChannel.NameChanged += new EventHandler(SensorChannel_NameChanged);
            }

        #endregion Constructor

        #region Persistence

        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null) { throw new ArgumentNullException("reader"); }

            // read the data version
            int dataVersion = reader.ReadInt32();

            // if we are being asked to read a version of the data that is greater than what we understand,
            // throw an exception to report this.
            if (dataVersion > s_currentVersion)
            {
                // Older or equal versions are read with the current layout; only newer ones are
                // rejected.
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            // The channel is the only sensor field persisted; requirements are rebuilt from Input
            // and the channel name.
            s_sensorChannel.Read(this, reader);

            UpdateInputRequirement();
            // A null or empty channel name clears the output requirement key.
            UpdateOutputRequirementKey(SensorChannel.Name);
        }

        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null) { throw new ArgumentNullException("writer"); }

            // write data version
            writer.Write(s_currentVersion);

            base.Serialize(writer);
            s_sensorChannel.Write(this, writer);
        }
        #endregion Persistence

        /// <summary>
        /// Gets a Guid identifying the <see cref="LoadCellSensor"/> library category.
        /// </summary>
        /// <value>A Guid identifying the <see cref="LoadCellSensor"/> library category.</value>
        public static Guid Category
        {
            get
            {
                // Shares the load cell input category, so this sensor is listed with other load
                // cell sensors.
                return IOElement.CategoryFromType(typeof(LoadCellInput));
            }
        }

        /// <summary>
        /// Returns the library category for this <see cref="LoadCellSensor"/>.
        /// </summary>
        /// <returns>A <see cref="Guid"/> identifying the <see cref="LoadCellSensor"/>'s library category.</returns>
        public override Guid GetCategory()
        {
            return Category;
        }

        protected override string GetUriTypeName()
        {
            return "Load Cell Sensor";
        }

        /// <summary>
        /// Gets the sensor channel.
        /// </summary>
        public SensorChannel SensorChannel
        {
            get
            {
                return s_sensorChannel.GetValue(this);
            }
        }

        /// <summary>
        /// Gets the input requirement.
        /// </summary>
        private LoadCellInputRequirement InputRequirement
        {
            get
            {
                return s_inputRequirement.GetValue(this);
            }
        }

        /// <summary>
        /// Gets the output channel output requirement.
        /// </summary>
        private ChannelRequirement OutputRequirement
        {
            get
            {
                return s_outputRequirement.GetValue(this);
            }
        }

        /// <summary>
        /// Returns all of the <see cref="ChannelKey"/>s that are produced by this sensor.
        /// </summary>
        /// <returns>A collection of the <see cref="ChannelKey"/>s that are produced by this sensor.</returns>
        public override IEnumerable<ChannelKey> GetOutputChannelKeys()
        {
            string name = SensorChannel.Name;

            // An unnamed channel yields no output keys rather than an empty key.
            if (!string.IsNullOrEmpty(name))
            {
                yield return new ChannelKey(name);
            }

        }

        /// <summary>
        /// Called when the output channel's name changes.
        /// </summary>
        /// <param name="sender">The object that fired the event.</param>
        /// <param name="e">The output channel's name change event arguments.</param>
        private void SensorChannel_NameChanged(object sender, EventArgs e)
        {
            UpdateOutputRequirementKey(SensorChannel.Name);
        }

        /// <summary>
        /// Called when the input channel's rate has changed.
        /// </summary>
        /// <param name="minimum">The new minimum rate.</param>
        /// <param name="maximum">The new maximum rate.</param>
        protected override void OnInputRatesChanged(int minimum, int maximum)
        {
            UpdateOutputRequirementRates(minimum, maximum);
        }

        /// <summary>
        /// Updates the output requirement key.
        /// </summary>
        /// <param name="name">The name to use for the new output requirement key.</param>
        private void UpdateOutputRequirementKey(string name)
        {
            ChannelRequirement requirement = OutputRequirement;
            requirement.Key = string.IsNullOrEmpty(name) ? null : new ChannelKey(name);
        }

        /// <summary>
        /// Updates the output requirement rates.
        /// </summary>
        /// <param name="minimum">The minimum rate to use for the new output requirement.</param>
        /// <param name="maximum">The maximum rate to use for the new output requirement.</param>
        private void UpdateOutputRequirementRates(int minimum, int maximum)
        {
            ChannelRequirement requirement = OutputRequirement;
            // Only real changes open an undo token, so identical rate notifications add no undo
            // step.
            if (requirement.Maximum != maximum ||
                requirement.Minimum != minimum)
            {
                using (GetUndoToken(SensorResources.SetRatesUndoToken))
                {
                    requirement.Maximum = maximum;
                    requirement.Minimum = minimum;
                }
            }
        }

        /// <summary>
        /// Called when the input has been changed.
        /// </summary>
        /// <param name="args">The input change event arguments.</param>
        protected override void OnInputChanged(EventArgs args)
        {
            // The requirement key is updated before the base handler so listeners see the new
            // input already required.
            UpdateInputRequirement();
            
            base.OnInputChanged(args);

            if (HasBeenInitialized)
            {
                // Forcing the channel to update necessary to ensure
                // units are correctly resolved during import.
                SensorChannel.InputChanged();
            }
        }

        /// <summary>
        /// Updates the input requirement to match the current input.
        /// </summary>
        private void UpdateInputRequirement()
        {
            InputRequirement.Key = Input;

            // The output requirement is revalidated because it may depend on the new input.
            s_outputRequirement.Revalidate(this);
        }

        /// <summary>
        /// Resolves the millivolts per volt.
        /// </summary>
        private ChannelKey ResolveMillivoltsPerVolt()
        {
            // No input gives no mV/V channel, leaving the sensor channel without a source.
            if (Input == null)
            {
                return null;
            }

            return LoadCellInput.MillivoltsPerVoltKey(Input);
        }

    }
}
