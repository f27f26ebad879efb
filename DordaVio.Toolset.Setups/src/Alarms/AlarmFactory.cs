namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using DordaVio.Toolset.Libraries;

    /// <summary>
    /// Factory for <see cref="Alarm"/> instances.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class cannot be inherited.
    /// </para>
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal sealed class AlarmFactory : AlarmFactory<Alarm>
    {
        #region Fields

        /// <summary>
        /// The one and only factory type.
        /// </summary>
        private static readonly Guid s_alarmType = new Guid("{7ACC4103-3114-42de-8731-1E733CE8CA57}");

        #endregion
        #region Construction and Finalization

        /// <summary>
        /// Prevents a default instance of the AlarmFactory class from being created.
        /// </summary>
        private AlarmFactory()
        {
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Registers a factory to create <see cref="Alarm"/>s with the <see cref="SetupElementFactory{TSetupElement}"/>.
        /// </summary>
        public static void Register()
        {
            // Alarms are registered under this fixed identifier. Changing it would leave
            // identifiers already handed out by GetElementTypeIdentifier unmatched by any
            // registered factory.
            SetupElementFactory<Alarm>.Register(s_alarmType, new AlarmFactory());
        }

        #endregion
        #region Protected Methods

        /// <summary>
        /// Registers the category.
        /// </summary>
        protected override void RegisterLibraryCategory()
        {
            // The library category is registered with a display name and an image loaded from this
            // assembly's resources. The image path must match an embedded resource.
            LibraryCategories.RegisterCategory(
                Alarm.LibraryCategory,
                AlarmsResources.AlarmLibraryCategory,
                MetadataSpecificApp.LoadImage(typeof(AlarmFactory).Assembly, "Alarms/Images/Alarm.png"));
        }

        /// <summary>
        /// Creates an <see cref="Alarm"/> instance.
        /// </summary>
        /// <returns>
        /// The new <see cref="Alarm"/>.
        /// </returns>
        protected override Alarm Create()
        {
            // Every alarm starts with the name "Alarm". Add replaces it with the caller's name.
            return new Alarm("Alarm");
        }

        #endregion
        #region Protected Properties

        /// <summary>
        /// Gets the element name.
        /// </summary>
        /// <value>
        /// The element name.
        /// </value>
        protected override string Name
        {
            get
            {
                // This is the text that GetDisplayNameForType returns for the alarm type
                // identifier.
                return AlarmsResources.AlarmTypeName;
            }
        }

        #endregion
    }
}
