using System;
using System.ComponentModel;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Tags
{
    /// <summary>
    /// Describes a tag in the <see cref="TagsFilterViewModel"/>.
    /// </summary>
    public sealed class TagsFilterItemViewModel : NotifyPropertyChangedBase
    {

        #region Constants.

        /// <summary>
        /// <see cref="PropertyChangedEventArgs"/> for the IsSelected property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isSelectedPropertyChanged = new PropertyChangedEventArgs("IsSelected");

        #endregion



        #region Fields.

        /// <summary>
        /// Selection state only. TagsFilterViewModel copies it into the filter when the
        /// tag-selected command runs.
        /// </summary>
        private bool m_isSelected;

        #endregion Fields.



        #region Initialization.

        /// <summary>
        /// Construct the view model and associate it with the given tag.
        /// </summary>
        /// <param name="tag">The tag that this view model defines.</param>
        public TagsFilterItemViewModel(string tag)
        {
            // An empty tag is accepted here, unlike TagViewModel, which rejects empty or
            // whitespace tags.
            Tag = tag ?? throw new ArgumentNullException("tag");
        }

        #endregion Initialization.



        #region Properties.

        /// <summary>
        /// The tag of this tag filter item.
        /// </summary>
        public string Tag { get; }

        /// <summary>
        /// Whether this filter item is selected as a filter criteria.
        /// </summary>
        public bool IsSelected
        {
            get => m_isSelected;
            set => Set(s_isSelectedPropertyChanged, ref m_isSelected, value);
        }

        #endregion Properties.
    }
}
