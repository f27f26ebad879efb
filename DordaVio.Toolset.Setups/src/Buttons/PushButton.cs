namespace DordaVio.Toolset.Setups.Buttons
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Media;
    using DordaVio.Toolset.Metadata.Core;
    using DordaVio.Toolset.Setups.Channels;

    /// <summary>
    ///  This class represents the ability to monitor an individual button press on a device.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class PushButton : Resource
    {
        /// <summary>
        /// Version of the binary layout written by Serialize. Deserialize rejects anything newer
        /// and reads the inversion fields only when the version is above 1, so new fields need a
        /// higher value and a matching version check.
        /// </summary>
        private const int s_currentVersion = 2;

        /// <summary>
        ///  We will store this object in the <see cref="InformationCacheDictionary"/>.
        ///  When the object has been associated with a cache we will set this flag.
        /// </summary>
        private bool m_isRegisteredInCache;

        /// <summary>
        ///  The key under which this object is registered with the information cache (when it is in use).
        /// </summary>
        private PushButtonKey m_registeredKey;

        /// <summary>
        ///  The internal reprentation of this object which the configuration cache stores.
        /// </summary>
        private PushButtonInformation m_information;

        [Obsolete("Specify whether inversion is supported for each PushButton", true)]
        public PushButton() : this(PushButtonInversion.None)
        {
        }

        /// <summary>
        /// Every button must state its inversion support. The Name-less overload above is obsolete
        /// as an error.
        /// </summary>
        public PushButton(PushButtonInversion inversion) : base(string.Empty)
        {
            // The inversion flags go in first because CanBeInverted and
            // IsUnderlyingChannelValueInverted read them.
            s_inversion.SetValue(this, inversion);
            s_events.SetValue(this, new EventCollection());
            s_buttonFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement
            {
                Key = new CoreFunctionalityKey(CoreFunctionality.Buttons)
            });
            // The requirement starts with no key. UpdateChannelRequirement fills it in once a
            // channel exists. The preferred rate is read from PushButtonConfiguration.ChannelRate
            // now, so it is 0 if DefineChannel has not run yet.
            s_channelRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None)
            {
                PreferredRateConstraintApplies = true,
                PreferredRate = PushButtonConfiguration.ChannelRate
            });

            // This does nothing until HasBeenInitialized is true. OnInitialized makes the same
            // call again.
            CreateChannelAndEvents();
        }

        [SuppressMessage(
             "Microsoft.Design",
             "CA1062:Validate arguments of public methods",
             MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version is read first because Serialize writes it first.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                // A stream from a newer layout is refused rather than read with the wrong field
                // order.
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            // Version 1 streams carry no inversion fields, so both values keep what they held
            // before the read.
            if (version > 1)
            {
                s_isInverted.Read(this, reader);
                s_inversion.Read(this, reader);
            }

            // Events and channel are not part of the stream. They are rebuilt from the name
            // restored by base.Deserialize.
            CreateChannelAndEvents();
        }

        [SuppressMessage(
             "Microsoft.Design",
             "CA1062:Validate arguments of public methods", 
             MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The write order must mirror Deserialize: version, base data, IsInverted, then the
            // inversion flags.
            writer.Write(s_currentVersion);

            base.Serialize(writer);
            s_isInverted.Write(this, writer);
            s_inversion.Write(this, writer);
        }

        /// <summary>
        ///  Gets the set of operations;  in button groups all the operation should appear only once;  a compile
        ///  warning will be issued if two or more push buttons have an operation with the same name.
        /// </summary>
        public static IEnumerable<string> AvailableOperations
        {
            get
            {
                // This is empty until a PushButtonConfiguration subclass calls Register.
                return PushButtonConfiguration.AvailableOperations.Select(operation => operation.Name);
            }
        }

        /// <summary>
        /// Gets or sets the name of this button;  renaming the button re-creates its events and channel.
        /// </summary>
        public new string Name
        {
            get
            {
                return base.Name;
            }

            set
            {
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }

                // Assigning the current name creates no undo entry and no rebuild.
                if (base.Name != value)
                {
                    // The rename and all the rebuilds it causes happen inside this one undo token.
                    using (UndoRedoToken undoRedoToken = GetUndoToken(Setups.Properties.Resources.SetNameUndoToken))
                    {
                        base.Name = value;
                        // Event names and the channel name are formatted from the button name, so
                        // they must be rebuilt after a rename.
                        CreateChannelAndEvents();

                        PushButtonGroup parentGroup = Parent as PushButtonGroup;
                        if (parentGroup != null)
                        {
                            parentGroup.CreateChannel();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Occurs when the presentation name of this instance changes.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Gets a value indicating if this button can be inverted;  this property is determined at design time
        /// and is set within the <see cref="PushButtonConfiguration"/> class.
        /// </summary>
        public bool CanBeInverted
        {
            // This is true only when the Allow flag was given at construction. The value is never
            // recomputed from the current state.
            get { return (s_inversion.GetValue(this) & PushButtonInversion.Allow) == PushButtonInversion.Allow; }
        }

        /// <summary>
        /// Gets or sets whether the button value interpretation is inverted;  if true then what is
        /// reported as up  is actually down and what is reported as down is actually up.
        /// </summary>
        public bool IsInverted
        {
            get
            {
                return s_isInverted.GetValue(this);
            }

            set
            {
                // Unlike Name, this is checked against LockedByParent. A button without Allow
                // throws even when the value would not change.
                if (LockedByParent || !this.CanBeInverted)
                {
                    throw new NotEditableException();
                }

                using (UndoRedoToken undoRedoToken = GetUndoToken(ButtonsResources.ChangingIsInverted))
                {
                    s_isInverted.SetValue(this, value);

                    PushButtonGroup parentGroup = Parent as PushButtonGroup;
                    if (parentGroup != null)
                    {
                        // force channel re-creation so that the per-device channel is inverted if it
                        // has to be;  otherwise we will invert the value of the per device channel
                        // every time it is compiled
                        parentGroup.CreateChannel();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the value indicating whether the underlying channel value is inverted;  this value
        /// can differ from <see cref="IsInverted"/>.
        /// </summary>
        public bool IsUnderlyingChannelValueInverted
        {
            get
            {
                // Both the ApplyToUnderlyingChannel flag and IsInverted must be set. For example,
                // with Allow alone, IsInverted may be true while this stays false.
                return 
                    ((s_inversion.GetValue(this) & PushButtonInversion.ApplyToUnderlyingChannel) ==
                        PushButtonInversion.ApplyToUnderlyingChannel) && 
                        IsInverted;
            }
        }

        /// <summary>
        /// Occurs when the IsInverted property has changed ;  this event is raised when the value of the
        /// property changes and not when the property is set (i.e. the value may be the same as the current
        /// property value in which case the event won't be raised).
        /// </summary>
        public event EventHandler IsInvertedChanged;

        /// <summary>
        /// Gets a value indicating whether changes are allowed for this instance.
        /// </summary>
        /// <value>true if changes are allowed; otherwise, false.</value>
        public sealed override bool IsProtected
        {
            get
            {
                // A button outside a group is never protected. Inside a group it always follows
                // the group.
                PushButtonGroup parentGroup = Parent as PushButtonGroup;
                if (parentGroup == null)
                {
                    return false;
                }

                return parentGroup.IsProtected;
            }
        }

        /// <summary>
        /// Gets the type name for this object which represents the type as seen by
        /// the end-user (i.e. the name will be localized rather than the real type
        /// name).
        /// </summary>
        public override string TypeName
        {
            get
            {
                return ButtonsResources.PushButtonTypeName;
            }
        }

        /// <summary>
        /// Raises the <see cref="NameChanged"/> event.
        /// </summary>
        /// <param name="e">An instance of <see cref="EventArgs"/> containing the event data.</param>
        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);
            if (NameChanged != null)
            {
                NameChanged(this, e);
            }
        }

        protected virtual void OnIsInvertedChanged(EventArgs e)
        {
            if (IsInvertedChanged != null)
            {
                IsInvertedChanged(this, e);
            }
        }

        /// <summary>
        /// Creates the resource key which corresponds to this resource.
        /// </summary>
        /// <returns>An instance of <see cref="ResourceKey"/> that represents a unique identifier for
        /// this resource within the experiment's resource set.</returns>
        protected override ResourceKey CreateResourceKey()
        {
            // The key is built from the current Name, so a rename produces a different key.
            return new PushButtonKey(Name);
        }

        protected override Type ResourceKeyType
        {
            get
            {
                return typeof(PushButtonKey);
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            CreateChannelAndEvents();
        }

        /// <summary>
        /// Creates a bit field.
        /// </summary>
        /// <param name="bitFieldName">The name of the bit field.</param>
        /// <param name="bitFieldNameAbbreviated">The abbreviated name of the bit field.</param>
        /// <param name="bitMask">The bit mask.</param>
        /// <param name="inactiveText">The inactive text.</param>
        /// <param name="activeText">The active text.</param>
        /// <param name="inactiveColor">The inactive color.</param>
        /// <param name="activeColor">The active color.</param>
        /// <returns>
        /// A new instance of bit field.
        /// </returns>
        private static Channels.BitField CreateBitField(string bitFieldName, string bitFieldNameAbbreviated, uint bitMask, string inactiveText, string activeText, Color inactiveColor, Color activeColor)
        {
            Channels.BitField field = new Channels.BitField
            {
                Bitmask = bitMask,
                Name = bitFieldName,
                AbbreviatedName = bitFieldNameAbbreviated,
            };

            field.Entries.Add(inactiveText, 0U, inactiveColor);
            field.Entries.Add(activeText, bitMask, activeColor);
            return field;
        }

        /// <summary>
        /// Rebuilds the events, m_operations and the optional bit-field channel from the name and
        /// the static PushButtonConfiguration. The constructor, Deserialize, OnInitialized and the
        /// Name setter all call it.
        /// </summary>
        private void CreateChannelAndEvents()
        {
            if (!HasBeenInitialized)
            {
                return;
            }

            // create and configure events
            EventCollection events = s_events.GetValue(this);
            // Old events are removed before the name check. An empty name therefore leaves no
            // events, while m_operations and the channel keep their previous values.
            events.RemoveAll();

            string name = this.Name;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Each registered operation yields one event and one operation entry. For example,
            // three operations give three events.
            m_operations.Clear();
            foreach (PushButtonConfiguration.Operation operation in PushButtonConfiguration.AvailableOperations)
            {
                string eventName = string.Format(
                    CultureInfo.CurrentCulture,
                    ButtonsResources.PushButtonEventNameFormatter,
                    name,
                    operation.EventName);
                events.Add(eventName);

                PushButtonOperationInformation info = new PushButtonOperationInformation(
                    operation.Name,
                    new Events.EventKey(eventName),
                    operation.Mask,
                    operation.Value);
                m_operations.Add(info);
            }

            // create and configure channel if appropriate
            Channels.BitFieldChannel channel = null;
            // Without DefineChannel a null channel is stored, which clears the channel requirement
            // key.
            if (PushButtonConfiguration.ShouldGenerateChannels)
            {
                List<Channels.BitField> fields = PushButtonConfiguration.BitFieldEntries.Select(bfe =>
                        CreateBitField(bfe.BitFieldName, bfe.BitFieldNameAbbreviated, bfe.Bitmask, bfe.InactiveText, bfe.ActiveText, bfe.InactiveColor, bfe.ActiveColor)).ToList();

                string channelName = string.Format(CultureInfo.CurrentCulture, ButtonsResources.ButtonChannelName, name);
                channel = new ButtonsBitFieldChannel(channelName, PushButtonConfiguration.ChannelRate, PushButtonConfiguration.ChannelRate, fields, DataType.U32, this.IsProtected);
                channel.Lock();
            }

            // Setting s_channel runs OnChannelChanged through the callback in its declaration, so
            // the requirement and the cache are updated here.
            s_channel.SetValue(this, channel);
        }

        private void OnChannelChanged(Channels.BitFieldChannel channel)
        {
            // The key must be updated first, because the information built next copies the
            // requirement's current key.
            UpdateChannelRequirement(channel);
            UpdateInformationCache(new PushButtonInformation(m_operations, s_channelRequirement.GetValue(this).Key));
        }

        private void UpdateChannelRequirement(Channels.BitFieldChannel channel)
        {
            Channels.ChannelKey key = null;
            // A null channel or an unnamed channel leaves the key null.
            if (channel != null && !string.IsNullOrEmpty(channel.Name))
            {
                key = new Channels.ChannelKey(channel.Name);
            }

            s_channelRequirement.GetValue(this).Key = key;
        }

        protected void UpdateInformationCache(PushButtonInformation information)
        {
            // The old entry must be removed before m_registeredKey is replaced. Remove uses that
            // field, so doing it afterwards would target the new key.
            UnRegisterPushButtonFromInformationCache();

            // always update the config to allow compilation
            m_information = information;

            string name = this.Name;
            // With an empty name the information is stored but not registered, and the key is
            // cleared.
            if (!string.IsNullOrEmpty(name))
            {
                m_registeredKey = new PushButtonKey(name);
                RegisterPushButtonWithInformationCache();
            }
            else
            {
                m_registeredKey = null;
            }
        }

        protected override void OnUsageChanged(EventArgs e)
        {
            // The cache is updated before the base class handles the usage change.
            if (InUse)
            {
                RegisterPushButtonWithInformationCache();
            }
            else
            {
                UnRegisterPushButtonFromInformationCache();
            }

            base.OnUsageChanged(e);
        }

        private void RegisterPushButtonWithInformationCache()
        {
            // The flag pairs each Add with exactly one Remove. Repeated calls do not add the same
            // entry twice.
            if (HasBeenInitialized && !m_isRegisteredInCache && m_information != null)
            {
                GetCompilationCache().Add(m_registeredKey, m_information);
                m_isRegisteredInCache = true;
            }
        }

        private void UnRegisterPushButtonFromInformationCache()
        {
            if (HasBeenInitialized && m_isRegisteredInCache && m_information != null)
            {
                GetCompilationCache().Remove(m_registeredKey, m_information);
                m_isRegisteredInCache = false;
            }
        }

        /// <summary>
        /// Gets the push button information cache associated with this setup.
        /// </summary>
        /// <returns>The production information cache associated with this setup.
        /// If none exists one is added for this type.</returns>
        private PushButtonInformationCache GetCompilationCache()
        {
            // The cache is created and attached to the setup on first use.
            PushButtonInformationCache cache = Setup.GetCompilationCache<PushButtonInformationCache, PushButtonKey>();
            if (cache == null)
            {
                cache = new PushButtonInformationCache();
                Setup.AddCompilationCache(cache);
            }

            return cache;
        }

        /// <summary>
        /// Adds one warning for each PushButtonRequirement whose ButtonPressOperation is shared.
        /// For example, three requirements on one operation yield three warnings, each reported on
        /// its requirement's parent.
        /// </summary>
        protected override IEnumerable<ValidationResult> OnValidateRequirements(IEnumerable<ResourceRequirement> resourceRequirements)
        {
            IEnumerable<ValidationResult> results = base.OnValidateRequirements(resourceRequirements);

            List<ValidationResult> validationResults = null;

            var usedMoreThanOnce = resourceRequirements.OfType<PushButtonRequirement>().GroupBy(r => r.ButtonPressOperation).Where(grouping => grouping.Count() > 1);
            if (usedMoreThanOnce.Any())
            {
                // A new list is built only when there are warnings to add. Otherwise the base
                // results are returned unchanged.
                EnsureValidationResultsInitialized(ref validationResults, results);
                foreach (var grouping in usedMoreThanOnce)
                {
                    validationResults.AddRange(grouping.Select(requirement =>
                        {
                            string message = string.Format(CultureInfo.CurrentCulture, ButtonsResources.ButtonAndOperationUsedMoreThanOnce, Name, requirement.ButtonPressOperation);
                            return new ValidationResult(requirement.Parent, message, ValidationSeverity.Warning);
                        }));
                }
            }

            return validationResults ?? results;
        }

        // the set of operations that we must support
        private List<PushButtonOperationInformation> m_operations = new List<PushButtonOperationInformation>();

        private static readonly SmartProperty<PushButton.EventCollection, PushButton> s_events = SetupElement.CreateHiddenProperty<PushButton.EventCollection, PushButton>(
        new SmartCollectionPropertyData<PushButton, PushButton.EventCollection, DordaVio.Toolset.Setups.Events.VariableNameEvent>()
        );

        private static readonly SmartProperty<CoreFunctionalityRequirement, PushButton> s_buttonFunctionalityRequirement = SetupElement.CreateHiddenProperty<DordaVio.Toolset.Setups.CoreFunctionalityRequirement, Buttons.PushButton>(
        new SmartPropertyData<PushButton, CoreFunctionalityRequirement>());

        /// <summary>
        /// The channel maintained on the button's behalf.
        /// </summary>
        private static readonly SmartProperty<DordaVio.Toolset.Setups.Channels.BitFieldChannel, PushButton> s_channel = SetupElement.CreateHiddenProperty(
            new SetupElementData<PushButton, Channels.BitFieldChannel>((button, channel) => button.OnChannelChanged(channel)));

        /// <summary>
        /// The channel requirement holds the channel which a per-device instance of this push button should
        /// attach to in order monitor the specific button.
        /// </summary>
        private static readonly SmartProperty<Channels.ChannelRequirement, PushButton> s_channelRequirement = SetupElement.CreateHiddenProperty<Channels.ChannelRequirement, PushButton>(
        new SmartPropertyData<PushButton, Channels.ChannelRequirement>());

        /// <summary>
        ///  Stores whether or not the value is currently inverted.
        /// </summary>
        private static readonly SmartProperty<bool, PushButton> s_isInverted = SetupElement.CreateProperty(
            (PushButton p) => p.IsInverted,
            new PersistedBooleanData<PushButton>((button, value) => button.OnIsInvertedChanged(EventArgs.Empty)));

        /// <summary>
        /// This is hidden, yet Serialize and Deserialize still write and read it explicitly.
        /// </summary>
        private static readonly SmartProperty<PushButtonInversion, PushButton> s_inversion = SetupElement.CreateHiddenProperty(
            new EnumData<PushButton, PushButtonInversion>())
            ;

        /// <summary>
        /// A helper class for managing the set of events which contain the press and release events
        /// for this button.
        /// </summary>
        private sealed class EventCollection : SetupElementCollection<DordaVio.Toolset.Setups.Events.VariableNameEvent, PushButton>
        {
            public EventCollection() : base(true)
            {
            }

            public void Add(string name)
            {
                // Every button event uses the single EventIdBand set by Register, and the event is
                // locked before it is added.
                Setups.Events.VariableNameEvent e = new Setups.Events.VariableNameEvent(PushButtonConfiguration.EventIdBand)
                {
                    Name = name
                };
                e.Lock();

                AddItem(e);
            }

            public void RemoveAll()
            {
                // The items are copied first so the collection is not enumerated while it is being
                // changed.
                List<Setups.Events.VariableNameEvent> events = new List<Setups.Events.VariableNameEvent>(this);
                RemoveItemRange(events);
            }

            [SuppressMessage(
                        "Microsoft.Design",
                        "CA1062:Validate arguments of public methods", 
                        MessageId = "0")]
            protected override string GetChildName(Setups.Events.VariableNameEvent item)
            {
                return item.Name;
            }
        }
    }
}
