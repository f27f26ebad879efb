using System;
using DordaVio.Toolset.Setups.Channels;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups.Latches
{
    /// <summary>
    /// Represents a channel whose value is read only when a trigger is detected
    /// on the trigger specified in this object or a cascade input specified in
    /// this object's parent <see cref="Latch"/> object, and its value stored
    /// in a latch register.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class LatchedChannel : Channel
    {
        /// <summary>
        /// The change callback raises InputChanged, which in turn updates the input requirement's
        /// key, so the requirement always tracks the current input.
        /// </summary>
        private static readonly SmartProperty<ChannelKey, LatchedChannel> s_input = SetupElement.CreateProperty(channel => channel.Input, new ResourceKeyData<LatchedChannel, ChannelKey>((channel, key) => channel.OnInputChanged(EventArgs.Empty)));
        private static readonly SmartProperty<TimeSpan, LatchedChannel> s_averagingTime = SetupElement.CreateProperty(channel => channel.AveragingTime, new PersistedTimeSpanData<LatchedChannel>((channel, time) => channel.OnAveragingTimeChanged(EventArgs.Empty)));
        private static readonly SmartProperty<ChannelRequirement, LatchedChannel> s_inputRequirement = SetupElement.CreateHiddenProperty<ChannelRequirement, LatchedChannel>(new SmartPropertyData<LatchedChannel, ChannelRequirement>());
        private static readonly SmartProperty<ChannelRequirement, LatchedChannel> s_creationRequirement = SetupElement.CreateHiddenProperty<ChannelRequirement, LatchedChannel>(new SmartPropertyData<LatchedChannel, ChannelRequirement>());
        private const int s_currentVersion = 2;
        private Channel m_resolvedChannel;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static LatchedChannel()
        {
            // Errors found on the hidden input requirement are reported against the Input
            // property, so a missing input channel shows up on Input itself.
            s_input.LinkErrorsFrom(s_inputRequirement);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LatchedChannel"/> class.
        /// </summary>
        internal LatchedChannel(Func<double> getDefaultValue)
        {
            this.m_getDefaultValue = getDefaultValue;
            // The input must name an existing resource; the requirement's key is filled in later
            // by UpdateInputRequirement.
            s_inputRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.RequiredOnSystem));
            // The creation requirement asks for exactly one channel with this object's own name,
            // so name clashes are caught. Its key stays unset until the object has been
            // initialized and has a name.
            s_creationRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.RequiredOnSystem) { Maximum = 1, Minimum = 1, RateConstraintsApply = true });

            // Latched channels, by default, have a one second averaging time.
            s_averagingTime.SetValue(this, new TimeSpan(0, 0, 1));

            // Latched channels are diagnostic by default.
            this.IsDiagnostic = true;
        }
        /// <summary>
        /// Restores the state of this object
        /// from a stream.
        /// </summary>
        /// <param name="reader">
        /// The stream to read state from.
        /// </param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version number is written first, so it must be read before anything else to
            // choose the layout of the rest of the stream.
            int backwardCompatibilityVersion = reader.ReadInt32();
            if (backwardCompatibilityVersion > s_currentVersion)
            {
                // A stream from a newer format is refused, because its extra fields cannot be
                // skipped safely.
                throw new IOException(PersistenceVersionTooNew);
            }

            // Fields must be read in the same order Serialize writes them: base, then input, then
            // averaging time.
            base.Deserialize(reader);
            s_input.Read(this, reader);
            s_averagingTime.Read(this, reader);

            if (backwardCompatibilityVersion <= 1)
            {
                // This version had a Surrogate property, but it was never used.
                Value surrogate = new Value(DataType.F64, Quantity.None);
                // Version 1 streams hold one more value after the averaging time. It is read and
                // thrown away only so the reader ends up at the right position.
                SetupElementData<LatchedChannel, Value>.Read(surrogate, reader);
            }

            // Reading the input bypasses the Input setter, so the requirement key and the resolved
            // channel have to be brought up to date here. ResolveInput does nothing until the
            // object is initialized.
            UpdateInputRequirement();
            ResolveInput();
        }

        /// <summary>
        /// Saves the state of this object
        /// to a stream.
        /// </summary>
        /// <param name="writer">
        /// The stream to write the state of this object to.
        /// </param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Always writes the current version, so an old stream is upgraded to version 2 the
            // next time it is saved.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_input.Write(this, writer);
            s_averagingTime.Write(this, writer);
        }
        #region AveragingTime
        /// <summary>
        /// Gets or sets the time to use when averaging.
        /// </summary>
        /// <returns>
        /// A <see cref="TimeSpan"/> value that represents
        /// the time to use when averaging the value after this
        /// latched channel is triggered.
        /// </returns>
        /// <remarks>
        /// <para>
        /// If set locally, this is the value that will be used;
        /// if not set locally, this is the maximum averaging time
        /// of all <see cref="Latch"/> instances of which this
        /// latched channel is part,
        /// which may return different value if this latched channel instance
        /// is not part of any <see cref="DordaVio.Toolset.Setups.SetupDocument"/>.
        /// </para>
        /// </remarks>
        public TimeSpan AveragingTime
        {
            get
            {
                // Until a value is set through this property, the value computed by
                // OnValidateRequirements from the latch requirements is returned. The
                // constructor's one-second default is never returned.
                if (!m_averagingTimeSetLocally)
                {
                    return m_calculatedAveragingTime;
                }
                else
                {
                    return s_averagingTime.GetValue(this);
                }
            }
            set
            {
                if (!this.IsEditable)
                {
                    throw new NotEditableException();
                }

                // Compares against the stored value, not the getter. Setting the stored one-second
                // default while the computed value is in use is therefore ignored and does not
                // mark the value as set locally.
                if (s_averagingTime.GetValue(this) != value)
                {
                    using (GetUndoToken(LatchesResources.SetAveragingTimeUndoToken))
                    {
                        s_averagingTime.SetValue(this, value);
                        // From here on the value is local and can never go back to the computed
                        // one.
                        m_averagingTimeSetLocally = true;
                        // Called inside the undo scope, so whatever a subclass does here is undone
                        // together with the change.
                        OnPreviewAveragingTimeChanged();
                    }
                }
            }
        }
        /// <summary>
        /// Occurs when <see cref="AveragingTime"/> is changed.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Derived classes can override <see cref="OnAveragingTimeChanged"/> to
        /// receive notifications when this event occurs.
        /// </para>
        /// </remarks>
        public event EventHandler AveragingTimeChanged;
        /// <summary>
        /// Raises the <see cref="AveragingTimeChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// An <see cref="EventArgs"/> object that identifies
        /// the event.
        /// </param>
        /// <remarks>
        /// <para>
        /// This method is called when the value of <see cref="AveragingTime"/> is changed.
        /// Raises the <see cref="AveragingTimeChanged"/> event.
        /// </para>
        /// </remarks>
        protected virtual void OnAveragingTimeChanged(EventArgs e)
        {
            if (AveragingTimeChanged != null)
            {
                AveragingTimeChanged(this, e);
            }
        }

        /// <summary>
        /// Notifies subclasses of a change to <see cref="AveragingTime"/>.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If <see cref="AveragingTime"/> is changed in an undoable operation immediately
        /// before setting it, this method is raised.
        /// </para>
        /// </remarks>
        protected virtual void OnPreviewAveragingTimeChanged()
        {
        }
        /// <summary>
        /// Validation rejects values on either limit. Only times strictly between 0 and 10 seconds
        /// pass, so 10 seconds is invalid and 9.5 seconds is valid.
        /// </summary>
        private static readonly TimeSpan s_minimumAveragingTime = new TimeSpan(0, 0, 0);
        private static readonly TimeSpan s_maximumAveragingTime = new TimeSpan(0, 0, 10);
        #endregion
        #region Default
        /// <summary>
        /// Gets the value of this channel
        /// taken before the trigger was detected.
        /// </summary>
        public Value Default
        {
            get
            {
                // A new Value is built on each read, using the current data type and quantity and
                // the number returned by the callback supplied at construction.
                return new Value(this.DataType, this.Quantity) { Contents = m_getDefaultValue() };
            }
        }
        private Func<double> m_getDefaultValue;
        #endregion
        #region Input
        /// <summary>
        /// Gets or sets the input channel.
        /// </summary>
        /// <returns>
        /// A <see cref="ChannelKey"/> value that represents
        /// the channel that will be latched.
        /// </returns>
        public ChannelKey Input
        {
            get
            {
                return s_input.GetValue(this);
            }
            set
            {
                if (!this.IsEditable)
                {
                    throw new NotEditableException();
                }

                // Keys are compared with the resource key comparer rather than by reference, so
                // setting an equal key does not create an undo entry.
                if (!ResourceKeyComparer<ChannelKey>.Default.Equals(s_input.GetValue(this), value))
                {
                    using (GetUndoToken(LatchesResources.SetLatchChannelInputUndoToken))
                    {
                        s_input.SetValue(this, value);
                        // The channel is renamed after its input, which also updates the creation
                        // requirement through OnNameChanged. A null input gets the name for an
                        // unknown input.
                        Name = value != null ? string.Format(CultureInfo.CurrentCulture, LatchesResources.LatchChannelName, value.Name) : LatchesResources.LatchChannelNameForUnknownInput;
                        ResolveInput();
                        OnPreviewInputChanged();
                    }
                }
            }
        }
        /// <summary>
        /// Occurs when <see cref="Input"/> is changed.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Derived classes can override <see cref="OnInputChanged"/> to
        /// receive notifications when this event occurs.
        /// </para>
        /// </remarks>
        public event EventHandler InputChanged;
        /// <summary>
        /// Raises the <see cref="InputChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// An <see cref="EventArgs"/> object that identifies
        /// the event.
        /// </param>
        /// <remarks>
        /// <para>
        /// This method is called when the value of <see cref="Input"/> is changed.
        /// Raises the <see cref="InputChanged"/> event.
        /// </para>
        /// </remarks>
        protected virtual void OnInputChanged(EventArgs e)
        {
            if (InputChanged != null)
            {
                InputChanged(this, e);
            }

            // Runs after the handlers are called, so handlers still see the old requirement key.
            UpdateInputRequirement();
        }

        /// <summary>
        /// Notifies subclasses of a change to <see cref="Input"/>.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If <see cref="Input"/> is changed in an undoable operation immediately
        /// before setting it, this method is raised.
        /// </para>
        /// </remarks>
        protected virtual void OnPreviewInputChanged()
        {
        }
        #endregion
        #region IsProtected
        /// <summary>
        /// Gets a value indicating whether this resource is protected.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the resource is protected;
        /// otherwise, <see langword="false"/>.
        /// </returns>
        /// <remarks>
        /// <para>
        /// Protected resources cannot be changed via user interface.
        /// </para>
        /// </remarks>
        public override bool IsProtected
        {
            get
            {
                // A channel whose input cannot be resolved is never protected.
                if (m_resolvedChannel != null)
                {
                    return m_resolvedChannel.IsProtected;
                }
                return false;
            }
        }
        #endregion
        #region Input and related methods
        /// <summary>
        /// Precondition: the hidden requirement was set in the constructor, so it is never null
        /// here.
        /// </summary>
        private void UpdateInputRequirement()
        {
            s_inputRequirement.GetValue(this).Key = Input;
        }

        private void ResolveInput()
        {
            // Before initialization there may be no setup to resolve against, so nothing is done.
            // OnInitialized calls this again later.
            if (this.HasBeenInitialized)
            {
                ChannelKey key = Input;
                Channel input = key != null ? Setup.ResolveResource(key) as Channel : null;
                // Detaches from the previous input before switching, so a replaced input no longer
                // updates this channel.
                if (m_resolvedChannel != null)
                {
                    m_resolvedChannel.PropertyChanged -= m_resolvedChannel_PropertyChanged;
                }
                m_resolvedChannel = input;
                if (input != null)
                {
                    UpdatePropertiesFromInput(input);
                    m_resolvedChannel.PropertyChanged += m_resolvedChannel_PropertyChanged;
                }

                // Raised on every resolve, even when protection did not change, because
                // IsProtected comes from the resolved channel.
                OnIsProtectedChanged(EventArgs.Empty);
            }
        }
        private void UpdatePropertiesFromInput(Channel input)
        {
            // These assignments need to happen regardless of whether the input channel has been initialized;
            // otherwise, if the input is a dummy, we may get a deserialization failure because data types are wrong.
            this.DataType = input.DataType;
            Quantity quantity = input.Quantity;
            this.Quantity = quantity;
            // User units are copied only for a channel with no quantity. For other quantities the
            // quantity determines the units.
            if (quantity == Quantity.None)
            {
                this.UserUnit = input.UserUnit;
            }
        }
        private void m_resolvedChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Skipped during undo or redo, because undo restores these properties itself. Copying
            // them here would record changes again in the middle of the undo.
            if (this.HasBeenInitialized && !this.Setup.IsPerformingUndoOrRedo)
            {
                UpdatePropertiesFromInput(m_resolvedChannel);
            }
        }

        /// <summary>
        /// Raises the <see cref="Channel.NameChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// An <see cref="EventArgs"/> object that identifies
        /// the event.
        /// </param>
        /// <remarks>
        /// <para>
        /// This method is called when the value of <see cref="Channel.Name"/> is changed.
        /// Raises the <see cref="Channel.NameChanged"/> event.
        /// </para>
        /// </remarks>
        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);
            // The creation requirement's key must follow the name so the uniqueness check uses the
            // current name.
            UpdateCreationRequirement();
        }

        private void UpdateCreationRequirement()
        {
            if (this.HasBeenInitialized)
            {
                string name = this.Name;
                // An empty name gives a null key rather than a key made from an empty string.
                s_creationRequirement.GetValue(this).Key = string.IsNullOrEmpty(name) ? null : new ChannelKey(name);
            }
        }
        #endregion
        #region ResourcesChanged handler
        /// <summary>
        /// Raises the <see cref="Initialized"/> event.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method is called when <see cref="Initialized"/> event is raised.
        /// </para>
        /// </remarks>
        protected override void OnInitialized()
        {
            // Subscribes so the input is resolved again when a channel with the input's key is
            // added or removed after initialization.
            this.Setup.ResourcesChanged += Setup_ResourcesChanged;
            ResolveInput();
            UpdateCreationRequirement();
            // The input is resolved and the requirement set before the base method runs, so
            // anything that reacts to initialization sees the resolved state.
            base.OnInitialized();
        }

        private void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
        {
            // Only changes to channels matter. A null input is skipped because it has nothing to
            // resolve.
            if (e.ContainsType<ChannelKey>())
            {
                ChannelKey input = Input;
                if (input != null)
                {
                    if (e.Added.Contains(input) || e.Removed.Contains(input))
                    {
                        ResolveInput();
                    }
                }
            }
        }
        #endregion
        #region OnValidate
        /// <summary>
        /// Provides for validation via <see cref="ISetupElement.Validate"/>.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Derived classes can override this method to perform
        /// custom validation.
        /// </para>
        /// </remarks>
        protected override void OnValidate()
        {
            // Old averaging-time errors are cleared first so an error that has been corrected does
            // not stay.
            this.ClearErrorsForProperty(s_averagingTime);
            base.OnValidate();

            TimeSpan averagingTime = AveragingTime;
            // Uses the effective value, so a computed value outside the range is reported too.
            if ((averagingTime <= s_minimumAveragingTime) || (averagingTime >= s_maximumAveragingTime))
            {
                this.AddErrorForProperty(s_averagingTime, new ValidationResult(this, string.Format(CultureInfo.CurrentCulture, LatchesResources.InvalidAveragingTime, s_minimumAveragingTime.TotalSeconds, s_maximumAveragingTime.TotalSeconds), ValidationSeverity.Error));
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        protected override System.Collections.Generic.IEnumerable<ValidationResult> OnValidateRequirements(System.Collections.Generic.IEnumerable<ResourceRequirement> resourceRequirements)
        {
            System.Collections.Generic.List<ValidationResult> withoutRequirements = null;

            // Validate all requirements except averaging time.
            System.Collections.Generic.IEnumerable<ValidationResult> normalResults = base.OnValidateRequirements(resourceRequirements);

            #region Determine averaging time
            bool hasAveragingTimeRestriction = false;
            TimeSpan averagingTime = TimeSpan.Zero;
            SetupElement restrictedElement = null;
            // A local value has priority. Every latch requirement is then checked against it.
            if (m_averagingTimeSetLocally)
            {
                averagingTime = AveragingTime;
                restrictedElement = this;
                hasAveragingTimeRestriction = true;
            }

            System.Collections.Generic.IEnumerable<LatchedChannelRequirement> averagingRequirements = resourceRequirements.OfType<LatchedChannelRequirement>();
            foreach (LatchedChannelRequirement requirement in averagingRequirements)
            {
                // With no local value, the first latch requirement sets the reference time and the
                // later ones are compared with it.
                if (restrictedElement == null)
                {
                    averagingTime = requirement.AveragingTime;
                    restrictedElement = requirement.Parent;
                }
                else if (requirement.AveragingTime != averagingTime)
                {
                    // The base results are copied into a list only when the first conflict is
                    // found. Without a conflict they are returned unchanged.
                    EnsureValidationResultsInitialized(ref withoutRequirements, normalResults);
                    withoutRequirements.Add(new ValidationResult(requirement.Parent, string.Format(CultureInfo.CurrentCulture, LatchesResources.AveragingTimesDifferent, Name, requirement.AveragingTime, averagingTime), ValidationSeverity.Error));

                    // A local value belongs to this channel, so the mirror error against this
                    // channel is not added.
                    if (!hasAveragingTimeRestriction)
                    {
                        // Only report the same error twice if the error didn't come from 
                        // a local value in this object.
                        withoutRequirements.Add(new ValidationResult(restrictedElement, string.Format(CultureInfo.CurrentCulture, LatchesResources.AveragingTimesDifferent, Name, averagingTime, requirement.AveragingTime), ValidationSeverity.Error));
                    }
                }
            }

            // Normally, this would be done in OnValidate, but averaging time requirements are done here.
            if (restrictedElement != null && averagingTime != m_calculatedAveragingTime)
            {
                m_calculatedAveragingTime = averagingTime;
                OnAveragingTimeChanged(EventArgs.Empty);
            }
            #endregion

            return withoutRequirements ?? normalResults;
        }
        private bool m_averagingTimeSetLocally;
        private TimeSpan m_calculatedAveragingTime;
        #endregion        
    }
}
