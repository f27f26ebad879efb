/*
 * Drives the dialog that lets a user switch a setup file's metadata, or its auto-coding model, to
 * another cached version. The constructor reads the setup's current key and change history from
 * the package. It then builds MetadataChoices from cached keys with the same metadata name and
 * preselects a default. Each selection change recomputes whether ApplyCommand is enabled. Apply
 * picks TargetMetadata from the selection, asks for confirmation unless only the auto-coding part
 * changes, and then invokes the success callback, while Cancel only invokes the cancel callback.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Branding;

namespace DordaVio.Toolset.Shell.Setup
{
    public class ChangeMetadataViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// The constructor also casts this object to IEnumerateCachedMetadataKeys and
        /// IMetadataCompatibility, so the object passed in must implement both or the cast throws
        /// InvalidCastException.
        /// </summary>
        private readonly IMetadataCache m_metadataCache;
        private readonly Action m_success;
        private readonly Action m_cancel;
        private readonly ICurrentApplicationWrapper m_currentApplicationWrapper;
        private readonly IStyledMessageBoxHelper m_messageBoxHelper;

        /// <summary>
        /// Key read from the setup file; both the filtering of choices and the default selection
        /// compare against it.
        /// </summary>
        private MetadataKey m_currentKey;
        /// <summary>
        /// Filled lazily by CurrentKeyPreReleaseTag.
        /// </summary>
        private String m_currentKeyPreReleaseTag;

        private ChangeBaseMetadataKeyViewModel m_selectedBaseMetadataViewModel;
        /// <summary>
        /// Holds either a ChangeAutoCodingMetadataKeyViewModel or an AutoCodingProjectViewModel
        /// project row, and Apply and UpdateCommandsCanExecute tell the two apart by type.
        /// </summary>
        private Object m_selectedAutoCodingMetadataViewModel;

        private readonly ObservableCollection<ChangeBaseMetadataKeyViewModel> m_metadataChoices = new ObservableCollection<ChangeBaseMetadataKeyViewModel>();

        private static readonly PropertyChangedEventArgs s_selectedBaseMetadataViewModelChangedArgs = new PropertyChangedEventArgs("SelectedBaseMetadataViewModel");
        private static readonly PropertyChangedEventArgs s_selectedAutoCodingMetadataViewModelChangedArgs = new PropertyChangedEventArgs("SelectedAutoCodingMetadataViewModel");

        private Boolean m_createBackup;
        private static readonly PropertyChangedEventArgs s_createBackupChangedArgs = new PropertyChangedEventArgs("CreateBackup");

        private Boolean m_showAutoCodingText;
        private static readonly PropertyChangedEventArgs s_showAutoCodingTextChangedArgs = new PropertyChangedEventArgs("ShowAutoCodingText");

        private Boolean m_createNewVersion;
        private static readonly PropertyChangedEventArgs s_createNewVersionChangedArgs = new PropertyChangedEventArgs("CreateNewVersion");

        /// <summary>
        /// The constructor assigns selection properties whose setters recompute command state and
        /// raise change notifications, hence the suppressed analysis warning.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        internal ChangeMetadataViewModel(IMetadataCache metadataCache, String setupFilePath, Boolean onQualefenDomain, Action success, Action cancel, 
            ICurrentApplicationWrapper currentApplicationWrapper, IStyledMessageBoxHelper messageBoxHelper, ISetupVersionControl versionControl)
        {
            if (metadataCache == null) throw new ArgumentNullException ("metadataCache");
            if (String.IsNullOrEmpty(setupFilePath)) throw new ArgumentNullException("setupFilePath");
            if (success == null) throw new ArgumentNullException ("success");
            if (cancel == null) throw new ArgumentNullException("cancel");
            if (currentApplicationWrapper == null) throw new ArgumentNullException("currentApplicationWrapper");
            if (messageBoxHelper == null) throw new ArgumentNullException("messageBoxHelper");
            if (versionControl == null) throw new ArgumentNullException("versionControl");

            m_metadataCache = metadataCache;
            m_success = success;
            m_cancel = cancel;
            m_currentApplicationWrapper = currentApplicationWrapper;
            m_messageBoxHelper = messageBoxHelper;
            // Version history is looked up by the bare file name, so a path ending in Plant.setup
            // is queried as Plant.
            HasVersionHistory = versionControl.AnyVersionHistory(Path.GetFileNameWithoutExtension(setupFilePath));
            OnQualefenDomain = onQualefenDomain;
            // Both commands must exist before SetDefaultSelectedMetadataKeys runs, because the
            // selection setters call UpdateCommandsCanExecute, which writes to ApplyCommand.
            ApplyCommand = new ParameterlessCommand (Apply);
            CancelCommand = new ParameterlessCommand(Cancel);

            // The package is opened only to read the change history and the current key, and it is
            // disposed before the cache is queried.
            using (MetadataPackage package = MetadataPackage.OpenRead(setupFilePath))
            {
                ChangeHistory = package.ChangeHistory;
                m_currentKey = package.MetadataKey;
            }

            var cache = (IEnumerateCachedMetadataKeys)m_metadataCache;
            IMetadataCompatibility metadataCompatibility = (IMetadataCompatibility)m_metadataCache;

            // Only keys with the current metadata name qualify, ordered newest first.
            var candidates = cache.GetCachedMetadataKeys().Where(k => k.MetadataName == m_currentKey.MetadataName).OrderByDescending(k => k.MetadataVersion);
            // Auto-coding keys are fetched once and shared by every choice. Whether any exist
            // decides whether same-version choices are offered and whether the auto-coding text is
            // shown.
            var autoCodingKeys = cache.GetCachedAutoCodingKeysForMetadataName(m_currentKey.MetadataName);

            if (m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadata)
            {
                // With automatic updating, keys are grouped by major.minor and only the highest
                // key in each group is offered. For example, cached 2.1.0, 2.1.3 and 2.0.4 yield
                // the choices 2.1.3 and 2.0.4.
                var metadataGroups = candidates.GroupBy(k => k.MetadataVersion.ToString(2));
                foreach (var g in metadataGroups)
                {
                    // Sorting ascending and taking Last yields the highest full version in the
                    // group.
                    MetadataKey key = g.OrderBy(x =>
                        x.MetadataVersion
                    ).Last();

                    Version minimumToolsetVersion = metadataCompatibility.GetMinimumToolsetVersion(key);

                    //only if the metadata key is not older than the existing key, or 
                    //older keys are allowed on this domain
                    if ((key.MetadataVersion >= m_currentKey.MetadataVersion) || (key.MetadataVersion < m_currentKey.MetadataVersion) & onQualefenDomain)
                    {
                        //only if the version of the metadata is not the same, or it is the same
                        //and we have autocoding keys to replace
                        if (key.MetadataVersion != m_currentKey.MetadataVersion || autoCodingKeys.Any())
                        {
                            m_metadataChoices.Add(new ChangeBaseMetadataKeyViewModel(m_metadataCache, m_currentKey, key,
                                                                                     minimumToolsetVersion, autoCodingKeys));
                        }
                    }
                }
            }
            else
            {
                // Without automatic updating every cached version becomes its own choice, kept in
                // the newest-first order of candidates.
                foreach (MetadataKey key in candidates)
                {
                    Version minimumToolsetVersion = metadataCompatibility.GetMinimumToolsetVersion(key);

                    //only if the metadata key is not older than the existing key, or older keys are allowed on this domain
                    if ((key.MetadataVersion >= m_currentKey.MetadataVersion) ||
                        ((key.MetadataVersion < m_currentKey.MetadataVersion) && onQualefenDomain))
                    {
                        //only if the version of the metadata is not the same, or it is the same
                        //and we have autocoding keys to replace
                        if (key.MetadataVersion != m_currentKey.MetadataVersion || autoCodingKeys.Any())
                        {
                            m_metadataChoices.Add(new ChangeBaseMetadataKeyViewModel(m_metadataCache, m_currentKey, key,
                                                                                     minimumToolsetVersion, autoCodingKeys));
                        }
                    }
                }
            }

            if (autoCodingKeys.Any())
            {
                // Assigned to the field, so no change notification is raised during construction.
                m_showAutoCodingText = true;
            }

            // Must run after MetadataChoices is filled, since it picks from that list.
            SetDefaultSelectedMetadataKeys();
            // Needed when MetadataChoices is empty: no selection setter has run, so this call is
            // what leaves ApplyCommand disabled.
            UpdateCommandsCanExecute();
        }

        public ChangeBaseMetadataKeyViewModel SelectedBaseMetadataViewModel
        {
            get { return m_selectedBaseMetadataViewModel; }
            set
            {
                // Reference comparison. On a real change, Apply's enablement is recomputed before
                // listeners are notified.
                if (m_selectedBaseMetadataViewModel != value)
                {
                    m_selectedBaseMetadataViewModel = value;
                    UpdateCommandsCanExecute();

                    OnPropertyChanged(s_selectedBaseMetadataViewModelChangedArgs);
                }
            }
        }

        public Object SelectedAutoCodingMetadataViewModel
        {
            get { return m_selectedAutoCodingMetadataViewModel; }
            set
            {
                // Same pattern as SelectedBaseMetadataViewModel: Apply's enablement is updated
                // before the notification.
                if (m_selectedAutoCodingMetadataViewModel != value)
                {
                    m_selectedAutoCodingMetadataViewModel = value;
                    UpdateCommandsCanExecute();

                    OnPropertyChanged(s_selectedAutoCodingMetadataViewModelChangedArgs);
                }
            }
        }

        public ObservableCollection<ChangeBaseMetadataKeyViewModel> MetadataChoices
        {
            get { return m_metadataChoices; }
        }

        public Boolean ShowAutoCodingText
        {
            get { return m_showAutoCodingText; }
            set
            {
                if (m_showAutoCodingText != value)
                {
                    m_showAutoCodingText = value;

                    OnPropertyChanged(s_showAutoCodingTextChangedArgs);
                }
            }
        }

        public ParameterlessCommand ApplyCommand { get; private set; }
        public ParameterlessCommand CancelCommand { get; private set; }

        //this is the metadata key of the setup itself         
        public MetadataKey CurrentKey
        {
            get { return m_currentKey; }
        }

        //this provides the pre release tag part of the key if there is one        
        public String CurrentKeyPreReleaseTag
        {
            get
            {
                // A null result from GetPreReleaseTag is not cached, so the cache is asked again
                // on the next read.
                if (m_currentKeyPreReleaseTag == null)
                {
                    m_currentKeyPreReleaseTag = m_metadataCache.GetPreReleaseTag(CurrentKey);
                }

                return m_currentKeyPreReleaseTag;
            }
        }

        public Boolean OnQualefenDomain { get; private set; }

        /// <summary>
        /// Taken from the package at construction and not refreshed afterwards.
        /// </summary>
        public String ChangeHistory { get; private set; }

        /// <summary>
        /// Set by Apply, and it stays set even if the user then declines the confirmation.
        /// </summary>
        public ChangeMetadataKeyViewModel TargetMetadata { get; private set; }

        public Boolean CreateBackup
        {
            get
            {
                return m_createBackup;
            }
            set
            {
                if (m_createBackup != value)
                {
                    m_createBackup = value;

                    OnPropertyChanged(s_createBackupChangedArgs);
                }
            }
        }

        public Boolean AutomaticallyUpdateMetadata
        {
            get
            {
                // Read live from the cache options, whereas the choice list was built from the
                // value at construction time.
                return m_metadataCache.MetadataOptions.AutomaticallyUpdateMetadata;
            }
        }

        /// <summary>
        /// Computed once in the constructor from the version control lookup.
        /// </summary>
        public Boolean HasVersionHistory
        {
            get;
        }

        public Boolean CreateNewVersion
        {
            get { return m_createNewVersion; }
            set { Set (s_createNewVersionChangedArgs, ref m_createNewVersion, value); }
        }

        private void SetDefaultSelectedMetadataKeys()
        {
            // With no choices, nothing is selected.
            if (m_metadataChoices.Any())
            {
                if (CurrentKey.IsAutoCoding)
                {
                    // For an auto-coding setup, the choice with the same base metadata is
                    // selected. First throws InvalidOperationException if no choice has IsSame,
                    // and on the next line if no project row has the current project name.
                    SelectedBaseMetadataViewModel = m_metadataChoices.First(m => m.IsSame);
                    AutoCodingProjectViewModel autoCodingProject = SelectedBaseMetadataViewModel.AutoCodingProjectViewModels.First(p => p.ProjectName == CurrentKey.AutoCodingKey.ProjectName);
                    autoCodingProject.IsExpanded = true;
                    // The matching project row is expanded and its highest model version is
                    // preselected, which may differ from the setup's current one.
                    SelectedAutoCodingMetadataViewModel = autoCodingProject.ChangeAutoCodingMetadataKeyViewModels.OrderByDescending(a => a.ModelVersion).First();
                }
                else
                {
                    SelectedBaseMetadataViewModel = m_metadataChoices.OrderByDescending(m => m.Key.MetadataVersion).First();
                }
            }
        }

        private void Apply()
        {
            // If a project row is selected rather than a version, the base choice becomes the
            // target.
            if (m_selectedAutoCodingMetadataViewModel != null)
            {
                ChangeAutoCodingMetadataKeyViewModel autoCoding = m_selectedAutoCodingMetadataViewModel as ChangeAutoCodingMetadataKeyViewModel;
                if (autoCoding != null)
                {
                    TargetMetadata = autoCoding;
                }
                else
                {
                    TargetMetadata = m_selectedBaseMetadataViewModel;
                }
            }
            else
            {
                TargetMetadata = m_selectedBaseMetadataViewModel;
            }

            // Changes that keep the base metadata version go through without a prompt.
            if (TargetMetadata.IsSame || TargetMetadata.IsAutoCodingChangeOnly)
            {
                m_success();
            }
            else if (TargetMetadata.IsDowngrade)
            {
                // A downgrade gets a warning prompt whose default button is Cancel. Only OK
                // invokes success; otherwise the dialog stays open and neither callback runs.
                if (System.Windows.MessageBoxResult.OK == m_messageBoxHelper.Show(m_currentApplicationWrapper.MainWindow,
                                           SetupResources.ChangeMetadataWindow_ConfirmDowngrade, ApplicationDetails.FullApplicationTitle,
                                           System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Exclamation, System.Windows.MessageBoxResult.Cancel))
                {
                    m_success();
                }
            }
            else
            {
                // Any other change also needs confirmation, again with Cancel as the default.
                if (System.Windows.MessageBoxResult.OK == m_messageBoxHelper.Show(m_currentApplicationWrapper.MainWindow,
                                            SetupResources.ChangeMetadataWindow_ConfirmChange, ApplicationDetails.FullApplicationTitle,
                                            System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.Cancel))
                {
                    m_success();
                }
            }
        }

        private void Cancel()
        {
            m_cancel();
        }

        /// <summary>
        /// Enables Apply only when the current selection would actually change something.
        /// </summary>
        private void UpdateCommandsCanExecute()
        {
            Boolean enabled = false;
            if (m_selectedBaseMetadataViewModel != null)
            {
                // When the base choice has project rows, Apply needs a selection among them; with
                // nothing selected it stays disabled.
                if (m_selectedBaseMetadataViewModel.AutoCodingProjectViewModels.Any())
                {
                    if (m_selectedAutoCodingMetadataViewModel != null)
                    {
                        ChangeAutoCodingMetadataKeyViewModel autoCodingVersion = m_selectedAutoCodingMetadataViewModel as ChangeAutoCodingMetadataKeyViewModel;
                        if (autoCodingVersion != null)
                        {
                            // A selected version enables Apply unless both it and the base choice
                            // match the current setup. For example, the same base with the same
                            // model version stays disabled.
                            enabled = (!autoCodingVersion.IsSame || !m_selectedBaseMetadataViewModel.IsSame) ? true : false;
                        }
                        else
                        {
                            //same setup but no autocoding project selected means remove it
                            AutoCodingProjectViewModel autoCodingProject = m_selectedAutoCodingMetadataViewModel as AutoCodingProjectViewModel;
                            if (autoCodingProject != null)
                            {
                                // Only the project row with a null key enables Apply; selecting
                                // any other project row leaves it disabled.
                                if (autoCodingProject.IsNullKey)
                                {
                                    enabled = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without project rows, Apply is enabled only for a base choice that differs
                    // from the current one.
                    if (!m_selectedBaseMetadataViewModel.IsSame)
                    {
                        enabled = true;
                    }
                }

            }

            ApplyCommand.IsExecuteDisabled = !enabled;
        }
    }
}
