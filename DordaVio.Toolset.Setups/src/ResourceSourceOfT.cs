using System;
using System.IO;
using System.Linq.Expressions;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a source of a resource of a specific type.
    /// </summary>
    /// <typeparam name="TKey">The type of the resource to be provided.</typeparam>
    /// <typeparam name="TResourceRequirement">The <see cref="ResourceRequirement"/> type.</typeparam>
    public abstract class ResourceSource<TKey, TResourceRequirement> : ResourceSource
        where TKey : ResourceKey
        where TResourceRequirement : ResourceRequirement
    {
        #region Constructors
        /// <summary>
        /// The static constructor runs once per closed generic type, so each
        /// TKey/TResourceRequirement pair gets its own pair of properties.
        /// </summary>
        static ResourceSource()
        {
            s_source = CreateProperty(operationSource => operationSource.Source, new ResourceKeyData<ResourceSource<TKey, TResourceRequirement>, TKey>((operationSource, source) => operationSource.OnSourceChanged()));
            s_sourceRequirement = CreateHiddenProperty(new SmartPropertyData<ResourceSource<TKey, TResourceRequirement>, TResourceRequirement>());
            // Errors raised on the hidden requirement are surfaced on the visible source property,
            // so validation shows against Source.
            s_source.LinkErrorsFrom(s_sourceRequirement);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceSource{TKey,TResourceRequirement}"/> class with the default source requirement.
        /// </summary>
        protected ResourceSource()
        {
            // A virtual call from the base constructor runs the derived override before the
            // derived constructor body, so the override must not rely on derived fields set there.
            var requirement = ProvideSourceRequirement();
            s_sourceRequirement.SetValue(this, requirement);
        }
        #endregion
        #region Methods
        /// <summary>
        /// Provides the default source requirement.
        /// </summary>
        protected abstract TResourceRequirement ProvideSourceRequirement();

        /// <summary>
        /// Updates the source requirement.
        /// </summary>
        /// <param name="requirement">The requirement to update.</param>
        protected abstract void UpdateSourceRequirement(TResourceRequirement requirement);

        /// <summary>
        /// Deserializes the operation source with the specified reader.
        /// </summary>
        /// <param name="reader">The reader from which the instance should be deserialized.</param>
        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            // Only persistence versions up to s_currentVersion are readable; a stream written by a
            // newer format is rejected rather than misread.
            if (reader.ReadInt32() > s_currentVersion)
                throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceToolsetVersionTooNew);
            // The read order must mirror Serialize: version, base data, then source.
            base.Deserialize(reader);
            s_source.Read(this, reader);
            // Reading the source may not go through the setter, so the requirement is brought into
            // line with the loaded source here.
            UpdateSourceRequirement(SourceRequirement);
        }

        /// <summary>
        /// Serializes the operation source with the specified writer.
        /// </summary>
        /// <param name="writer">The writer to which the instance should be serialized.</param>
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            // The version is written first because Deserialize reads it before anything else.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_source.Write(this, writer);
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets the type of the resource which this instance represents.
        /// </summary>
        public override Type ResourceType => typeof(TKey);

        /// <summary>
        /// Gets or sets the source of data.
        /// </summary>
        public TKey Source
        {
            get { return s_source.GetValue(this); }
            set
            {
                // A source owned by a locked parent cannot be changed, even by derived classes.
                if (LockedByParent)
                    throw new NotEditableException();

                s_source.SetValue(this, value);
            }
        }

        /// <summary>
        /// Called when the source has changed.
        /// </summary>
        protected override void OnSourceChanged()
        {
            base.OnSourceChanged();
            // Runs after the base handling so the requirement reflects the new source value.
            UpdateSourceRequirement(SourceRequirement);
        }

        /// <summary>
        /// Gets the requirement which represents the source.
        /// </summary>
        protected TResourceRequirement SourceRequirement
        {
            get { return s_sourceRequirement.GetValue(this); }
            set { s_sourceRequirement.SetValue(this, value); }
        }

        #endregion

        #region Variables
        private static readonly SmartProperty<TKey, ResourceSource<TKey, TResourceRequirement>> s_source;
        private static SmartProperty<TResourceRequirement, ResourceSource<TKey, TResourceRequirement>> s_sourceRequirement;
        /// <summary>
        /// Bump this when the serialized layout changes; Deserialize rejects any newer version.
        /// </summary>
        const int s_currentVersion = 1;
        #endregion

        /// <summary>
        /// Gets the source property.
        /// </summary>
        protected static SmartProperty<TKey, ResourceSource<TKey, TResourceRequirement>> SourceProperty => s_source;

        /// <summary>
        /// Gets the source requirement property, which may be used for binding.
        /// </summary>
        protected static SmartProperty<TResourceRequirement, ResourceSource<TKey, TResourceRequirement>> SourceRequirementProperty => s_sourceRequirement;

        /// <summary>
        /// Initializes the source requirement.
        /// </summary>
        protected void InitializeRequirement()
        {
            // Replaces the current requirement with a fresh default, discarding any update applied
            // by UpdateSourceRequirement.
            s_sourceRequirement.SetValue(this, ProvideSourceRequirement());
        }
    }
}
