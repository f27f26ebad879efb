using System.Collections.Generic;
using System.Collections.ObjectModel;
using DordaVio;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Tags
{
    /// <summary>
    /// Filter mode for tags.
    /// </summary>
    public enum TagsFilterMode
    {
        /// <summary>
        /// Setups must have one of the selected tags.
        /// </summary>
        Or,

        /// <summary>
        /// Setups must have all of the selected tags.
        /// </summary>
        And
    }

    /// <summary>
    /// Exposes a view model that displays the tags as well as the filter criteria.
    /// </summary>
    public interface ITagsFilterViewModel
    {
        /// <summary>
        /// The tags in the filter.
        /// </summary>
        ObservableCollection<TagsFilterItemViewModel> Tags { get; }

        /// <summary>
        /// Filters tags by name.
        /// </summary>
        NameFilter TagNameFilter { get; }

        /// <summary>
        /// Textual description of tag filter.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Textual description of extra tags in setups.
        /// </summary>
        string ExtraTagsDescription { get; }

        /// <summary>
        /// The filter mode to use.
        /// </summary>
        TagsFilterMode Mode { get; }

        /// <summary>
        /// Determines whether the tags list is visible.
        /// </summary>
        bool IsEditorOpen { get; set; }

        /// <summary>
        /// Select the tag.
        /// </summary>
        IParameterCommand<TagsFilterItemViewModel> TagSelectedCommand { get; }

        /// <summary>
        /// Clear the tags filter.
        /// </summary>
        IParameterlessCommand ClearFilterCommand { get; }
            
        /// <summary>
        /// Sets the tags to select from.
        /// This clears any previous tags added.
        /// </summary>
        void PopulateTags(IEnumerable<string> tags);
    }
}
