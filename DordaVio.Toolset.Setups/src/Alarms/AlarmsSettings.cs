namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using DordaVio.Toolset.Setups.Buttons;
    using DordaVio.Toolset.Setups.Comparison;

    /// <summary>
    /// Represents the Alarms Settings.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class AlarmsSettings : SetupElement
    {
        /// <summary>
        /// The current version.
        /// </summary>
        private const int s_currentVersion = 2;

        /// <summary>
        /// Notifies that the rate has changed.
        /// </summary>
        /// <param name="eventArgs">Contains event data for subscription or unsubscription.</param>
        protected void OnRateChanged(EventArgs eventArgs)
        {
            // Copying to a local would avoid a race if a handler unsubscribes between the check
            // and the call.
            if (RateChanged != null)
            {
                RateChanged(this, eventArgs);
            }

            // Update Alarms
            // Anytime the evaluation Rate is changed the Alarms update their Rate property
            AlarmsNode alarmsNode = Parent as AlarmsNode;
            // Alarms refresh their own rate only when the settings are attached to an AlarmsNode;
            // detached settings just raise the event.
            if (alarmsNode != null)
            {
                foreach (Alarm alarm in alarmsNode.Alarms)
                {
                    alarm.UpdateRate();
                }
            }
        }

        /// <summary>
        /// Notifies that the acknowledge key has changed.
        /// </summary>
        /// <param name="eventArgs">Contains event data for subscription or unsubscription.</param>
        private void OnAcknowledgeChanged(EventArgs eventArgs)
        {
            // The requirement's key follows the acknowledge button before listeners run, so they
            // see consistent state.
            s_acknowledgeRequirement.GetValue(this).Key = Acknowledge;

            if (AcknowledgeChanged != null)
            {
                AcknowledgeChanged(this, eventArgs);
            }
        }

        /// <summary>
        /// Notifies that the acknowledge operation has changed.
        /// </summary>
        /// <param name="eventArgs">Contains event data for subscription or unsubscription.</param>
        private void OnAcknowledgeOperationChanged(EventArgs eventArgs)
        {
            if (AcknowledgeOperationChanged != null)
            {
                AcknowledgeOperationChanged(this, eventArgs);
            }
        }

        #region Smart Properties

        #region Acknowledge
        /// <summary>
        /// SmartProperty for the Acknowledge.
        /// </summary>
        private static readonly SmartProperty<PushButtonKey, AlarmsSettings> s_acknowledge = CreateProperty(
            node => node.Acknowledge,
            new ResourceKeyData<AlarmsSettings, PushButtonKey>((node, value) => node.OnAcknowledgeChanged(EventArgs.Empty)));
        #endregion Acknowledge

        #region AcknowledgeOperation
        /// <summary>
        /// SmartProperty for the AcknowledgeOperation.
        /// </summary>
        private static readonly SmartProperty<string, AlarmsSettings> s_acknowledgeOperation = CreateProperty(
            node => node.AcknowledgeOperation,
            new PersistedStringData<AlarmsSettings>((node, key) => node.OnAcknowledgeOperationChanged(EventArgs.Empty)));
        #endregion AcknowledgeOperation

        #region AcknowledgeRequirement
        /// <summary>
        /// SmartProperty for the Acknowledge Requirement.
        /// </summary>
        private static readonly SmartProperty<PushButtonRequirement, AlarmsSettings> s_acknowledgeRequirement = CreateHiddenProperty(
            new SmartPropertyData<AlarmsSettings, PushButtonRequirement>());
        #endregion AcknowledgeRequirement

        #region EvaluationRate
        /// <summary>
        /// SmartProperty for the EvaluationRate.
        /// </summary>
        private static readonly SmartProperty<int, AlarmsSettings> s_evaluationRate = CreateProperty(
            node => node.Rate,
            new PersistedIntegerData<AlarmsSettings>((node, value) => node.OnRateChanged(EventArgs.Empty)));
        #endregion EvaluationRate

        #region Link Errors

        /// <summary>
        /// Initializes static members of the <see cref="AlarmsSettings" /> class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static AlarmsSettings()
        {
            // Validation errors of the hidden requirement are shown on the Acknowledge property.
            s_acknowledge.LinkErrorsFrom(s_acknowledgeRequirement);
        }

        #endregion Link Errors

        #endregion Smart Properties

        /// <summary>
        /// Triggered when the acknowledge button of the alarm is changed.
        /// </summary>
        public event EventHandler AcknowledgeChanged;

        /// <summary>
        /// Triggered when the acknowledge operation of the alarm is changed.
        /// </summary>
        public event EventHandler AcknowledgeOperationChanged;

        /// <summary>
        /// Triggered when the rate is changed.
        /// </summary>
        public event EventHandler RateChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmsSettings" /> class.
        /// </summary>
        public AlarmsSettings()
        {
            // Configure initial requirement values
            s_acknowledgeOperation.SetValue(this, PushButton.AvailableOperations.FirstOrDefault());
            // Null is allowed so no button is needed; the operation is fixed, starting at the
            // first available one, or null when there are none.
            PushButtonRequirement acknowledgeRequirement = new PushButtonRequirement(KeyValidation.None, FixedRequirements.None)
            {
                ButtonPressOperation = PushButton.AvailableOperations.FirstOrDefault()
            };
            s_acknowledgeRequirement.SetValue(this, acknowledgeRequirement);

            // Set initial value
            s_evaluationRate.SetValue(this, 10);
        }

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The <see cref="BinaryReader" />.</param>
        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            s_acknowledge.Read(this, reader);
            s_acknowledgeOperation.Read(this, reader);
            // The requirement is not persisted, so its operation is restored from the value just
            // read.
            s_acknowledgeRequirement.GetValue(this).ButtonPressOperation = s_acknowledgeOperation.GetValue(this);
            if (version >= 2)
            {
                // Version 1 has no rate, so the constructor default of 10 stays.
                s_evaluationRate.Read(this, reader);
            }
        }

        /// <summary>
        /// Serializes the current element.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter" />.</param>
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.Write(s_currentVersion);
            base.Serialize(writer);

            s_acknowledge.Write(this, writer);
            s_acknowledgeOperation.Write(this, writer);
            s_evaluationRate.Write(this, writer);
        }

        /// <summary>
        /// Reads the inline acknowledge fields of a version 2 AlarmsNode stream, which carry no
        /// version of their own and no rate.
        /// </summary>
        internal void Upgrade(BinaryReader reader)
        {
            s_acknowledge.Read(this, reader);
            s_acknowledgeOperation.Read(this, reader);
            // Keeps the hidden requirement's operation equal to the loaded one, as Deserialize
            // does.
            s_acknowledgeRequirement.GetValue(this).ButtonPressOperation = s_acknowledgeOperation.GetValue(this);
        }

        /// <summary>
        /// Gets or sets the button to acknowledge alarms.
        /// </summary>
        /// <exception cref="NotEditableException">Thrown when the <see cref="AlarmsNode.Parent" /> is locked.</exception>
        public PushButtonKey Acknowledge
        {
            get { return s_acknowledge.GetValue(this); }
            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_acknowledge.SetValue(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the key that will be used to mute all alarms.
        /// </summary>
        /// <exception cref="NotEditableException">Thrown when the <see cref="AlarmsNode.Parent" /> is locked.</exception>
        public string AcknowledgeOperation
        {
            get { return s_acknowledgeOperation.GetValue(this); }
            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // Both updates share one undo token so undo restores the operation and requirement
                // together.
                using (GetUndoToken(AlarmsResources.UndoSetCancelButtonPressOperation))
                {
                    s_acknowledgeOperation.SetValue(this, value);
                    s_acknowledgeRequirement.GetValue(this).ButtonPressOperation = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the rate.
        /// </summary>
        /// <exception cref="NotEditableException">Thrown when the <see cref="AlarmsNode.Parent" /> is locked.</exception>
        public int Rate
        {
            get { return s_evaluationRate.GetValue(this); }
            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // No range check is made here; any int is stored, and the change reaches each
                // alarm through OnRateChanged.
                s_evaluationRate.SetValue(this, value);
            }
        }
    }
}
