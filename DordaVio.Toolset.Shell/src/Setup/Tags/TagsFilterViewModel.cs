using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Tags
{

    /// <summary>
    /// The view model class for defining a Tags Filter.
    /// </summary>
    public sealed class TagsFilterViewModel : DisposableNotifyPropertyChangedBase, ITagsFilterViewModel
    {

        #region Constants.

        /// <summary>
        /// Default description for the Tags.
        /// </summary>
        private const string s_defaultDescription = "Tags";

        /// <summary>
        /// The <see cref="PropertyChangedEventArgs"/> for the Description property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_descriptionPropertyChanged = new PropertyChangedEventArgs("Description");

        /// <summary>
        /// The <see cref="PropertyChangedEventArgs"/> for the Mode property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_modePropertyChanged = new PropertyChangedEventArgs("Mode");

        /// <summary>
        /// The <see cref="PropertyChangedEventArgs"/> for the IsEditorOpen property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isEditorOpenPropertyChanged = new PropertyChangedEventArgs("IsEditorOpen");

        /// <summary>
        /// The <see cref="PropertyChangedEventArgs"/> for the ExtraTagsDescription property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_extraTagsDescritpionPropertyChanged = new PropertyChangedEventArgs("ExtraTagsDescription");

        #endregion



        #region Fields.

        /// <summary>
        /// The <see cref="TagsFilter"/> model that holds the current filter state.
        /// </summary>
        private readonly TagsFilter m_tagsFilter;

        /// <summary>
        /// The description for the tags, usually the first tag filter value.
        /// </summary>
        private string m_description;

        /// <summary>
        /// A description for extra tags, (+5) for example means 5 more tags are matched by the filter.
        /// </summary>
        private string m_extraTagsDescription;

        /// <summary>
        /// Tags editor open/close property.
        /// </summary>
        private bool m_isEditorOpen;

        /// <summary>
        /// The CollectionView that wraps the collection of all possible tags.  It allows us to filter via the name textbox.
        /// </summary>
        private ICollectionView m_collectionView;

        #endregion Fields.



        #region Constructors.

        /// <summary>
        /// Construct the view model.
        /// </summary>
        /// <param name="tagsFilter">The <see cref="TagsFilter"/> used as the source.</param>
        public TagsFilterViewModel(TagsFilter tagsFilter)
        {
            m_tagsFilter = tagsFilter ?? throw new ArgumentNullException("tagsFilter");
            TagNameFilter = new NameFilter();
            Tags = new ObservableCollection<TagsFilterItemViewModel>();
            TagSelectedCommand = new ParameterCommand<TagsFilterItemViewModel>(OnTagSelected);
            ClearFilterCommand = new ParameterlessCommand(OnClearFilter);
            m_description = s_defaultDescription;
            // The default view is shared with any control bound to Tags, so this filter also
            // applies to the drop-down list.
            m_collectionView = CollectionViewSource.GetDefaultView(Tags);
            m_collectionView.Filter = DoesItemPassFilter;

            // Detached in Dispose. Without that, the NameFilter would keep this view model alive.
            TagNameFilter.FilterChanged += TagNameFilter_FilterChanged;
            UpdateDescription();
        }

        #endregion Constructors.



        #region Dispose.

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                TagNameFilter.FilterChanged -= TagNameFilter_FilterChanged;
            }
        }

        #endregion Dispose.



        #region Properties.

        public string Description
        {
            get => m_description;
            private set => Set(s_descriptionPropertyChanged, ref m_description, value);
        }

        public string ExtraTagsDescription
        {
            get => m_extraTagsDescription;
            private set => Set(s_extraTagsDescritpionPropertyChanged, ref m_extraTagsDescription, value);
        }

        public NameFilter TagNameFilter { get; }

        public ObservableCollection<TagsFilterItemViewModel> Tags { get; }

        public IParameterCommand<TagsFilterItemViewModel> TagSelectedCommand { get; }

        public TagsFilterMode Mode
        {
            get => m_tagsFilter.Mode;
            set
            {
                if (m_tagsFilter.Mode != value)
                {
                    m_tagsFilter.Mode = value;
                    OnPropertyChanged(s_modePropertyChanged);
                }
            }
        }

        public bool IsEditorOpen
        {
            get => m_isEditorOpen;
            set => Set(s_isEditorOpenPropertyChanged, ref m_isEditorOpen, value);
        }

        public IParameterlessCommand ClearFilterCommand { get; }

        #endregion Properties.



        #region Methods.

        /// <summary>
        /// Rebuilds the tag list and marks tags that are already in the filter as selected. Filter
        /// entries for tags no longer offered are dropped.
        /// </summary>
        public void PopulateTags(System.Collections.Generic.IEnumerable<string> tags)
        {
            Tags.Clear();
            var selectedTags = m_tagsFilter.Filter.ToList();

            Tags.AddRange(tags.Select(tag => new TagsFilterItemViewModel(tag) { IsSelected = selectedTags.Contains(tag) }));

            // Any tags that are not in the list of enabled tags are removed from the filter
            var removeList = selectedTags.Where(tag => !tags.Contains(tag)).ToList();
            if (removeList.Any())
            {
                foreach (var t in removeList)
                {
                    selectedTags.Remove(t);
                }
                // The model is written only when something was removed, so the model's order is
                // kept otherwise.
                m_tagsFilter.Filter = selectedTags;
            }

            UpdateDescription();
        }

        private void UpdateDescription()
        {
            var filterCount = m_tagsFilter.Filter.Count();
            // For example, a filter of "A", "B" and "C" gives the description "A" and the extra
            // text "(+2)".
            Description = filterCount > 0 ? m_tagsFilter.Filter.First() : s_defaultDescription;
            ExtraTagsDescription = filterCount > 1 ? String.Format("(+{0})", filterCount - 1) : string.Empty;
        }

        private void OnTagSelected(TagsFilterItemViewModel item)
        {
            var filterList = m_tagsFilter.Filter.ToList();
            // The item's IsSelected is already updated by the binding when this runs. The Contains
            // checks stop a tag being added twice or removed when it is absent.
            if (item.IsSelected && !filterList.Contains(item.Tag))
            {
                filterList.Add(item.Tag);
            }
            else if (filterList.Contains(item.Tag))
            {
                filterList.Remove(item.Tag);
            }
            // Natural ordering keeps the first tag, which is shown as the description, stable. For
            // example, "Tag2" sorts before "Tag10".
            m_tagsFilter.Filter = filterList.OrderBy(tag => tag, NaturalStringComparer.Instance);
            UpdateDescription();
        }

        private void OnClearFilter()
        {
            // Clearing the text refreshes the view through FilterChanged before the selections are
            // reset.
            TagNameFilter.Filter = string.Empty;
            foreach (var tag in Tags)
            {
                tag.IsSelected = false;
            }

            m_tagsFilter.Filter = Enumerable.Empty<string>();
            UpdateDescription();
        }

        private void TagNameFilter_FilterChanged(object sender, System.EventArgs e)
        {
            m_collectionView.Refresh();   // Signals the collection view to refresh and re-filter.
        }

        /// <summary>
        /// Determine if a TagsFilterItemViewModel object should pass the filter test
        /// </summary>
        /// <param name="obj">A TagsFilterItemViewModel object</param>
        /// <returns>True if the TagsFilterItemViewModel object passes, false otherwise</returns>
        private bool DoesItemPassFilter(object obj)
        {
            var passes = true;
            var metadata = obj as TagsFilterItemViewModel;
            // Objects that are not tag items always pass.
            if (metadata != null)
            {
                passes = TagNameFilter.IsMatch(metadata.Tag);
            }
            return passes;
        }

        #endregion
    }
}
