/*
 * Keeps a named status resource whose states are rebuilt into a locked bit-field channel and a
 * SystemStatusInformation entry whenever the states, the name or the initialization change.
 * CreateStatusChannel does that rebuild: it gives each state a value, builds one BitField with a
 * combined mask, and replaces the cached information. The information goes into a setup-wide
 * compilation cache only while the resource is in use, and the key it was added under is kept so
 * it can be removed again. Channel requirements follow the current name. Nested validators check
 * the state list for unique names, a size from 1 to 32, exactly one default, no mix of fixed and
 * dynamic values, and no repeated fixed values.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.SystemStatuses {
    using BitField = DordaVio.Toolset.Setups.Channels.BitField;
    /// <summary>
    /// A Setup Element object that represents a Status word type.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class SystemStatus : Resource {
        #region Private fields
        /// <summary>
        /// Serialize always writes this version, and Deserialize refuses any stream with a higher
        /// one.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Hidden, not persisted: holds the generated channel and is rebuilt from the states by
        /// CreateStatusChannel after each relevant change.
        /// </summary>
        private static readonly SmartProperty<BitFieldChannel, SystemStatus> s_statusChannel =
            CreateHiddenProperty<BitFieldChannel, SystemStatus>(new SmartPropertyData<SystemStatus, BitFieldChannel>());
        /// <summary>
        /// The only data this class persists itself; the list rules checked on it are defined in
        /// SystemStatesValidation below.
        /// </summary>
        private static readonly SmartProperty<SystemStateCollection, SystemStatus> s_states =
            CreateProperty<SystemStateCollection, SystemStatus>((SystemStatus status) => status.States,
            new PersistedCollectionData<SystemStatus, SystemStateCollection, SystemState>(new SystemStatesValidation()));
        /// <summary>
        /// Marked RequiredOnSystem; its key is the generated channel key, set by
        /// CreateStatusChannel and, after initialization, by OnNameChanged, and null when there is
        /// no channel.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, SystemStatus> s_statusChannelRequirement =
            CreateHiddenProperty<ChannelRequirement, SystemStatus>(new SmartPropertyData<SystemStatus, ChannelRequirement>());
        /// <summary>
        /// Its key is set in OnIsRequiredOnSystemChanged and OnNameChanged, from the current name.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, SystemStatus> s_statusChannelOnSystemRequirement =
            CreateHiddenProperty<ChannelRequirement, SystemStatus>(new SmartPropertyData<SystemStatus, ChannelRequirement>());
        /// <summary>
        /// Fixed to the SystemStatuses functionality; it is set once here and never changed by this
        /// class.
        /// </summary>
        private static readonly SmartProperty<CoreFunctionalityRequirement, SystemStatus> s_systemStatusFunctionalityRequirement =
            CreateHiddenProperty<CoreFunctionalityRequirement, SystemStatus>(new SmartPropertyData<SystemStatus, CoreFunctionalityRequirement>());

        /// <summary>
        /// Acquisition rate handed to each generated BitFieldChannel; it is set only in the
        /// constructor and Serialize does not write it.
        /// </summary>
        private readonly int m_rate;
        /// <summary>
        /// Default colour of the bit field, replaced by the colour of the default state when one
        /// exists.
        /// </summary>
        private static readonly Color s_defaultColor = System.Windows.Media.Colors.LightGray;
        /// <summary>
        /// Last built information; together with m_registeredKey it forms the exact pair that was
        /// added to the cache, which removal must repeat.
        /// </summary>
        private SystemStatusInformation m_information;
        private SystemStatusKey m_registeredKey;
        #endregion

        #region constructors
        /// <summary>
        /// Creates a new instance of the <see cref="SystemStatus"/> object.
        /// </summary>
        /// <param name="name">The name of the input</param>
        /// <param name="rate">The acquisition rate</param>
        public SystemStatus(string name, int rate)
            : base(name) {
            // Both null and empty names throw ArgumentNullException; this check runs after the
            // base constructor has received the name.
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException(nameof(name));
            }

            // The collection calls OnStatesChanged on every change, so adding or removing a state
            // rebuilds the channel.
            s_states.SetValue(this, new SystemStateCollection(OnStatesChanged));

            // The channel requirement starts without a key, because no channel exists until
            // CreateStatusChannel runs after initialization.
            s_statusChannelRequirement.SetValue(this,
                new ChannelRequirement(KeyValidation.None, FixedRequirements.RequiredOnSystem)
                );
            // Gets a key only while IsRequiredOnSystem is true; see OnIsRequiredOnSystemChanged
            // and OnNameChanged.
            s_statusChannelOnSystemRequirement.SetValue(this,
                new ChannelRequirement(KeyValidation.None, FixedRequirements.None)
                );
            s_systemStatusFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement() {
                Key = new CoreFunctionalityKey(CoreFunctionality.SystemStatuses)
            });

            m_rate = rate;
        }
        #endregion

        #region persistence
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            // Reads in the order Serialize writes: version, base data, then the state collection.
            int version = reader.ReadInt32();

            if (version > s_currentVersion) {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            s_states.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_states.Write(this, writer);
        }
        #endregion

        #region States
        /// <summary>
        /// Gets the states.
        /// </summary>
        /// <value>
        /// The states.
        /// </value>
        public SystemStateCollection States {
            get { return s_states.GetValue(this); }
        }

        /// <summary>
        /// Called when the States value is changed.
        /// </summary>
        /// <param name="args">The <see cref="NotifyCollectionChangedEventArgs" /> instance containing the event data.</param>
        protected virtual void OnStatesChanged(NotifyCollectionChangedEventArgs args) {
            // Every collection change rebuilds the whole channel; nothing is updated piece by
            // piece.
            CreateStatusChannel();
        }
        #endregion

        #region Resource Overrides

        /// <summary>
        /// Gets the name of the resource type.
        /// </summary>
        /// <value>
        /// The name of the type.
        /// </value>
        public override string TypeName {
            get { return SystemStatusesResources.SystemStatusTypeName; }
        }

        /// <summary>
        /// Creates the resource key.
        /// </summary>
        protected override ResourceKey CreateResourceKey() {
            // The key is built from the current name, the same way m_registeredKey is built.
            return new SystemStatusKey(Name);
        }

        /// <summary>
        /// Called when the Name value is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        protected override void OnNameChanged(EventArgs e) {
            base.OnNameChanged(e);

            // Removal must use the old key before m_registeredKey is replaced, or the old entry
            // would stay in the cache under the previous name.
            UnRegisterStatusChannelFromInformationCache();

            string name = Name;
            ChannelKey key = null;
            // With a name, the cached information is re-pointed to the new channel key and added
            // again under the new key; with an empty name nothing is added again and the
            // registered key is cleared.
            if (!string.IsNullOrEmpty(name)) {
                m_registeredKey = new SystemStatusKey(name);
                key = new ChannelKey(name);
                if (m_information != null) {
                    m_information.Channel = key;
                }
                RegisterStatusChannelWithInformationCache();
            } else {
                m_registeredKey = null;
            }

            // Before initialization the requirement key is left alone; OnInitialized then calls
            // CreateStatusChannel, which sets it.
            if (HasBeenInitialized) {
                s_statusChannelRequirement.GetValue(this).Key = key;
            }
            if (IsRequiredOnSystem) {
                s_statusChannelOnSystemRequirement.GetValue(this).Key = new ChannelKey(Name);
            }
        }

        /// <summary>
        /// Called when the PreviewName value is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        protected override void OnPreviewNameChanged(EventArgs e) {
            base.OnPreviewNameChanged(e);

            // A preview name change also rebuilds the channel, since the bit field and channel
            // take their names from Name.
            CreateStatusChannel();
        }

        /// <summary>
        /// Does nothing until initialization, so states loaded or added before that do not trigger
        /// rebuilds; OnInitialized performs the first build.
        /// </summary>
        internal void CreateStatusChannel() {
            if (HasBeenInitialized) {
                SystemStateCollection states = States;
                ChannelKey statusKey = null;
                BitFieldChannel channel = null;
                // Without states or without a name, channel and statusKey stay null, which clears
                // both the stored channel and the requirement key below.
                if (states != null && !string.IsNullOrEmpty(Name)) {
                    List<KeyValuePair<string, uint>> stateValues = new List<KeyValuePair<string, uint>>();
                    BitField bits = new BitField() {
                        Name = Name,
                        AbbreviatedName = Name,
                        DefaultColor = s_defaultColor,
                        DefaultText = SystemStatusesResources.DefaultDefaultStatusText,
                        Bitmask = 0
                    };

                    // Dynamic values are consecutive counters, not single bits. Example:
                    // A(default), B, C with no fixed values gives A=0, B=1, C=2 and a mask of
                    // 0|1|2 = 3.
                    uint bitValue = 1;
                    foreach (SystemState sys in states) {
                        // A default state supplies the field's default text and colour and is not
                        // added as an entry; if several are marked default, the last one wins
                        // here.
                        if (sys.IsDefault) {
                            bits.DefaultText = sys.Name;
                            bits.DefaultColor = sys.Color;

                            uint value = 0;
                            if (sys.HasFixedValue) {
                                value = sys.FixedValue;
                            }
                            stateValues.Add(new KeyValuePair<string, uint>(sys.Name, value));
                            // The default value is also ORed into the mask, so a fixed default
                            // value counts toward the mask.
                            bits.Bitmask |= value;
                        } else {
                            uint value;
                            if (sys.HasFixedValue) {
                                value = sys.FixedValue;
                            } else {
                                value = bitValue;
                                bitValue++;
                            }
                            stateValues.Add(new KeyValuePair<string, uint>(sys.Name, value));
                            // Only non-default states become entries of the field, each with its
                            // own value and colour.
                            bits.Entries.Add(sys.Name, value, sys.Color);
                            bits.Bitmask |= value;
                        }
                    }

                    List<BitField> fields = new List<BitField>() { bits };

                    channel = new BitFieldChannel(Name, m_rate, fields);
                    // Locked before it is stored, so the published channel cannot be edited
                    // through the setup.
                    channel.Lock();

                    statusKey = new ChannelKey(Name);
                    // stateValues is sorted by state name with the default string comparer
                    // (current-culture comparison), so the information does not depend on the
                    // order of the collection.
                    stateValues.Sort(s_stateValueSortComparer);
                    UpdateInformationCache(statusKey, bits.Bitmask, stateValues);
                }

                // Stored even when null, so a status without a name or states no longer exposes
                // the previous channel.
                s_statusChannel.SetValue(this, channel);
                s_statusChannelRequirement.GetValue(this).Key = statusKey;
            }
        }

        /// <summary>
        /// Shared, stateless comparer used to sort stateValues by name.
        /// </summary>
        private static readonly StateValueSortComparer s_stateValueSortComparer = new StateValueSortComparer();
        /// <summary>
        /// Replaces the cached status information with new information for the given channel, mask and state values.
        /// </summary>
        /// <param name="channelKey"></param>
        /// <param name="mask"></param>
        /// <param name="stateValues"></param>
        private void UpdateInformationCache(ChannelKey channelKey, uint mask, IEnumerable<KeyValuePair<string, uint>> stateValues) {
            //unregister existing
            UnRegisterStatusChannelFromInformationCache();

            // The old information must be removed before it is replaced here, because removal
            // needs the same information object that was added.
            m_information = new SystemStatusInformation(channelKey, mask, stateValues);

            string name = Name;
            if (!string.IsNullOrEmpty(name)) {
                m_registeredKey = new SystemStatusKey(Name);
                RegisterStatusChannelWithInformationCache();
            } else {
                m_registeredKey = null;
            }
        }

        private void RegisterStatusChannelWithInformationCache() {
            // Adds only while the resource is in use; OnUsageChanged adds it later when use
            // starts.
            if (InUse && (m_information != null)) {
                GetCompilationCache().Add(m_registeredKey, m_information);
            }
        }

        private void UnRegisterStatusChannelFromInformationCache() {
            // Requires a registered key as well, because an empty name leaves m_registeredKey null
            // and nothing was added under it.
            if (InUse && (m_information != null) && (m_registeredKey != null)) {
                GetCompilationCache().Remove(m_registeredKey, m_information);
            }
        }

        private SystemStatusInformationCache GetCompilationCache() {
            // The cache is created on first use and attached to the Setup, so later calls from any
            // status in the same setup find the same instance.
            SystemStatusInformationCache retval = Setup.GetCompilationCache<SystemStatusInformationCache, SystemStatusKey>();
            if (retval == null) {
                retval = new SystemStatusInformationCache();
                Setup.AddCompilationCache(retval);
            }
            return retval;
        }

        /// <summary>
        /// Called when the InUse value is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        protected override void OnUsageChanged(EventArgs e) {
            // Adding happens on the change to in use; on the change away from it the pair is
            // removed directly, as the comment below explains.
            if (InUse) {
                RegisterStatusChannelWithInformationCache();
            } else if ((m_information != null) && (m_registeredKey != null)) {
                // InUse is already false here, so the guarded unregister would skip the removal.
                GetCompilationCache().Remove(m_registeredKey, m_information);
            }

            // The base handler runs only after the cache has been updated.
            base.OnUsageChanged(e);
        }

        /// <summary>
        /// Called when the value of the HasBeenInitialized property has changed.
        /// </summary>
        protected override void OnInitialized() {
            base.OnInitialized();

            // First build of the channel and the first setting of the requirement key, since
            // CreateStatusChannel skipped earlier calls.
            CreateStatusChannel();
        }

        /// <summary>
        /// Called when the IsRequiredOnSystem value is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        protected override void OnIsRequiredOnSystemChanged(EventArgs e) {
            base.OnIsRequiredOnSystemChanged(e);

            // The key follows the flag: the current name while required on the system, null
            // otherwise.
            s_statusChannelOnSystemRequirement.GetValue(this).Key =
                IsRequiredOnSystem ? new ChannelKey(Name) : null;
        }

        /// <summary>
        /// Gets the type of the resource key.
        /// </summary>
        /// <value>
        /// The type of the resource key.
        /// </value>
        protected override Type ResourceKeyType {
            // Matches the key type made by CreateResourceKey.
            get { return typeof(SystemStatusKey); }
        }
        #endregion

        #region Validators

        /// <summary>
        /// These validators all run on the States collection through the persisted collection data.
        /// </summary>
        private sealed class SystemStatesValidation : ListValidation<SystemState, SystemStatus> {
            public SystemStatesValidation() {
                // Names must be unique because they are used as entry names and as keys in the
                // sorted state values.
                AddValidator(new AllUniqueValidator<SystemState, string, SystemStatus>(
                        state => state.Name,
                        SystemStatusesResources.AllSystemStatesMustHaveUniqueNames
                    ));
                AddValidator(new MinimumItemCountValidator<SystemState, SystemStatus>(1, SystemStatusesResources.AtLeastOneSystemStateMustBeDefined));
                AddValidator(new MaximumItemCountValidator<SystemState, SystemStatus>(32, SystemStatusesResources.TooManySystemStatesDefined));
                AddValidator(new SystemStatesValidator());
            }
        }

        /// <summary>
        /// Checks the rules that involve several states at once: the default flag and fixed versus
        /// dynamic values.
        /// </summary>
        private sealed class SystemStatesValidator : ListValidator<SystemState, SystemStatus> {

            [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
            [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
            public override IEnumerable<ValidationResult> Validate(SystemStatus parent, ICollection<SystemState> items) {
                ICollection<ValidationResult> retval = null;

                bool defaultDefined = false;
                // With one state or none, only the default flag is checked; an empty list ends
                // with defaultDefined false and so a NoDefault error.
                if (items.Count > 1) {
                    bool first = true;
                    bool usesFixedValues = false;
                    bool mixedFixedValues = false;
                    bool multipleDefaults = false;
                    foreach (SystemState state in items) {
                        if (first) {
                            // The first state decides the expected mode; any later state whose
                            // HasFixedValue differs marks the list as mixed.
                            usesFixedValues = state.HasFixedValue;
                            first = false;
                        }
                        if (state.IsDefault) {
                            if (defaultDefined) {
                                multipleDefaults = true;
                            } else {
                                defaultDefined = true;
                            }
                        }
                        if (usesFixedValues != state.HasFixedValue) {
                            mixedFixedValues = true;
                        }
                    }

                    if (mixedFixedValues) {
                        if (retval == null) {
                            retval = new Collection<ValidationResult>();
                        }
                        retval.Add(new ValidationResult(parent, SystemStatusesResources.InvalidMixOfFixedAndDynamicSystemStates, ValidationSeverity.Error));
                    }
                    if (multipleDefaults) {
                        // In the multiple-defaults case every default state gets its own error,
                        // not just the second one.
                        foreach (SystemState state in items) {
                            if (state.IsDefault) {
                                if (retval == null) {
                                    retval = new Collection<ValidationResult>();
                                }
                                retval.Add(new ValidationResult(state, SystemStatusesResources.MoreThanOneDefaultSystemState, ValidationSeverity.Error));
                            }
                        }
                    }

                    // Duplicate values are looked for only when all states are fixed, since
                    // dynamic values come out distinct in CreateStatusChannel.
                    if (usesFixedValues && !mixedFixedValues) {
                        List<SystemState> sorted = new List<SystemState>(items);
                        // The comparer is shared and static, so its flag is cleared before each
                        // sort; any compare that returns equal sets HasDuplicates, and the loop
                        // then finds the actual equal neighbours.
                        s_comparer.Reset();
                        sorted.Sort(s_comparer);
                        if (s_comparer.HasDuplicates) {
                            bool lastDuplicate = false;
                            uint lastValue = 0;
                            SystemState lastState = null;
                            // Equal values sit next to each other after sorting. Example: values
                            // 1,2,2,2 give the second 2 an error plus one for the first 2
                            // (lastDuplicate was false), then the third 2 only its own error, so
                            // each state in a run is reported once.
                            foreach (SystemState state in sorted) {
                                uint value = state.FixedValue;
                                if (lastState != null) {
                                    if (lastValue == value) {
                                        if (retval == null) {
                                            retval = new Collection<ValidationResult>();
                                        }
                                        retval.Add(new ValidationResult(state, string.Format(CultureInfo.CurrentCulture, SystemStatusesResources.MultipleSystemStatesDefinedForSameValue, value), ValidationSeverity.Error));
                                        if (!lastDuplicate) {
                                            retval.Add(new ValidationResult(lastState, string.Format(CultureInfo.CurrentCulture, SystemStatusesResources.MultipleSystemStatesDefinedForSameValue, lastValue), ValidationSeverity.Error));
                                        }
                                        lastDuplicate = true;
                                    } else {
                                        lastDuplicate = false;
                                    }
                                }
                                lastValue = value;
                                lastState = state;
                            }
                        }
                    }
                } else {
                    foreach (SystemState state in items) {
                        defaultDefined = state.IsDefault;
                    }
                }

                // Also reached with an empty list or a single state that is not default.
                if (!defaultDefined) {
                    if (retval == null) {
                        retval = new Collection<ValidationResult>();
                    }
                    retval.Add(new ValidationResult(parent, SystemStatusesResources.NoDefaultSystemStateDefined, ValidationSeverity.Error));
                }

                // Returns an empty sequence, never null, when there are no errors.
                return retval ?? Enumerable.Empty<ValidationResult>();
            }
            private static readonly StateSortComparer s_comparer = new StateSortComparer();
            /// <summary>
            /// Orders states by FixedValue and records whether any two compared equal.
            /// </summary>
            private sealed class StateSortComparer : Comparer<SystemState> {
                [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
                [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
                public override int Compare(SystemState x, SystemState y) {
                    int retval = x.FixedValue.CompareTo(y.FixedValue);
                    if (retval == 0) {
                        HasDuplicates = true;
                    }
                    return retval;
                }

                public void Reset() {
                    HasDuplicates = false;
                }

                public bool HasDuplicates { get; private set; }
            }
        }

        #endregion

        /// <summary>
        /// Orders state name and value pairs by name only; values play no part.
        /// </summary>
        private sealed class StateValueSortComparer : IComparer<KeyValuePair<string, uint>> {
            private static readonly IComparer<string> s_comparer = Comparer<string>.Default;
            public int Compare(KeyValuePair<string, uint> x, KeyValuePair<string, uint> y) { return s_comparer.Compare(x.Key, y.Key); }
        }
    }
}
