/*
 * Acts as the per-document view model for one opened setup file, built from a file name and a
 * parent OuterSetupViewModel, and exposes the setup's title, saving, navigation, undo/redo,
 * compiling, sending and merge data through members that remoting can call. The constructor loads
 * a SetupPackage, subscribes to its setup and changelog events, optionally builds a SetupEditor
 * with its SetupEditorViewModel, and starts a SetupMonitor that tracks the send state of the
 * active device. Events from those objects are relayed through private handlers into the public
 * events, each of which keeps its subscribers in its own CrossAppDomainEventInvocationList and is
 * raised with this object as sender. Send and SendUpdates queue the compile-and-send work on the
 * dispatcher, then show a modal progress window that runs it. Dispose undoes the subscriptions and
 * the lease sponsorship set up in the constructor, and marks the object so any queued send work
 * does nothing.
 */
using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.Licensing;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.Shell.Setup.Comparison;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Every member that touches the editor checks m_setupEditorViewModel for null, because the
    /// editor and its view model are never created when the setup is opened for a comparison.
    /// </summary>
    internal class InnerSetupViewModel : MarshalByRefObject, IInnerSetupViewModel, IMarshalByRefObject, IDisposable
    {
        #region Constants

        private const string s_logSource = "InnerSetupViewModel";
        private const int s_mergeStreamCurrentVersion = 1;

        #endregion

        #region Fields

        private string                                                      m_title;
        private bool                                                        m_isDisposed;
        /// <summary>
        /// Each public event below has its own invocation list; the matching On... method or
        /// handler raises it with this object as sender.
        /// </summary>
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_titleChanged                      = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_sendStatusChanged                 = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_sendStatusMessageChanged          = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_hasUnsavedChangesChanged          = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_dynamicDataSetDifferencesChanged  = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_canNavigateBackwardChanged        = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_canNavigateForwardChanged         = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_canUndoChanged                    = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_canRedoChanged                    = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_canRestoreSentValuesChanged       = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_canCompileChanged                 = new CrossAppDomainEventInvocationList<EventArgs>();
        private readonly CrossAppDomainEventInvocationList<EventArgs>       m_auxiliaryDevicesChanged           = new CrossAppDomainEventInvocationList<EventArgs>();
        private SetupMonitor                                                m_setupMonitor;
        private SetupPackage                                                m_setupPackage;
        private SetupEditor                                                 m_setupEditor;
        private SetupEditorViewModel                                        m_setupEditorViewModel;
        /// <summary>
        /// Set to true once sent dynamic data set values have been cached during a send, and reset
        /// to the monitor's SupportsAutoCoding whenever the dynamic data set differences change.
        /// </summary>
        private bool                                                        m_canRestoreSentValues;
        private readonly RenderMode                                         m_renderMode;

        /// <summary>
        /// Built on first read of SetupEditorWindowHandle and then reused for every later read.
        /// </summary>
        private INativeHandleContract                                       m_setupEditorWindowHandle;

        private readonly OuterSetupViewModel                                m_parent;
        /// <summary>
        /// Registered with the parent's lease in the constructor and with a merge stream's lease
        /// during Merge, so those remote objects are renewed while this object is using them.
        /// </summary>
        private readonly ISponsor                                           m_sponsor                   = new ClientSponsor();
        /// <summary>
        /// Captured in the constructor's thread, so the send work queued through it runs on the
        /// same dispatcher as the editor and progress windows.
        /// </summary>
        private readonly Dispatcher                                         m_dispatcher                = Dispatcher.CurrentDispatcher;
        #endregion

        // This is the version of the first toolset to be built using Visual Studio 2019 (i.e. toolset that uses .NET Framework 4.7.2)
        private static readonly Version                                     s_firstVS2019ToolsetVersion = new Version(10, 0);

        #region Constructors

        public InnerSetupViewModel(string fileName, RenderMode renderMode, OuterSetupViewModel parent, bool openingDuringSend, bool openingDuringSetupComparison)
        {
            // Checked first, since the lease registration just below and Dispose both call into
            // the parent.
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            Log.Add(Severity.Debug, s_logSource, "Initializing");

            m_renderMode = renderMode;
            m_parent = parent;
            {
                var lifetimeService = m_parent.GetLifetimeService() as ILease;
                if (lifetimeService != null)
                {
                    // Sponsoring the parent's lease keeps it alive for as long as this object
                    // exists; Dispose unregisters the same sponsor.
                    lifetimeService.Register(m_sponsor);
                }
            }

            Log.Add(Severity.Debug, s_logSource, "Creating setup package");
            var manufacturers = ComponentManager.Instance.GetManufacturers();
            Log.Add(Severity.Debug, s_logSource, "Got manufacturers");
            // The component manager supplies the manufacturers plus a lock flag and the relock
            // callback, all of which the package keeps for its own checks.
            m_setupPackage = new SetupPackage(fileName, manufacturers, ComponentManager.Instance.IsLocked, ComponentManager.Instance.CheckAndRelockSetup);
            Log.Add(Severity.Debug, s_logSource, "Created setup package");

            // For setups that need a toolset older than s_firstVS2019ToolsetVersion, the private
            // static WPF compatibility field named below is set to its Allow value by reflection
            // before any editor binding is created. If the field is missing from the running
            // framework, fieldInfo is null and the step is skipped.
            if (m_setupPackage.MinimumToolsetVersion < s_firstVS2019ToolsetVersion)
            {
                FieldInfo fieldInfo = typeof(FrameworkCompatibilityPreferences).GetField("_handleTwoWayBindingToPropertyWithNonPublicSetter", BindingFlags.Static | BindingFlags.NonPublic);
                if (fieldInfo != null)
                {
                    object newValue = Enum.Parse(fieldInfo.FieldType, "Allow");
                    if (newValue != null)
                    {
                        fieldInfo.SetValue(null, newValue);
                    }
                }
            }

            // These subscriptions are undone one by one in Dispose; any handler added here must be
            // removed there as well, or the setup keeps this object reachable.
            m_setupPackage.Setup.NameChanged                    += Setup_NameChanged;
            m_setupPackage.Setup.HasUnsavedChangesChanged       += Setup_HasUnsavedChangesChanged;
            m_setupPackage.Setup.ValidationResultsChanged       += Setup_ValidationResultsChanged;
            m_setupPackage.Setup.CanUndoChanged                 += Setup_CanUndoChanged;
            m_setupPackage.Setup.CanRedoChanged                 += Setup_CanRedoChanged;
            m_setupPackage.Setup.ProvideUndoRecordData          += Setup_ProvideUndoRecordData;
            m_setupPackage.Setup.AncillaryDevicesChanged        += Setup_AncillaryDevicesChanged;

            m_setupPackage.Version.Changelog.HasUnsavedChangesChanged  += Changelog_HasUnsavedChangesChanged;
            
            // With no editor in comparison mode, the navigation members return empty or false
            // values, and undo/redo performs no navigation.
            if (!openingDuringSetupComparison)
            {
                Log.Add(Severity.Debug, s_logSource, "Creating Setup Editor");
                // NaN width and height leave the editor sized by its layout container.
                m_setupEditor = new SetupEditor
                {
                    Width = double.NaN,
                    Height = double.NaN
                };
                // The view model is only initialized once the editor has loaded, in
                // m_setupEditor_Loaded.
                m_setupEditor.Loaded += m_setupEditor_Loaded;

                m_setupEditorViewModel = new SetupEditorViewModel(m_setupPackage.Setup, m_setupPackage.Version, SetupVersionControl.Instance, StyledMessageBoxHelper.Instance, CurrentApplicationWrapper.Instance, new ChangelogDialogDisplayer(CurrentApplicationWrapper.Instance), parent.IsReadOnly);
                Log.Add(Severity.Debug, s_logSource, "Created Setup Editor");

                m_setupEditor.DataContext = m_setupEditorViewModel;
                Log.Add(Severity.Debug, s_logSource, "Configured Setup Editor");

                m_setupEditorViewModel.NavigationServiceViewModel.NavigateBackwardCommand.CanExecuteChanged += SetupEditorViewModel_CanNavigateBackwardChanged;
                m_setupEditorViewModel.NavigationServiceViewModel.NavigateForwardCommand.CanExecuteChanged  += SetupEditorViewModel_CanNavigateForwardChanged;
            }

            // The monitor is created for every opening, so the send and dynamic data set members
            // can use it without a null check until Dispose.
            m_setupMonitor = new SetupMonitor(m_setupPackage, MetadataSpecificApp.Current.CommsManager, ComponentManager.Instance.CanSend, openingDuringSend);
            m_setupMonitor.SendStatusChanged += m_setupMonitor_SendStatusChanged;
            m_setupMonitor.DynamicDataSetDifferencesChanged += m_setupMonitor_DynamicDataSetDifferencesChanged;

            // Gives Title its first value; later updates come from the name and unsaved-change
            // handlers.
            UpdateTitle();
            Log.Add(Severity.Debug, s_logSource, "Initialized");
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only once: m_isDisposed is set at the end, so a second call does nothing. Each
        /// field is nulled after release, which is also what DoSend and DoSendUpdates rely on when
        /// they check m_isDisposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && !m_isDisposed)
            {
                if (m_setupPackage != null)
                {
                    // The changelog handler is also removed inside this check, so it is released
                    // only when the setup itself is non-null.
                    if (m_setupPackage.Setup != null)
                    {
                        m_setupPackage.Setup.NameChanged                -= Setup_NameChanged;
                        m_setupPackage.Setup.HasUnsavedChangesChanged   -= Setup_HasUnsavedChangesChanged;
                        m_setupPackage.Setup.ValidationResultsChanged   -= Setup_ValidationResultsChanged;
                        m_setupPackage.Setup.CanUndoChanged             -= Setup_CanUndoChanged;
                        m_setupPackage.Setup.CanRedoChanged             -= Setup_CanRedoChanged;
                        m_setupPackage.Setup.ProvideUndoRecordData      -= Setup_ProvideUndoRecordData;
                        m_setupPackage.Setup.AncillaryDevicesChanged    -= Setup_AncillaryDevicesChanged;

                        m_setupPackage.Version.Changelog.HasUnsavedChangesChanged -= Changelog_HasUnsavedChangesChanged;
                    }
                    m_setupPackage.Dispose();
                    m_setupPackage = null;
                }

                if (m_setupEditorViewModel != null)
                {
                    m_setupEditorViewModel.NavigationServiceViewModel.NavigateBackwardCommand.CanExecuteChanged -= SetupEditorViewModel_CanNavigateBackwardChanged;
                    m_setupEditorViewModel.NavigationServiceViewModel.NavigateForwardCommand.CanExecuteChanged  -= SetupEditorViewModel_CanNavigateForwardChanged;
                    m_setupEditorViewModel.Dispose();
                    m_setupEditorViewModel = null;
                }

                if (m_setupEditor != null)
                {
                    m_setupEditor.Loaded -= m_setupEditor_Loaded;
                    m_setupEditor.DataContext = null;
                    m_setupEditor = null;
                }

                if (m_setupMonitor != null)
                {
                    m_setupMonitor.SendStatusChanged -= m_setupMonitor_SendStatusChanged;
                    m_setupMonitor.DynamicDataSetDifferencesChanged -= m_setupMonitor_DynamicDataSetDifferencesChanged;

                    m_setupMonitor.Dispose();
                    m_setupMonitor = null;
                }
                {
                    // Undoes the registration made in the constructor, so the parent's lease no
                    // longer counts this object as a sponsor.
                    var lifetimeService = m_parent.GetLifetimeService() as ILease;
                    if (lifetimeService != null)
                    {
                        lifetimeService.Unregister(m_sponsor);
                    }
                }

                m_isDisposed = true;
            }
        }
        #endregion

        #region Title
        public string Title
        {
            get => m_title;
            // Raises TitleChanged only when the text really changes, so repeated UpdateTitle calls
            // with the same result stay silent.
            private set
            {
                if (m_title != value)
                {
                    m_title = value;
                    OnTitleChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler<EventArgs> TitleChanged
        {
            add => m_titleChanged.AddHandler(value);
            remove => m_titleChanged.RemoveHandler(value);
        }
        #endregion

        #region Save/SaveAs/Unsaved Changes

        public void Save()
        {
            m_setupPackage.SaveToCurrentPackage();
        }

        public void SaveAs(string fileName, bool saveVersionHistory)
        {
            m_setupPackage.SaveAs(fileName, saveVersionHistory);
        }

        /// <summary>
        /// True when either the setup or its version changelog has unsaved edits; both sources
        /// raise HasUnsavedChangesChanged through their own handlers.
        /// </summary>
        public bool HasUnsavedChanges => m_setupPackage.Setup.HasUnsavedChanges || m_setupPackage.Version.Changelog.HasUnsavedChanges;
        public event EventHandler<EventArgs> HasUnsavedChangesChanged
        {
            add => m_hasUnsavedChangesChanged.AddHandler(value);
            remove => m_hasUnsavedChangesChanged.RemoveHandler(value);
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Labels of the journal entries before the current position, nearest first. For labels A,
        /// B, C, D with CurrentPosition 2, Take gives A, B and Reverse turns it into B, A.
        /// </summary>
        public IEnumerable<string> BackwardNavigationItems
        {
            get
            {
                IEnumerable<string> result = new List<string>();
                if (m_setupEditorViewModel != null)
                {
                    int position = m_setupEditorViewModel.NavigationServiceViewModel.NavigationService.Journal.CurrentPosition;
                    result = m_setupEditorViewModel.NavigationServiceViewModel.NavigationService.Journal.Select(u => u.Label).Take(position).Reverse().ToList();
                }

                return result;
            }
        }

        /// <summary>
        /// Labels from the current position onward, in journal order. With the same labels A, B, C,
        /// D and CurrentPosition 2, Skip gives C, D.
        /// </summary>
        public IEnumerable<string>  ForwardNavigationItems
        {
            get
            {
                IEnumerable<string> result = new List<string>();
                if (m_setupEditorViewModel != null)
                {
                    int position = m_setupEditorViewModel.NavigationServiceViewModel.NavigationService.Journal.CurrentPosition;
                    result = m_setupEditorViewModel.NavigationServiceViewModel.NavigationService.Journal.Select(u => u.Label).Skip(position).ToList();
                }

                return result;
            }
        }

        public void NavigateBackward()
        {
            m_setupEditorViewModel?.NavigationServiceViewModel.NavigateBackwardCommand.Execute(null);
        }

        public bool CanNavigateBackward
        {
            get
            {
                if (m_setupEditorViewModel == null)
                {
                    return false;
                }
                // Delegates to the editor's command so this value matches what NavigateBackward
                // can actually do.
                return m_setupEditorViewModel.NavigationServiceViewModel.NavigateBackwardCommand.CanExecute(null);
            }
        }
        public event EventHandler<EventArgs> CanNavigateBackwardChanged
        {
            add => m_canNavigateBackwardChanged.AddHandler(value);
            remove => m_canNavigateBackwardChanged.RemoveHandler(value);
        }

        public void NavigateForward()
        {
            m_setupEditorViewModel?.NavigationServiceViewModel.NavigateForwardCommand.Execute(null);
        }

        public bool CanNavigateForward
        {
            get
            {
                if (m_setupEditorViewModel == null)
                {
                    return false;
                }
                return m_setupEditorViewModel.NavigationServiceViewModel.NavigateForwardCommand.CanExecute(null);
            }
        }
        public event EventHandler<EventArgs> CanNavigateForwardChanged
        {
            add => m_canNavigateForwardChanged.AddHandler(value);
            remove => m_canNavigateForwardChanged.RemoveHandler(value);
        }

        #endregion

        #region Undo/Redo

        /// <summary>
        /// The setup hands back the element touched by the undo along with the root view model type
        /// and state recorded for it in Setup_ProvideUndoRecordData, and these drive the navigation
        /// that follows.
        /// </summary>
        public void Undo()
        {
            Type rootViewModelType;
            object state;
            SetupElement element = m_setupPackage.Setup.Undo(out rootViewModelType, out state);
            NavigateFollowingUndoOrRedo(element, rootViewModelType, state);
        }

        public bool CanUndo => m_setupPackage.Setup.CanUndo;

        public event EventHandler<EventArgs> CanUndoChanged
        {
            add => m_canUndoChanged.AddHandler(value);
            remove => m_canUndoChanged.RemoveHandler(value);
        }

        public void Redo()
        {
            Type rootViewModelType;
            object state;
            SetupElement element = m_setupPackage.Setup.Redo(out rootViewModelType, out state);
            NavigateFollowingUndoOrRedo(element, rootViewModelType, state);
        }

        public bool CanRedo => m_setupPackage.Setup.CanRedo;

        public event EventHandler<EventArgs> CanRedoChanged
        {
            add => m_canRedoChanged.AddHandler(value);
            remove => m_canRedoChanged.RemoveHandler(value);
        }

        /// <summary>
        /// Reversed from the order Setup.UndoItems yields: items x, y, z come back as z, y, x. Both
        /// lists are copied with ToList, so callers across the remoting boundary get a fixed
        /// snapshot.
        /// </summary>
        public IEnumerable<string> UndoItems => m_setupPackage.Setup.UndoItems.Select(u => u.Label).Reverse().ToList();
        /// <summary>
        /// Unlike UndoItems, redo labels keep the order the setup gives them.
        /// </summary>
        public IEnumerable<string> RedoItems => m_setupPackage.Setup.RedoItems.Select(u => u.Label).ToList();

        #endregion

        #region Compile

        /// <summary>
        /// The journal is reset before the jump, so after an undo or redo there is no backward or
        /// forward history left to step through. Both calls do nothing when there is no editor.
        /// </summary>
        private void NavigateFollowingUndoOrRedo(SetupElement element, Type rootViewModelType, object state)
        {
            m_setupEditorViewModel?.NavigationServiceViewModel.NavigationService.ResetJournal();
            m_setupEditorViewModel?.NavigationServiceViewModel.NavigationService.NavigateTo(element, rootViewModelType, state);
        }

        /// <summary>
        /// False when there is no setup, when it has unsaved changes, or when any validation result
        /// is Error or Critical; other severities do not block compiling.
        /// Setup_HasUnsavedChangesChanged, Changelog_HasUnsavedChangesChanged and
        /// Setup_ValidationResultsChanged raise CanCompileChanged so callers can read this again.
        /// </summary>
        public bool CanCompile
        {
            get
            {
                bool result = false;
                ISetup setup = m_setupPackage.Setup;
                if (setup != null)
                {
                    result = !setup.HasUnsavedChanges && !setup.ValidationResults.Any(validationResult => validationResult.Severity == ValidationSeverity.Error || validationResult.Severity == ValidationSeverity.Critical);
                }

                return result;
            }
        }
        public event EventHandler<EventArgs> CanCompileChanged
        {
            add => m_canCompileChanged.AddHandler(value);
            remove => m_canCompileChanged.RemoveHandler(value);
        }
        #endregion

        #region Dynamic data sets

        public bool HasDynamicDataSets => m_setupPackage.Setup.DynamicDataSets.Any();
        /// <summary>
        /// Copied into an array of names so the result is a fixed snapshot.
        /// </summary>
        public IEnumerable<string> DynamicDataSets => m_setupPackage.Setup.DynamicDataSets.Select(i => i.Name).ToArray();

        public IEnumerable<string> DynamicDataSetDifferences => m_setupMonitor.DynamicDataSetDifferences;
        public event EventHandler<EventArgs> DynamicDataSetDifferencesChanged
        {
            add => m_dynamicDataSetDifferencesChanged.AddHandler(value);
            remove => m_dynamicDataSetDifferencesChanged.RemoveHandler(value);
        }

        #endregion

        #region Send/SendUpdates

        public IDictionary<string, SetupSendStatus> SendStatus => m_setupMonitor.SendStatus;
        public event EventHandler<EventArgs> SendStatusChanged
        {
            add => m_sendStatusChanged.AddHandler(value);
            remove => m_sendStatusChanged.RemoveHandler(value);
        }

        public string SendStatusMessage => m_setupMonitor.SendStatusMessage;
        public event EventHandler<EventArgs> SendStatusMessageChanged
        {
            add => m_sendStatusMessageChanged.AddHandler(value);
            remove => m_sendStatusMessageChanged.RemoveHandler(value);
        }

        /// <summary>
        /// True only when all of these hold: the setup has dynamic data sets, the monitor supports
        /// auto coding, the status entry keyed by string.Empty exists and is ReadySetupsEqual, and
        /// the setup's LastSentIdentifier equals the active device's SetupIdentifier. Any failed
        /// step leaves the result false.
        /// </summary>
        public bool CanSendUpdates
        {
            get
            {
                bool result = false;
                if (HasDynamicDataSets)
                {
                    if (m_setupMonitor.SupportsAutoCoding)
                    {
                        SetupSendStatus sendStatus;
                        if (SendStatus.TryGetValue(string.Empty, out sendStatus))
                        {
                            if (sendStatus == SetupSendStatus.ReadySetupsEqual)
                            {
                                result = m_setupPackage.Setup.LastSentIdentifier == m_setupMonitor.ActiveDevice.SetupIdentifier;
                            }
                        }
                    }
                }

                return result;
            }
        }

        public bool CanRestoreSentValues
        {
            get => m_canRestoreSentValues;
            // Raises CanRestoreSentValuesChanged only when the value actually flips.
            private set
            {
                if (value != m_canRestoreSentValues)
                {
                    m_canRestoreSentValues = value;
                    m_canRestoreSentValuesChanged.RaiseEvent(this, EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> CanRestoreSentValuesChanged
        {
            add => m_canRestoreSentValuesChanged.AddHandler(value);
            remove => m_canRestoreSentValuesChanged.RemoveHandler(value);
        }
        
        public int Version => m_setupPackage.Version.Version;
        public int ManufacturerVersion => m_setupPackage.Version.ManufacturerVersion;
        /// <summary>
        /// True when either counter is above zero: Version 0 with ManufacturerVersion 3 gives true,
        /// and both at 0 gives false.
        /// </summary>
        public bool HasVersionHistory => this.Version > 0 || this.ManufacturerVersion > 0;

        /// <summary>
        /// When the monitor refuses the targets, the user only sees the monitor's status message
        /// and nothing is sent.
        /// </summary>
        public void Send(IList<string> targetAuxiliaries)
        {
            if (m_setupMonitor.CanSend(targetAuxiliaries))
            {
                bool doSend = true;
                
                Version setupVersion = MetadataContext.Current.Key.AssemblyVersion;
                // Versions are compared only when the device reports a metadata key; without one
                // the send goes ahead without a prompt.
                if (m_setupMonitor.ActiveDevice.MetadataKey != null)
                {
                    Version deviceVersion = m_setupMonitor.ActiveDevice.MetadataKey.AssemblyVersion;
                    // A device running a newer version than the setup blocks the send by default.
                    // For example, with setup 2.1 and device 3.0 the check is true. If the targets
                    // include string.Empty the user is asked to confirm, with both versions shown
                    // as major.minor; otherwise an error is shown and nothing is sent. An equal or
                    // older device version skips all of this.
                    if (deviceVersion > setupVersion)
                    {
                        doSend = false;
                        if (targetAuxiliaries.Contains(string.Empty))
                        {
                            string message = string.Format(CultureInfo.CurrentCulture, SetupResources.Warning_SendingLowerVersionSetupClearsDeviceSettings, setupVersion.ToString(2), deviceVersion.ToString(2));
                            doSend = MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle, message, ApplicationDetails.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
                        }
                        else
                        {
                            string message = string.Format(CultureInfo.CurrentCulture, SetupResources.Error_CantSendOnlyToAuxiliaryIfMainDeviceVersionDoesntMatch, MetadataContext.Current.Key.MetafileName);
                            MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle, message, ApplicationDetails.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                            doSend = false;
                        }
                    }
                }

                if (doSend)
                {
                    // The identifier is brought up to date before it is read into the SendProgress
                    // below.
                    m_setupPackage.UpdateSetupIdentifierIfModified();

                    SendProgress progress = new SendProgress(m_setupPackage.Setup.UniqueIdentifier, setupVersion, targetAuxiliaries)
                    {
                        Summary = Properties.Resources.SendSummary_Compiling,
                    };

                    // When the send reports that dynamic data set values were sent, the setup
                    // caches them and RestoreSentValues becomes available.
                    progress.CacheSentDynamicDataSetValues += (s, e) =>
                        {
                            m_setupPackage.Setup.CacheSentDynamicDataSetValues();
                            CanRestoreSentValues = true;
                        };

                    // Queued before ShowDialog because ShowDialog blocks until the window closes.
                    // At Background priority the work runs in the dialog's message loop, so
                    // compiling happens while the progress window is already visible.
                    m_dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => DoSend(progress)));

                    using (var window = new SendProgressWindow(progress))
                    {
                        window.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                        window.ShowDialog();
                    }
                }
            }
            else
            {
                MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle, m_setupMonitor.SendStatusMessage, ApplicationDetails.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Runs later from the dispatcher queue, so it first checks m_isDisposed in case the
        /// document was closed in between. The locking information is read from the package file
        /// and released by the using block before the device send begins.
        /// </summary>
        private void DoSend(SendProgress sendProgress)
        {
            if (!m_isDisposed)
            {
                bool compiled = false;
                bool error = false;
                try
                {
                    using (SetupLockingInformation lockInformation = SetupPackage.GetLockingInformation(m_setupPackage.FileName, LockType.Setup))
                    {
                        // When the component manager refuses the send, CanChangeVariantVersion can
                        // still allow compiling.
                        if (ComponentManager.Instance.CanSend(lockInformation.LockData, m_setupPackage.Setup.ProtectionCode, lockInformation.Data) || CanChangeVariantVersion())
                        {
                            compiled = SetupCompiler.CompileSetup(m_setupPackage);
                        }
                        else
                        {
                            Log.Add(Severity.Error, s_logSource, "Failed to compile setup: metadata not allowing send");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the lock check or the compiler is logged and turned into
                    // a failed result, so it never escapes the dispatcher callback.
                    error = true;
                    Log.Add(Severity.Error, s_logSource, "Compilation failed (unhandled exception)");
                    Log.Add(s_logSource, e);
                }

                if (compiled)
                {
                    // Only a successful compile hands the progress object to the active device;
                    // from then on the device reports through it.
                    m_setupMonitor.ActiveDevice.BeginSend(sendProgress);
                }
                else
                {
                    // Sets the failed result on the progress object, with a summary that shows
                    // whether compiling threw or just failed.
                    sendProgress.Summary = error ? Properties.Resources.SendSummary_FatalErrorCompilingSetup : Properties.Resources.SendSummary_SetupFailedToCompile;
                    sendProgress.Result = false;
                }
            }
        }

        /// <summary>
        /// Follows the same queue-then-dialog order as Send, but uses the update title and cancel
        /// warning, and is gated by CanSendUpdates rather than the monitor's CanSend.
        /// </summary>
        public void SendUpdates()
        {
            if (CanSendUpdates)
            {

                SendProgress progress = new SendProgress(m_setupPackage.Setup.UniqueIdentifier)
                {
                    Summary = Properties.Resources.SendSummary_CompilingUpdates,
                };

                m_dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => DoSendUpdates(progress)));

                using (var window = new SendProgressWindow(progress, SetupResources.SendTitle_Update, SetupResources.CancelWarning_Update))
                {
                    window.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                    window.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show(MetadataSpecificApp.Current.MainWindowHandle, m_setupMonitor.SendStatusMessage, ApplicationDetails.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Differs from DoSend in two ways: there is no CanChangeVariantVersion fallback, so only
        /// the component manager's CanSend permits compiling, and the compiler is called with its
        /// extra argument set to true. Failure summaries use the update-specific texts.
        /// </summary>
        private void DoSendUpdates(SendProgress sendProgress)
        {
            if (!m_isDisposed)
            {
                bool compiled = false;
                bool error = false;
                try
                {
                    using (SetupLockingInformation lockInformation = SetupPackage.GetLockingInformation(m_setupPackage.FileName, LockType.Setup))
                    {
                        if (ComponentManager.Instance.CanSend(lockInformation.LockData, m_setupPackage.Setup.ProtectionCode, lockInformation.Data))
                        {
                            compiled = SetupCompiler.CompileSetup(m_setupPackage, true);
                        }
                        else
                        {
                            Log.Add(Severity.Error, s_logSource, "Failed to compile setup: metadata not allowing send");
                        }
                    }
                }
                catch (Exception e)
                {
                    error = true;
                    Log.Add(Severity.Error, s_logSource, "Compilation failed (unhandled exception)");
                    Log.Add(s_logSource, e);
                }

                if (compiled)
                {
                    m_setupMonitor.ActiveDevice.BeginSend(sendProgress);
                }
                else
                {
                    sendProgress.Summary = error ? Properties.Resources.SendSummary_FatalErrorCompilingSetupUpdates : Properties.Resources.SendSummary_SetupUpdatesFailedToCompile;
                    sendProgress.Result = false;
                }
            }
        }

        /// <summary>
        /// Puts back the dynamic data set values that the setup cached through the
        /// CacheSentDynamicDataSetValues callback in Send.
        /// </summary>
        public void RestoreSentValues()
        {
            m_setupPackage.Setup.RestoreSentDynamicDataSetValues();
        }
        #endregion

        #region Private methods
        
        /// <summary>
        /// Returns true only when there is an active device, its variant equals the setup's variant
        /// name, and the protection code in the capabilities token for this device matches the
        /// setup's. The token is looked up by package device name, the device's variant version,
        /// variant and serial number. Matching means both codes give the same IsNullProtectionCode
        /// result and their bytes are equal in order.
        /// </summary>
        private bool CanChangeVariantVersion()
        {
            bool result = false;

            IDevice device = m_setupMonitor.ActiveDevice;
            if (device != null)
            {
                if (device.Variant == m_setupPackage.Setup.VariantName)
                {
                    bool setupNoCode = !SetupPackage.IsNullProtectionCode(m_setupPackage.Setup.ProtectionCode);
                    ICollection<byte> newProtectionCode = CapabilitiesTokenCache.Instance.GetToken(m_setupPackage.DeviceName, device.VariantVersion, device.Variant, device.SerialNumber).ReadVerifiedVariantProperties().EncryptedProtectionCode;
                    bool newNoCode = !SetupPackage.IsNullProtectionCode(newProtectionCode);

                    result = (setupNoCode == newNoCode) && m_setupPackage.Setup.ProtectionCode.SequenceEqual(newProtectionCode);
                }
            }

            return result;
        }
        #endregion

        #region Misc

        /// <summary>
        /// Compiles into two in-memory data set stores that are discarded afterwards, so nothing
        /// goes to a device; success is reported through the ref argument. An exception is logged
        /// and rethrown, so no result window appears in that case.
        /// </summary>
        public void Compile()
        {
            Setups.Setup setup = m_setupPackage.Setup;
            using (IDataSetStore coefficientDataSetStore = new MemoryBackedDataSetStore())
            using (IDataSetStore calibrationDataSetStore = new MemoryBackedDataSetStore())
            {
                bool success = false;
                try
                {
                    SetupCompiler.CompileSetup(setup, coefficientDataSetStore, calibrationDataSetStore, ref success);
                }
                catch (Exception e)
                {
                    Log.Add(s_logSource, e);
                    throw;
                }

                string summary = success ? SetupResources.InnerSetupViewModel_SummarySuccess : SetupResources.InnerSetupViewModel_SummaryFail;

                // The result window is modal and owned by the main window, so Compile returns only
                // after the user closes it.
                var view = new CompileResultWindow
                {
                    DataContext = new CompileResultViewModel(success, summary),
                };
                view.SetOwner(MetadataSpecificApp.Current.MainWindowHandle);
                view.ShowDialog();
            }
        }

        public string Variant => m_setupPackage.VariantName;
        public Version VariantVersion => m_setupPackage.VariantVersion;

        public IEnumerable<string> Auxiliaries
        {
            get
            {
                // Only ancillary devices flagged IsAuxiliary are listed, as names;
                // AuxiliariesChanged is raised whenever the setup's ancillary devices change.
                return m_setupPackage.Setup.AncillaryDevices.Where(ancillary => ancillary.IsAuxiliary).Select(ancillary => ancillary.Name).ToList();
            }
        }

        public event EventHandler<EventArgs> AuxiliariesChanged
        {
            add => m_auxiliaryDevicesChanged.AddHandler(value);
            remove => m_auxiliaryDevicesChanged.RemoveHandler(value);
        }

        private void OnAuxiliaryDevicesChanged(EventArgs args)
        {
            m_auxiliaryDevicesChanged.RaiseEvent(this, args);
        }

        /// <summary>
        /// A null or empty uri throws ArgumentNullException. Without an editor, or when its
        /// navigation view model or service is null, the call does nothing.
        /// </summary>
        public void NavigateTo(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentNullException("uri");
            }

            if (m_setupEditorViewModel != null)
            {
                if (m_setupEditorViewModel.NavigationServiceViewModel != null)
                {
                    if (m_setupEditorViewModel.NavigationServiceViewModel.NavigationService != null)
                    {
                        m_setupEditorViewModel.NavigationServiceViewModel.NavigationService.NavigateTo(uri);
                    }
                }
            }
        }

        protected virtual void OnHasUnsavedChangesChanged(EventArgs args)
        {
            m_hasUnsavedChangesChanged.RaiseEvent(this, args);
        }

        protected virtual void OnDynamicDataSetDifferencesChanged(EventArgs args)
        {
            m_dynamicDataSetDifferencesChanged.RaiseEvent(this, args);
        }

        protected virtual void OnCanNavigateBackwardChanged(EventArgs args)
        {
            m_canNavigateBackwardChanged.RaiseEvent(this, args);
        }

        protected virtual void OnCanNavigateForwardChanged(EventArgs args)
        {
            m_canNavigateForwardChanged.RaiseEvent(this, args);
        }

        protected virtual void OnCanUndoChanged(EventArgs args)
        {
            m_canUndoChanged.RaiseEvent(this, args);
        }

        protected virtual void OnCanRedoChanged(EventArgs args)
        {
            m_canRedoChanged.RaiseEvent(this, args);
        }

        protected virtual void OnCanCompileChanged(EventArgs args)
        {
            m_canCompileChanged.RaiseEvent(this, args);
        }

        protected virtual void OnSendStatusMessageChanged(EventArgs args)
        {
            m_sendStatusMessageChanged.RaiseEvent(this, args);
        }

        protected virtual void OnTitleChanged(EventArgs args)
        {
            m_titleChanged.RaiseEvent(this, args);
        }

        #endregion

        #region Event handlers

        private void Setup_NameChanged(object sender, EventArgs e)
        {
            UpdateTitle();
        }

        /// <summary>
        /// Unsaved state feeds HasUnsavedChanges, CanCompile and the trailing asterisk in Title, so
        /// all three are refreshed.
        /// </summary>
        private void Setup_HasUnsavedChangesChanged(object sender, EventArgs e)
        {
            OnHasUnsavedChangesChanged(EventArgs.Empty);
            OnCanCompileChanged(EventArgs.Empty);
            UpdateTitle();
        }

        /// <summary>
        /// Changelog edits count toward HasUnsavedChanges too, so they trigger the same three
        /// refreshes as setup edits.
        /// </summary>
        private void Changelog_HasUnsavedChangesChanged(object sender, EventArgs e)
        {
            OnHasUnsavedChangesChanged(EventArgs.Empty);
            OnCanCompileChanged(EventArgs.Empty);
            UpdateTitle();
        }

        private void Setup_ValidationResultsChanged(object sender, EventArgs e)
        {
            OnCanCompileChanged(EventArgs.Empty);
        }

        private void SetupEditorViewModel_CanNavigateBackwardChanged(object sender, EventArgs e)
        {
            OnCanNavigateBackwardChanged(EventArgs.Empty);
        }

        private void SetupEditorViewModel_CanNavigateForwardChanged(object sender, EventArgs e)
        {
            OnCanNavigateForwardChanged(EventArgs.Empty);
        }

        private void Setup_CanUndoChanged(object sender, EventArgs e)
        {
            OnCanUndoChanged(EventArgs.Empty);
        }

        private void Setup_CanRedoChanged(object sender, EventArgs e)
        {
            OnCanRedoChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Supplies the navigation context stored with each undo record: the type of the current
        /// root view model and the current navigation state. With no editor, or no current root
        /// view model, the event arguments are left unchanged.
        /// </summary>
        private void Setup_ProvideUndoRecordData(object sender, ProvideUndoRecordDataEventArgs e)
        {
            var currentRootViewModel = m_setupEditorViewModel?.NavigationServiceViewModel.NavigationService.CurrentRootViewModel;
            if (currentRootViewModel != null)
            {
                e.RootViewModelType = currentRootViewModel.GetType();
                e.State = m_setupEditorViewModel.NavigationServiceViewModel.NavigationService.CurrentState;
            }
        }

        private void Setup_AncillaryDevicesChanged(object sender, EventArgs e)
        {
            OnAuxiliaryDevicesChanged(EventArgs.Empty);
        }

        /// <summary>
        /// A send status change also raises SendStatusMessageChanged first, since SendStatusMessage
        /// is read from the same monitor.
        /// </summary>
        private void m_setupMonitor_SendStatusChanged(object sender, EventArgs e)
        {
            OnSendStatusMessageChanged(EventArgs.Empty);
            m_sendStatusChanged.RaiseEvent(this, e);
        }

        private void m_setupMonitor_DynamicDataSetDifferencesChanged(object sender, EventArgs e)
        {
            m_dynamicDataSetDifferencesChanged.RaiseEvent(this, e);
            // After a differences change, restore stays available only when the monitor supports
            // auto coding.
            CanRestoreSentValues = m_setupMonitor.SupportsAutoCoding;
        }

        /// <summary>
        /// Builds the title from the package file name without its extension and adds an asterisk
        /// while there are unsaved changes: "Rig.setup" becomes "Rig", or "Rig*" when unsaved.
        /// </summary>
        private void UpdateTitle()
        {
            string filenameName = Path.GetFileNameWithoutExtension(m_setupPackage.FileName);
            Title = HasUnsavedChanges ? filenameName + "*" : filenameName;
        }
        #endregion

        #region Event handlers
        private void m_setupEditor_Loaded(object sender, RoutedEventArgs e)
        {
            // Any render mode other than Default is applied to the editor's window composition
            // target, which only exists once the editor is loaded, hence doing it here.
            if (m_renderMode != RenderMode.Default)
            {
                Log.Add(Severity.Debug, s_logSource, "Disabling hardware acceleration for setup editor");
                ((HwndSource)PresentationSource.FromVisual(m_setupEditor)).CompositionTarget.RenderMode = m_renderMode;
            }

            Log.Add(Severity.Debug, s_logSource, "Initializing setup editor");
            // Done after the render mode change so the view model starts with the editor already
            // attached to its window.
            m_setupEditorViewModel.Initialize();
            Log.Add(Severity.Debug, s_logSource, "Initialized setup editor");
        }
        #endregion

        #region Comparison
        public INativeHandleContract SetupEditorWindowHandle
        {
            get
            {
                // Stays null when the editor was never created, as for a comparison opening.
                if (m_setupEditorWindowHandle == null && m_setupEditor != null)
                {
                    m_setupEditorWindowHandle = FrameworkElementAdapters.ViewToContractAdapter(m_setupEditor);
                }

                return m_setupEditorWindowHandle;
            }
        }

        /// <summary>
        /// Serialization is left to the supplied instructions object, which must implement
        /// IMetadataAppDomainMergeInstructions; any other type causes an exception.
        /// </summary>
        public Stream GenerateMergeData(IMergeInstructions mergeInstructions)
        {
            var metadataMergeInstructions = mergeInstructions as IMetadataAppDomainMergeInstructions;
            if (!(mergeInstructions is IMetadataAppDomainMergeInstructions))
            {
                throw new ArgumentNullException("mergeInstructions");
            }

            return metadataMergeInstructions.Serialize(m_setupPackage.Setup);
        }

        public MergeResult Merge(Stream mergeInstructionsStream)
        { 
            // While the instructions are applied, this object sponsors the stream's lease so the
            // remote stream stays alive; the finally block unregisters the sponsor even when Apply
            // throws.
            var lifetimeService = mergeInstructionsStream.GetLifetimeService() as ILease;
            if (lifetimeService != null)
            {
                lifetimeService.Register(m_sponsor);
            }

            try
            {
                return MergeInstructions.Apply(m_setupPackage.Setup, mergeInstructionsStream);
            }
            finally
            {
                if (lifetimeService != null)
                {
                    lifetimeService.Unregister(m_sponsor);
                }
            }
        }

        /// <summary>
        /// Renders the setup and returns that renderer serialized as JSON in a stream for the
        /// comparison view.
        /// </summary>
        public Stream GenerateSerializedComparisonReport()
        {
            var renderer = m_setupPackage.Setup.GenerateSetupRenderer();
            return JsonConverter.Serialize(renderer);
        }
        #endregion

        #region Misc

        /// <summary>
        /// Gives callers behind IMarshalByRefObject this object's lease by casting the result of
        /// InitializeLifetimeService.
        /// </summary>
        ILease IMarshalByRefObject.GetLifetimeServiceAsILease()
        {
            return (ILease)InitializeLifetimeService();
        }
        #endregion
    }
}
