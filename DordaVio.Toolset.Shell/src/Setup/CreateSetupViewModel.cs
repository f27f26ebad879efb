using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Makes a new setup: the user picks the device (the latest cached metadata of each kind of device) and names
    /// the setup; the setup is made by the device's metadata, in its application domain, and added to the repository
    /// and opened.
    /// </summary>
    public sealed class CreateSetupViewModel : NotifyPropertyChangedBase, IDataErrorInfo
    {
        private const string s_source = nameof(CreateSetupViewModel);

        private readonly MetadataCache m_metadataCache;
        private readonly SetupRepositoryViewModel m_repository;
        private MetadataChoice m_selectedMetadata;
        private string m_name = string.Empty;
        private bool m_isCreating;
        private bool m_isComplete;

        public CreateSetupViewModel(MetadataCache metadataCache, IDismissedSetupUpdatesCache dismissedUpdates, IDeviceNameCache deviceNameCache,
            SetupRepositoryViewModel repository)
        {
            m_metadataCache = metadataCache ?? throw new ArgumentNullException(nameof(metadataCache));
            if (dismissedUpdates == null)
            {
                throw new ArgumentNullException(nameof(dismissedUpdates));
            }

            if (deviceNameCache == null)
            {
                throw new ArgumentNullException(nameof(deviceNameCache));
            }

            m_repository = repository ?? throw new ArgumentNullException(nameof(repository));

            Metadata = m_metadataCache.GetCachedMetadataKeys()
                .Select(key => m_metadataCache.GetLatestMetadataKey(key))
                .Distinct(MetadataKeyEqualityComparer.Instance)
                .Select(key => new MetadataChoice(key, deviceNameCache.GetDeviceName(key.MetadataName) ?? key.MetadataName))
                .OrderBy(choice => choice.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            m_selectedMetadata = Metadata.FirstOrDefault();
            CreateCommand = new ParameterlessCommand(Create) { IsExecuteDisabled = true };
        }

        /// <summary>
        /// Raised once the setup was made.
        /// </summary>
        public event EventHandler IsCompleteChanged;

        /// <summary>
        /// Gets the devices a setup can be made for.
        /// </summary>
        public IList<MetadataChoice> Metadata { get; }

        public MetadataChoice SelectedMetadata
        {
            get { return m_selectedMetadata; }
            set
            {
                if (m_selectedMetadata != value)
                {
                    m_selectedMetadata = value;
                    OnPropertyChanged(nameof(SelectedMetadata));
                    UpdateCanCreate();
                }
            }
        }

        public string Name
        {
            get { return m_name; }
            set
            {
                if (m_name != value)
                {
                    m_name = value ?? string.Empty;
                    OnPropertyChanged(nameof(Name));
                    UpdateCanCreate();
                }
            }
        }

        /// <summary>
        /// Gets whether the window may close: not while the setup is being made.
        /// </summary>
        public bool AllowClose => !m_isCreating;

        public bool IsComplete => m_isComplete;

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

                return File.Exists(Path.Combine(SetupSectionViewModel.SetupsDirectory, name + MetadataPackage.FileExtensionWithPeriod))
                    ? SetupResources.SetupRepositoryViewModel_AddSetupOpenChooseAnotherNameMessage
                    : string.Empty;
            }
        }

        private void UpdateCanCreate()
        {
            CreateCommand.IsExecuteDisabled = m_selectedMetadata == null || this[nameof(Name)].Length > 0;
        }

        private void Create()
        {
            m_isCreating = true;
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string filePath = Path.Combine(folder, m_name.Trim() + MetadataPackage.FileExtensionWithPeriod);
            try
            {
                m_metadataCache.CreateInstanceAndUnwrap<NewSetupMaker>(m_selectedMetadata.Key).Make(filePath);
                m_repository.AddNewSetup(filePath, true);
            }
            catch (IOException ex)
            {
                FileExceptionReporting.LogExceptionAndShowMessage(s_source, ex, SetupResources.Error_FailedToCreateSetup);
            }
            finally
            {
                m_isCreating = false;
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (IOException ex)
                {
                    Log.Add(s_source, ex);
                }
            }

            m_isComplete = true;
            IsCompleteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A kind of device a setup can be made for: its latest cached metadata and the name it is shown by.
        /// </summary>
        public sealed class MetadataChoice
        {
            internal MetadataChoice(MetadataKey key, string displayName)
            {
                Key = key;
                DisplayName = displayName;
            }

            public MetadataKey Key { get; }

            public string DisplayName { get; }

            public override string ToString() => DisplayName;
        }

        /// <summary>
        /// Makes a new setup file in the application domain of the metadata it is for.
        /// </summary>
        public sealed class NewSetupMaker : MarshalByRefObject
        {
            public void Make(string filePath)
            {
                var manufacturers = ComponentManager.Instance.GetManufacturers();
                var package = new SetupPackage(filePath, manufacturers, ComponentManager.Instance.IsLocked, ComponentManager.Instance.CheckAndRelockSetup);
                package.SaveToCurrentPackage();
            }
        }
    }
}
