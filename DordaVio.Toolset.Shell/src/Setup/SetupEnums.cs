
namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Reasons why a navigation could not be carried out.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(NavigationResources))]
    public enum NavigationError
    {
        /// <summary>
        /// No item was selected, so there is nothing to navigate to.
        /// </summary>
        NothingSelected,
        /// <summary>
        /// The target element exists but is not in use.
        /// </summary>
        ElementNotInUse,
        /// <summary>
        /// An ancestor of the target is hidden, so the target cannot be shown.
        /// </summary>
        AncestorNodeIsHidden,
        /// <summary>
        /// No view models are registered to show the target.
        /// </summary>
        NoViewModelsRegistered,
        /// <summary>
        /// The target is protected.
        /// </summary>
        Protected
    }

    /// <summary>
    /// Types of setups in the repository. This matches the values in <see cref="SetupState"/>.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(SetupResources))]
    public enum SetupInRepositoryState
    {
        /// <summary>
        /// The summary says these values match SetupState, so keep both enums in step when adding
        /// or reordering members.
        /// </summary>
        Normal,
        Open,
        IOError,
        Corrupt,
        NotSupported,
        ReadOnly
    }

    /// <summary>
    /// Exposes all possible columns of the setup VIEW and their display names.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(SetupResources))]
    public enum SetupsDataGridColumn
    {
        /// <summary>
        /// Columns that can be shown in the setup list; their labels come from SetupResources.
        /// </summary>
        Favorites,
        Name,
        Version,
        ManufacturerVersion,
        State,
        Device,
        Metadata,
        Model,
        Project,
        Variant,
        Tags,
        LastModified
    }

    /// <summary>
    /// Types of groups that setups can be divided into.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(SetupResources))]
    public enum SetupGrouping
    {
        /// <summary>
        /// No grouping/filtering.
        /// </summary>
        None,
        /// <summary>
        /// Group setups by device, project, last modified week or tags.
        /// </summary>
        Device,
        Project,
        LastModified,
        Tags
    }

    /// <summary>
    /// Types setup groups used for non-done filtering.
    /// </summary>
    [EnumResourceManagerForLabels(typeof(SetupResources))]
    public enum StandardSetupGroup
    {
        /// <summary>
        /// Fixed groups for favorites and for setups with no project or no tags.
        /// </summary>
        Favorites,
        NoProject,
        NoTags
    }
}
