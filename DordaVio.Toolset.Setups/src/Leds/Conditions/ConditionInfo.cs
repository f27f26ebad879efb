/*
 * LED conditions that refer to a resource by key and keep a hidden requirement object in step with
 * it; the non-generic base lets callers refresh requirements without knowing the key type. Setting
 * Source fires the change callback, which updates the requirement and the channel and revalidates
 * the setup. The requirement gets the key only when the owning LED configuration is required on
 * the system, and otherwise gets null. Validation reports a missing source as an error under the
 * same condition.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups.Leds.Conditions
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class ConditionInfo : SetupElement
    {
        internal abstract void UpdateRequirements();

        internal virtual void UpdateChannel() { }
    }

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class ConditionInfo<TResourceKey, TResourceRequirement> : ConditionInfo
        where TResourceKey : ResourceKey
        where TResourceRequirement : ResourceRequirement
    {
        /// <summary>
        /// Deserialize accepts any version up to 2, and Upgrade reads data as version 1 without
        /// reading a version number.
        /// </summary>
        const Int32 s_currentVersion = 2;

        static readonly SmartProperty<TResourceKey, ConditionInfo<TResourceKey, TResourceRequirement>> s_source;
        static SmartProperty<TResourceRequirement, ConditionInfo<TResourceKey, TResourceRequirement>> s_sourceRequirement;

        /// <summary>
        /// Filled on the first read of Configuration by walking the parent chain, then reused.
        /// </summary>
        LedConfiguration m_configuration;

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        internal ConditionInfo()
        {
            // The abstract factory is called from this constructor, so overrides run before any
            // derived constructor body and cannot rely on fields that body sets.
            var sourceRequirement = ProvideSourceRequirement();
            s_sourceRequirement.SetValue(this, sourceRequirement);
        }

        protected internal void Upgrade(BinaryReader reader)
        {
            // Skips reading a version number from the stream and treats the data as version 1.
            Deserialize(reader, 1);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            var persistedVersion = reader.ReadInt32();
            Deserialize(reader, persistedVersion);
        }

        void Deserialize(BinaryReader reader, Int32 persistedVersion)
        {
            // After the version check, the layout read is the same for every version: base data,
            // then the source key.
            if (persistedVersion > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);
            s_source.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);

            base.Serialize(writer);
            s_source.Write(this, writer);
        }

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static ConditionInfo()
        {
            // Source's change callback runs OnSourceChanged, which refreshes requirements and then
            // raises SourceChanged.
            s_source = CreateProperty<TResourceKey, ConditionInfo<TResourceKey, TResourceRequirement>>(condition => condition.Source, new ResourceKeyData<ConditionInfo<TResourceKey, TResourceRequirement>, TResourceKey>((condition, source) => condition.OnSourceChanged(EventArgs.Empty)));
            s_sourceRequirement = CreateHiddenProperty<TResourceRequirement, ConditionInfo<TResourceKey, TResourceRequirement>>(new SmartPropertyData<ConditionInfo<TResourceKey, TResourceRequirement>, TResourceRequirement>());

            // Errors from the source requirement are reported on Source.
            s_source.LinkErrorsFrom(s_sourceRequirement);
        }

        public TResourceKey Source
        {
            get { return s_source.GetValue(this); }
            set
            {
                if (LockedByParent)
                    throw new NotEditableException();

                if (!ResourceKeyComparer<TResourceKey>.Default.Equals(s_source.GetValue(this), value))
                {
                    using (GetUndoToken(ConditionsResources.SetSourceUndoToken))
                    {
                        // The value is stored before OnSourceChanging and UpdateChannel run, so
                        // overrides already see the new Source.
                        s_source.SetValue(this, value);
                        OnSourceChanging();
                        UpdateChannel();
                    }
                }
            }
        }

        protected virtual void OnSourceChanging()
        {
        }

        public event EventHandler SourceChanged;

        void OnSourceChanged(EventArgs e)
        {
            // Requirements are refreshed before subscribers are notified, so handlers see the
            // updated requirement and a revalidated setup.
            UpdateRequirements();
            SourceChanged?.Invoke(this, e);
        }

        internal override void UpdateRequirements()
        {
            // These steps are skipped until the element is initialized; OnInitialized then
            // performs the requirement and channel updates itself.
            if (HasBeenInitialized)
            {
                UpdateSourceRequirement();
                UpdateChannel();

                Setup.Revalidate(this);
            }
        }

        protected void UpdateSourceRequirement()
        {
            var requirement = s_sourceRequirement.GetValue(this);
            // When the configuration is not required on the system, the key passed on is null (the
            // default for a reference key type), so the requirement stops pointing at the source.
            var referencedResourceKey = Configuration.IsRequiredOnSystem ? Source : default(TResourceKey);
            UpdateSourceRequirement(requirement, referencedResourceKey);
        }

        protected abstract void UpdateSourceRequirement(TResourceRequirement requirement, TResourceKey key);
        protected abstract TResourceRequirement ProvideSourceRequirement();

        protected TResourceRequirement SourceRequirement
        {
            get { return s_sourceRequirement.GetValue(this); }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected static void LinkErrorsFromSource(SmartProperty to)
        {
            // Lets derived types show the source requirement's errors on other properties as well.
            to.LinkErrorsFrom(s_sourceRequirement);
        }

        internal LedConfiguration Configuration
        {
            get
            {
                // Parent must be a LedCondition whose Parent is a LedPattern; any other type makes
                // the cast throw InvalidCastException. Once found, the configuration is not looked
                // up again.
                if (m_configuration is null)
                {
                    var condition = (LedCondition)Parent;
                    var pattern = (LedPattern)condition.Parent;
                    m_configuration = pattern.Configuration;
                }

                return m_configuration;
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Brings the requirement and the channel in line with Source now that initialization
            // is done, because UpdateRequirements skips these steps before then.
            UpdateSourceRequirement();
            UpdateChannel();
        }

        protected override void OnValidate()
        {
            // The earlier missing-source error is cleared first, so it does not remain after a
            // source has been chosen.
            ClearErrorsForProperty(s_source);
            base.OnValidate();

            var configuration = Configuration;

            // An error is added only when the element is in use, the configuration exists and is
            // required on the system, and no source is set; a null configuration makes the
            // null-conditional test false.
            if (InUse && (configuration?.IsRequiredOnSystem == true) && Source is null)
            {
                var message = string.Format(
                    CultureInfo.CurrentCulture,
                    Resources.NoResourceReferencedError,
                    ResourceKey.GetTypeDisplayName(typeof(TResourceKey)));

                AddErrorForProperty(s_source, new ValidationResult(this, message, ValidationSeverity.Error));
            }
        }
    }
}
