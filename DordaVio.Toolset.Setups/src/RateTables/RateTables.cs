using System;
using System.IO;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.RateTables
{
    /// <summary>
    /// Defines a key by which a <see cref="RateTable"/> can be identified.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class RateTableKey : ResourceKey
    {
        /// <summary>
        /// Runs once, before the first RateTableKey is created or a static member of it is used. It
        /// registers the name that GetResourceTypeDisplayName looks up by this type.
        /// </summary>
        static RateTableKey()
        {
            ResourceKey.RegisterTypeDisplayName(typeof(RateTableKey),
                RateTablesResources.RateTableTypeName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RateTableKey"/> class with a specified name.
        /// </summary>
        /// <param name="name">A <see cref="string"/> containing the name.</param>
        public RateTableKey(string name)
            : base(name)
        {
        }

        public RateTableKey(BinaryReader reader)
            : base(reader)
        {
        }
    }

    /// <summary>
    /// Defines whether or not a <see cref="RateTable"/> is required and which key(s) it is required to have.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class RateTableRequirement : ResourceRequirement<RateTable>
    {
        private const int s_currentVersion = 1;

        /// <summary>
        /// The usage restriction is always Fixed; only the validation and the fixed requirements
        /// vary.
        /// </summary>
        public RateTableRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        {
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version comes before the base data, matching Serialize. A stream with a newer
            // format version is rejected; older or equal versions are read.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(SetupElement.PersistenceVersionTooNew);

            base.Deserialize(reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Write order must mirror Deserialize: the version first, then the base class data.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        /// <summary>
        /// Gets or sets the <see cref="RateTableKey"/> for this <see cref="RateTableRequirement"/>.
        /// </summary>
        public RateTableKey Key
        {
            get
            {
                // Null when no key is set or when the key is of a different type.
                return ResourceKey as RateTableKey;
            }
            set
            {
                ResourceKey = value;
            }
        }

        /// <summary>
        /// Returns the error message to be shown when the <see cref="ResourceRequirement{T}.ResourceKey"/>
        /// does not resolve to a resource of the expected type.
        /// </summary>
        /// <param name="resource">
        /// A <see cref="Resource"/> that the <see cref="ResourceRequirement{T}.ResourceKey"/> resolved to.
        /// </param>
        /// <returns>An error message to display to the user.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource)
        {
            // The resource's name fills the {0} placeholder of the localized message.
            return string.Format(CultureInfo.CurrentCulture, RateTablesResources.ResourceIsNotARateTable, resource.Name);
        }

        /// <summary>
        /// Gets the display name of the type of resource that is handled by this <see cref="ResourceRequirement{T}"/>.
        /// </summary>
        protected override string GetResourceTypeDisplayName()
        {
            return ResourceKey.GetTypeDisplayName(typeof(RateTableKey));
        }
    }
}
