using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio;
using DordaVio.Toolset;
using DordaVio.Toolset.Setups.Buttons;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors
{
    /// <summary>
    /// A <see cref="Sensor"/> that represents a push button attached to a digital level input.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class DigitalPushButtonSensor : DigitalSensor
    {
        /// <summary>
        /// Version written first by Serialize and checked by Deserialize; raise it whenever the
        /// persisted layout after the base data changes, or older readers will misread newer files.
        /// </summary>
        private const int s_currentVersion = 1;

            /// <summary>
            /// Builds exactly one push button in the group; OutputName, Mode and
            /// UpdateButtonHandlers all call Single() and throw if the group ever holds zero or
            /// more than one button.
            /// </summary>
            internal DigitalPushButtonSensor()
                : base(s_allowedConditioningModes)
            {
                // initialize the push button sensor properties
                s_outputName.SetValue(this, string.Empty);
                // The level requirement starts with no key; UpdateInputRequirements fills both
                // requirement keys from Input later.
                s_levelInputRequirements.SetValue(this, new DigitalLevelInputRequirement(KeyValidation.None, FixedRequirements.None));
                s_inputRequirements.SetValue(
                    this,
                    new DigitalInputRequirement(FixedRequirements.None)
                {
                    MinimumRate = PushButtonConfiguration.MinimumPreferredRate,
                    IsExclusive = false
                });

                // The button starts fully inverted, which Mode reports as ToGround.
                List<PushButton> buttons = new List<PushButton>();
                PushButton button = new PushButton(PushButtonInversion.Full);
                buttons.Add(button);
                DigitalSensorPushButtonGroup buttonGroup = new DigitalSensorPushButtonGroup(buttons);
                s_outputButtonGroup.SetValue(this, buttonGroup);
                // Must run after the group is stored, since it subscribes to the button read back
                // from s_outputButtonGroup.
                UpdateButtonHandlers();
            }

        #region Persistence

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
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

            // deserialize base type
            base.Deserialize(reader);

            // Read order must match the write order in Serialize: name, then button group.
            s_outputName.Read(this, reader);
            s_outputButtonGroup.Read(this, reader);

            // Deserializing replaces the button group, so the requirements and button handlers are
            // refreshed to follow the loaded state.
            UpdateInputRequirements();
            UpdateButtonHandlers();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // write data version
            writer.Write(s_currentVersion);

            // Base data sits between the version and the sensor fields; Deserialize reads in the
            // same order.
            base.Serialize(writer);

            s_outputName.Write(this, writer);
            s_outputButtonGroup.Write(this, writer);
        }
        #endregion Persistence

        /// <summary>
        /// Gets a Guid identifying the <see cref="DigitalPushButtonSensor"/> library category.
        /// </summary>
        /// <value>A Guid identifying the <see cref="DigitalPushButtonSensor"/> library category.</value>
        public static Guid Category
        {
            get
            {
                // Shares the digital level input category, so this sensor is listed alongside
                // other sensors for that input type.
                return IOElement.CategoryFromType(typeof(DigitalLevelInput));
            }
        }

        /// <summary>
        /// Returns the library category for this <see cref="DigitalPushButtonSensor"/>.
        /// </summary>
        /// <returns>A <see cref="Guid"/> identifying the <see cref="DigitalPushButtonSensor"/>'s library category.</returns>
        public override Guid GetCategory()
        {
            return Category;
        }

        protected override string GetUriTypeName()
        {
            return "Digital Push Button Sensor";
        }

        protected override void OnPreviewInputChanged(InputKey key)
        {
            base.OnPreviewInputChanged(key);
            // The group name combines the sensor name and input name, so it is rebuilt when either
            // changes.
            UpdateGroupName();
        }

        protected override void OnPreviewNameChanged(string name)
        {
            base.OnPreviewNameChanged(name);
            // Requirements and input channel are refreshed here as well as on input change,
            // keeping keys current after a rename.
            UpdateInputRequirements();
            UpdateInputChannel();
            UpdateGroupName();
        }

        private void UpdateGroupName()
        {
            InputKey key = Input;
            // A missing input gives an empty input part rather than a null in the formatted name.
            string groupName = string.Format(CultureInfo.CurrentCulture, Sensors.SensorResources.OutputButtonGroupName, Name, key != null ? key.Name : string.Empty);
            s_outputButtonGroup.GetValue(this).Name = groupName;
        }

        /// <summary>
        /// Updates the input and state input requirement's keys based on the current input.
        /// </summary>
        private void UpdateInputRequirements()
        {
            InputKey key = Input;
            s_inputRequirements.GetValue(this).Key = key;
            s_levelInputRequirements.GetValue(this).Key = key;
        }

        /// <summary>
        /// Returns all of the <see cref="ChannelKey"/>s that are produced by the push button sensor.
        /// </summary>
        /// <returns>A collection of the <see cref="ChannelKey"/>s that are produced by the push button sensor.</returns>
        public override IEnumerable<ChannelKey> GetOutputChannelKeys()
        {

            // This sensor produces a button group rather than channels, so it reports no output
            // channel keys.
            return Enumerable.Empty<ChannelKey>();
        }

        /// <summary>
        /// The name of the sensor's push button.
        /// </summary>
        public string OutputName
        {
            get
            {
                // Reads the button's name, not s_outputName; the stored copy is synced from the
                // button's NameChanged event.
                return s_outputButtonGroup.GetValue(this).Buttons.Single().Name;
            }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }
                
                s_outputButtonGroup.GetValue(this).Buttons.Single().Name = value;
            }
        }

        public event EventHandler OutputNameChanged;
        private void OnOutputNameChanged(EventArgs e)
        {
            EventHandler handler = OutputNameChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Determines whether or not the push button is connected to
        /// ground when the switch is open or closed.
        /// </summary>
        public PushButtonSwitchingMode Mode
        {
            get
            {
                // An inverted button maps to ToGround, a non-inverted one to ToBattery.
                if (s_outputButtonGroup.GetValue(this).Buttons.Single().IsInverted)
                {
                    return PushButtonSwitchingMode.ToGround;
                }
                else
                {
                    return PushButtonSwitchingMode.ToBattery;
                }
            }
            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }
                
                PushButton button = s_outputButtonGroup.GetValue(this).Buttons.Single();
                switch (value)
                {
                    case PushButtonSwitchingMode.ToGround:
                        button.IsInverted = true;
                        break;
                    case PushButtonSwitchingMode.ToBattery:
                        button.IsInverted = false;
                        break;
                    default:
                        // Rejects values outside the two defined modes instead of leaving the
                        // button unchanged.
                        throw new UnexpectedEnumValueException("value", (int)value, typeof(PushButtonSwitchingMode));
                }
            }
        }

        public event EventHandler ModeChanged;
        private void OnModeChanged(EventArgs e)
        {
            EventHandler handler = ModeChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <inheritdoc/>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            UpdateInputChannel();
        }

        private void UpdateInputChannel()
        {
            // Skipped before initialization and during undo or redo, when the group's channel is
            // presumably restored by the undo itself.
            if (HasBeenInitialized && !this.Setup.IsPerformingUndoOrRedo)
            {
                ChannelKey inputChannel = null;
                if (Input != null)
                {
                    // With no input the evaluator channel is cleared to null.
                    inputChannel = DigitalLevelInput.StateKey(Input);
                }
                s_outputButtonGroup.GetValue(this).SetInputChannel(inputChannel);
            }
        }

        /// <summary>
        /// A member that keeps track of the <see cref="PushButton"/> reference
        /// we subscribe to in <see cref="UpdateButtonHandlers"/>.
        /// </summary>
        private PushButton m_button = null;

        /// <summary>
        /// Sets up the handlers for the fixed push button.
        /// </summary>
        private void UpdateButtonHandlers()
        {
            // Unsubscribes from the previous button first, so a replaced group does not leave
            // handlers on the old button or subscribe twice.
            if (m_button != null)
            {
                m_button.IsInvertedChanged -= new EventHandler(m_button_IsInvertedChanged);
                m_button.NameChanged -= new EventHandler(m_button_NameChanged);
            }
            
            m_button = s_outputButtonGroup.GetValue(this).Buttons.Single();
            if (m_button != null)
            {
                m_button.IsInvertedChanged += new EventHandler(m_button_IsInvertedChanged);
                m_button.NameChanged += new EventHandler(m_button_NameChanged);
            }
        }

        /// <summary>
        /// This handles the case where the push button is inverted.
        /// </summary>
        private void m_button_IsInvertedChanged(object sender, EventArgs e)
        {
            OnModeChanged(EventArgs.Empty);
        }

        /// <summary>
        /// This handles the case where the button's name changes, which will
        /// happen during cleanup.
        /// </summary>
        private void m_button_NameChanged(object sender, EventArgs e)
        {
            // Keeps s_outputName, which is persisted and validated, in step with the button's own
            // name.
            s_outputName.SetValue(this, m_button.Name);

            // Revalidation needs the owning Setup, which is only used once the sensor is
            // initialized.
            if (HasBeenInitialized)
            {
                this.Setup.Revalidate(this);
            }
            
        }

        /// <summary>
        /// Rate changes are ignored; the button's input requirement fixes its minimum rate in the
        /// constructor.
        /// </summary>
        protected override void OnInputRatesChanged(int minimum, int maximum)
        {
        }

        protected override void OnValidate()
        {
            // Errors are cleared before base validation so a fixed empty name does not leave a
            // stale error.
            ClearErrorsForProperty(s_outputName);
            base.OnValidate();

            if (string.IsNullOrEmpty(s_outputName.GetValue(this)))
            {
                AddErrorForProperty(s_outputName, new ValidationResult(this, Sensors.SensorResources.PushButtonSensorMustHaveAnOutputName, ValidationSeverity.Error));
            }
            
        }
    }
}
