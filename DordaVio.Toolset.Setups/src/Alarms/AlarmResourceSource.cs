namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using System.IO;

    /// <summary>
    /// Represents an alarm coming from another Setup.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class AlarmResourceSource : ResourceSource<AlarmKey, AlarmRequirement>
    {
        /// <summary>
        /// The current version.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmResourceSource" /> class.
        /// </summary>
        public AlarmResourceSource()
        {
        }

        #region SetupElement Overrides

        /// <summary>
        /// Clones the ResourceSource instance.
        /// </summary>
        /// <returns>The new clone.</returns>
        public override ResourceSource Clone()
        {
            // The clone gets a fresh AlarmKey built from the name, so changing the clone's source
            // does not touch this instance's key object.
            AlarmResourceSource newObject = new AlarmResourceSource();
            // With no source, the clone is left without one too.
            if (Source != null)
            {
                newObject.Source = new AlarmKey(Source.Name);
            }

            return newObject;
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

            // Read first, in the same order Serialize writes it, before the base fields.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                // Streams from a newer format version are rejected.
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
        }

        /// <summary>
        /// Serializes the current element.
        /// </summary>
        /// <param name="writer">The <see cref="BinaryWriter" />.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="writer" /> is null.</exception>
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // The version must precede the base data to stay readable by Deserialize.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        #endregion SetupElement Overrides

        #region ResourceSource<AlarmKey, AlarmRequirement> Overrides

        /// <summary>
        /// Provides a source requirement for this resource source.
        /// </summary>
        /// <returns>A source requirement.</returns>
        protected override AlarmRequirement ProvideSourceRequirement()
        {
            // The requirement demands a non-null key that is not resolved by the parent setup,
            // since the alarm comes from another setup; it starts with the current source as its
            // key.
            return new AlarmRequirement(
                KeyValidation.ErrorWhenNoKey,
                FixedRequirements.None) { Key = Source };
        }

        /// <summary>
        /// Updates the source requirement based on the selected source.
        /// </summary>
        /// <param name="requirement">Current source requirement.</param>
        /// <exception cref="ArgumentNullException"><paramref name="requirement" /> is <c>null</c>.</exception>
        protected override void UpdateSourceRequirement(AlarmRequirement requirement)
        {
            if (requirement == null)
            {
                throw new ArgumentNullException("requirement");
            }

            // Keeps the requirement's key in step whenever the selected source changes.
            requirement.Key = Source;
        }

        #endregion ResourceSource<AlarmKey, AlarmRequirement> Overrides
    }
}
