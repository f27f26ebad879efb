/*
 * Ties a channel resource source to one named bit field and one entry inside that field, and lists
 * the available names by resolving the source key through the setup to a BitFieldChannel. The
 * field and entry strings are stored through static SmartProperty descriptors built in the static
 * constructor; their callbacks raise change events, and a field change picks the first entry of
 * the new field. A hidden BitFieldEntryRequirement mirrors the source key, field and entry, and is
 * refreshed after each setter, after deserialization and on requirement updates. UseDefaults makes
 * the first update after initialization or a source change fill in names from the channel. Reading
 * persisted data clears that flag so the stored choices are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Defines the source of an ECU channel where ECU channels is considered
    /// to come from a bit field in an ECU channel.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class BitFieldResourceSource : ResourceSource<ChannelKey, ChannelRequirement>
    {
        /// <summary>
        /// Serialize writes this first, and Deserialize rejects any larger value with an
        /// IOException rather than misreading a newer layout.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Backing delegates for the four custom events, each raised by a null-checked direct call.
        /// </summary>
        private EventHandler m_bitFieldsChanged;
        private EventHandler m_bitFieldChanged;
        private EventHandler m_bitFieldEntriesChanged;
        private EventHandler m_bitFieldEntryChanged;

        /// <summary>
        /// These descriptors are static and shared by all instances, and each instance's value is
        /// reached through GetValue and SetValue with this.
        /// </summary>
        private static readonly SmartProperty<string, BitFieldResourceSource> s_bitField;
        private static readonly SmartProperty<string, BitFieldResourceSource> s_bitFieldEntry;
        /// <summary>
        /// Holds the per-instance BitFieldEntryRequirement as a hidden property. Its errors are
        /// linked onto both visible properties below.
        /// </summary>
        private static SmartProperty<BitFieldEntryRequirement, BitFieldResourceSource> s_bitFieldEntryRequirement;

        /// <summary>
        /// This is null when the parameterless constructor is used, so ProvideSourceRequirement
        /// sets no preferred rate and Clone picks the matching constructor.
        /// </summary>
        private int? m_preferredRate;

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static BitFieldResourceSource()
        {
            // This builds the expression source => source.BitField from the getter's MethodInfo,
            // and CreateProperty receives it together with the persisted string data.
            var owner = Expression.Parameter(typeof(BitFieldResourceSource), "source");
            var lambdaExpression = Expression.Lambda<Func<BitFieldResourceSource, string>>(
                Expression.Property(owner, typeof(BitFieldResourceSource).GetMethod("get_BitField")), owner);
            s_bitField = SetupElement.CreateProperty(lambdaExpression,
                new PersistedStringData<BitFieldResourceSource>((source, bitField) =>
                {
                    // The new value is ignored here, and control goes to OnBitFieldChanged, which
                    // may in turn reset BitFieldEntry.
                    source.OnBitFieldChanged();
                }));

            var owner2 = Expression.Parameter(typeof(BitFieldResourceSource), "source");
            var lambdaExpression2 = Expression.Lambda<Func<BitFieldResourceSource, string>>(
                Expression.Property(owner2, typeof(BitFieldResourceSource).GetMethod("get_BitFieldEntry")), owner2);
            s_bitFieldEntry = SetupElement.CreateProperty(lambdaExpression2,
                new PersistedStringData<BitFieldResourceSource>((source, bitFieldEntry) =>
                {
                    source.OnBitFieldEntryChanged();
                }));

            // No persisted data is supplied, so Serialize never writes the requirement, and
            // Deserialize rebuilds it from field and entry.
            s_bitFieldEntryRequirement = SetupElement.CreateHiddenProperty(new SmartPropertyData<BitFieldResourceSource, BitFieldEntryRequirement>());

            // Errors reported on the hidden requirement are shown against the visible BitField and
            // BitFieldEntry properties.
            s_bitField.LinkErrorsFrom(s_bitFieldEntryRequirement);
            s_bitFieldEntry.LinkErrorsFrom(s_bitFieldEntryRequirement);
        }

        public BitFieldResourceSource(int preferredRate)
        {
            // Zero or negative rates are rejected; for example, 0 throws here before any state is
            // set.
            if (preferredRate <= 0)
            {
                throw new ArgumentOutOfRangeException("preferredRate", "Rate must be greater than 0");
            }

            m_preferredRate = preferredRate;

            // Both constructors end in Initialize, so every instance starts with UseDefaults on
            // and a requirement object present.
            Initialize();
        }

        public BitFieldResourceSource()
        {
            Initialize();
        }

        private void Initialize()
        {
            UseDefaults = true;
            // This starts with no key validation and no fixed requirements, and the key is filled
            // in later by OnSourceChanged and UpdateSourceRequirement.
            s_bitFieldEntryRequirement.SetValue(this, new BitFieldEntryRequirement(KeyValidation.None, FixedRequirements.None));
            InitializeRequirement();
        }

        /// <summary>
        /// Clones this instance
        /// </summary>
        /// <returns>Clone of the current instance</returns>
        public override ResourceSource Clone()
        {
            var result = m_preferredRate.HasValue ?
                new BitFieldResourceSource(m_preferredRate.Value) : new BitFieldResourceSource();

            // The field is copied before the entry, so if setting the field resets the entry, the
            // copied entry assigned next still wins.
            result.BitField = BitField;
            result.BitFieldEntry = BitFieldEntry;
            result.UseDefaults = UseDefaults;
            // A new ChannelKey is built from the name instead of reusing the original key object.
            if (Source != null) result.Source = new ChannelKey(Source.Name);
            return result;
        }

        #region Persistence

        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                string message = SetupElement.PersistenceVersionTooNew;
                throw new IOException(message);
            }

            // The read order must mirror Serialize: version, base data, field, then entry.
            base.Deserialize(reader);
            s_bitField.Read(this, reader);
            s_bitFieldEntry.Read(this, reader);

            // The hidden requirement is not persisted, so it is rebuilt from the values just read.
            UpdateBitFieldRequirement();

            // Always assume we aren't using defaults after reading
            UseDefaults = false;
        }

        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_bitField.Write(this, writer);
            s_bitFieldEntry.Write(this, writer);
        }

        #endregion

        protected override void OnSourceChanged()
        {
            base.OnSourceChanged();
            // A new source makes the stored names possibly invalid, so defaults are reselected.
            // Both list events fire because both lists depend on Source.
            UseDefaults = true;
            UpdateUsingDefaults();
            s_bitFieldEntryRequirement.GetValue(this).Key = Source;

            if (m_bitFieldsChanged != null)
            {
                m_bitFieldsChanged(this, EventArgs.Empty);
            }

            if (m_bitFieldEntriesChanged != null)
            {
                m_bitFieldEntriesChanged(this, EventArgs.Empty);
            }
        }

        public IEnumerable<string> BitFields
        {
            get
            {
                // This yields nothing when there is no setup, no source, or the source does not
                // resolve to a BitFieldChannel. The channel is resolved again on every
                // enumeration.
                if (Setup != null && Source != null)
                {
                    BitFieldChannel channel = Setup.ResolveResource(Source) as BitFieldChannel;

                    if (channel != null)
                    {
                        foreach (BitField bitField in channel.BitFields)
                        {
                            yield return bitField.Name;
                        }
                    }
                }
            }
        }

        public event EventHandler BitFieldsChanged
        {
            add { m_bitFieldsChanged += value; }
            remove { m_bitFieldsChanged -= value; }
        }

        public string BitField
        {
            get
            {
                return s_bitField.GetValue(this);
            }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // Null is normalized to empty, so assigning null over an empty value records no
                // change.
                if (value == null) value = string.Empty;

                // An undo token is opened only for a real change, so the store and the requirement
                // update form one undo step.
                if (s_bitField.GetValue(this) != value)
                {
                    using (GetUndoToken(Properties.Resources.UndoToken_SetBitField))
                    {
                        s_bitField.SetValue(this, value);
                        UpdateBitFieldRequirement();
                    }
                }
            }
        }

        public event EventHandler BitFieldChanged
        {
            add { m_bitFieldChanged += value; }
            remove { m_bitFieldChanged -= value; }
        }

        private void OnBitFieldChanged()
        {
            if (m_bitFieldChanged != null)
            {
                m_bitFieldChanged(this, EventArgs.Empty);
            }

            // This is skipped before initialization and during undo or redo, so a restored entry
            // is not overwritten. For example, if the field changes to one with entries "X" and
            // "Y", the entry becomes "X"; a field with no entries gives "".
            if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo)
            {
                BitFieldEntry = BitFieldEntries.FirstOrDefault() ?? string.Empty;
            }

            if (m_bitFieldEntriesChanged != null)
            {
                m_bitFieldEntriesChanged(this, EventArgs.Empty);
            }
        }

        public IEnumerable<string> BitFieldEntries
        {
            get
            {
                if (Setup != null && Source != null)
                {
                    BitFieldChannel channel = Setup.ResolveResource(Source) as BitFieldChannel;

                    if (channel != null)
                    {
                        // The field is matched by exact name, and the first match wins. An unknown
                        // or empty field name gives an empty list.
                        var bitField = channel.BitFields.FirstOrDefault(candidate => candidate.Name == BitField);

                        if (bitField != null)
                        {
                            foreach (BitFieldEntry entry in bitField.Entries)
                            {
                                yield return entry.Name;
                            }
                        }
                    }
                }
            }
        }

        public event EventHandler BitFieldEntriesChanged
        {
            add { m_bitFieldEntriesChanged += value; }
            remove { m_bitFieldEntriesChanged -= value; }
        }

        public string BitFieldEntry
        {
            get
            {
                return s_bitFieldEntry.GetValue(this);
            }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                if (value == null) value = string.Empty;

                if (s_bitFieldEntry.GetValue(this) != value)
                {
                    using (GetUndoToken(Properties.Resources.UndoToken_SetBitFieldEntry))
                    {
                        s_bitFieldEntry.SetValue(this, value);
                        UpdateBitFieldRequirement();
                    }
                }
            }
        }

        public event EventHandler BitFieldEntryChanged
        {
            add { m_bitFieldEntryChanged += value; }
            remove { m_bitFieldEntryChanged -= value; }
        }

        private void OnBitFieldEntryChanged()
        {
            if (m_bitFieldEntryChanged != null)
            {
                m_bitFieldEntryChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// This is true after construction and after a source change. It becomes false once
        /// defaults are applied or after deserialization.
        /// </summary>
        private bool UseDefaults { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            UpdateUsingDefaults();
        }

        /// <summary>
        /// Called by OnSourceChanged, and OnInitialized to update the data using defaults.
        /// </summary>
        private void UpdateUsingDefaults()
        {
            // If the UseDefaults variable is true that means we either have no source and are setting it the first time,
            // so we need to reload the default values, or some other value specific to this instance has changed and we 
            // should reload the default values.
            if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo && UseDefaults)
            {
                // Only one level is reset per call. A missing field is replaced, and its callback
                // picks the entry; otherwise only a missing entry is replaced. For example, with
                // fields {"Mode","Gear"} and field "", the field becomes "Mode".
                if (!BitFields.Contains(BitField))
                {
                    BitField = BitFields.FirstOrDefault() ?? string.Empty;
                }
                else if (!BitFieldEntries.Contains(BitFieldEntry))
                {
                    BitFieldEntry = BitFieldEntries.FirstOrDefault() ?? string.Empty;
                }
                
                // The flag is cleared even when nothing was replaced, so defaults apply once per
                // trigger.
                UseDefaults = false;
            }
        }

        protected override ChannelRequirement ProvideSourceRequirement()
        {
            var requirement = new ChannelRequirement(KeyValidation.None, FixedRequirements.None);

            if (m_preferredRate.HasValue)
            {
                requirement.PreferredRate = m_preferredRate.Value;
                // The preferred rate is requested, but failing to meet it is not reported as an
                // error.
                requirement.GiveErrorIfFailToMeetPreferredRate = false;
            }

            if (this.Source != null)
            {
                requirement.Key = this.Source;
            }

            return requirement;
        }

        protected override void UpdateSourceRequirement(ChannelRequirement requirement)
        {
            if (requirement == null)
            {
                throw new ArgumentNullException("requirement");
            }

            ChannelKey source = this.Source;
            // The same source key goes into both the channel requirement and the hidden bit field
            // requirement, so they always refer to the same channel.
            requirement.Key = source;
            this.SourceBitFieldEntryRequirement.Key = source;
            this.UpdateBitFieldRequirement();
        }

        private void UpdateBitFieldRequirement()
        {
            BitFieldEntryRequirement requirement = this.SourceBitFieldEntryRequirement;
            // This does nothing if the hidden requirement has not been set yet.
            if (requirement != null)
            {
                requirement.BitFieldEntry = this.BitFieldEntry;
                requirement.BitField = this.BitField;
            }
        }

        private BitFieldEntryRequirement SourceBitFieldEntryRequirement
        {
            get { return s_bitFieldEntryRequirement.GetValue(this); }
        }
    }
}
