namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using System.IO;

    /// <summary>
    /// An <see cref="Guid"/> for uniquely identifying a <see cref="Alarm"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class AlarmKey : ResourceKey
    {
        #region Construction and Finalization

        /// <summary>
        /// Initializes static members of the AlarmKey class.
        /// </summary>
        static AlarmKey()
        {
            // Register the resource type display name once only.
            ResourceKey.RegisterTypeDisplayName(typeof(AlarmKey), AlarmsResources.AlarmTypeName);
        }

        /// <summary>
        /// Initializes a new <see cref="AlarmKey"/> instance.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        public AlarmKey(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Initializes a new <see cref="AlarmKey"/> instance.
        /// </summary>
        /// <param name="reader">
        /// A binary reader containing the key data.
        /// </param>
        public AlarmKey(BinaryReader reader)
            : base(reader)
        {
        }

        #endregion
    }
}
