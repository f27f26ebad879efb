using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Properties;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors
{
    /// <summary>
    /// Represents a sensor. 
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class Sensor : SetupElement
    {
        /// <summary>
        /// Written ahead of the sensor fields. Raise it when their layout changes, since readers
        /// reject any higher version.
        /// </summary>
        private const int s_currentPersistenceVersion = 1;

        private DordaVio.Toolset.Setups.IO.Input m_resolvedInput;
        private bool m_processingResolvedInputNameChanged;

        #region Resolve ResourceKeys

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public abstract Guid GetCategory();

        /// <summary>
        /// Returns an enumerable collection of the channel keys for each of the sensor's output channels.
        /// </summary>
        /// <returns>An enumerable collection of <see cref="ChannelKey"/>s.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public abstract IEnumerable<ChannelKey> GetOutputChannelKeys();

        #endregion

        protected Sensor()
        {
        }

        #region Loading/Saving

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version > s_currentPersistenceVersion)
                throw new IOException(SetupElement.PersistenceVersionTooNew);

            base.Deserialize(reader);

            // Field order must match Serialize: name, description, then input, after the version
            // and the base data.
            s_name.Read(this, reader);
            s_description.Read(this, reader);
            s_input.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentPersistenceVersion);
            base.Serialize(writer);
            s_name.Write(this, writer);
            s_description.Write(this, writer);
            s_input.Write(this, writer);
        }

        /// <summary>
        /// A null writer throws before the factory is called.
        /// </summary>
        public void Export(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // invoke static generic method
            SetupElementFactory<Sensor>.Export(writer, this);
        }

        #endregion

        /// <summary>
        /// Null whenever no input is currently resolved and hooked.
        /// </summary>
        internal DordaVio.Toolset.Setups.IO.Input ResolvedInput
        {
            get
            {
                return m_resolvedInput;
            }
        }

        void HookUpResolvedInput()
        {
            if (m_resolvedInput != null)
            {
                m_resolvedInput.NameChanged += m_resolvedInput_NameChanged;
                m_resolvedInput.RatesChanged += m_resolvedInput_RatesChanged;
            }
        }

        /// <summary>
        /// Also clears m_resolvedInput, so a later ResolveInput treats any input it finds as new.
        /// </summary>
        void UnHookResolvedInput()
        {
            if (m_resolvedInput != null)
            {
                m_resolvedInput.NameChanged -= m_resolvedInput_NameChanged;
                m_resolvedInput.RatesChanged -= m_resolvedInput_RatesChanged;
                m_resolvedInput = null;
            }
        }

        /// <summary>
        /// Keeps m_resolvedInput and its event subscriptions in step with Input. Resolution happens
        /// only once the sensor is initialized and has a key. Any other outcome, including a
        /// resource that is not an Input, unhooks and clears the held input without a rate
        /// notification.
        /// </summary>
        void ResolveInput()
        {
            DordaVio.Toolset.Setups.IO.Input input = null;

            if (Input != null && HasBeenInitialized)
            {
                input = Setup.ResolveResource(Input) as DordaVio.Toolset.Setups.IO.Input;
            }

            if (input != null)
            {
                // If the same input is already held, nothing is done, which avoids subscribing
                // twice and repeating the rate notification. Otherwise the old input is unhooked
                // before the new one is hooked, and then derived classes receive its rate range.
                if (m_resolvedInput != input)
                {
                    UnHookResolvedInput();
                    m_resolvedInput = input;
                    HookUpResolvedInput();
                    OnInputRatesChanged(m_resolvedInput.MinimumRate, m_resolvedInput.MaximumRate);
                }
            }
            else
            {
                UnHookResolvedInput();
            }
        }

        /// <summary>
        /// Forwards the held input's current rate range to derived classes.
        /// </summary>
        void m_resolvedInput_RatesChanged(object sender, EventArgs e)
        {
            OnInputRatesChanged(m_resolvedInput.MinimumRate, m_resolvedInput.MaximumRate);
        }

        /// <summary>
        /// Follows a rename of the resolved input by rewriting the key to its new name, so the
        /// sensor keeps referring to the same input. This is skipped before initialization and
        /// during undo or redo. The flag stops OnInputChanged from re-resolving while the key is
        /// rewritten, which keeps the current input hooked.
        /// </summary>
        void m_resolvedInput_NameChanged(object sender, EventArgs e)
        {
            if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo)
            {
                m_processingResolvedInputNameChanged = true;
                try
                {
                    // This goes through the Input setter, so it records an undo step and throws
                    // ReadOnlyException when the sensor is locked by its parent.
                    Input = new DordaVio.Toolset.Setups.IO.InputKey(m_resolvedInput.Name);
                }
                finally
                {
                    m_processingResolvedInputNameChanged = false;
                }
            }
        }

        #region Input

        private static readonly SmartProperty<DordaVio.Toolset.Setups.IO.InputKey, Sensor> s_input =
            SetupElement.CreateProperty<DordaVio.Toolset.Setups.IO.InputKey, Sensor>(pm => pm.Input,
            new ResourceKeyData<Sensor, DordaVio.Toolset.Setups.IO.InputKey>(
        (sensor, value) =>
        {
            // Callback for the stored value. It raises InputChanged through OnInputChanged, which
            // also re-resolves the input.
            sensor.OnInputChanged(EventArgs.Empty);
        }));
        /// <summary>
        /// Gets or sets the <see cref="InputKey"/> for the <see cref="Sensor"/> <see cref="Input"/>.
        /// </summary>
        public DordaVio.Toolset.Setups.IO.InputKey Input
        {
            get
            {
                return s_input.GetValue(this);
            }
            set
            {
                // Checked first, so a locked sensor throws before any change or undo record is
                // made.
                if (LockedByParent)
                {
                    throw new ReadOnlyException();
                }
                // Equal keys leave the value untouched and record no undo step.
                if (!ResourceKeyComparer<DordaVio.Toolset.Setups.IO.InputKey>.Default.Equals(value, s_input.GetValue(this)))
                {
                    using (GetUndoToken(SensorResources.SetInputUndoToken))
                    {
                        // OnPreviewInputChanged runs after SetValue while the undo token is still
                        // open, so an override already sees the new key stored.
                        s_input.SetValue(this, value);
                        OnPreviewInputChanged(value);
                    }
                }
            }
        }
        /// <summary>
        /// Occurs when the <see cref="Input"/> changes.
        /// </summary>
        public event EventHandler InputChanged;
        /// <summary>
        /// Raises the <see cref="InputChanged"/> event.
        /// </summary>
        /// <param name="args">A <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnInputChanged(EventArgs args)
        {
            // Skipped while following a rename of the input that is already resolved.
            if (!m_processingResolvedInputNameChanged)
            {
                ResolveInput();
            }
            if (InputChanged != null)
            {
                InputChanged(this, args);
            }
        }
        /// <summary>
        /// When overriden in a derived class, called just before the <see cref="Input"/> will change.
        /// </summary>
        /// <param name="key">The <see cref="ResourceKey"/> for the new <see cref="Input"/>.</param>
        protected virtual void OnPreviewInputChanged(DordaVio.Toolset.Setups.IO.InputKey key)
        {
        }
        /// <summary>
        /// When overriden in a derived class, called when the rates supported by the resolved <see cref="Input"/> change.
        /// </summary>
        /// <param name="minimum">The minimum sampling rate for the new input range.</param>
        /// <param name="maximum">The maximum sampling rate for the new input range.</param>
        protected abstract void OnInputRatesChanged(int minimum, int maximum);
        #endregion

        #region Name

        private static readonly SmartProperty<string, Sensor> s_name =
            SetupElement.CreateProperty<string, Sensor>(pm => pm.Name,
            new PersistedStringData<Sensor>(
        (sensor, value) =>
        {
            sensor.OnNameChanged(EventArgs.Empty);
        }));
        /// <summary>
        /// Gets or sets the name for this <see cref="Sensor"/>.
        /// </summary>
        public string Name
        {
            get
            {
                return s_name.GetValue(this);
            }
            set
            {
                if (LockedByParent)
                {
                    throw new ReadOnlyException();
                }
                // Strings are compared by value. Null and empty count as different, so switching
                // between them is recorded.
                if (s_name.GetValue(this) != value)
                {
                    using (GetUndoToken(SensorResources.SetNameUndoToken))
                    {
                        s_name.SetValue(this, value);
                        OnPreviewNameChanged(value);
                    }
                }
            }
        }
        /// <summary>
        /// Occurs when the <see cref="Name"/> is being changed.
        /// </summary>
        public event EventHandler NameChanged;
        /// <summary>
        /// When overriden in a derived class, called when the name is being changed.
        /// </summary>
        /// <param name="name">The new name.</param>
        protected virtual void OnPreviewNameChanged(string name)
        {
        }
        /// <summary>
        /// Raises the <see cref="NameChanged"/> event.
        /// </summary>
        /// <param name="args">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnNameChanged(EventArgs args)
        {
            if (NameChanged != null)
            {
                NameChanged(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Description

        private static readonly SmartProperty<string, Sensor> s_description =
            SetupElement.CreateProperty<string, Sensor>(pm => pm.Description,
            new PersistedStringData<Sensor>(
        (sensor, value) =>
        {
            sensor.OnDescriptionChanged(EventArgs.Empty);
        }));
        /// <summary>
        /// Gets or sets the description for this <see cref="Sensor"/>.
        /// </summary>
        public string Description
        {
            get
            {
                return s_description.GetValue(this);
            }
            set
            {
                if (LockedByParent)
                {
                    throw new ReadOnlyException();
                }
                s_description.SetValue(this, value);
            }
        }
        /// <summary>
        /// Occurs when the <see cref="Description"/> has been changed.
        /// </summary>
        public event EventHandler DescriptionChanged;
        /// <summary>
        /// Raises the <see cref="DescriptionChanged"/> event.
        /// </summary>
        /// <param name="args">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnDescriptionChanged(EventArgs args)
        {
            if (DescriptionChanged != null)
            {
                DescriptionChanged(this, EventArgs.Empty);
            }
        }
        #endregion

        /// <summary>
        /// Raises the <see cref="SetupElement.UsageChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected override void OnUsageChanged(EventArgs e)
        {
            // The ResourcesChanged subscription and the input hook exist only while the sensor is
            // in use; becoming unused drops both.
            base.OnUsageChanged(e);
            if (InUse)
            {
                ResolveInput();
                Setup.ResourcesChanged += Setup_ResourcesChanged;
            }
            else
            {
                UnHookResolvedInput();
                Setup.ResourcesChanged -= Setup_ResourcesChanged;
            }
        }

        #region Events
        void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
        {
            // Re-resolves only when input keys changed and this sensor's own key was among those
            // added or removed.
            if (e.ContainsType<DordaVio.Toolset.Setups.IO.InputKey>() && Input != null)
            {
                if (e.Added.Contains(Input) || e.Removed.Contains(Input))
                {
                    ResolveInput();
                }
            }
        }
        #endregion

        #region Validation

        /// <summary>
        /// Raises the <see cref="SetupElement.Validate"/> event.
        /// </summary>
        protected override void OnValidate()
        {
            // Errors from an earlier run are cleared first, so only the results of the current
            // checks remain.
            ClearErrorsForProperty(s_name);
            ClearErrorsForProperty(s_input);

            base.OnValidate();

            // A null or empty name fails; a name made only of whitespace passes.
            if (string.IsNullOrEmpty(Name))
            {
                AddErrorForProperty(s_name,
                    new ValidationResult(this, SensorResources.SensorNameEmptyValidationError,
                        ValidationSeverity.Error));
            }

            if (Input == null)
            {
                AddErrorForProperty(s_input,
                    new ValidationResult(this, SensorResources.SensorMustHaveAnInput,
                        ValidationSeverity.Error));
            }
        }

        #endregion
    }
}
