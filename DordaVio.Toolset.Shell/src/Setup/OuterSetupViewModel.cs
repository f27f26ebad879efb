/*
 * Wraps a setup view model created through a MetadataCache and exposes it to the shell as a tab
 * with change notification. The constructor creates the inner model, subscribes to its twelve
 * change events and copies their starting values into local fields. It then builds the auxiliary
 * list, with a device-level entry first, and computes send ability. After that, each inner event
 * runs a handler here that writes through a private setter, which raises PropertyChanged and/or a
 * dedicated event only when the value changes. Commands such as Save, Send, Undo and Merge pass
 * straight to the inner model, and Dispose removes the subscriptions and releases the lease
 * sponsor.
 */
using System;
using System.AddIn.Pipeline;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Windows;
using System.Windows.Data;
using Newtonsoft.Json.Linq;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Toolset;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.Shell.Setup.Comparison;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Deriving from MarshalByRefObject makes this instance cross a remoting boundary by reference,
    /// so the inner model, which gets `this` as a constructor argument, calls back into this same
    /// object.
    /// </summary>
    public class OuterSetupViewModel : MarshalByRefObject, IOuterSetupViewModel, IDisposable, INotifyPropertyChanged, ITabContent, IUnsavedChanges
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Mirrored from the inner model by the TitleChanged handler and seeded once in the
        /// constructor; setting an equal value raises nothing.
        /// </summary>
        public string Title
        {
            get
            {
                return m_title;
            }
            set
            {
                if(m_title != value)
                {
                    m_title = value;
                    OnPropertyChanged(s_titlePropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// These pass-through properties read the inner model live on every access, keep no local
        /// copy and raise no change notification of their own.
        /// </summary>
        public int Version { get { return m_innerViewModel.Version; } }

        public int ManufacturerVersion { get { return m_innerViewModel.ManufacturerVersion; } }

        public IEnumerable<string> BackwardNavigationItems { get { return m_innerViewModel.BackwardNavigationItems; } }

        public IEnumerable<string> ForwardNavigationItems { get { return m_innerViewModel.ForwardNavigationItems; } }

        public IEnumerable<string> RedoItems { get { return m_innerViewModel.RedoItems; } }

        public IEnumerable<string> UndoItems { get { return m_innerViewModel.UndoItems; } }

        /// <summary>
        /// When CanSend is false the tooltip shows the current status message, so the reason
        /// sending is blocked appears on the button; the SendStatusMessageChanged handler raises
        /// this property's change.
        /// </summary>
        public string SendButtonTooltip
        {
            get
            {
                if(CanSend)
                    return Resources.SendSetup;
                else
                    return SendStatusMessage;
            }
        }

        public string DeviceDisplayName { get { return m_deviceDisplayName; } }

        public IEnumerable<SetupAuxiliaryViewModel> Auxiliaries { get { return m_auxiliaries; } }

        /// <summary>
        /// The count includes the device-level entry with the empty name, so one reported auxiliary
        /// gives 2 &gt; 1 and the result is true.
        /// </summary>
        public bool MultipleAuxiliaries { get { return m_auxiliaries.Count > 1; } }

        public ISetupOptions SetupOptions
        {
            get
            {
                return m_setupOptions;
            }
        }

        public SetupSectionViewModel SetupSectionViewModel { get; }

        /// <summary>
        /// Built on first read and cached in m_setupEditorUserInterface, so every later read,
        /// including TabContentView, returns the same element built from the inner model's window
        /// handle.
        /// </summary>
        public FrameworkElement SetupEditorUserInterface
        {
            get
            {
                if(m_setupEditorUserInterface == null)
                {
                    // Add adapter class to convert contract into view
                    m_setupEditorUserInterface = FrameworkElementAdapters.ContractToViewAdapter(m_innerViewModel.SetupEditorWindowHandle);
                }

                return m_setupEditorUserInterface;
            }
        }

        /// <summary>
        /// Reads the device-level status stored under the empty-string key and relies on the inner
        /// model's status map holding that entry; a change is announced from the SendStatusChanged
        /// handler.
        /// </summary>
        public bool IsOnDevice
        {
            get
            {
                return SendStatus[string.Empty] == SetupSendStatus.ReadySetupsEqual;
            }
        }

        internal IDictionary<string, SetupSendStatus> SendStatus
        {
            get
            {
                return m_innerViewModel.SendStatus;
            }
        }

        /// <summary>
        /// Written only by UpdateCanSend(); changes are announced through CanSendChanged, and
        /// PropertyChanged is not raised for this property.
        /// </summary>
        public bool CanSend
        {
            get
            {
                return m_canSend;
            }
            private set
            {
                if(value != m_canSend)
                {
                    m_canSend = value;
                    if(CanSendChanged != null)
                        CanSendChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler CanSendChanged;

        /// <summary>
        /// Written only by UpdateCanSend(), which makes it true only when sending is possible at
        /// all, the options allow parameter updates and the inner model allows updates.
        /// </summary>
        public bool CanSendUpdates
        {
            get
            {
                return m_canSendUpdates;
            }
            private set
            {
                if(value != m_canSendUpdates)
                {
                    m_canSendUpdates = value;
                    if(CanSendUpdatesChanged != null)
                        CanSendUpdatesChanged(this, EventArgs.Empty);

                    // Whenever this value flips, the banner flag is recomputed from whether any
                    // dynamic data set differences exist. Here the CanUpdateParameters condition
                    // that UpdateShowDynamicDataSetDifferencesBanner also checks is not part of
                    // the test.
                    ShowDynamicDataSetDifferencesBanner = m_innerViewModel.DynamicDataSetDifferences.Any();
                }
            }
        }

        public event EventHandler CanSendUpdatesChanged;

        public bool CanRestoreSentValues
        {
            get { return m_canRestoreSentValues; }
            private set
            {
                if(value != m_canRestoreSentValues)
                {
                    m_canRestoreSentValues = value;
                    if(CanRestoreSentValuesChanged != null)
                        CanRestoreSentValuesChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler CanRestoreSentValuesChanged;

        /// <summary>
        /// Copies the inner flag so the setter raises CanRestoreSentValuesChanged only on a real
        /// change.
        /// </summary>
        private void m_innerViewModel_CanRestoreSentValuesChanged(object sender, EventArgs e)
        {
            CanRestoreSentValues = m_innerViewModel.CanRestoreSentValues;
        }

        public bool ShowTestCompilationButton
        {
            get
            {
                return m_diagnosticOptions.ShowTestCompilationButton;
            }
        }

        public IParameterlessCommand TestCompilation { get; private set; }

        /// <summary>
        /// Recomputes per-auxiliary and overall send ability from the inner model's status map. It
        /// runs at construction, on each SendStatusChanged and on each CanUpdateParametersChanged.
        /// </summary>
        private void UpdateCanSend()
        {
            var canSendAny = false;
            // When the device-level status is ReadySetupsNotEqual and setup updates are not allowed, no
            // auxiliary is evaluated, and CanSend and CanSendUpdates both end up false.
            if(Settings.Default.AllowSetupUpdates || SendStatus[string.Empty] != SetupSendStatus.ReadySetupsNotEqual)
            {
                // The loop includes the device-level entry at index 0, whose empty name looks up
                // the same status that IsOnDevice reads.
                foreach(var auxiliary in m_auxiliaries)
                {
                    // The compound OR never short-circuits the call, so every auxiliary's own
                    // CanSend is refreshed even after one has already been found sendable.
                    canSendAny |= UpdateCanSend(auxiliary);
                }
            }
            CanSend = canSendAny;

            // Example: one auxiliary ready, CanUpdateParameters true, inner CanSendUpdates false
            // gives CanSend true and CanSendUpdates false.
            CanSendUpdates = canSendAny && m_setupOptions.CanUpdateParameters && m_innerViewModel.CanSendUpdates;
        }

        /// <summary>
        /// Sets this auxiliary's CanSend from its status and returns true only for the two ready
        /// statuses; all other listed statuses set it false and return false.
        /// </summary>
        private bool UpdateCanSend(SetupAuxiliaryViewModel auxiliary)
        {
            var canSendAny = false;

            SetupSendStatus sendStatus;
            // If the map has no entry for this name, the auxiliary's CanSend is left as it was and
            // false is returned.
            if(m_innerViewModel.SendStatus.TryGetValue(auxiliary.Name, out sendStatus))
            {
                switch(sendStatus)
                {
                    case SetupSendStatus.NoActiveDevice:
                    case SetupSendStatus.ActiveDeviceIsTelemetryDevice:
                    case SetupSendStatus.MetafileNameMismatch:
                    case SetupSendStatus.DeviceMetafileVersionTooLow:
                    case SetupSendStatus.SetupMetafileVersionTooLow:
                    case SetupSendStatus.ValidationErrors:
                    case SetupSendStatus.DeviceDisconnected:
                    case SetupSendStatus.DeviceInitializingOrBusy:
                    case SetupSendStatus.DeviceSending:
                    case SetupSendStatus.DeviceCheckingDataSets:
                    case SetupSendStatus.DeviceError:
                    case SetupSendStatus.DeviceNotSupported:
                    case SetupSendStatus.VariantMismatch:
                    case SetupSendStatus.VariantMismatchCanOnlyChangeSetupToMatchDevice:
                    case SetupSendStatus.VariantMismatchDeviceNotLicensedForVariant:
                    case SetupSendStatus.VariantMismatchDeviceDoesNotSupportVariants:
                    case SetupSendStatus.LicenseRequiredToSendUnlockedSetup:
                    case SetupSendStatus.DeviceOffloading:
                    case SetupSendStatus.DeviceFirmwareUpdating:
                    case SetupSendStatus.DeviceUnavailable:
                        auxiliary.CanSend = false;
                        break;

                    // These statuses allow sending, whether or not the setup on the device
                    // already equals this one.
                    case SetupSendStatus.ReadySetupsEqual:
                    case SetupSendStatus.ReadySetupsNotEqual:
                        auxiliary.CanSend = true;
                        canSendAny = true;
                        break;

                    // A status value that no case above lists throws UnexpectedEnumValueException.
                    // A new SetupSendStatus member therefore needs a case here before it can be
                    // reported.
                    default:
                        throw new UnexpectedEnumValueException("sendStatus", (int)sendStatus, typeof(SetupSendStatus));
                }
            }

            return canSendAny;
        }

        /// <summary>
        /// Read-only setups are refused before anything reaches the inner model, and the exception
        /// message includes the path. SaveAs has no such check.
        /// </summary>
        public void Save()
        {
            if(m_isReadonly)
                throw new InvalidOperationException(@"Attempting to save read-only setup. " + FilePath);

            m_innerViewModel.Save();
        }

        /// <summary>
        /// FilePath is updated only after the inner save returns, so if the inner save throws, the
        /// old path is kept.
        /// </summary>
        public void SaveAs(string filePath, bool saveVersionHistory)
        {
            m_innerViewModel.SaveAs(filePath, saveVersionHistory);
            FilePath = filePath;
        }

        public void Send(IList<string> targetAuxiliaries)
        {
            m_innerViewModel.Send(targetAuxiliaries);
        }

        public void SendUpdates()
        {
            m_innerViewModel.SendUpdates();
        }

        public void RestoreSentValues()
        {
            m_innerViewModel.RestoreSentValues();
        }

        public void NavigateBackward()
        {
            m_innerViewModel.NavigateBackward();
        }

        public void NavigateForward()
        {
            m_innerViewModel.NavigateForward();
        }

        public void NavigateTo(string uri)
        {
            m_innerViewModel.NavigateTo(uri);
        }

        public void Undo()
        {
            m_innerViewModel.Undo();
        }

        public void Redo()
        {
            m_innerViewModel.Redo();
        }

        /// <summary>
        /// Generates merge data based on merge instructions
        /// </summary>
        /// <param name="mergeInstructions">Merge instructions</param>
        /// <returns>Serialized merge data</returns>
        public Stream GenerateMergeData(IMergeInstructions mergeInstructions)
        {
            //Get the serialized merge data
            return m_innerViewModel.GenerateMergeData(mergeInstructions);
        }

        /// <summary>
        /// Applies merge instructions
        /// </summary>
        /// <param name="mergeInstructions">Stream containing serialized merge instructions</param>
        /// <returns>The merge result</returns>
        public MergeResult Merge(Stream mergeInstructions)
        {
            return m_innerViewModel.Merge(mergeInstructions);
        }

        public bool HasUnsavedChanges
        {
            get
            {
                return m_hasUnsavedChanges;
            }
            private set
            {
                if(m_hasUnsavedChanges != value)
                {
                    m_hasUnsavedChanges = value;
                    OnPropertyChanged(s_hasUnsavedChangesPropertyChangedEventArgs);
                    OnHasUnsavedChangesChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler HasUnsavedChangesChanged;

        /// <summary>
        /// Builds the banner text from the inner list of differences. For none it returns an empty
        /// string, and for one it formats that single item. For more than one, all but the last are
        /// joined with ", ", so ["A","B","C"] passes "A, B" and "C" to the X-and-Y resource.
        /// </summary>
        public string DynamicDataSetDifferences
        {
            get
            {
                var result = string.Empty;
                var differences = m_innerViewModel.DynamicDataSetDifferences;
                var count = differences.Count();
                if(count == 1)
                    result = string.Format(CultureInfo.CurrentCulture, SetupResources.DifferencesDetectedBetweenSetupAndDeviceX, differences.Single());
                else if(count > 1)
                    result = string.Format(CultureInfo.CurrentCulture, SetupResources.DifferencesDetectedBetweenSetupAndDeviceXAndY, string.Join(@", ", differences.Take(count - 1)), differences.Last());

                return result;
            }
        }

        /// <summary>
        /// Raises both its dedicated event and PropertyChanged on change. It is written from the
        /// CanSendUpdates setter and from UpdateShowDynamicDataSetDifferencesBanner.
        /// </summary>
        public bool ShowDynamicDataSetDifferencesBanner
        {
            get
            {
                return m_showDynamicDataSetDifferencesBanner;
            }
            private set
            {
                if(value != m_showDynamicDataSetDifferencesBanner)
                {
                    m_showDynamicDataSetDifferencesBanner = value;
                    if(ShowDynamicDataSetDifferencesBannerChanged != null)
                        ShowDynamicDataSetDifferencesBannerChanged(this, EventArgs.Empty);

                    OnPropertyChanged(s_showDynamicDataSetDifferencesBannerPropertyChangedEventArgs);
                }
            }
        }

        public event EventHandler ShowDynamicDataSetDifferencesBannerChanged;

        /// <summary>
        /// This property and CanNavigateForward, CanUndo and CanRedo below share one pattern: an
        /// inner event handler copies the inner flag, and the setter raises PropertyChanged and
        /// then the matching Changed event only when the value differs.
        /// </summary>
        internal bool CanNavigateBackward
        {
            get
            {
                return m_canNavigateBackward;
            }
            private set
            {
                if(m_canNavigateBackward != value)
                {
                    m_canNavigateBackward = value;
                    OnPropertyChanged(s_canNavigateBackwardPropertyChangedEventArgs);
                    OnCanNavigateBackwardChanged(EventArgs.Empty);
                }
            }
        }
        internal event EventHandler CanNavigateBackwardChanged;

        internal bool CanNavigateForward
        {
            get
            {
                return m_canNavigateForward;
            }
            private set
            {
                if(m_canNavigateForward != value)
                {
                    m_canNavigateForward = value;
                    OnPropertyChanged(s_canNavigateForwardPropertyChangedEventArgs);
                    OnCanNavigateForwardChanged(EventArgs.Empty);
                }
            }
        }
        internal event EventHandler CanNavigateForwardChanged;

        internal bool CanUndo
        {
            get
            {
                return m_canUndo;
            }
            private set
            {
                if(m_canUndo != value)
                {
                    m_canUndo = value;
                    OnPropertyChanged(s_canUndoPropertyChangedEventArgs);
                    OnCanUndoChanged(EventArgs.Empty);
                }
            }
        }
        internal event EventHandler CanUndoChanged;

        internal bool CanRedo
        {
            get
            {
                return m_canRedo;
            }
            private set
            {
                if(m_canRedo != value)
                {
                    m_canRedo = value;
                    OnPropertyChanged(s_canRedoPropertyChangedEventArgs);
                    OnCanRedoChanged(EventArgs.Empty);
                }
            }
        }
        internal event EventHandler CanRedoChanged;

        /// <summary>
        /// Copied from the inner model; the handler that writes it also raises the change of
        /// SendButtonTooltip, which depends on it.
        /// </summary>
        public string SendStatusMessage
        {
            get
            {
                return m_sendStatusMessage;
            }
            private set
            {
                if(m_sendStatusMessage != value)
                {
                    m_sendStatusMessage = value;
                    OnPropertyChanged(s_sendStatusMessagePropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Starts as the constructor's fileName and changes only through SaveAs.
        /// </summary>
        public string FilePath
        {
            get
            {
                return m_filePath;
            }
            private set
            {
                if(value != m_filePath)
                {
                    m_filePath = value;
                    OnPropertyChanged(s_filePathPropertyChangedEventArgs);
                }
            }
        }

        public MetadataKey Key { get { return m_metadataKey; } }

        public bool IsReadOnly { get { return m_isReadonly; } }

        internal string Variant { get { return m_innerViewModel.Variant; } }

        internal Version VariantVersion { get { return m_innerViewModel.VariantVersion; } }

        internal bool HasVersionHistory { get { return m_innerViewModel.HasVersionHistory; } }

        /// <summary>
        /// Copying through the setter turns a repeated inner event with an unchanged value into no
        /// notification here.
        /// </summary>
        private void m_innerViewModel_HasUnsavedChangesChanged(object sender, EventArgs e)
        {
            HasUnsavedChanges = m_innerViewModel.HasUnsavedChanges;
        }

        /// <summary>
        /// The text is announced first, then the banner flag is recomputed, so a view that shows
        /// the banner already has the new text.
        /// </summary>
        private void m_innerViewModel_DynamicDataSetDifferencesChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_dynamicDataSetDifferencesPropertyChangedEventArgs);
            UpdateShowDynamicDataSetDifferencesBanner();
        }

        /// <summary>
        /// The banner shows only when differences exist and the options allow parameter updates.
        /// </summary>
        private void UpdateShowDynamicDataSetDifferencesBanner()
        {
            ShowDynamicDataSetDifferencesBanner = m_innerViewModel.DynamicDataSetDifferences.Any() && m_setupOptions.CanUpdateParameters;
        }

        private void m_innerViewModel_CanNavigateBackwardChanged(object sender, EventArgs e)
        {
            CanNavigateBackward = m_innerViewModel.CanNavigateBackward;
        }

        private void m_innerViewModel_CanNavigateForwardChanged(object sender, EventArgs e)
        {
            CanNavigateForward = m_innerViewModel.CanNavigateForward;
        }

        private void m_innerViewModel_CanUndoChanged(object sender, EventArgs e)
        {
            CanUndo = m_innerViewModel.CanUndo;
        }

        private void m_innerViewModel_CanRedoChanged(object sender, EventArgs e)
        {
            CanRedo = m_innerViewModel.CanRedo;
        }

        /// <summary>
        /// Send ability is recomputed before IsOnDevice is announced; both derive from the same
        /// status map.
        /// </summary>
        private void m_innerViewModel_SendStatusChanged(object sender, EventArgs e)
        {
            UpdateCanSend();

            OnPropertyChanged(s_isOnDevicePropertyChangedEventArgs);
        }

        private void m_innerViewModel_TitleChanged(object sender, EventArgs e)
        {
            Title = m_innerViewModel.Title;
        }

        private void m_innerViewModel_SendStatusMessageChanged(object sender, EventArgs e)
        {
            SendStatusMessage = m_innerViewModel.SendStatusMessage;
            OnPropertyChanged(s_sendButtonTooltipPropertyChangedEventArgs);
        }

        /// <summary>
        /// Reconciles m_auxiliaries with the inner model's names by name while keeping the
        /// device-level entry at index 0. Example: with entries [device, A, B] and inner names [B,
        /// C], A is removed and C is added, giving [device, B, C].
        /// </summary>
        private void m_innerViewModel_AuxiliariesChanged(object sender, EventArgs e)
        {
            // Skip(1) leaves out the device-level entry so it is never removed. ToList takes a
            // snapshot, so removing from m_auxiliaries below does not change the sequence being
            // enumerated.
            var existingAuxiliaries = m_auxiliaries.Skip(1).ToList();

            // Remove the auxiliaries that are no longer present
            foreach(var existingAuxiliary in existingAuxiliaries.Where(p => !m_innerViewModel.Auxiliaries.Contains(p.Name)))
            {
                m_auxiliaries.Remove(existingAuxiliary);
            }

            // Add the new auxiliaries
            foreach(var newAuxiliary in m_innerViewModel.Auxiliaries.Where(p => !existingAuxiliaries.Any(cp => cp.Name == p)))
            {
                var result = new SetupAuxiliaryViewModel(this, m_deviceDisplayName, newAuxiliary);
                // A new entry gets its own CanSend at once, but the overall CanSend and
                // CanSendUpdates are not recomputed here.
                UpdateCanSend(result);
                m_auxiliaries.Add(result);
            }

            OnPropertyChanged(s_multipleAuxiliariesPropertyChangedEventArgs);
        }

        private void m_diagnosticOptions_ShowTestCompilationButtonChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(s_showTestCompilationButtonPropertyChangedEventArgs);
        }

        /// <summary>
        /// Both CanSendUpdates and the banner depend on CanUpdateParameters, so both are
        /// recomputed.
        /// </summary>
        private void m_setupOptions_CanUpdateParametersChanged(object sender, bool e)
        {
            UpdateCanSend();
            UpdateShowDynamicDataSetDifferencesBanner();
        }

        private void m_innerViewModel_CanCompileChanged(object sender, EventArgs e)
        {
            UpdateCanTestCompilation();
        }

        /// <summary>
        /// Requires TestCompilation to be assigned already, because it writes that command's
        /// IsExecuteDisabled.
        /// </summary>
        private void UpdateCanTestCompilation()
        {
            TestCompilation.IsExecuteDisabled = !m_innerViewModel.CanCompile;
        }

        private void OnTestCompilation()
        {
            m_innerViewModel.Compile();
        }

        /// <summary>
        /// Every notifying setter here passes one of the cached static argument objects.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if(PropertyChanged != null)
                PropertyChanged(this, args);
        }

        /// <summary>
        /// The order of steps matters. Options are hooked first, then the inner model is created,
        /// leased and hooked. Its values are copied only after that, and the command is created
        /// before UpdateCanTestCompilation uses it. Auxiliaries are built before UpdateCanSend
        /// reads them.
        /// </summary>
        internal OuterSetupViewModel(MetadataCache cache, MetadataKey key, string fileName, bool isReadOnly, bool openingDuringSend, bool openingDuringSetupComparison, IDiagnosticOptions diagnosticOptions, ISetupOptions setupOptions, SetupSectionViewModel setupSectionViewModel)
        {
            Log.Add(Severity.Debug, s_logSource, "Preparing to load setup '{0}'", fileName);

            SetupSectionViewModel = setupSectionViewModel;
            m_filePath = fileName;
            m_isReadonly = isReadOnly;
            m_metadataKey = key;
            m_diagnosticOptions = diagnosticOptions;
            m_diagnosticOptions.ShowTestCompilationButtonChanged += m_diagnosticOptions_ShowTestCompilationButtonChanged;

            m_setupOptions = setupOptions;
            m_setupOptions.CanUpdateParametersChanged += m_setupOptions_CanUpdateParametersChanged;

            // CreateInstance returns a handle that Unwrap resolves to the object. The arguments
            // pass the file name, render mode, this instance and both opening flags to the inner
            // model.
            m_innerViewModel = (InnerSetupViewModel)cache.CreateInstance<InnerSetupViewModel>(key, new object[] { fileName, RenderModeManager.WindowRenderModeForThisSession, this, openingDuringSend, openingDuringSetupComparison }).Unwrap();
            Log.Add(Severity.Debug, s_logSource, "Inner setup VM created");
            // Registering m_sponsor on the inner model's lease keeps that remote object alive
            // while this wrapper holds it; Dispose unregisters it.
            m_innerViewModel.GetLifetimeServiceAsILease().Register(m_sponsor);

            m_innerViewModel.TitleChanged += m_innerViewModel_TitleChanged;
            m_innerViewModel.HasUnsavedChangesChanged += m_innerViewModel_HasUnsavedChangesChanged;
            m_innerViewModel.DynamicDataSetDifferencesChanged += m_innerViewModel_DynamicDataSetDifferencesChanged;
            m_innerViewModel.SendStatusChanged += m_innerViewModel_SendStatusChanged;
            m_innerViewModel.SendStatusMessageChanged += m_innerViewModel_SendStatusMessageChanged;
            m_innerViewModel.CanNavigateBackwardChanged += m_innerViewModel_CanNavigateBackwardChanged;
            m_innerViewModel.CanNavigateForwardChanged += m_innerViewModel_CanNavigateForwardChanged;
            m_innerViewModel.CanUndoChanged += m_innerViewModel_CanUndoChanged;
            m_innerViewModel.CanRedoChanged += m_innerViewModel_CanRedoChanged;
            m_innerViewModel.CanRestoreSentValuesChanged += m_innerViewModel_CanRestoreSentValuesChanged;
            m_innerViewModel.AuxiliariesChanged += m_innerViewModel_AuxiliariesChanged;
            m_innerViewModel.CanCompileChanged += m_innerViewModel_CanCompileChanged;

            // Setting these values through the setters copies the inner model's initial values.
            Title = m_innerViewModel.Title;
            HasUnsavedChanges = m_innerViewModel.HasUnsavedChanges;
            SendStatusMessage = m_innerViewModel.SendStatusMessage;
            CanNavigateBackward = m_innerViewModel.CanNavigateBackward;
            CanNavigateForward = m_innerViewModel.CanNavigateForward;
            CanUndo = m_innerViewModel.CanUndo;
            CanRedo = m_innerViewModel.CanRedo;

            // Assigned here because UpdateCanTestCompilation, called at the end of the constructor
            // and from CanCompileChanged, dereferences it.
            TestCompilation = new ParameterlessCommand(OnTestCompilation);

            // The ascending Name sort applies only to the default collection view that bindings
            // see. Index order in m_auxiliaries is unchanged, so the device-level entry stays
            // first for Skip(1).
            CollectionViewSource.GetDefaultView(m_auxiliaries).SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

            // The device name cache is opened only for this lookup and disposed at once. The name
            // it returns is stored and passed to every auxiliary view model.
            using(var deviceNameCache = new DeviceNameCache(ApplicationDetails.GetHiddenFileLocation(DeviceNameCache.HiddenFileName)))
            {
                m_deviceDisplayName = deviceNameCache.GetDeviceName(key.MetadataName);
            }

            // Index 0 is always the device-level entry with an empty name, matching the
            // empty-string key used by IsOnDevice and UpdateCanSend.
            m_auxiliaries.Add(new SetupAuxiliaryViewModel(this, m_deviceDisplayName, string.Empty));
            foreach(var auxiliary in m_innerViewModel.Auxiliaries)
            {
                m_auxiliaries.Add(new SetupAuxiliaryViewModel(this, m_deviceDisplayName, auxiliary));
            }

            // Computed last, once the auxiliary list and the status subscriptions are in place.
            UpdateCanSend();
            UpdateCanTestCompilation();
        }
        
        /// <summary>
        /// Runs the managed cleanup once and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// m_disposed makes repeated calls do nothing; with disposing false only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!m_disposed)
            {
                if(disposing)
                {
                    // Each of the twelve handlers added in the constructor is removed here, so the
                    // inner model no longer holds references back to this instance.
                    if(m_innerViewModel != null)
                    {
                        m_innerViewModel.TitleChanged -= m_innerViewModel_TitleChanged;
                        m_innerViewModel.HasUnsavedChangesChanged -= m_innerViewModel_HasUnsavedChangesChanged;
                        m_innerViewModel.DynamicDataSetDifferencesChanged -= m_innerViewModel_DynamicDataSetDifferencesChanged;
                        m_innerViewModel.SendStatusChanged -= m_innerViewModel_SendStatusChanged;
                        m_innerViewModel.SendStatusMessageChanged -= m_innerViewModel_SendStatusMessageChanged;
                        m_innerViewModel.CanNavigateBackwardChanged -= m_innerViewModel_CanNavigateBackwardChanged;
                        m_innerViewModel.CanNavigateForwardChanged -= m_innerViewModel_CanNavigateForwardChanged;
                        m_innerViewModel.CanUndoChanged -= m_innerViewModel_CanUndoChanged;
                        m_innerViewModel.CanRedoChanged -= m_innerViewModel_CanRedoChanged;
                        m_innerViewModel.CanRestoreSentValuesChanged -= m_innerViewModel_CanRestoreSentValuesChanged;
                        m_innerViewModel.AuxiliariesChanged -= m_innerViewModel_AuxiliariesChanged;
                        m_innerViewModel.CanCompileChanged -= m_innerViewModel_CanCompileChanged;

                        m_innerViewModel.Dispose();
                        m_innerViewModel.GetLifetimeServiceAsILease().Unregister(m_sponsor);
                        // After this, every member that reads m_innerViewModel would dereference
                        // null.
                        m_innerViewModel = null;
                    }

                    if(m_diagnosticOptions != null)
                    {
                        m_diagnosticOptions.ShowTestCompilationButtonChanged -= m_diagnosticOptions_ShowTestCompilationButtonChanged;
                    }

                    if(m_setupOptions != null)
                    {
                        m_setupOptions.CanUpdateParametersChanged -= m_setupOptions_CanUpdateParametersChanged;
                    }
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// This and the four helpers below raise their event only when a handler is attached,
        /// passing this instance as sender.
        /// </summary>
        protected virtual void OnHasUnsavedChangesChanged(EventArgs args)
        {
            if(HasUnsavedChangesChanged != null)
                HasUnsavedChangesChanged(this, args);
        }

        protected virtual void OnCanNavigateBackwardChanged(EventArgs args)
        {
            if (CanNavigateBackwardChanged != null)
                CanNavigateBackwardChanged(this, args);
        }

        protected virtual void OnCanNavigateForwardChanged(EventArgs args)
        {
            if (CanNavigateForwardChanged != null)
                CanNavigateForwardChanged(this, args);
        }

        protected virtual void OnCanUndoChanged(EventArgs args)
        {
            if (CanUndoChanged != null)
                CanUndoChanged(this, args);
        }

        protected virtual void OnCanRedoChanged(EventArgs args)
        {
            if (CanRedoChanged != null)
                CanRedoChanged(this, args);
        }

        /// <summary>
        /// Exposes the same cached element as SetupEditorUserInterface to the tab host.
        /// </summary>
        public FrameworkElement TabContentView => SetupEditorUserInterface;

        /// <summary>
        /// Deserializes the inner model's comparison report into a JObject and disposes the stream
        /// afterwards.
        /// </summary>
        public JObject GenerateComparisonReport()
        {
            JObject result = null;
            using(var dataStream = m_innerViewModel.GenerateSerializedComparisonReport())
            {
                // Rewinding to 0 makes deserialization read from the start wherever the producer
                // left the position.
                dataStream.Position = 0;
                result = JsonConverter.Deserialize(dataStream);
            }
            return result;
        }

        /// <summary>
        /// These cached arguments are reused by every instance for each notification; each string
        /// must match its property name exactly or bindings will not refresh.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_sendButtonTooltipPropertyChangedEventArgs = new PropertyChangedEventArgs("SendButtonTooltip");
        private static readonly PropertyChangedEventArgs s_isOnDevicePropertyChangedEventArgs = new PropertyChangedEventArgs("IsOnDevice");
        private static readonly PropertyChangedEventArgs s_sendStatusMessagePropertyChangedEventArgs = new PropertyChangedEventArgs("SendStatusMessage");

        private static readonly PropertyChangedEventArgs s_titlePropertyChangedEventArgs = new PropertyChangedEventArgs("Title");
        private static readonly PropertyChangedEventArgs s_hasUnsavedChangesPropertyChangedEventArgs = new PropertyChangedEventArgs("HasUnsavedChanges");
        private static readonly PropertyChangedEventArgs s_dynamicDataSetDifferencesPropertyChangedEventArgs = new PropertyChangedEventArgs("DynamicDataSetDifferences");
        private static readonly PropertyChangedEventArgs s_showDynamicDataSetDifferencesBannerPropertyChangedEventArgs = new PropertyChangedEventArgs("ShowDynamicDataSetDifferencesBanner");
        private static readonly PropertyChangedEventArgs s_filePathPropertyChangedEventArgs = new PropertyChangedEventArgs("FilePath");
        private static readonly PropertyChangedEventArgs s_canNavigateBackwardPropertyChangedEventArgs = new PropertyChangedEventArgs("CanNavigateBackward");
        private static readonly PropertyChangedEventArgs s_canNavigateForwardPropertyChangedEventArgs = new PropertyChangedEventArgs("CanNavigateForward");
        private static readonly PropertyChangedEventArgs s_canUndoPropertyChangedEventArgs = new PropertyChangedEventArgs("CanUndo");
        private static readonly PropertyChangedEventArgs s_canRedoPropertyChangedEventArgs = new PropertyChangedEventArgs("CanRedo");
        private static readonly PropertyChangedEventArgs s_multipleAuxiliariesPropertyChangedEventArgs = new PropertyChangedEventArgs("MultipleAuxiliaries");
        private static readonly PropertyChangedEventArgs s_showTestCompilationButtonPropertyChangedEventArgs = new PropertyChangedEventArgs("ShowTestCompilationButton");

        private const string s_logSource = "OuterSetupViewModel";

        /// <summary>
        /// The client sponsor renews the inner model's remoting lease; it is registered in the
        /// constructor and unregistered in Dispose.
        /// </summary>
        private readonly ISponsor m_sponsor = new ClientSponsor();

        private bool m_disposed;
        private string m_title; //WPF - Initialise everything in the ctor
        private bool m_hasUnsavedChanges;
        private string m_filePath;
        private readonly MetadataKey m_metadataKey;
        private readonly IDiagnosticOptions m_diagnosticOptions;
        private readonly ISetupOptions m_setupOptions;
        private string m_sendStatusMessage;
        private bool m_canNavigateBackward; //WPF - Initialise everything in the ctor
        private bool m_canNavigateForward; //WPF - Initialise everything in the ctor
        private bool m_canUndo;
        private bool m_canRedo; //WPF - Initialise everything in the ctor
        private bool m_canSend;
        private bool m_canSendUpdates;
        private bool m_canRestoreSentValues;
        private bool m_showDynamicDataSetDifferencesBanner;
        private readonly string m_deviceDisplayName;
        private readonly bool m_isReadonly;
        /// <summary>
        /// Holds the device-level entry at index 0 and then one entry per inner auxiliary name;
        /// each entry's Name is the key used to look up its send status.
        /// </summary>
        private ObservableCollection<SetupAuxiliaryViewModel> m_auxiliaries = new ObservableCollection<SetupAuxiliaryViewModel>();
        private IInnerSetupViewModel m_innerViewModel; //WPF - Initialise everything in the ctor
        /// <summary>
        /// Stays null until SetupEditorUserInterface is first read.
        /// </summary>
        private FrameworkElement m_setupEditorUserInterface;
    }
}
