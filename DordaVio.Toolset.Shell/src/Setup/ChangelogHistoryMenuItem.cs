/*
 * Side menu item that shows a changelog's history, with user entries and manufacturer entries each
 * switchable on or off. SetChangelog puts a filter on the default collection view of the
 * changelog's History. Turning either Show flag on or off refreshes that view so the filter runs
 * again. The default view is shared by every binding to the same collection, so the filter is
 * removed when another changelog is set or the item is disposed.
 */
using System.ComponentModel;
using System.Windows.Data;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    internal sealed class ChangelogHistoryMenuItem : DisposableNotifyPropertyChangedBase, ISideMenuItemViewModel
    {
        #region Fields

        /// <summary>
        /// Bindable collection view data source.
        /// </summary>
        private ICollectionView m_collectionView;

        #endregion // Fields

        // The collection view has a direct dependancy to changelog entries.
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_collectionView != null)
                {
                    // Clearing Filter leaves the shared default view unfiltered for other bindings
                    // and drops its reference to this item's filter method.
                    m_collectionView.Filter = null;
                    m_collectionView = null;
                }
            }
        }

        #region ISideMenuItemViewModel Properties

        /// <summary>
        /// Side menu item name.
        /// </summary>
        public string Name => "Changelog";

        /// <summary>
        /// A value indicating whether or not the side menu item should be displayed.
        /// </summary>
        public bool Display => true;

        #endregion // ISideMenuItemViewModel Properties

        #region Properties

        private IChangelogViewModel m_changelog;
        public IChangelogViewModel Changelog
        {
            get { return m_changelog; }
            private set
            {
                if (m_changelog != value)
                {
                    m_changelog = value;
                    OnPropertyChanged(nameof(Changelog));
                }
            }
        }

        private bool m_showUserLogs = true;
        public bool ShowUserLogs
        {
            get
            {
                return this.m_showUserLogs;
            }
            set
            {
                if (m_showUserLogs != value)
                {
                    this.m_showUserLogs = value;
                    // Refresh makes the view run DoeEntryPassFilter again; without it, the visible
                    // entries would not follow the new value.
                    this.m_collectionView?.Refresh();
                    this.OnPropertyChanged(nameof(ShowUserLogs));
                }
            }
        }

        private bool m_showManufacturerLogs = true;
        public bool ShowManufacturerLogs
        {
            get
            {
                return this.m_showManufacturerLogs;
            }
            set
            {
                if (this.m_showManufacturerLogs != value)
                {
                    this.m_showManufacturerLogs = value;
                    this.m_collectionView?.Refresh();
                    this.OnPropertyChanged(nameof(ShowManufacturerLogs));
                }
            }
        }

        private bool m_showTitle = true;
        public bool ShowTitle
        {
            get
            {
                return this.m_showTitle;
            }
            set
            {
                if (m_showTitle != value)
                {
                    this.m_showTitle = value;
                    // Unlike the two filter flags, this flag does not refresh the view; it only
                    // notifies bindings.
                    OnPropertyChanged(nameof(ShowTitle));
                }
            }
        }

        #endregion // Properties

        #region Methods

        public void SetChangelog(IChangelogViewModel changelog)
        {
            Changelog = changelog;

            // The old view's filter is cleared before the new view is fetched. Passing null leaves
            // no view attached.
            if (m_collectionView != null)
            {
                m_collectionView.Filter = null;
                m_collectionView = null;
            }

            if (Changelog != null)
            {
                m_collectionView = CollectionViewSource.GetDefaultView(Changelog.History);
                m_collectionView.Filter = this.DoeEntryPassFilter;
            }
        }

        /// <summary>
        /// Hides user entries when ShowUserLogs is false and manufacturer entries when
        /// ShowManufacturerLogs is false; any other object passes. With both flags false, every
        /// ChangelogEntryViewModel fails the first test and every
        /// ManufacturerChangelogEntryViewModel fails the second.
        /// </summary>
        private bool DoeEntryPassFilter(object obj)
        {
            var passed = true;
            if (!m_showUserLogs && obj is ChangelogEntryViewModel)
            {
                passed = false;
            }
            else if (!m_showManufacturerLogs && obj is ManufacturerChangelogEntryViewModel)
            {
                passed = false;
            }
            return passed;
        }

        #endregion // Methods
    }
}
