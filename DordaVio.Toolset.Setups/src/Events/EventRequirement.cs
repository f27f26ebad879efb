using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// Represents a managed requirement on a <see cref="Event"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class EventRequirement : ResourceRequirement<Event>
    {
        #region Public Members

        /// <summary>
        /// The current version of the <see cref="EventRequirement"/> type.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventRequirement"/> class.
        /// </summary>
        public EventRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        {
            // Documented.
        }

        /// <summary>
        /// Gets or sets the <see cref="EventKey"/> to use to identify the <see cref="Event"/> for the requirement.
        /// </summary>
        public new EventKey Key
        {
            // This is null when the underlying resource key is not an EventKey.
            get { return ResourceKey as EventKey; }
            set { ResourceKey = value; }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version check comes before the base data, and data written by a newer version is
            // rejected with IOException.
            int persistenceVersion = reader.ReadInt32();
            if (persistenceVersion > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version must be written before the base data to match the read order in
            // Deserialize.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        #endregion

        #region Protected Members

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override String GetWrongResourceTypeErrorMessage(Resource resource)
        {
            // The message names the resource that is not an event, formatted with the current
            // culture.
            return String.Format(CultureInfo.CurrentCulture, EventsResources.ResourceIsNotAnEvent, resource.Name);
        }

        /// <summary>
        /// Gets the display name of the resource type.
        /// </summary>
        protected override String GetResourceTypeDisplayName()
        {
            // This uses the display name registered by the static constructor of EventKey.
            return ResourceKey.GetTypeDisplayName(typeof(EventKey));
        }

        #endregion
    }
}
