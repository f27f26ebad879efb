namespace DordaVio.Toolset.Setups.Sensors {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using DordaVio.Toolset.Setups.Channels;

    /// <summary>
    ///   A set of rules that defines the requirements for defining a sensor channel for a procedure.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class SensorChannelRequirement : ResourceRequirement<SensorChannel> {
        /// <summary>The current persistence version, stored when serialized and read when de-serialized.</summary>
        const int s_currentVersion = 1;

        /// <summary>
        ///   Initializes a new instance of the <see cref="SensorChannelRequirement" /> class.
        /// </summary>
        /// <param name="validation">The validation method used when validating this requirement.</param>
        /// <param name="fixedRequirements">Whether the properties of this rule are fixed.</param>
        public SensorChannelRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements) {}

        /// <summary>
        ///   Reads this rule from a binary stream.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="reader" /> is <see langword="null" />.</exception>
        /// <exception cref="IOException">Thrown when the version being read is higher then the current version.</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Deserialize(BinaryReader reader) {
            // The version is written ahead of the base data, so it must be read first; a stream
            // from a newer format is rejected before any base field is consumed.
            int version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }

            // Base data follows the version number; reading it in any other order would misalign
            // the stream against Serialize.
            base.Deserialize(reader);
        }

        /// <summary>
        ///   Writes this rule to a binary stream.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="writer" /> is <see langword="null" />.</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override void Serialize(BinaryWriter writer) {
            // Written before the base data so Deserialize can check the version prior to reading
            // anything else; the order must match Deserialize.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        /// <summary>
        ///   Gets or sets the key of the channel.
        /// </summary>
        /// <value>The key of the channel.</value>
        public ChannelKey Key {
            // Yields null when the stored resource key is not a ChannelKey, rather than throwing.
            get { return ResourceKey as ChannelKey; }

            set { ResourceKey = value; }
        }

        /// <summary>
        /// Gets the error message if the resource is not the correct type.
        /// </summary>
        /// <param name="resource">The resource to check.</param>
        /// <returns>
        /// An error message stating that the <paramref name="resource"/> is not one of the correct types.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource) {
            // Formatted with the current culture because the text is shown to the user.
            return string.Format(CultureInfo.CurrentCulture, SensorResources.ResourceIsNotASensorChannel,
                resource.Name);
        }

        /// <summary>
        ///   Gets the name of the type of the key of this requirement.
        /// </summary>
        /// <returns>The name of the resource type.</returns>
        protected override string GetResourceTypeDisplayName() {
            return ResourceKey.GetTypeDisplayName(typeof (ChannelKey));
        }
    }
}
