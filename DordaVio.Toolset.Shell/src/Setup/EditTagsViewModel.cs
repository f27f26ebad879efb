namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;
    using System.Windows.Media;
    using DordaVio.Toolset.Shell.Setup.Tags;
    using DordaVio.Toolset.ViewModels;

    public sealed class EditTagsViewModel : DisposableNotifyPropertyChangedBase, IDataErrorInfo
    {
        /// <summary>
        /// Fixed palette handed to the view through DefaultColors.
        /// </summary>
        private static readonly Color[] s_defaultColors =
        {
            Colors.SandyBrown,
            Colors.Olive,
            Colors.LightSeaGreen,
            Colors.Peru,
            Colors.YellowGreen,
            Colors.DarkSeaGreen,
            Colors.MediumAquamarine,
            Colors.RoyalBlue,
            Colors.Fuchsia,
            Colors.DarkKhaki,
            Colors.DodgerBlue,
            Colors.PowderBlue,
            Colors.OliveDrab,
            Colors.PaleVioletRed,
            Colors.Pink,
            Colors.Firebrick,
            Colors.LightSkyBlue,
            Colors.Plum,
            Colors.Sienna,
            Colors.Gray,
            Colors.CornflowerBlue
        };

        /// <summary>
        /// Maps each setup name to its working tag list; SetupTags reads it back when editing is
        /// done.
        /// </summary>
        private readonly IDictionary<string, List<string>> m_setupTags;
        private readonly List<string> m_tagValidationErrors;
        private readonly ICollectionView m_allTagsView;
        private readonly ITagColorCache m_tagColorCache;

        private string m_tagInputField;
        private TagViewModel m_selectedTag;

        public EditTagsViewModel(IDictionary<string, IEnumerable<string>> setupTags, IEnumerable<string> allExistingTags, ITagColorCache tagColorCache)
        {
            if (setupTags == null)
            {
                throw new ArgumentNullException(nameof(setupTags));
            }

            // An empty selection is rejected because every tag edit is applied across all the
            // setups.
            if (!setupTags.Any())
            {
                throw new InvalidOperationException("Attempting to edit tags with no setups selected.");
            }

            // Copies each sequence into a new List, so edits here do not write into the caller's
            // collections.
            m_setupTags = setupTags.ToDictionary(x => x.Key, x => x.Value.ToList());
            ExistingTags = allExistingTags ?? throw new ArgumentNullException(nameof(allExistingTags));
            m_tagColorCache = tagColorCache ?? throw new ArgumentNullException(nameof(tagColorCache));
            m_tagValidationErrors = new List<string>();

            SetupNames = setupTags.Keys;
            // Union of tags: a tag held by any selected setup appears once, even if other setups
            // lack it; Distinct uses the default case-sensitive comparison.
            AssignedSetupTags = new System.Collections.ObjectModel.ObservableCollection<TagViewModel>(
                m_setupTags
                .SelectMany(x => x.Value)
                .Distinct()
                .OrderBy(tag => tag, NaturalStringComparer.Instance)
                .Select(x => new TagViewModel(x, tagColorCache)));

            AssignTagToSetupCommand = new ParameterlessCommand(AssignTagToSetup);
            RemoveTagCommand = new ParameterCommand<TagViewModel>(RemoveTag);
            OkCommand = new ParameterlessCommand(OnOk);

            // The filter hides tags already assigned, so the view must be refreshed whenever
            // AssignedSetupTags changes, as AssignTagToSetup and RemoveTag do.
            m_allTagsView = CollectionViewSource.GetDefaultView(ExistingTags);
            m_allTagsView.Filter = new Predicate<object>(DoesTagPassFilter);
            // Runs once so both commands start in the right enabled state while the input is
            // empty.
            Validate();
        }

        #region overrides

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each TagViewModel is disposed before the collection is cleared.
                foreach (var tag in AssignedSetupTags)
                {
                    tag.Dispose();
                }

                AssignedSetupTags.Clear();
            }
        }

        #endregion overrides

        #region Public Properties

        public event EventHandler Closed;

        public IEnumerable<string> SetupNames { get; }

        public System.Collections.ObjectModel.ObservableCollection<TagViewModel> AssignedSetupTags { get; }

        public IEnumerable<string> ExistingTags { get; }

        public string TagInputField
        {
            get
            {
                return m_tagInputField;
            }
            set
            {
                // Each new value re-runs Validate, which updates command state and the error shown
                // for this field.
                if (m_tagInputField != value)
                {
                    m_tagInputField = value;
                    Validate();
                }
            }
        }

        public TagViewModel SelectedTag
        {
            get
            {
                return m_selectedTag;
            }
            set
            {
                if (m_selectedTag != value)
                {
                    m_selectedTag = value;
                    OnPropertyChanged(nameof(SelectedTag));
                }
            }
        }

        public IReadOnlyDictionary<string, IEnumerable<string>> SetupTags
        {
            get
            {
                // Builds a new dictionary on every read, a snapshot of the current lists.
                return m_setupTags.ToDictionary(x => x.Key, x => x.Value.AsEnumerable());
            }
        }

        public IEnumerable<Color> DefaultColors
        {
            get
            {
                return s_defaultColors;
            }
        }

        public ParameterlessCommand AssignTagToSetupCommand { get; }

        public ParameterCommand<TagViewModel> RemoveTagCommand { get; }

        public ParameterlessCommand OkCommand { get; }

        #endregion Public Properties

        #region IDataErrorInfo implementation

        public string Error
        {
            get
            {
                return string.Empty;
            }
        }

        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case nameof(TagInputField):
                        // Only TagInputField reports errors, and only the first one; null means
                        // valid.
                        return m_tagValidationErrors.FirstOrDefault();

                    default: return null;
                }
            }
        }

        #endregion IDataErrorInfo implementation

        #region Validation

        private void AssignTagToSetup()
        {
            // Trimmed, so "  red " is assigned as "red"; validation checks the same trimmed text.
            var newTag = m_tagInputField.Trim();
            AssignTagToSetup(newTag);
        }

        private void AssignTagToSetup(string newTag)
        {
            var tagViewModel = new TagViewModel(newTag, m_tagColorCache);
            // No duplicate check here; Validate already disables the command when the trimmed text
            // matches a tag on any setup, ignoring case.
            AssignedSetupTags.Add(tagViewModel);

            foreach (var setupTags in m_setupTags)
            {
                // Every selected setup receives the tag, including those that had no tags yet.
                setupTags.Value.Add(newTag);
            }

            SelectedTag = tagViewModel;
            // Clearing the input re-runs Validate, which disables the add command again.
            TagInputField = string.Empty;
            m_allTagsView.Refresh();
        }

        private void RemoveTag(TagViewModel tag)
        {
            // Only a tag that was in the list is removed from the setups and disposed; validation
            // and the filter refresh run either way, since a removal can make the current input
            // valid again.
            if (AssignedSetupTags.Remove(tag))
            {
                SelectedTag = null;

                foreach (var setupTags in m_setupTags)
                {
                    setupTags.Value.Remove(tag.Tag);
                }

                tag.Dispose();
            }
            Validate();
            m_allTagsView.Refresh();
        }

        private void Validate()
        {
            m_tagValidationErrors.Clear();

            // Blank input is not an error: add stays disabled for it while OK stays enabled.
            if (!string.IsNullOrWhiteSpace(m_tagInputField))
            {
                ValidateTagNotInUse();
            }

            // Example: typing "Red" while one setup already has "red" adds an error, so add and OK
            // are both disabled.
            AssignTagToSetupCommand.IsExecuteDisabled =
                string.IsNullOrWhiteSpace(m_tagInputField) ||
                m_tagValidationErrors.Any();

            OkCommand.IsExecuteDisabled =
                m_tagValidationErrors.Any();

            // Somehow the binding which raises these validation messages pass the validation check before the current value
            // is updated, so they are never shown so we manually raise the event here to force it to update correctly
            OnPropertyChanged(nameof(TagInputField));
        }

        private void ValidateTagNotInUse()
        {
            var tag = m_tagInputField.Trim();

            // Stops at the first setup that already has the tag, so the message names only that
            // setup.
            foreach (var setupName in m_setupTags)
            {
                if (IsTagInUse(tag, setupName.Value))
                {
                    m_tagValidationErrors.Add(string.Format(CultureInfo.InvariantCulture, SetupResources.EditTagsWindow_ValidationError, setupName.Key));
                    break;
                }
            }
        }

        private static bool IsTagInUse(string tag, IEnumerable<string> assignedTags)
        {
            return assignedTags.Any(existing => existing.Equals(tag, StringComparison.OrdinalIgnoreCase));
        }

        private void OnOk()
        {
            if (!string.IsNullOrWhiteSpace(m_tagInputField))
            {
                // Text still in the input box is assigned before closing, so the user does not
                // have to press add first.
                AssignTagToSetup();
            }

            foreach (var tag in AssignedSetupTags)
            {
                // In this class, colours are written to the cache only on OK.
                tag.SaveColorToCache();
            }

            Closed?.Invoke(this, EventArgs.Empty);
        }

        #endregion Validation

        private bool DoesTagPassFilter(object obj)
        {
            var passesFilter = false;

            if (obj is string tag)
            {
                // Exact, case-sensitive comparison, unlike the case-insensitive validation;
                // non-string items never pass.
                passesFilter = !AssignedSetupTags.Any(x => x.Tag == tag);
            }

            return passesFilter;
        }
    }
}
