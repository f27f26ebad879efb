namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Metadata;
    using System;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Defines a class that offers a root to various renderers.
    /// </summary>
    public sealed class SetupRenderer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetupRenderer"/> class.
        /// </summary>
        /// <param name="setup">
        /// The setup.
        /// </param>
        internal SetupRenderer(ISetup setup)
        {
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            // The report format version is kept apart from the application version; ToString(2)
            // gives "major.minor", for example "1.0".
            Version = s_reportVersion.ToString(2);

            Setup = setup.Name;

            Version version = MetadataContext.Current.Key.AssemblyVersion;
            // Metadata joins the device display name with the full four-part version of the
            // running application, not with the setup's own version.
            Metadata = setup.DeviceDisplayName + " " + VersionInfoHelper.FormatFullVersionNumber(version.Major, version.Minor, version.Build, version.Revision);
            
            // A variant without a version is shown by name alone, so the string never ends in a
            // trailing space.
            if (setup.VariantVersion != null)
            {
                Variant = setup.VariantName + " " + setup.VariantVersion.ToString(2);
            }
            else
            {
                Variant = setup.VariantName;
            }

            // The timestamp is in UTC; TimeZone and UtcOffsetInHours let a reader of the report
            // turn it back into local time.
            Timestamp = DateTime.UtcNow;

            System.TimeZoneInfo timeZone = System.TimeZoneInfo.Local;
            // The daylight name is used whenever the zone defines one, even outside daylight
            // saving time; only zones with an empty daylight name fall back to the standard name.
            TimeZone = (string.IsNullOrEmpty(timeZone.DaylightName)) ? timeZone.StandardName : timeZone.DaylightName;
            // The offset is taken at the moment of the timestamp, so it includes daylight saving
            // when that applies, for example 2.0 rather than 1.0 in a summer time zone.
            UtcOffsetInHours = timeZone.GetUtcOffset(Timestamp).TotalHours;
            
            // The collection starts empty; renderers are added to it after construction.
            Nodes = new Collection<Renderer>();

            IsLocked = setup.IsLocked;
            IsLockable = setup.HasProtectionCode;
        }

        /// <summary>
        /// The report version.
        /// </summary>
        private static readonly Version s_reportVersion = new Version(1, 0);

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public string Version { get; private set; }

        /// <summary>
        /// Gets the setup.
        /// </summary>
        /// <value>
        /// The setup.
        /// </value>
        public string Setup { get; private set; }

        /// <summary>
        /// Gets the meta data.
        /// </summary>
        /// <value>
        /// The meta data.
        /// </value>
        public string Metadata { get; private set; }

        /// <summary>
        /// Gets the setup variant.
        /// </summary>
        /// <value>
        /// The setup variant.
        /// </value>
        public string Variant { get; private set; }

        /// <summary>
        /// Gets the time stamp.
        /// </summary>
        /// <value>
        /// The time stamp.
        /// </value>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// Gets the time zone.
        /// </summary>
        /// <value>
        /// The time zone.
        /// </value>
        public string TimeZone { get; private set; }

        /// <summary>
        /// Gets the UTC offset in hours.
        /// </summary>
        /// <value>
        /// The UTC offset in hours.
        /// </value>
        public double UtcOffsetInHours { get; private set; }

        /// <summary>
        /// Gets the nodes.
        /// </summary>
        /// <value>
        /// The nodes.
        /// </value>
        public Collection<Renderer> Nodes { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is locked.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is locked; otherwise, <c>false</c>.
        /// </value>
        public bool IsLocked { get; private set;  }

        /// <summary>
        /// Gets a value indicating whether this instance is lockable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is lockable; otherwise, <c>false</c>.
        /// </value>
        public bool IsLockable { get; private set; }
    }
}
