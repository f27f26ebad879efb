using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.Licensing;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Changelog;
using DordaVio.Toolset.Setups.Favorite;
using DordaVio.Toolset.Shell.Setup.Tags;
using DordaVio.Toolset.ViewModels;
using ISetupChangelog=DordaVio.Toolset.Setups.Changelog.ISetupChangelog;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// View model for the state of a setup in the setup repository.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Name} State: {State}")]
    public class SetupInRepositoryViewModel : DisposableNotifyPropertyChangedBase, ISetupInRepositoryViewModel
    {
        private readonly ISetupRepositoryViewModel      m_repository;
        private          DateTime                       m_lastModified  = DateTime.MinValue;
        private readonly IDeviceNameCache               m_deviceNameCache;
        private readonly IMetadataCache                 m_metadataCache;
        private readonly IEnumerateCachedMetadataKeys   m_cachedMetadataKeys;
        private readonly IDismissedSetupUpdatesCache    m_dismissedMetadataUpdateCache;
        private readonly IFavoriteSetups                m_favoriteSetups;
        private readonly ITagColorCache                 m_tagColorCache;
        private          string                         m_name;
        private          string                         m_filePath;
        private readonly bool                           m_isArchivedVersion;
        private          SetupInRepositoryState         m_state = SetupInRepositoryState.Normal;
        private          bool                           m_inError;
        private          string                         m_deviceDisplayName;
        private          string                         m_deviceVariantVersion;
        private          bool                           m_haveDeterminedMetadataVersion;
        private          string                         m_projectName;
        private          Version                        m_metadataVersion;
        private          string                         m_modelVersionText;
        private          Version                        m_modelVersion;
        private          MetadataKey                    m_metadataKey;
        private          string                         m_deviceName;
        private          ICollection<byte>              m_protectionCode;
        private          bool                           m_haveProtectionCode;
        private          bool                           m_isSupported;
        private          Version                        m_minimumToolsetVersion;
        private          bool?                          m_isEmpty;
        private          bool?                          m_isLocked;
        private          bool                           m_isMetadataUpdateAvailable;
        private          bool                           m_isModelUpdateAvailable;
        private          bool                           m_hasVariant;
        private          SortedDictionary<string, TagViewModel>
                                                        m_tags;
        private          bool                           m_isFavorite;
        private          int                            m_manufacturerVersion;
        private          int                            m_version;
        private          ISetupChangelog                m_changelog;
        private          ChangelogViewModel             m_changelogViewModel;
        private readonly IChangelogDialogDisplayer      m_changelogDialogDisplayer;
        private          IMetadataOptions               m_metadataOptions;
        private          string                         m_preReleaseTag;

        private const string s_logSource = "SetupInRepositoryViewModel";

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="Name"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_nameChangedArgs = new PropertyChangedEventArgs("Name");

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="FilePath"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_filePathChangedArgs = new PropertyChangedEventArgs("FilePath");

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="State"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_stateChangedArgs = new PropertyChangedEventArgs("State");

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="StateText"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_stateTextChangedArgs = new PropertyChangedEventArgs("StateText");

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="InError"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_inErrorChangedArgs = new PropertyChangedEventArgs("InError");

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="IsOpen"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isOpenChangedArgs = new PropertyChangedEventArgs("IsOpen");

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="IsLocked"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isLockedChangedArgs = new PropertyChangedEventArgs("IsLocked");

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="IsMetadataUpdateAvailable"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isMetadataUpdateAvailableChangedArgs = new PropertyChangedEventArgs("IsMetadataUpdateAvailable");
        
        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="IsModelUpdateAvailable"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isModelUpdateAvailableChangedArgs = new PropertyChangedEventArgs("IsModelUpdateAvailable");

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="IsFavorite"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isFavoriteChangedArgs = new PropertyChangedEventArgs("IsFavorite");

        /// <summary>
        /// Instance of <see cref="PropertyChangedEventArgs"/> used to notify when the <see cref="AutomaticallyUpdateMetadata"/> property changes.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_automaticallyUpdateMetadataChangedArgs = new PropertyChangedEventArgs("AutomaticallyUpdateMetadata");

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="repository">Injected instance.</param>
        /// <param name="filePath">Setup file path.</param>
        /// <param name="isArchivedVersion">True if this is an archived version of a setup.</param>
        /// <param name="deviceNameCache">Injected instance.</param>
        /// <param name="metadataCache">Injected instance.</param>
        /// <param name="dismissedMetadataUpdateCache">Injected instance.</param>
        /// <param name="favoriteSetups">Injected instance.</param>
        /// <param name="changelogDialogDisplayer">Injected instance.</param>
        /// <param name="tagColorCache">Injected instance.</param>
        internal SetupInRepositoryViewModel(
            ISetupRepositoryViewModel       repository,
            string                          filePath, 
            bool                            isArchivedVersion,
            IDeviceNameCache                deviceNameCache,
            IMetadataCache                  metadataCache,
            IDismissedSetupUpdatesCache     dismissedMetadataUpdateCache,
            IFavoriteSetups                 favoriteSetups,
            IChangelogDialogDisplayer       changelogDialogDisplayer,
            ITagColorCache                  tagColorCache)
        {
            if (repository == null)                 throw new ArgumentNullException("repository");
            if (string.IsNullOrEmpty(filePath))     throw new ArgumentNullException("filePath");
            if (deviceNameCache == null)            throw new ArgumentNullException("deviceNameCache");
            if (metadataCache == null)              throw new ArgumentNullException("metadataCache");
            if (dismissedMetadataUpdateCache == null)
                                                    throw new ArgumentNullException("dismissedMetadataUpdateCache");
            if (favoriteSetups == null)             throw new ArgumentNullException("favoriteSetups");
            if (changelogDialogDisplayer == null)   throw new ArgumentNullException("changelogDialogDisplayer");
            if (tagColorCache == null)              throw new ArgumentNullException("tagColorCache");

            m_repository                   = repository;
            m_filePath                     = filePath;
            m_isArchivedVersion            = isArchivedVersion;
            m_name                         = Path.GetFileNameWithoutExtension(filePath);
            m_deviceNameCache              = deviceNameCache;
            m_metadataCache                = metadataCache;
            // The metadata cache must also implement IEnumerateCachedMetadataKeys; otherwise this
            // cast throws InvalidCastException during construction.
            m_cachedMetadataKeys           = (IEnumerateCachedMetadataKeys)metadataCache;
            m_dismissedMetadataUpdateCache = dismissedMetadataUpdateCache;
            m_favoriteSetups               = favoriteSetups;
            m_metadataOptions              = m_metadataCache.MetadataOptions;
            // This subscription is removed in Dispose, so the instance must be disposed or the
            // options object keeps it alive.
            m_metadataOptions.AutomaticallyUpdateMetadataChanged += m_metadataOptions_AutomaticallyUpdateMetadataChanged;
            m_changelogDialogDisplayer     = changelogDialogDisplayer;
            m_tagColorCache                = tagColorCache;

            MarkAsFavoriteCommand          = new ParameterlessCommand(MarkAsFavorite);

            // The state must be set before the update checks, because they read MetadataKey, which
            // is skipped once InError is set.
            RefreshState();
            UpdateIsMetadataUpdateAvailable();
            UpdateIsModelUpdateAvailable();
            IsFavorite = m_favoriteSetups.IsFavorite(Name);
        }

        /// <summary>
        /// Releases managed resources owned by the object.
        /// </summary>
        /// <param name="disposing">True if called from Dispose(), false if called from the finalizer.</param>
        protected override void Dispose(bool disposing)
        {
            // Owned objects are released and the options handler is unsubscribed so the shared
            // options object no longer references this instance.
            if (disposing)
            {
                if (m_changelogViewModel != null)
                {
                    m_changelogViewModel.Dispose();
                    m_changelogViewModel = null;
                }

                if (m_changelog != null)
                {
                    (m_changelog as IDisposable)?.Dispose();
                    m_changelog = null;
                }

                if (m_metadataOptions != null)
                {
                    m_metadataOptions.AutomaticallyUpdateMetadataChanged -= m_metadataOptions_AutomaticallyUpdateMetadataChanged;
                    m_metadataOptions = null;
                }

                if (m_tags != null)
                {
                    foreach (var tag in m_tags)
                        tag.Value.Dispose();
                    m_tags = null;
                }
            }
        }

        #region Properties

        /// <summary>
        /// Name of the setup.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            private set
            {
                if (value != m_name)
                {
                    m_name = value;
                    OnPropertyChanged(s_nameChangedArgs);
                }
            }
        }

        /// <summary>
        /// State.
        /// </summary>
        public SetupInRepositoryState State
        {
            get { return m_state; }
            private set
            {
                if (m_state != value)
                {
                    // IsOpen is computed from State, so its old value must be captured before the
                    // assignment. Repository command availability is refreshed only when the open
                    // status actually flips.
                    var previousIsOpen = IsOpen;
                    m_state            = value;
                    OnPropertyChanged(s_stateChangedArgs);
                    OnPropertyChanged(s_stateTextChangedArgs);

                    if (previousIsOpen != IsOpen)
                    {
                        m_repository.UpdateCanExecuteSetupCommands();
                        OnPropertyChanged(s_isOpenChangedArgs);
                    }
                }
            }
        }
        
        /// <summary>
        /// Textual representation of the state.
        /// </summary>
        public string StateText
        {
            get
            {
                var stateText = string.Empty;

                // Since getting the locked information may change the state from
                // normal to corrupt, let's go get that.
                if (State == SetupInRepositoryState.Normal)
                    DetermineWhetherSetupIsLocked();

                switch (State)
                {
                    case SetupInRepositoryState.Normal:
                        if (IsEmpty)
                            stateText = SetupResources.SetupRepositoryViewModel_EmptySetup;
                        break;

                    case SetupInRepositoryState.Open:
                        stateText = SetupResources.SetupInRepositoryState_Open;
                        break;

                    case SetupInRepositoryState.IOError:
                        stateText = SetupResources.SetupInRepositoryState_IOError;
                        break;

                    case SetupInRepositoryState.Corrupt:
                        stateText = SetupResources.SetupInRepositoryState_Corrupt;
                        break;

                    case SetupInRepositoryState.NotSupported:
                        // The setup requires a newer version of the toolset than the one
                        // that is currently running, so tell the user which version is needed.
                        stateText = string.Format(CultureInfo.CurrentCulture,
                                                   SetupResources.MinimumToolsetVersionInMetadataNotMet,
                                                   m_minimumToolsetVersion.Major,
                                                   m_minimumToolsetVersion.Minor);
                        break;

                    case SetupInRepositoryState.ReadOnly:
                        stateText = SetupResources.SetupInRepositoryState_ReadOnly;
                        break;
                }

                return stateText;
            }
        }

        /// <summary>
        /// True if the setup is opened for editing (e.g. its device is selected in editing mode).
        /// </summary>
        public bool IsOpen
        {
            get { return State == SetupInRepositoryState.Open; }
        }

        /// <summary>
        /// True if there are any errors associated with the setup.
        /// 
        /// Note that this is not the same as any of the error states. This is for use
        /// when an error has occurred but the setup is indeterminate (e.g. when the
        /// user is trying to refresh all setups because an archive has been updated
        /// and the refresh on this particular setup fails).
        /// </summary>
        public bool InError
        {
            get { return m_inError; }
            private set
            {
                if (m_inError != value)
                {
                    m_inError = value;
                    OnPropertyChanged(s_inErrorChangedArgs);
                }
            }
        }

        /// <summary>
        /// The device name from the associated metadata.
        /// </summary>
        public string DeviceName
        {
            get
            {
                // Cached after the first read. An empty string is cached when in error or when
                // there is no key, so the name is not looked up again later even if the error
                // clears.
                if (m_deviceName == null)
                {
                    if (!InError && MetadataKey != null)
                        m_deviceName = m_deviceNameCache.GetDeviceName(MetadataKey.MetadataName);
                    else
                        m_deviceName = string.Empty;
                }

                return m_deviceName;
            }
        }

        /// <summary>
        /// The device name from the setup. If the setup isn't based upon a variant then this will be the same as
        /// the device name in the metadata.
        /// </summary>
        public string DeviceDisplayName
        {
            get
            {
                DetermineVariantProperties();
                return m_deviceDisplayName;
            }
        }

        /// <summary>
        /// The variant version from the setup. If the setup isn't based upon a variant then this will be the
        /// null variant name.
        /// </summary>
        public string DeviceVariantVersion
        {
            get
            {
                DetermineVariantProperties();
                return m_deviceVariantVersion;
            }
        }

        /// <summary>
        /// The metadata version from the setup.
        /// </summary>
        public Version MetadataVersion
        {
            get
            {
                DetermineMetadataVersion();
                return m_metadataVersion;
            }
        }

        /// <summary>
        /// The project name for the autocodings (if any).
        /// </summary>
        public string ProjectName
        {
            get
            {
                // Re-reads while the cached project name is still null or empty, so an empty
                // project name is fetched again on each access.
                if (MetadataKey != null && MetadataKey.IsAutoCoding &&
                    string.IsNullOrEmpty(m_projectName))
                {
                    m_projectName = MetadataKey.AutoCodingKey.ProjectName;
                }

                return m_projectName;
            }
        }

        /// <summary>
        /// The model version from the setup.
        /// </summary>
        public Version ModelVersion
        {
            get
            {
                if (MetadataKey != null && MetadataKey.IsAutoCoding)
                    DetermineModelVersion();

                return m_modelVersion;
            }
        }

        /// <summary>
        /// The textual model version from the setup.
        /// </summary>
        public string ModelVersionText
        {
            get 
            {
                if (MetadataKey != null && MetadataKey.IsAutoCoding)
                    DetermineModelVersion();

                return m_modelVersionText; 
            }
        }

        /// <summary>
        /// True if a more up-to-date version of the setup's metadata is available in the cache.
        /// </summary>
        public bool IsMetadataUpdateAvailable
        {
            get { return m_isMetadataUpdateAvailable; }
            private set
            {
                if (value != m_isMetadataUpdateAvailable)
                {
                    m_isMetadataUpdateAvailable = value;
                    OnPropertyChanged(s_isMetadataUpdateAvailableChangedArgs);
                }
            }
        }

        /// <summary>
        /// True if a more up-to-date associated model is available in the cache.
        /// </summary>
        public bool IsModelUpdateAvailable
        {
            get { return m_isModelUpdateAvailable; }
            private set
            {
                if (value != m_isModelUpdateAvailable)
                {
                    m_isModelUpdateAvailable = value;
                    OnPropertyChanged(s_isModelUpdateAvailableChangedArgs);
                }
            }
        }

        /// <summary>
        /// File path.
        /// </summary>
        public string FilePath
        {
            get { return m_filePath; }
            internal set
            {
                if (value != m_filePath)
                {
                    // The dismissed-updates cache is keyed by path, so it is re-keyed before the
                    // old path is overwritten.
                    m_dismissedMetadataUpdateCache.RenameCachedSetup(m_filePath, value);
                    m_filePath = value;
                    OnPropertyChanged(s_filePathChangedArgs);

                    // Name follows the file name, so renaming the file changes the key used for
                    // favourites as well.
                    Name = Path.GetFileNameWithoutExtension(value);
                }
            }
        }

        /// <summary>
        /// Last modified date of the setup file.
        /// </summary>
        public DateTime LastModified
        {
            get 
            {
                // MinValue is used as the not-yet-read marker. If the file info cannot be created,
                // today's date is cached instead, and the file is not asked again.
                if (m_lastModified == DateTime.MinValue)
                {
                    FileInfo file = null;

                    HandleExceptions(() =>
                                         {
                                             file = new FileInfo(FilePath);
                                         });

                    m_lastModified = file != null ? file.LastWriteTime : DateTime.Today;
                }

                return m_lastModified; 
            }
        }

        /// <summary>
        /// Last modified date starting on the beginning of the week.
        /// </summary>
        public DateTime LastModifiedWeek
        {
            get
            {
                var dt = LastModified;
                // Walks back to the most recent culture-defined first day of the week. The extra 7
                // keeps the operand non-negative before the modulo: with Monday first and a Sunday
                // date, (7 + 0 - 1) % 7 = 6, so six days are subtracted; on Monday itself (7 + 1 -
                // 1) % 7 = 0 and the date is unchanged.
                dt = dt.AddDays(-(7 + (int) LastModified.DayOfWeek - (int) DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek)%7);
                return dt.Date;
            }
        }

        /// <summary>
        /// True if the setup is supported by the toolset.
        /// </summary>
        public bool IsSupported
        {
            get { return m_isSupported; }
        }

        /// <summary>
        /// The minimum toolset version that is supported by the setup.
        /// </summary>
        public Version MinimumToolsetVersion
        {
            get { return m_minimumToolsetVersion; }
        }

        /// <summary>
        /// True if the setup supports locking.
        /// </summary>
        public bool SupportsLocking
        {
            get { return ProtectionCode != null; }
        }

        /// <summary>
        /// True if the setup contains no data.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (m_isEmpty == null)
                {
                    // Defaults to false before the lock check so that an in-error setup is never
                    // reported as empty.
                    m_isEmpty = false;
                    if (!InError)
                        DetermineWhetherSetupIsLocked();
                }

                return m_isEmpty.Value;
            }
        }

        /// <summary>
        /// True if the setup is locked.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                DetermineWhetherSetupIsLocked();
                return m_isLocked ?? false;
            }
        }

        /// <summary>
        /// Determines if the setup's protection code matches the protection code in the locking code.
        /// </summary>
        /// <returns>True if the protection codes match and the license is valid, false if they don't.</returns>
        public bool ProtectionCodesMatch
        {
            get
            {
                // Setups without locking count as matching unless they are in error.
                return SupportsLocking
                           ? ComponentManager.Instance.CheckSetupProtection(ProtectionCode, false)
                           : !InError;
            }
        }

        /// <summary>
        /// Returns true if we are allowed to change the setup variants. This is true if
        /// and only if we support locking and the protection codes match.
        /// </summary>
        public bool CanChangeVariant
        {
            get
            {
                var canView = false;

                if (!InError)
                {
                    canView = SupportsLocking
                                  ? ProtectionCodesMatch
                                  : true;
                }

                return canView;
            }
        }

        /// <summary>
        /// Metadata key from the setup or null if not defined.
        /// </summary>
        internal MetadataKey MetadataKey
        {
            get
            {
                // A null key is retried on each access until InError is set. A read failure sets
                // InError, which stops further attempts.
                if (m_metadataKey == null && !InError)
                {
                    HandleExceptions(() =>
                    {
                        using (var package = MetadataPackage.OpenRead(FilePath))
                            m_metadataKey = package.MetadataKey;
                    });
                }

                return m_metadataKey;
            }
        }

        /// <summary>
        /// Returns true if the protection code is valid.
        /// </summary>
        public bool IsLicenseValid
        {
            get
            {
                var licenseIsValid = true;

                if (ProtectionCode != null)
                {
                    // True when at least one manufacturer with the same protection code is valid.
                    // With no matching manufacturer at all, Any returns false and the licence is
                    // reported invalid.
                    licenseIsValid = ComponentManager.Instance.GetManufacturers()
                                                               .Where(m => ProtectionCode.ToArray().SequenceEqual(m.ProtectionCode.ToArray()))
                                                               .Any(i => i.IsValid);
                }

                return licenseIsValid;
            }
        }

        /// <summary>
        /// Returns the last-known status of the license.
        /// </summary>
        public string LicenseStatus
        {
            get
            {
                var licenseStatus = SetupResources.NotLicensed;
                var foundValidInformation = false;
                // A valid, unexpired licence gives an empty status and stops the loop. An expired
                // valid entry gives an expiry message. An invalid entry's status is only used if
                // no valid entry has been seen yet. With no matching entries the default "not
                // licensed" text is returned.
                foreach (var info in ComponentManager.Instance.GetManufacturers().
                                                               Where(m => ProtectionCode.ToArray().SequenceEqual(m.ProtectionCode.ToArray())))
                {
                    if (info.IsValid)
                    {
                        foundValidInformation = true;
                        var date = info.Expires;
                        if (date > DateTime.Now)
                        {
                            licenseStatus = string.Empty;
                            break;
                        }

                        licenseStatus = string.Format(CultureInfo.CurrentCulture,
                                                      SetupResources.LicenseHasExpired,
                                                      date.ToLongDateString());
                    }
                    else if (!foundValidInformation)
                    {
                        using (var manufacturer = info.Obtain())
                            licenseStatus = manufacturer.Status;
                    }
                }

                return licenseStatus;
            }
        }

        /// <summary>
        /// True if this setup is associated with a variant, false if it is a base variant.
        /// </summary>
        public bool HasVariant
        {
            get
            {
                DetermineVariantProperties();
                return m_hasVariant;
            }
        }

        /// <summary>
        /// This setup's tags.
        /// </summary>
        public IReadOnlyDictionary<string, TagViewModel> Tags
        {
            get
            {
                DetermineExtendedProperties();
                return m_tags;
            }
        }

        /// <summary>
        /// This setup's manufacturer version.
        /// </summary>
        public int ManufacturerVersion
        {
            get
            {
                DetermineExtendedProperties();
                return m_manufacturerVersion;
            }
        }

        /// <summary>
        /// This setup's version.
        /// </summary>
        public int Version
        {
            get 
            {
                DetermineExtendedProperties();
                return m_version; 
            }
        }

        /// <summary>
        /// This setup's changelog.
        /// </summary>
        public IChangelogViewModel Changelog
        {
            get
            {
                DetermineChangelog();
                return m_changelogViewModel;
            }
        }

        /// <summary>
        /// If true, this setup is a favorite.
        /// </summary>
        public bool IsFavorite
        {
            get { return m_isFavorite; }
            private set
            {
                Set(s_isFavoriteChangedArgs, ref m_isFavorite, value);
            }
        }

        /// <summary>
        /// If true, the metadata is automatically updated to the latest version when a release is made.
        /// </summary>
        public bool AutomaticallyUpdateMetadata
        {
            get { return m_metadataOptions.AutomaticallyUpdateMetadata; }
        }

        /// <summary>
        /// Returns the pre-release tag, if any, of the setup.
        /// </summary>
        public string PreReleaseTag
        {
            get
            {
                if (m_preReleaseTag == null && !InError)
                    m_preReleaseTag = m_metadataCache.GetPreReleaseTag(MetadataKey);

                return m_preReleaseTag;
            }
        }

        /// <summary>
        /// Command bound to executing the mark as favorite command.
        /// </summary>
        public ParameterlessCommand MarkAsFavoriteCommand { get; }

        /// <summary>
        /// True if we're the archived version of a setup, false otherwise
        /// </summary>
        public bool IsArchivedVersion { get { return m_isArchivedVersion; } }

        /// <summary>
        /// True if the setup is read-only, false otherwise.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return IsArchivedVersion ||
                       State == SetupInRepositoryState.ReadOnly;
            }
        }

        private void m_metadataOptions_AutomaticallyUpdateMetadataChanged(object sender, bool e)
        {
            UpdateIsMetadataUpdateAvailable();
            OnPropertyChanged(s_automaticallyUpdateMetadataChangedArgs);
        }

        private void MarkAsFavorite()
        {
            // Refresh of the repository's selected items is deferred while the flag and the
            // persisted favourites change together. Favourites are keyed by name, not by path.
            using (m_repository.DeferRefreshSelectedItems())
            {
                IsFavorite = !m_isFavorite;
                if (IsFavorite)
                    m_favoriteSetups.Add(m_name);
                else
                    m_favoriteSetups.Remove(m_name);
            }
        }
        
        #endregion

        #region Internal Methods

        /// <summary>
        /// Marks the setup as being opened.
        /// </summary>
        internal void MarkAsOpen()
        {
            if (!IsOpen)
                State = SetupInRepositoryState.Open;
        }

        /// <summary>
        /// Marks the setup as being closed.
        /// </summary>
        internal void MarkAsClosed()
        {
            if (IsOpen)
            {
                // When a setup is closed it returns to ReadOnly or Normal according to the current
                // file attribute, not to whatever state it had before it was opened.
                State = DetermineWhetherSetupIsReadOnly()
                            ? SetupInRepositoryState.ReadOnly
                            : SetupInRepositoryState.Normal;
            }
        }

        /// <summary>
        /// Marks the setup as being corrupt. The most common use of this is when we get an error loading the setup to determine
        /// the device that the setup is for.
        /// </summary>
        internal void MarkAsCorrupt()
        {
            State   = SetupInRepositoryState.Corrupt;
            InError = true;
        }

        private void DetermineVariantProperties()
        {
            if (m_deviceDisplayName == null)
            {
                m_deviceDisplayName    = string.Empty;
                m_deviceVariantVersion = string.Empty;
                // Only resolves variant details for a setup with a known device. Otherwise both
                // display strings stay empty and m_hasVariant stays false.
                if (!InError && !string.IsNullOrEmpty(DeviceName))
                {
                    string   variantName    = null;
                    Version  variantVersion = null;

                    HandleExceptions(() =>
                    {
                        variantName = SetupPackage.GetVariantNameAndVersion(FilePath, out variantVersion);
                    });

                    if (string.IsNullOrEmpty(variantName))
                    {
                        m_deviceDisplayName    = DeviceName;
                        m_deviceVariantVersion = VariantPackage.NullVariantName;
                        m_hasVariant           = false;
                    }
                    else
                    {
                        m_deviceDisplayName    = variantName;
                        // Shows major.minor only, e.g. version 3.7.2 becomes "3.7". variantVersion
                        // is assumed non-null whenever a variant name was returned.
                        m_deviceVariantVersion = string.Format(CultureInfo.CurrentCulture, "{0}.{1}", variantVersion.Major, variantVersion.Minor);
                        m_hasVariant           = true;

                        // Let's try to determine whether this is locked
                        bool empty;
                        // Runs the locking check only for its side effect: it can mark a variant
                        // setup with data but no lock data as corrupt. The locked result and
                        // emptiness are not used here.
                        CheckLockingInformation(LockType.Setup, out empty);
                    }
                }
            }
        }

        private void DetermineMetadataVersion()
        {
            if (!m_haveDeterminedMetadataVersion && !InError)
            {
                if (MetadataKey != null)
                {
                    m_metadataVersion = MetadataKey.MetadataVersion;
                    m_haveDeterminedMetadataVersion = true;
                }
            }
        }

        private void DetermineModelVersion()
        {
            // The model version and its text are cached together, with the text acting as the
            // marker. ToString(1) keeps only the major part, e.g. 4.2.0 gives "4".
            if (m_modelVersionText == null)
            {
                if (!InError && MetadataKey != null)
                {
                    m_modelVersion     = MetadataKey.AutoCodingKey.ModelVersion;
                    // AutoCodingKey is assumed present; callers only reach this for auto-coding
                    // keys.
                    m_modelVersionText = m_modelVersion.ToString(1);
                }
                else
                    m_modelVersionText = string.Empty;
            }
        }

        private void DetermineExtendedProperties()
        {
            if (m_tags == null)
            {
                if (!InError)
                {
                    var properties = SetupPackage.GetExtendedProperties(m_filePath);
                    // Tags are keyed by their own text and sorted in natural order, so numbered
                    // tags order numerically. Duplicate tag strings would make ToDictionary throw.
                    m_tags = new SortedDictionary<string, TagViewModel>(properties.Tags.ToDictionary(tag => tag, tag => new TagViewModel(tag, m_tagColorCache)), NaturalStringComparer.Instance);
                    m_manufacturerVersion = properties.ManufacturerVersion;
                    m_version = properties.Version;
                }
                else
                {
                    // An in-error setup gets an empty tag set and zero versions. These are cached,
                    // so they stay in place until SetTags clears them.
                    m_tags = new SortedDictionary<string, TagViewModel>();
                    m_version = 0;
                    m_manufacturerVersion = 0;
                }
            }
        }
        
        private void DetermineChangelog()
        {
            // Built once and owned by this instance; both the view model and the changelog are
            // disposed in Dispose. When in error, Changelog returns null.
            if (m_changelogViewModel == null && !InError)
            {
                m_changelog = SetupPackage.GetChangelog(m_filePath);
                m_changelogViewModel = new ChangelogViewModel(
                    SupportsLocking && ProtectionCodesMatch, 
                        IsLocked,
                        m_changelog,
                        m_changelogDialogDisplayer);
            }
        }

        private ICollection<byte> ProtectionCode
        {
            get
            {
                // Read at most once, even when it fails or yields null. A null code means the
                // setup does not support locking.
                if (!m_haveProtectionCode)
                {
                    if (!InError)
                    {
                        HandleExceptions(() =>
                        {
                            m_protectionCode = SetupPackage.GetProtectionCodeWithNullCheck(FilePath);
                        });
                    }

                    m_haveProtectionCode = true;
                }

                return m_protectionCode;
            }
        }

        /// <summary>
        /// Refresh this specific setup state.
        /// </summary>
        internal void RefreshState()
        {
            // Clears previous state and error flags first, so an earlier failure does not stick
            // after a refresh.
            State = SetupInRepositoryState.Normal;
            InError = false;

            // Check to see if the file length is zero, which indicates that it has
            // been corrupted in some strange way.
            var fileInfo = new FileInfo(FilePath);
            // A zero-length file is treated as corrupt without trying to open the package.
            // FileInfo.Length throws if the file is missing.
            if (fileInfo.Length == 0)
            {
                MarkAsCorrupt();
                return;
            }

            // Not-supported takes priority over read-only, and it sets InError so the lazy getters
            // stop opening the file.
            if (!DetermineWhetherSupported())
            {
                State   = SetupInRepositoryState.NotSupported;
                InError = true;
            }
            else
            {
                if (DetermineWhetherSetupIsReadOnly())
                    State = SetupInRepositoryState.ReadOnly;
            }
        }

        private bool DetermineWhetherSupported()
        {
            // Defaults to supported, so a package that fails to open is not also reported as
            // unsupported. The failure is recorded through HandleExceptions instead.
            m_isSupported = true;
            HandleExceptions(() =>
            {
                using (var package = MetadataPackage.OpenRead(FilePath))
                {
                    m_isSupported           = package.IsCompatible;
                    m_minimumToolsetVersion = package.MinimumToolsetVersion;
                }
            });
            return m_isSupported;
        }

        private bool DetermineWhetherSetupIsReadOnly()
        {
            var isReadOnly = false;

            // Archived versions are always read-only, regardless of the file attribute.
            if (IsArchivedVersion)
                isReadOnly = true;
            else
            {
                HandleExceptions(() =>
                {
                    var fileInfo = new FileInfo(m_filePath);
                    isReadOnly   = fileInfo.IsReadOnly;
                });
            }

            return isReadOnly;
        }

        /// <summary>
        /// Runs at most once per instance while not in error, and caches both the lock flag and
        /// emptiness. If it ran while in error, m_isLocked stays null; IsLocked then reads as
        /// false, and IsEmpty keeps the default false it set before calling here.
        /// </summary>
        private void DetermineWhetherSetupIsLocked()
        {
            if (m_isLocked == null && !InError)
            {
                bool empty;
                m_isLocked = CheckLockingInformation(LockType.Setup, out empty);
                m_isEmpty  = empty;
            }
        }

        /// <summary>
        /// Reports whether the setup is locked and, through isEmpty, whether it has data. isEmpty
        /// stays true unless data is present, including when already in error. A setup with data
        /// but no lock data, or whose lock check throws ArgumentException, is marked corrupt and
        /// reported as locked.
        /// </summary>
        private bool CheckLockingInformation(LockType lockType, out bool isEmpty)
        {
            var locked = false;
            isEmpty = true;

            if (!InError)
            {
                SetupLockingInformation info = null;

                try
                {
                    HandleExceptions(() =>
                                        {
                                            info = SetupPackage.GetLockingInformation(FilePath, lockType);
                                        });

                    if (info != null &&
                        info.Data != null &&
                        info.Data.Length > 0)
                    {
                        // If there is data, then it means that we're no longer empty
                        isEmpty = false;

                        // Since there is data, we need to see if it is locked. If we don't have any
                        // lock data, then the setup is corrupt.
                        if (info.LockData != null && info.LockData.Length > 0)
                        {
                            // Only the setup's own lock is evaluated; other lock types only
                            // check that lock data is present (marking the setup corrupt when it
                            // is not).
                            if (SupportsLocking && lockType == LockType.Setup)
                            {
                                try
                                {
                                    // If this throws ArgumentException, the setup is treated as
                                    // corrupt and reported as locked, so the UI errs on the side
                                    // of not allowing edits.
                                    locked = ComponentManager.Instance.IsLocked(info.LockData, ProtectionCode, info.Data);
                                }
                                catch (ArgumentException)
                                {
                                    Log.Add(Severity.Error, s_logSource, "Failed to determine whether setup \"{0}\" is locked.", Name);
                                    MarkAsCorrupt();
                                    locked = true;
                                }
                            }
                        }
                        else
                        {
                            Log.Add(Severity.Error, s_logSource, "Setup locking information not found for setup \"{0}\".", Name);
                            MarkAsCorrupt();
                            locked = true;
                        }
                    }
                }
                finally
                {
                    // info is created inside HandleExceptions and may still be null if that call
                    // caught an exception, hence the check.
                    if (info != null)
                        info.Dispose();
                }
            }

            return locked;
        }

        /// <summary>
        /// Locks the setup if it is unlocked.
        /// </summary>
        /// <returns>True if the setup is locked, false if it is unlocked.</returns>
        public bool Lock()
        {
            // Locking only happens when the setup supports it. The result is cached and a change
            // is raised only when the lock succeeded.
            if (SupportsLocking && !IsLocked)
            {
                m_isLocked = SetupPackageExtensions.Lock(FilePath);
                if (m_isLocked == true)
                    OnPropertyChanged(s_isLockedChangedArgs);
            }

            return IsLocked;
        }

        /// <summary>
        /// Unlocks the setup if it is currently locked.
        /// </summary>
        public void Unlock()
        {
            if (SupportsLocking && IsLocked)
            {
                // The lock flag is the inverse of Unlock's success result, so a failed unlock
                // leaves the setup cached as locked.
                m_isLocked = !SetupPackageExtensions.Unlock(FilePath);
                if (m_isLocked == false)
                    OnPropertyChanged(s_isLockedChangedArgs);
            }
        }

        /// <summary>
        /// Turns expected file and format failures into a state: format, serialization and XML
        /// errors mean Corrupt, and IO and access errors mean IOError. Each also sets InError. Any
        /// other exception type is passed through to the caller.
        /// </summary>
        private void HandleExceptions(Action action)
        {
            try
            {
                action();
            }
            catch (FileFormatException ex)
            {
                State = SetupInRepositoryState.Corrupt;
                HandleException(ex);
            }
            catch (IOException ex)
            {
                State = SetupInRepositoryState.IOError;
                HandleException(ex);
            }
            catch (SerializationException ex)
            {
                State = SetupInRepositoryState.Corrupt;
                HandleException(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                State = SetupInRepositoryState.IOError;
                HandleException(ex);
            }
            catch (XmlException ex)
            {
                State = SetupInRepositoryState.Corrupt;
                HandleException(ex);
            }
        }

        /// <summary>
        /// The error message is queued on the dispatcher rather than shown inline. Callers are
        /// often property getters, and a dialog would interrupt binding. The disposal check skips
        /// the message if the item has gone by the time the queued call runs.
        /// </summary>
        private void HandleException(Exception ex)
        {
            InError = true;

            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    // If we were disposed during all this, don't bother showing a dialog or anything
                    if(!IsDisposed)
                        FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, ex, SetupResources.ErrorWhen_RefreshingSetups);
                }), null);
        }

        /// <summary>
        /// Updates <see cref="IsMetadataUpdateAvailable"/>.
        /// </summary>
        internal void UpdateIsMetadataUpdateAvailable()
        {
            var isMetadataUpdateAvailable = false;

            // If the repository disallows updates, the flag is always cleared, even when the cache
            // holds newer metadata.
            if (m_repository.AllowSetupUpdates)
            {
                var metadataKey = MetadataKey;
                if (metadataKey != null)
                {
                    // Picks the highest cached version for the same metadata name after removing
                    // versions this file path has dismissed. A dismissed newest version therefore
                    // lets an older, undismissed one still raise the flag.
                    var latest = m_cachedMetadataKeys.GetCachedMetadataKeys()
                                                     .Where(k => k.MetadataName == metadataKey.MetadataName)
                                                     .Where(k => !m_dismissedMetadataUpdateCache.IsMetadataUpdateDismissedForSetup(FilePath, k))
                                                     .OrderByDescending(k => k.MetadataVersion)
                                                     .FirstOrDefault();

                    if (latest != null)
                    {
                        if (m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadata)
                        {
                            // With automatic updating on, only a major or minor increase counts as
                            // an update, so a newer build or revision alone is ignored. For
                            // example, 2.3.5 against a cached 2.3.9 gives false, while 2.3.5
                            // against 2.4.0 gives true.
                            isMetadataUpdateAvailable = 
                                metadataKey.MetadataVersion.Major < latest.MetadataVersion.Major ||
                                (metadataKey.MetadataVersion.Major == latest.MetadataVersion.Major &&
                                 metadataKey.MetadataVersion.Minor < latest.MetadataVersion.Minor);
                        }
                        else
                        {
                            // Without automatic updating, any higher version in the cache counts,
                            // including build and revision increases.
                            isMetadataUpdateAvailable =
                                metadataKey.MetadataVersion < latest.MetadataVersion;
                        }
                    }
                }
            }

            IsMetadataUpdateAvailable = isMetadataUpdateAvailable;
        }

        /// <summary>
        /// Updates <see cref="IsModelUpdateAvailable"/>.
        /// </summary>
        internal void UpdateIsModelUpdateAvailable()
        {
            var isModelUpdateAvailable = false;

            // As with metadata, the flag is forced false when the repository disallows updates,
            // and only auto-coding setups can have a model update.
            if (m_repository.AllowSetupUpdates)
            {
                var metadataKey = MetadataKey;
                if (metadataKey != null && metadataKey.IsAutoCoding)
                {
                    // Only auto-coding keys with the same metafile name are candidates, and
                    // versions dismissed for this path are skipped before the highest model
                    // version is chosen.
                    var latest = m_cachedMetadataKeys.GetCachedAutoCodingKeysForMetadataName(metadataKey.MetadataName)
                                                     .Where(k => k.MetafileName == metadataKey.MetafileName)
                                                     .Where(k => !m_dismissedMetadataUpdateCache.IsModelUpdateDismissedForSetup(FilePath, k))
                                                     .OrderByDescending(k => k.ModelVersion)
                                                     .FirstOrDefault();

                    if (latest != null)
                    {
                        isModelUpdateAvailable = metadataKey.AutoCodingKey.ModelVersion < latest.ModelVersion;
                    }
                }
            }

            IsModelUpdateAvailable = isModelUpdateAvailable;
        }

        #endregion

        #region Available Updates

        /// <summary>
        /// Ignores the currently available update.
        /// </summary>
        public void IgnoreCurrentMetadataUpdates()
        {
            if (MetadataKey != null)
            {
                m_dismissedMetadataUpdateCache.DismissMetadataUpdatesForSetup(FilePath,
                                                                              MetadataKey);
                UpdateIsMetadataUpdateAvailable();
            }
        }

        /// <summary>
        /// Ignores all updates.
        /// </summary>
        public void IgnoreAllMetadataUpdates()
        {
            m_dismissedMetadataUpdateCache.IgnoreAllMetadataUpdatesForSetup(FilePath);
            UpdateIsMetadataUpdateAvailable();
        }

        /// <summary>
        /// Ignores updates for the currently available model.
        /// </summary>
        public void IgnoreCurrentModelUpdates()
        {
            if (MetadataKey != null)
            {
                m_dismissedMetadataUpdateCache.DismissModelUpdatesForSetup(FilePath,
                                                                           MetadataKey);
                UpdateIsModelUpdateAvailable();
            }
        }

        /// <summary>
        /// Ignores any new models for this setup.
        /// </summary>
        public void IgnoreAllModelUpdates()
        {
            m_dismissedMetadataUpdateCache.IgnoreAllModelUpdatesForSetup(FilePath);
            UpdateIsModelUpdateAvailable();
        }

        /// <summary>
        /// Updates <see cref="IDismissedSetupUpdatesCache"/>.
        /// </summary>
        internal void UpdateDismissedMetadataUpdateCache()
        {
            if (MetadataKey != null)
                m_dismissedMetadataUpdateCache.UpdateCachedSetup(FilePath, MetadataKey);
        }

        /// <summary>
        /// Sets a new set of tags on the setup.
        /// </summary>
        /// <param name="tags">The new tags.</param>
        public void SetTags(IEnumerable<string> tags)
        {
            // Existing tag view models are disposed and the cache is cleared, so the next read of
            // Tags reloads them from the file after the write.
            if (m_tags != null)
            {
                foreach (var tag in m_tags)
                    tag.Value.Dispose();
            }
            m_tags = null;
            SetupPackage.SetTags(m_filePath, tags);
            OnPropertyChanged("Tags");
        }
        #endregion
    }
}
