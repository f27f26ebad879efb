using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.Changelog;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// Names a merge file made from the differences chosen in a setup comparison, and makes it in the merge files
    /// folder; the name must be a valid file name not yet in use.
    /// </summary>
    public sealed class CreateMergeFileViewModel : NotifyPropertyChangedBase, IDataErrorInfo
    {
        private readonly IMetadataKey m_metadataKey;
        private readonly IMergeInstructions m_mergeInstructions;
        private readonly IOuterSetupViewModel m_sourceSetup;
        private readonly ISetupChangelog m_changelog;
        private string m_name = string.Empty;

        public CreateMergeFileViewModel(IMetadataKey metadataKey, IMergeInstructions mergeInstructions, IOuterSetupViewModel sourceSetup, ISetupChangelog changelog)
        {
            m_metadataKey = metadataKey ?? throw new ArgumentNullException(nameof(metadataKey));
            m_mergeInstructions = mergeInstructions ?? throw new ArgumentNullException(nameof(mergeInstructions));
            m_sourceSetup = sourceSetup ?? throw new ArgumentNullException(nameof(sourceSetup));
            m_changelog = changelog ?? throw new ArgumentNullException(nameof(changelog));
            CreateCommand = new ParameterlessCommand(OnCreate) { IsExecuteDisabled = true };
        }

        /// <summary>
        /// Raised when the merge file was made.
        /// </summary>
        public event EventHandler Close;

        public string Name
        {
            get { return m_name; }
            set
            {
                if (m_name != value)
                {
                    m_name = value ?? string.Empty;
                    OnPropertyChanged(nameof(Name));
                    CreateCommand.IsExecuteDisabled = this[nameof(Name)].Length > 0;
                }
            }
        }

        public string Comment { get; set; }

        /// <summary>
        /// Gets the path of the merge file once it was made.
        /// </summary>
        public string FilePath { get; private set; }

        public ParameterlessCommand CreateCommand { get; }

        public string Error => this[nameof(Name)];

        public string this[string columnName]
        {
            get
            {
                if (columnName != nameof(Name))
                {
                    return string.Empty;
                }

                string name = m_name.Trim();
                if (name.Length == 0)
                {
                    return SetupResources.CreateMergeFile_NameRequired;
                }

                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return SetupResources.CreateMergeFile_NameInvalid;
                }

                return File.Exists(GetFilePath(name)) ? SetupResources.CreateMergeFile_NameInUse : string.Empty;
            }
        }

        private static string GetFilePath(string name)
        {
            return Path.Combine(MergeFile.MergeFilesDirectory, name + MergeFile.FileExtensionWithPeriod);
        }

        private void OnCreate()
        {
            FilePath = GetFilePath(m_name.Trim());
            using (var mergeFile = new MergeFile(FilePath, Comment, m_metadataKey, m_mergeInstructions, m_sourceSetup, m_changelog))
            {
                mergeFile.Create();
            }

            Close?.Invoke(this, EventArgs.Empty);
        }
    }
}
