/*
 * Backs the advanced changelog copy dialog. Five flags choose which parts of each entry go to the
 * clipboard, and either CopyAll or the comma-separated SelectedVersions text chooses which
 * entries. Every change to SelectedVersions is validated at once, and the resulting message feeds
 * both the IDataErrorInfo indexer and CopyCommand's can-execute check. The five flags are loaded
 * from application settings on construction and saved when Copy runs. Copy then raises Close so
 * the hosting window can end with a positive result, after which the caller reads GetOptions and,
 * when CopyAll is false, GetVersions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Qualefen.UI;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    internal sealed class AdvancedCopyChangelogViewModel : NotifyPropertyChangedBase,
        IAdvanceCopyChangelogViewModel, IDataErrorInfo
    {
        #region Fields

        private bool m_lastModified;
        private bool m_version;
        private bool m_title;
        private bool m_text;
        private bool m_privateText;
        /// <summary>
        /// Starts true, so the selected-versions text is ignored at first.
        /// </summary>
        private bool m_copyAll = true;
        private string m_selectedVersions = string.Empty;

        /// <summary>
        /// An empty value means valid. Only Validate fills it, and CopyAll clears it.
        /// </summary>
        private string m_selectedVersionsErrorMessage = string.Empty;

        #endregion // Fields

        #region Constructors

        public AdvancedCopyChangelogViewModel(bool canEditManufacturerChangelog)
        {
            CanEditManufacturerChangelog = canEditManufacturerChangelog;

            // CopyCommand can run only while the last validation left no message.
            CopyCommand = new SimpleCommand(
                Copy,
                () => string.IsNullOrEmpty(m_selectedVersionsErrorMessage));

            // Loads through the property setters, so each flag that is loaded as true raises
            // PropertyChanged.
            LoadSavedOptions();
        }

        #endregion // Constructors

        #region Properties

        public bool CanEditManufacturerChangelog { get; }

        public bool CopyAll
        {
            get { return m_copyAll; }
            set
            {
                if (m_copyAll != value)
                {
                    m_copyAll = value;
                    OnPropertyChanged(nameof(CopyAll));

                    if (m_copyAll)
                    {
                        // Cleared here directly because the SelectedVersions setter validates
                        // again only when the text actually changes. If the text is already empty,
                        // an old message would otherwise keep CopyCommand disabled.
                        m_selectedVersionsErrorMessage = string.Empty;
                        SelectedVersions = string.Empty;
                    }
                }
            }
        }

        public string SelectedVersions
        {
            get { return m_selectedVersions; }
            set
            {
                if (m_selectedVersions != value)
                {
                    m_selectedVersions = value;
                    // Validation runs before the change notification, so a binding that reads the
                    // indexer again sees the message for the new text.
                    Validate();
                    OnPropertyChanged(nameof(SelectedVersions));
                }
            }
        }

        public bool Version
        {
            get { return m_version; }
            set
            {
                if (m_version != value)
                {
                    m_version = value;
                    OnPropertyChanged(nameof(Version));
                }
            }
        }

        public bool Title
        {
            get { return m_title; }
            set
            {
                if (m_title != value)
                {
                    m_title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public bool Text
        {
            get { return m_text; }
            set
            {
                if (m_text != value)
                {
                    m_text = value;
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        public bool PrivateText
        {
            get { return m_privateText; }
            set
            {
                if (m_privateText != value)
                {
                    m_privateText = value;
                    OnPropertyChanged(nameof(PrivateText));
                }
            }
        }

        public bool LastModified
        {
            get { return m_lastModified; }
            set
            {
                if (m_lastModified != value)
                {
                    m_lastModified = value;
                    OnPropertyChanged(nameof(LastModified));
                }
            }
        }

        #endregion // Properties

        #region IDataErrorInfo Properties

        public string Error => string.Empty;

        public string this[string columnName]
        {
            get
            {
                string message = string.Empty;

                // Only SelectedVersions can carry an error; every other column reports none.
                if (columnName == nameof(SelectedVersions))
                {
                    message = m_selectedVersionsErrorMessage;
                }

                return message;
            }
        }

        #endregion // IDataErrorInfo Properties

        #region Commands

        public SimpleCommand CopyCommand { get; }

        /// <summary>
        /// The options are saved before Close is raised, so they are kept for the next dialog even
        /// though the window closes right away.
        /// </summary>
        private void Copy()
        {
            SaveOptions();
            Close?.Invoke(this, EventArgs.Empty);
        }

        #endregion // Commands

        #region Methods

        public event EventHandler Close;

        public ChangelogClipboardOptions GetOptions()
        {
            return new ChangelogClipboardOptions(
                Version, Title, Text, PrivateText, LastModified);
        }

        /// <summary>
        /// Turns SelectedVersions into a list of numbers in the order first seen, with no
        /// duplicates. Ranges are expanded with both ends included, and any segment that does not
        /// parse is skipped. It does not check CopyAll. Example: "1-3,5,2" gives 1, 2, 3, 5, while
        /// "5-3" gives nothing and "x" is skipped.
        /// </summary>
        public IEnumerable<int> GetVersions()
        {
            var versions = new List<int>();

            var textSegments = SelectedVersions.Trim().Split(',');

            foreach (var s in textSegments)
            {
                if (s.Contains("-"))
                {
                    var bounds = s.Split('-');

                    if (bounds.Length == 2 &&
                        int.TryParse(bounds[0], out var start) &&
                        int.TryParse(bounds[1], out var end))
                    {
                        for (var i = start; i <= end; i++)
                        {
                            if (!versions.Contains(i))
                                versions.Add(i);
                        }
                    }
                }
                else
                {
                    if (int.TryParse(s, out var version) &&
                        !versions.Contains(version))
                    {
                        versions.Add(version);
                    }
                }
            }

            return versions;
        }

        private void LoadSavedOptions()
        {
            Settings settings = Settings.Default;

            Version = settings.ChangelogClipboardOptionVersion;
            Title = settings.ChangelogClipboardOptionTitle;
            Text = settings.ChangelogClipboardOptionText;
            PrivateText = settings.ChangelogClipboardOptionPrivateText;
            LastModified = settings.ChangelogClipboardOptionLastModified;
        }

        private void SaveOptions()
        {
            Settings settings = Settings.Default;

            settings.ChangelogClipboardOptionVersion = Version;
            settings.ChangelogClipboardOptionTitle = Title;
            settings.ChangelogClipboardOptionText = Text;
            settings.ChangelogClipboardOptionPrivateText = PrivateText;
            settings.ChangelogClipboardOptionLastModified = LastModified;

            Settings.Default.Save();
        }

        /// <summary>
        /// Sets the error message for the current text and stops at the first problem. With CopyAll
        /// on or an empty text, the result is empty. A trailing comma as in "1,2," is allowed, but
        /// an empty segment elsewhere, as in "1,,2", is an error.
        /// </summary>
        private void Validate()
        {
            var errorMessage = string.Empty;

            if (!CopyAll && !string.IsNullOrEmpty(SelectedVersions))
            {
                var versions = SelectedVersions.Trim().Split(',');
                List<int> versionList = new List<int>();

                for (var index = 0; index < versions.Length; index++)
                {
                    var version = versions[index];

                    if (string.IsNullOrEmpty(version))
                    {
                        if (index == versions.Length - 1)
                        {
                            continue;
                        }

                        errorMessage = SetupResources.AdvancedCopyChangelogViewModel_InvalidCommaMessage;
                        break;
                    }

                    if (version.Contains("-"))
                    {
                        var bounds = version.Split('-');

                        // Catches forms such as "3-", "-3" and "1-2-3", so a leading minus cannot
                        // be used for a negative version.
                        if (bounds.Length != 2 || string.IsNullOrEmpty(bounds[0]) || string.IsNullOrEmpty(bounds[1]))
                        {
                            errorMessage = string.Format(CultureInfo.CurrentCulture,
                                SetupResources.AdvancedCopyChangelogViewModel_InvalidVersionRangeMessage, version);
                            break;
                        }

                        if (int.TryParse(bounds[0], out var start) &&
                            int.TryParse(bounds[1], out var end))
                        {
                            // A range must rise strictly, so "5-5" is rejected as well as "5-3".
                            if (start >= end)
                            {
                                errorMessage = string.Format(CultureInfo.CurrentCulture,
                                    SetupResources.AdvancedCopyChangelogViewModel_StartOfRangeHigherThanEndMessage,
                                    start, end);
                                break;
                            }

                            for (var i = start; i <= end; i++)
                            {
                                if (versionList.Contains(i))
                                {
                                    errorMessage = string.Format(CultureInfo.CurrentCulture,
                                        SetupResources.AdvancedCopyChangelogViewModel_DuplicateVersionMessage, i);
                                    // This break leaves only the inner range loop. The continue
                                    // below then moves on to the next segment, so the duplicate
                                    // message stays set unless a later segment replaces it.
                                    break;
                                }

                                versionList.Add(i);
                            }

                            continue;
                        }

                        errorMessage = string.Format(CultureInfo.CurrentCulture,
                            SetupResources.AdvancedCopyChangelogViewModel_InvalidCharactersInRangeMessage, version);
                        break;

                    }

                    // int.TryParse accepts leading and trailing whitespace, so "1, 2" passes. A
                    // blank segment such as " " in "1, ,2" fails here and is reported as invalid
                    // characters.
                    if (int.TryParse(version, out var result))
                    {
                        if (versionList.Contains(result))
                        {
                            errorMessage = string.Format(CultureInfo.CurrentCulture,
                                SetupResources.AdvancedCopyChangelogViewModel_DuplicateVersionMessage, result);
                            break;
                        }
                        versionList.Add(result);
                    }
                    else
                    {
                        errorMessage = string.Format(CultureInfo.CurrentCulture,
                            SetupResources.AdvancedCopyChangelogViewModel_InvalidCharactersMessage, version);
                        break;
                    }
                }
            }

            m_selectedVersionsErrorMessage = errorMessage;
        }

        #endregion // Methods
    }
}
