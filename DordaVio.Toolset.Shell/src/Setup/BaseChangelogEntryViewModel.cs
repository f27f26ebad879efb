/*
 * Base view model for one changelog entry. It exposes the entry's versions, date, title and text,
 * writes title and text edits back through the entry's update methods, and builds clipboard text.
 * GetClipboardText writes the header lines the options ask for, then lets the subclass add the
 * body through SetClipboardTextEntry. CopyCommand copies only the body of this entry.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using Qualefen.UI;
using DordaVio.Toolset.Setups.Changelog;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    public abstract class BaseChangelogEntryViewModel<T> : NotifyPropertyChangedBase,
        IChangelogEntryViewModel where T : ChangelogEntry
    {
        #region Fields

        private bool m_isExpanded;

        #endregion // Fields

        #region Constructors

        protected BaseChangelogEntryViewModel(T entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));

            Entry = entry;

            CopyCommand = new SimpleCommand(Copy);
        }

        #endregion // Constructors

        #region Properties

        protected T Entry { get; }

        public int ManufacturerVersion => Entry.ManufacturerVersion;

        public int Version => Entry.Version;

        public DateTime LastModified => Entry.LastModified;

        public string DisplayTitle
        {
            get
            {
                // When the title is null, empty or whitespace only, the display version is shown
                // instead.
                if (string.IsNullOrWhiteSpace(Title))
                {
                    return DisplayVersion;
                }

                return Title;
            }
        }

        public string DisplayVersion
        {
            // Avoid exposing the public display version as Version to avoid confusion.
            get { return VersionControlViewModel.GetDisplayVersion(Version, ManufacturerVersion); }
        }

        public string Title
        {
            get { return Entry.Title; }
            set
            {
                if (Entry.Title != value)
                {
                    // LastModified is announced as well because it is read from the entry, which
                    // the update call may have changed.
                    Entry.UpdateTitle(value);
                    OnPropertyChanged(nameof(Title));
                    OnPropertyChanged(nameof(LastModified));
                }
            }
        }

        public string Text
        {
            get { return Entry.Text; }
            set
            {
                if (Entry.Text != value)
                {
                    Entry.UpdateText(value);
                    OnPropertyChanged(nameof(Text));
                    OnPropertyChanged(nameof(LastModified));
                }
            }
        }

        public bool IsExpanded
        {
            get { return m_isExpanded; }
            set
            {
                if (m_isExpanded != value)
                {
                    m_isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                }
            }
        }

        #endregion // Properties

        #region Commands

        public SimpleCommand CopyCommand { get; }

        private void Copy()
        {
            // TextOnly selects only the text and private-text parts, so no header lines are
            // written.
            string text = GetClipboardText(ChangelogClipboardOptions.TextOnly);

            // Every part ends with AppendLine, so the last line break is dropped to avoid an extra
            // empty line on paste. Example: "Fixed gain\r\n" becomes "Fixed gain".
            if (text.EndsWith("\r\n"))
            {
                text = text.Remove(text.LastIndexOf("\r\n"));
            }

            Clipboard.SetText(text);
        }

        #endregion // Commands

        #region Methods

        protected abstract void SetClipboardTextEntry(ChangelogClipboardOptions options,
            StringBuilder builder);

        /// <summary>
        /// Each selected part becomes its own line, in a fixed order: version, title, last-modified
        /// date, then the subclass's body. The date is converted to local time and formatted with
        /// the current culture.
        /// </summary>
        public string GetClipboardText(ChangelogClipboardOptions options)
        {
            var builder = new StringBuilder();

            if (options.Version)
            {
                builder.AppendLine(VersionControlViewModel.GetDisplayVersion(Version, ManufacturerVersion));
            }

            if (options.Title)
            {
                builder.AppendLine(Title);
            }

            if (options.LastModified)
            {
                builder.AppendLine(LastModified.ToLocalTime().ToString(DateTimeFormatInfo.CurrentInfo));
            }

            SetClipboardTextEntry(options, builder);

            return builder.ToString();
        }

        #endregion // Methods
    }
}
