namespace DordaVio.Toolset.Setups.Leds
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    using Channels;

    /// <summary>
    /// Describes a pattern that can be applied to the LEDs of a LED module.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LedPattern : SetupElement, ILedPattern
    {
        #region Public Fields

        /// <summary>
        /// Deprecated - Replaced with metadata type id.  References to this need to be replaced with references to to the metadata type id.
        /// </summary>
        public static readonly Guid TypeId = new Guid("{7DFD1D89-3299-4DF5-8C3C-24BDE87789D2}");

        /// <summary>
        /// Deprecated - Replaced with metadata type id.  References to this need to be replaced with references to to the metadata type id.
        /// </summary>
        public static readonly Guid LibraryCategoryId = new Guid("{63FF7402-7936-4829-8B8D-7228451ECB10}");

        /// <summary>
        /// The error generated when the brightness is not within the nominal range.
        /// </summary>
        static readonly string s_brightnessRangeError = string.Format(
            CultureInfo.CurrentCulture, LedsResources.PatternIntensityNotWithinRange, s_minimumBrightness, s_maximumBrightness);

        #endregion

        #region Private Static Fields

        /// <summary>
        /// Indicates the minimum brightness (in full-on percentage) that an LED module can be set to.
        /// </summary>
        const double s_minimumBrightness = 0;

        /// <summary>
        /// Indicates the maximum brightness (in full-on percentage) that an LED module can be set to.
        /// </summary>
        const double s_maximumBrightness = 100;

        /// <summary>
        /// Defines the IsEnabled property.
        /// </summary>
        static readonly SmartProperty<bool, LedPattern> s_isEnabled = CreateProperty<bool, LedPattern>(
            pattern => pattern.IsEnabled, new PersistedBooleanData<LedPattern>(
                                          (pattern, isEnabled) =>
                                              {
                                                  // Goes through SetIsEnabled rather than the
                                                  // IsEnabled setter, so a stored value is applied
                                                  // even when the pattern is locked by its parent.
                                                  pattern.SetIsEnabled(isEnabled);
                                              }));

        /// <summary>
        /// Defines the Name property.
        /// </summary>
        static readonly SmartProperty<string, LedPattern> s_name = CreateProperty<string, LedPattern>(
            pattern => pattern.Name, new PersistedStringData<LedPattern>(
                                         (pattern, newName) =>
                                         {
                                             pattern.OnNameChanged(EventArgs.Empty);
                                         }));

        /// <summary>
        /// Defines the Flash property.
        /// </summary>
        static readonly SmartProperty<bool, LedPattern> s_flash = CreateProperty<bool, LedPattern>(
            pattern => pattern.Flash, new PersistedBooleanData<LedPattern>(
                                          (pattern, flash) =>
                                          {
                                              pattern.OnFlashChanged(EventArgs.Empty);
                                          }));

        /// <summary>
        /// Defines the OnPeriod property.
        /// </summary>
        static readonly SmartProperty<TimeSpan, LedPattern> s_onPeriod = CreateProperty<TimeSpan, LedPattern>(
            pattern => pattern.OnPeriod, new PersistedTimeSpanData<LedPattern>(
                                             (pattern, period) =>
                                             {
                                                 pattern.OnOnPeriodChanged(EventArgs.Empty);
                                             }));

        /// <summary>
        /// Defines the OffPeriod property.
        /// </summary>
        static readonly SmartProperty<TimeSpan, LedPattern> s_offPeriod = CreateProperty<TimeSpan, LedPattern>(
            pattern => pattern.OffPeriod, new PersistedTimeSpanData<LedPattern>(
                                              (pattern, period) =>
                                              {
                                                  pattern.OnOffPeriodChanged(EventArgs.Empty);
                                              }));

        /// <summary>
        /// Defines the PrimaryColor property.
        /// </summary>
        static readonly SmartProperty<System.Windows.Media.Color, LedPattern> s_primaryColor = CreateProperty<System.Windows.Media.Color, LedPattern>(
            pattern => pattern.PrimaryColor, new PersistedColorData<LedPattern>(
                                                 (pattern, color) =>
                                                 {
                                                     pattern.OnPrimaryColorChanged(EventArgs.Empty);
                                                 }));

        /// <summary>
        /// Defines the PrimaryBrightness property.
        /// </summary>
        static readonly SmartProperty<double, LedPattern> s_primaryBrightness = CreateProperty<double, LedPattern>(
            pattern => pattern.PrimaryBrightness, new PersistedDoubleData<LedPattern>(
                                                      (pattern, brightness) =>
                                                      {
                                                          pattern.OnPrimaryBrightnessChanged(EventArgs.Empty);
                                                      },
                                                      GetBrightnessValidation()));

        /// <summary>
        /// Defines the SecondaryColor property.
        /// </summary>
        static readonly SmartProperty<System.Windows.Media.Color, LedPattern> s_secondaryColor = CreateProperty<System.Windows.Media.Color, LedPattern>(
            pattern => pattern.SecondaryColor, new PersistedColorData<LedPattern>(
                                                   (pattern, color) =>
                                                   {
                                                       pattern.OnSecondaryColorChanged(EventArgs.Empty);
                                                   }));

        /// <summary>
        /// Defines the SecondaryBrightness property.
        /// </summary>
        static readonly SmartProperty<double, LedPattern> s_secondaryBrightness = CreateProperty<double, LedPattern>(
            pattern => pattern.SecondaryBrightness, new PersistedDoubleData<LedPattern>(
                                                        (pattern, brightness) =>
                                                        {
                                                            pattern.OnSecondaryBrightnessChanged(EventArgs.Empty);
                                                        },
                                                        GetBrightnessValidation()));

        /// <summary>
        /// Defines the Leds property.
        /// </summary>
        static readonly SmartProperty<LedCollection, LedPattern> s_leds = CreateProperty<LedCollection, LedPattern>(
            pattern => pattern.Leds, new PersistedCollectionData<LedPattern, LedCollection, Led>());

        /// <summary>
        /// Defines the Conditions property.
        /// </summary>
        static readonly SmartProperty<LedConditionCollection, LedPattern> s_conditions =
            CreateProperty<LedConditionCollection, LedPattern>(
                module => module.Conditions,
                new PersistedCollectionData<LedPattern, LedConditionCollection, LedCondition>(
                    new ListValidation<LedCondition, LedPattern>(new Validators.MinimumItemCountValidator<LedCondition, LedPattern>(1, LedsResources.TooFewConditions))));

        /// <summary>
        /// Defines a hidden property that indicates the requirements on the flashing channel.
        /// </summary>
        static readonly SmartProperty<ChannelRequirement, LedPattern> s_flashingChannelRequirement =
            CreateHiddenProperty<ChannelRequirement, LedPattern>(new SmartPropertyData<LedPattern, ChannelRequirement>());

        /// <summary>
        /// The version of the LED pattern to be saved.
        /// </summary>
        /// <remarks>
        /// Version 3 implements support for changes to the serialization of the "Leds" collection.
        /// </remarks>
        const int s_currentVersion = 3;

        #endregion

        #region Private Fields

        LedConfiguration m_configuration;

        /// <summary>
        /// Left without an initializer on purpose. GetBrightnessValidation assigns it while earlier
        /// static fields are initialized, and an explicit initializer here would run afterwards and
        /// reset it.
        /// </summary>
        static ValueValidation<double, LedPattern> s_brightnessValidation;

        // The number of LEDs in the module.
        int m_count;

        // The colors currently supported by the module.
        IEnumerable<System.Windows.Media.Color> m_supportedColors;

        #endregion

        #region Constructors

        internal LedPattern(int count, IEnumerable<System.Windows.Media.Color> supportedColors)
        {
            m_count = count;

            SupportedColors = supportedColors;

            // Set before any other property so the requirement exists before anything can try to
            // update the flashing channel. It starts optional with no key.
            s_flashingChannelRequirement.SetValue(
                this,
                new ChannelRequirement(KeyValidation.None, FixedRequirements.None));

            s_isEnabled.SetValue(this, true);
            s_flash.SetValue(this, true);
            // The on and off periods default to 0.5 s each, which gives one full flash cycle per
            // second.
            s_onPeriod.SetValue(this, TimeSpan.FromSeconds(0.5));
            s_offPeriod.SetValue(this, TimeSpan.FromSeconds(0.5));
            // Both brightness values start at the maximum of 100 percent.
            s_primaryBrightness.SetValue(this, s_maximumBrightness);
            s_secondaryBrightness.SetValue(this, s_maximumBrightness);

            s_leds.SetValue(this, new LedCollection());
            // The collection is stored first and then filled with count entries for this pattern.
            Leds.Initialize(this, count);

            s_conditions.SetValue(this, new LedConditionCollection());
            // The conditions validator requires at least one item, and version 1 loading upgrades
            // Conditions.First(), so a new pattern always starts with exactly one condition.
            Conditions.Add();
        }

        #endregion

        #region Persistence

        /// <inheritdoc />
        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");

            // The version is the first value in the stream and is read before the base data,
            // matching the order in Serialize. Any stream newer than s_currentVersion is rejected,
            // and older ones are upgraded below.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            // These reads must stay in the same order as the writes in Serialize. The stream has
            // no field tags, so reordering either side misaligns every later value.
            s_isEnabled.Read(this, reader);
            s_name.Read(this, reader);
            s_flash.Read(this, reader);
            s_onPeriod.Read(this, reader);
            s_offPeriod.Read(this, reader);
            s_primaryColor.Read(this, reader);
            s_primaryBrightness.Read(this, reader);
            s_secondaryColor.Read(this, reader);
            s_secondaryBrightness.Read(this, reader);

            // Streams before version 3 hold the Leds collection in the older layout, so the
            // collection is put into upgrade mode for the duration of the read.
            if (version < 3)
            {
                Leds.StartUpgrading();
                s_leds.Read(this, reader);
                Leds.StopUpgrading();
            }
            else
            {
                s_leds.Read(this, reader);
            }

            // Version 1 streams have no conditions collection. Its data is read into the single
            // condition the constructor always adds, so that Add must stay in the constructor.
            if (version > 1)
            {
                s_conditions.Read(this, reader);
            }
            else
            {
                Conditions.First().Upgrade(reader);
            }
        }

        /// <inheritdoc />
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");

            // Always writes the current version, so saved data can only be read by code whose
            // s_currentVersion is at least 3.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_isEnabled.Write(this, writer);
            s_name.Write(this, writer);
            s_flash.Write(this, writer);
            s_onPeriod.Write(this, writer);
            s_offPeriod.Write(this, writer);
            s_primaryColor.Write(this, writer);
            s_primaryBrightness.Write(this, writer);
            s_secondaryColor.Write(this, writer);
            s_secondaryBrightness.Write(this, writer);
            s_leds.Write(this, writer);
            s_conditions.Write(this, writer);
        }

        #endregion

        #region Public Properties

        #region IsEnabled Property

        /// <summary>
        /// Gets or sets a value indicating whether to enable for editing.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if this item is enabled; otherwise <see langword="false" />.
        /// </value>
        /// <inheritdoc />
        public new bool IsEnabled
        {
            get
            {
                return base.IsEnabled;
            }

            set
            {
                // A pattern locked by its parent rejects every edit through the public setters
                // with NotEditableException.
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // Compares against base.IsEnabled, the value actually in effect, so an unchanged
                // value never reaches the property data.
                if (base.IsEnabled != value)
                {
                    s_isEnabled.SetValue(this, value);
                }
            }
        }

        /// <summary>
        /// Writes base.IsEnabled directly with no LockedByParent check. This is the path the
        /// persisted IsEnabled value takes.
        /// </summary>
        internal void SetIsEnabled(bool isEnabled)
        {
            base.IsEnabled = isEnabled;
        }

        /// <inheritdoc />
        protected override void OnIsEnabledChanged(EventArgs e)
        {
            base.OnIsEnabledChanged(e);

            // Disabling a pattern must release its flashing channel, and enabling it may need one.
            UpdateFlashingChannel();
        }

        /// <inheritdoc />
        protected override bool CanEnable
        {
            // Reports the stored IsEnabled value rather than the base class's own rule.
            get { return s_isEnabled.GetValue(this); }
        }

        #endregion

        #region Name Property

        /// <summary>
        /// Gets or sets the name of the item.
        /// </summary>
        public string Name
        {
            get { return s_name.GetValue(this); }
            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // Null is stored as an empty string. An enabled pattern with that name then fails
                // validation with PatternNameEmpty.
                if (value == null)
                {
                    value = string.Empty;
                }

                s_name.SetValue(this, value);
            }
        }

        /// <summary>
        /// Raised when this item's name changes.
        /// </summary>
        /// <inheritdoc />
        public event EventHandler NameChanged;

        void OnNameChanged(EventArgs e)
        {
            var handler = NameChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region Count Property

        /// <summary>
        /// Gets the number of LEDs that can be flashed.
        /// </summary>
        /// <value>The LED count.</value>
        public int Count
        {
            get { return m_count; }

            internal set 
            {
                // Count only grows. A smaller or equal value is ignored, and existing LEDs are
                // never removed.
                if (m_count < value)
                {
                    m_count = value;
                    Leds.Update(this, m_count);
                }
            }
        }

        #endregion

        #region SupportedColors Property

        /// <summary>
        /// Gets the colors supported by the module.
        /// </summary>
        /// <value>The list of supported colors.</value>
        public IEnumerable<System.Windows.Media.Color> SupportedColors
        {
            get { return m_supportedColors; }

            internal set
            {
                // Colours are adjusted only on the first assignment of a non-null list. An
                // unsupported primary colour falls back to the first supported colour and an
                // unsupported secondary colour to the last. An empty list makes First throw.
                if (m_supportedColors == null && value != null)
                {
                    if (!value.Contains(PrimaryColor))
                    {
                        s_primaryColor.SetValue(this, value.First());
                    }

                    if (!value.Contains(SecondaryColor))
                    {
                        s_secondaryColor.SetValue(this, value.Last());
                    }

                }

                // Later assignments replace the list without touching the colours. OnValidate then
                // reports any colour that is no longer supported.
                m_supportedColors = value;
            }
        }

        #endregion

        #region Flash Property

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="LedPattern"/> is flashing.
        /// </summary>
        /// <value>
        ///   <see langword="true" /> if flashing; if constant, <c>false</c>.
        /// </value>
        public bool Flash
        {
            get { return s_flash.GetValue(this); }

            set 
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // Setting the same value does nothing, so no undo entry is recorded. The undo
                // token groups the value change with the channel update.
                if (s_flash.GetValue(this) != value)
                {
                    using (GetUndoToken(LedsResources.SetFlashUndoToken))
                    {
                        s_flash.SetValue(this, value);
                        UpdateFlashingChannel();
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the flashing state of the pattern changes.
        /// </summary>
        public event EventHandler FlashChanged;

        private void OnFlashChanged(EventArgs e)
        {
            // Refreshes the channel on every Flash change raised through the property data, not
            // only on changes made through the setter.
            UpdateFlashingChannel();
            var handler = FlashChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Updates the flashing channel and the requirements of each condition.
        /// </summary>
        internal void UpdateRequirements()
        {
            UpdateFlashingChannel();

            foreach (LedCondition condition in Conditions)
            {
                condition.UpdateRequirements();
            }
        }

        #endregion

        #region OnPeriod Property

        /// <summary>
        /// Gets or sets the on-period of the flashing.
        /// </summary>
        /// <value>The duration the LED is 'on'.</value>
        public TimeSpan OnPeriod
        {
            get { return s_onPeriod.GetValue(this); }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // Same pattern as Flash: the period and the channel it selects change together
                // under one undo entry.
                if (s_onPeriod.GetValue(this) != value)
                {
                    using (GetUndoToken(LedsResources.SetOnPeriodUndoToken))
                    {
                        s_onPeriod.SetValue(this, value);
                        UpdateFlashingChannel();
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the on-period of the pattern changes.
        /// </summary>
        public event EventHandler OnPeriodChanged;

        private void OnOnPeriodChanged(EventArgs e)
        {
            UpdateFlashingChannel();
            var handler = OnPeriodChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region OffPeriod Property

        /// <summary>
        /// Gets or sets the off-period of the flashing.
        /// </summary>
        /// <value>The duration the LED is 'off'.</value>
        public TimeSpan OffPeriod
        {
            get { return s_offPeriod.GetValue(this); }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // A changed off-period can select a different flashing channel, so the channel is
                // refreshed inside the same undo entry.
                if (s_offPeriod.GetValue(this) != value)
                {
                    using (GetUndoToken(LedsResources.SetOffPeriodUndoToken))
                    {
                        s_offPeriod.SetValue(this, value);
                        UpdateFlashingChannel();
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the off-period of the pattern changes.
        /// </summary>
        public event EventHandler OffPeriodChanged;

        private void OnOffPeriodChanged(EventArgs e)
        {
            UpdateFlashingChannel();
            var handler = OffPeriodChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region PrimaryColor Property

        /// <summary>
        /// Gets or sets the primary LED color.
        /// </summary>
        /// <value>The primary color.</value>
        public System.Windows.Media.Color PrimaryColor
        {
            get { return s_primaryColor.GetValue(this); }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_primaryColor.SetValue(this, value);
            }
        }

        /// <summary>
        /// Raised when the primary LED color changes.
        /// </summary>
        public event EventHandler PrimaryColorChanged;

        private void OnPrimaryColorChanged(EventArgs e)
        {
            var handler = PrimaryColorChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region PrimaryBrightness Property

        /// <summary>
        /// Gets or sets the primary brightness (as a full-on percentage).
        /// </summary>
        /// <value>The primary intensity.</value>
        public double PrimaryBrightness
        {
            get { return s_primaryBrightness.GetValue(this); }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_primaryBrightness.SetValue(this, value);
            }
        }

        private static ValueValidation<double, LedPattern> GetBrightnessValidation()
        {
            // Lazily built and shared by both brightness properties. It runs while the static
            // fields are being initialized, which happens in textual order, so
            // s_brightnessRangeError must stay declared above s_primaryBrightness or the
            // validators would get a null message. The range is inclusive, 0 to 100.
            return s_brightnessValidation ?? (s_brightnessValidation = new ValueValidation<double, LedPattern>(
                                                    new Validators.ComparableValidator<double, LedPattern>(
                                                        s_minimumBrightness,
                                                        Validators.ComparisonKind.GreaterThanOrEqualTo,
                                                        s_brightnessRangeError),
                                                    new Validators.ComparableValidator<double, LedPattern>(
                                                        s_maximumBrightness,
                                                        Validators.ComparisonKind.LessThanOrEqualTo,
                                                        s_brightnessRangeError)));
        }

        /// <summary>
        /// Raised when the primary brightness changes.
        /// </summary>
        public event EventHandler PrimaryBrightnessChanged;

        private void OnPrimaryBrightnessChanged(EventArgs e)
        {
            var handler = PrimaryBrightnessChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region SecondaryColor Property

        /// <summary>
        /// Gets or sets the secondary color to use when flashing.
        /// </summary>
        /// <value>The secondary color.</value>
        public System.Windows.Media.Color SecondaryColor
        {
            get { return s_secondaryColor.GetValue(this); }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_secondaryColor.SetValue(this, value);
            }
        }

        /// <summary>
        /// Raised when the secondary LED color changes.
        /// </summary>
        public event EventHandler SecondaryColorChanged;

        private void OnSecondaryColorChanged(EventArgs e)
        {
            var handler = SecondaryColorChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region SecondaryBrightness Property

        /// <summary>
        /// Gets or sets the secondary brightness to use when flashing (specifed as a a full-on percentage value).
        /// </summary>
        /// <value>The secondary intensity.</value>
        public double SecondaryBrightness
        {
            get { return s_secondaryBrightness.GetValue(this); }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_secondaryBrightness.SetValue(this, value);
            }
        }


        /// <summary>
        /// Raised when the secondary brightness changes.
        /// </summary>
        public event EventHandler SecondaryBrightnessChanged;

        private void OnSecondaryBrightnessChanged(EventArgs e)
        {
            var handler = SecondaryBrightnessChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region Leds Property

        /// <summary>
        /// Gets the value indicating how the LEDs should be used.
        /// </summary>
        /// <value>The LED behaviors.</value>
        public LedCollection Leds
        {
            get { return s_leds.GetValue(this); }
        }

        #endregion

        #region Conditions Property

        /// <summary>
        /// Gets the conditions under which the pattern is displayed.
        /// </summary>
        /// <value>The conditions.</value>
        public LedConditionCollection Conditions
        {
            get { return s_conditions.GetValue(this); }
        }

        #endregion

        #region FlashingChannel Property

        /// <summary>
        /// Gets the flashing channel associated with the pattern.
        /// </summary>
        internal LedFlashingChannel FlashingChannel { get; private set; }

        #endregion

        #region Configuration Property

        /// <summary>
        /// Gets the LED configuration to which the parent belongs.
        /// </summary>
        internal LedConfiguration Configuration
        {
            get
            {
                if (m_configuration == null)
                {
                    // Cached on first use, so the parent must be a LedConfiguration by then, or
                    // the cast throws InvalidCastException. A later change of parent is not
                    // reflected.
                    m_configuration = (LedConfiguration)Parent;
                }

                return m_configuration;
            }
        }

        #endregion

        #endregion

        #region Protected Overrides
        #region Methods

        /// <summary>
        /// <inheritdoc cref="SetupElement.OnInitialized"/>
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            UpdateFlashingChannel();
        }

        /// <inheritdoc />
        protected override void OnUsageChanged(EventArgs e)
        {
            base.OnUsageChanged(e);

            // A change in usage can make a flashing channel needed or no longer needed.
            UpdateFlashingChannel();
        }

        private void UpdateFlashingChannel()
        {
            // Property changes made in the constructor and during loading arrive before
            // initialization and are ignored here. OnInitialized performs the first real update.
            if (HasBeenInitialized)
            {
                LedFlashingChannel channel = null;
                // A channel is requested only when all four hold: flashing, enabled, in use, and
                // the configuration is required on the system. Otherwise any previous channel is
                // dropped.
                if (Flash && IsEnabled && InUse && Configuration.IsRequiredOnSystem)
                {
                    // The third argument is false while an undo or redo is running.
                    channel = Configuration.Node.GetFlashingChannel(
                                                OnPeriod, OffPeriod, !Setup.IsPerformingUndoOrRedo);
                    if (channel != null)
                    {
                        // The requirement key is set to the channel name before the channel is
                        // initialized.
                        s_flashingChannelRequirement.GetValue(this).Key = new Channels.ChannelKey(channel.Name);
                        channel.Initialize();
                    }
                }

                FlashingChannel = channel;

                // Clearing the key keeps the hidden requirement in step with FlashingChannel being
                // null.
                if (channel == null)
                {
                    s_flashingChannelRequirement.GetValue(this).Key = null;
                }
            }
        }

        #endregion
        #endregion

        #region Explicit Interface Implementations
        #region IExportable Members

        /// <inheritdoc />
        public void Export(BinaryWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");

            SetupElementFactory<LedPattern>.Export(writer, this);
        }

        #endregion
        #endregion

        #region Protected Overrides

        /// <inheritdoc />
        protected override void OnValidate()
        {
            // Errors from a previous pass are cleared first, because the checks below only add
            // errors and never remove them.
            ClearErrorsForProperty(s_name);
            ClearErrorsForProperty(s_primaryColor);
            ClearErrorsForProperty(s_secondaryColor);

            base.OnValidate();

            // Disabled patterns are not checked for name or colours.
            if (IsEnabled)
            {
                if (string.IsNullOrEmpty(Name))
                {
                    AddErrorForProperty(s_name,
                        new ValidationResult(this, LedsResources.PatternNameEmpty, ValidationSeverity.Error));
                }

                if (!SupportedColors.Contains(PrimaryColor))
                {
                    AddErrorForProperty(s_primaryColor,
                        new ValidationResult(this, LedsResources.PatternPrimaryColorNotSupported, ValidationSeverity.Error));
                }

                // The secondary colour is only used when flashing, so a steady pattern may keep an
                // unsupported one.
                if (Flash && !SupportedColors.Contains(SecondaryColor))
                {
                    AddErrorForProperty(s_secondaryColor,
                        new ValidationResult(this, LedsResources.PatternSecondaryColorNotSupported, ValidationSeverity.Error));
                }

                // Uses exact equality. For example, red at 100 and red at 100 flash with no
                // visible change, which is reported as a warning and not an error.
                if (Flash && PrimaryColor == SecondaryColor && PrimaryBrightness == SecondaryBrightness)
                {
                    AddErrorForProperty(s_secondaryColor,
                        new ValidationResult(this, LedsResources.PatternSetToFlashButColorsMatch, ValidationSeverity.Warning));
                }
            }
        }
        #endregion
    }
}
