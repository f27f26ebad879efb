using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using Qualefen.Chp.Communication.Discovery;
using Microsoft.Win32;
using DordaVio.Toolset.NetworkConfiguration;
using DordaVio.Toolset.Shell.Properties;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.GlobalSettings.Network
{
    /// <summary>
    /// Settings page for choosing which network adapter carries device links. It mirrors the shared
    /// AdapterBindingCollection's state into bindable error, message, processing and
    /// routing-problem properties, and only enables Apply when the user selects an adapter that is
    /// not already the Lorlaria adapter.
    /// </summary>
    public class NetworkSettingsViewModel : SettingsViewModelBase
    {
        private readonly EthernetDiscovery               m_ethernetDiscovery;
        private          bool                            m_haveRoutingProblems;
        private          ICollectionView                 m_adapterListView;
        private          NetworkConfigurationStatus      m_adapterListStatus;
        private          bool                            m_isRestoreJob;
        private          string                          m_errorTitle;
        private          string                          m_errorMessage;
        private          bool                            m_processing;
        private          string                          m_messageTitle;
        private          string                          m_message;
        private          bool                            m_messageIsVisible;
        private          bool                            m_multiplePiNetworkAdapters;

        private const string s_source = "NetworkSettingsViewModel";

        public NetworkSettingsViewModel(EthernetDiscovery ethernetDiscovery)
            : base(NetworkSettingsResources.NetworkSettingsDisplayName)
        {
            if(ethernetDiscovery == null)
            {
                throw new ArgumentNullException("ethernetDiscovery");
            }

            m_ethernetDiscovery = ethernetDiscovery;
            // Subscribed before the initial state is read below, so a change that happens between
            // the two steps is not lost.
            m_ethernetDiscovery.HaveRoutingProblemsChanged += m_ethernetDiscovery_HaveRoutingProblemsChanged;

            // Set initial state
            HaveRoutingProblems = m_ethernetDiscovery.HaveRoutingProblems;

            // Create the copy command
            CopyIPAddressCommand = new ParameterCommand<RealAdapter>(CopyIPAddress);

            // Create the restore settings command
            RestorePreviousSettingsCommand = new ParameterlessCommand(RestorePreviousSettings);

            // Create the refresh settinsg command
            RefreshNetworkSettingsCommand = new ParameterlessCommand(RefreshNetworkSettings);

            // AdapterList is a shared singleton, so this view model's handlers stay attached to it
            // for as long as the singleton holds them.
            AdapterList = AdapterBindingCollection.Instance;
            AdapterList.CollectionChanged += AdapterList_CollectionChanged;
            AdapterList.StatusChanged += AdapterList_StatusChanged;

            // The default view is shared by every binding to the same collection, so moving
            // current here also moves the selection shown in the view.
            m_adapterListView = CollectionViewSource.GetDefaultView(AdapterList);
            m_adapterListView.CurrentChanged += m_adapterListView_CurrentChanged;

            // The order matters. UpdateAdapterList moves the selection, which raises
            // CurrentChanged and sets CanApply, and then it forces CanApply back to false. The
            // message and restore state are read from the collection's current Status.
            UpdateAdapterList();
            UpdateError();
            UpdateMessage();
            UpdateCanRestorePreviousSettings();

            // UpdateMessage shows a message for any status other than InProcess, so it is hidden
            // here to keep the page from opening with a leftover success or failure banner.
            MessageIsVisible = false;
            HasUnsavedChanges = false;
        }

        protected override FrameworkElement CreateSettingsView()
        {
            // NaN width and height mean auto sizing in WPF, so the view stretches to fit its host.
            return new NetworkSettingsView() { DataContext = this, Width = double.NaN, Height = double.NaN };
        }

        /// <summary>
        /// Applies the selected adapter. It clears the restore flag first, so the next Success
        /// status reads as an update rather than a restore.
        /// </summary>
        public override void Apply()
        {
            if(CanApply)
            {
                m_isRestoreJob = false;

                // CurrentItem is null when nothing is selected or when it is before the first
                // item, and in that case nothing is applied.
                RealAdapter adapter = m_adapterListView.CurrentItem as RealAdapter;
                if(adapter != null)
                {
                    AdapterList.UseAdapter(adapter);
                }
            }
        }

        protected override void UpdateCanExecuteApply()
        {
            ApplyCommand.IsExecuteDisabled = !CanApply;
        }

        #region Copy IP Address Command
        public ParameterCommand<RealAdapter> CopyIPAddressCommand
        {
            get;
            private set;
        }

        public virtual void CopyIPAddress(RealAdapter adapter)
        {
            // Note that the clipboard requires single-threaded-apartment
            using(new OverrideCursor(System.Windows.Input.Cursors.Wait))
            {
                // Does nothing for a null adapter or one without addresses. Only the first address
                // pair is copied.
                if(adapter != null && adapter.IPAddressPairs.Any())
                {
                    try
                    {
                        // Copy the IPAddress of the adapter to the clipboard
                        Clipboard.SetText(adapter.IPAddressPairs.First().IPAddress.ToString());
                    }
                    catch(COMException ex)
                    {
                        // Sometimes the Win32 clipboard has problems, just show the user a message that it failed instead of an exception
                        string message = string.Format(CultureInfo.CurrentCulture, Resources.FailedToCopyToClipboardFormat, ex.Message);
                        // Application.Current.MainWindow is used as the owner, so this assumes it
                        // is called on the UI thread while a main window exists.
                        MessageBox.Show(Application.Current.MainWindow, message, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
        }
        #endregion

        #region Adapter list

        public AdapterBindingCollection AdapterList
        {
            get;
            private set;
        }

        /// <summary>
        /// Any change to the adapters resets the selection to the Lorlaria adapter and recomputes
        /// the error, which throws away a selection the user made but did not apply.
        /// </summary>
        private void AdapterList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Current adapter list has changed, so ensure that the
            // PiAdapter is selected and apply is turned off
            UpdateAdapterList();
            UpdateError();
        }

        private void AdapterList_StatusChanged(object sender, EventArgs e)
        {
            // Reacts only to a real change of status, so repeated notifications with the same
            // status do not show the message banner again.
            if(m_adapterListStatus != AdapterList.Status)
            {
                m_adapterListStatus = AdapterList.Status;

                // Load the processing flag
                UpdateProcessing();
                UpdateMessage();
                UpdateCanRestorePreviousSettings();
            }
        }

        /// <summary>
        /// Adjusts the view selection to the Lorlaria adapater if there is one, also disables apply
        /// </summary>
        private void UpdateAdapterList()
        {
            // Get the pi adapter
            RealAdapter piAdapter = null;
            // If no adapter is the Lorlaria adapter, piAdapter stays null and MoveCurrentTo(null)
            // leaves nothing selected.
            foreach(RealAdapter adapter in AdapterList)
            {
                if(adapter.IsPiAdapter)
                {
                    piAdapter = adapter;

                    // Exit loop early, we found it
                    break;
                }
            }

            // Move the list view to the right spot
            m_adapterListView.MoveCurrentTo(piAdapter);

            // Re-disable apply
            CanApply = false;
        }

        private void m_adapterListView_CurrentChanged(object sender, EventArgs e)
        {
            RealAdapter adapter = m_adapterListView.CurrentItem as RealAdapter;
            // Selecting the adapter that is already the Lorlaria adapter would change nothing, so
            // Apply is allowed only for a different, non-null adapter.
            CanApply = adapter != null && !adapter.IsPiAdapter;
        }
        #endregion

        #region Error Handling

        public string ErrorTitle
        {
            get { return m_errorTitle; }
            private set
            {
                if(m_errorTitle != value)
                {
                    m_errorTitle = value;
                    OnPropertyChanged(s_errorTitleChangedArgs);
                }
            }
        }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
            private set
            {
                if(m_errorMessage != value)
                {
                    m_errorMessage = value;
                    OnPropertyChanged(s_errorMessageChangedArgs);
                }
            }
        }

        /// <summary>
        /// Shows only one error, in priority order: bad names, then an empty list, then a DHCP
        /// conflict, then more than one Lorlaria adapter. Empty strings mean there is no error.
        /// </summary>
        private void UpdateError()
        {
            // Get the most important error
            string errorTitle = string.Empty;
            string errorMessage = string.Empty;

            bool multiplePiAdapters = false;
            if(AdapterList.HaveProblematicAdapterNames)
            {
                errorTitle = NetworkSettingsResources.ErrorTitle_InvalidAdapterName;
                errorMessage = NetworkSettingsResources.ErrorMessage_InvalidAdapterName;
            }
            else if(AdapterList.Count == 0)
            {
                errorTitle = NetworkSettingsResources.ErrorTitle_NoAdaptersFound;
                errorMessage = NetworkSettingsResources.ErrorMessage_NoAdaptersFound;
            }
            else if(AdapterList.HavePiDhcpServer)
            {
                errorTitle = NetworkSettingsResources.ErrorTitle_DHCPServerConflictDetected;
                errorMessage = NetworkSettingsResources.ErrorMessage_DHCPServerConflictDetected;
            }
            else if(AdapterList.Where(x => x.IsPiAdapter).Count() > 1)
            {
                // Because on XP this can get put back at anytime, we can't check this at startup.  This case also won't occur when installing
                // on Vista/Windows 7 unless the user intentionally enables the connections that are disabled.  However a driver install
                // may also re-enable the disabled unused adapters, so we check again if a device isn't found before showing the user these things.
                errorTitle = NetworkSettingsResources.ErrorTitle_MultipleAdaptersDetected;
                // Example: two Lorlaria adapters named "LAN 2" and "LAN 3" produce the list "LAN 2,
                // LAN 3" in the message.
                errorMessage = string.Format(CultureInfo.CurrentUICulture, NetworkSettingsResources.ErrorMessage_MultipleAdaptersDetected, string.Join(", ", AdapterList.Where(x => x.IsPiAdapter).Select(x => x.ConnectionName)));
                // Set only for the lowest-priority error, so it stays false whenever a higher
                // error hides the multiple-adapter case.
                multiplePiAdapters = true;
            }

            ErrorTitle           = errorTitle;
            ErrorMessage         = errorMessage;
            MultiplePiNetworkAdapters = multiplePiAdapters;
        }

        public bool MultiplePiNetworkAdapters
        {
            get{ return m_multiplePiNetworkAdapters; }
            private set
            {
                if(m_multiplePiNetworkAdapters != value)
                {
                    m_multiplePiNetworkAdapters = value;
                    OnPropertyChanged(s_multiplePiNetworkAdaptersChangedArgs);
                }
            }
        }
        #endregion

        #region Processing
        public bool Processing
        {
            get { return m_processing; }
            private set 
            {
                if(m_processing != value)
                {
                    m_processing = value;
                    OnPropertyChanged(s_processingChangedArgs);
                }
            }
        }

        private void UpdateProcessing()
        {
            Processing = AdapterList.Status == NetworkConfigurationStatus.Pending ? true : false;
        }
        #endregion

        #region Message Handling
        public string MessageTitle
        {
            get { return m_messageTitle; }
            private set 
            {
                if(m_messageTitle != value)
                {
                    m_messageTitle = value;
                    OnPropertyChanged(s_messageTitleChangedArgs);
                }
            }
        }

        public string Message
        {
            get { return m_message; }
            private set
            {
                if(m_message != value)
                {
                    m_message = value;
                    OnPropertyChanged(s_messageChangedArgs);
                }
            }
        }

        /// <summary>
        /// Picks the banner text for the current status. Success uses m_isRestoreJob to tell a
        /// restore from an apply.
        /// </summary>
        private void UpdateMessage()
        {
            // What was the result of the update
            NetworkConfigurationStatus status = AdapterList.Status;

            // See if a message should be displayed
            string  message        = null;
            string  messageTitle   = null;
            bool    messageVisible = true;

            // Do not show message for basic things until processing has finished
            switch(status)
            {
                case NetworkConfigurationStatus.Success:
                    if(m_isRestoreJob)
                    {
                        messageTitle = NetworkSettingsResources.MessageTitle_RestoreSuccess;
                        message      = NetworkSettingsResources.Message_RestoreSuccess;
                    }
                    else
                    {
                        messageTitle = NetworkSettingsResources.MessageTitle_UpdateSuccess;
                        message      = NetworkSettingsResources.Message_UpdateSuccess;
                    }

                    break;

                case NetworkConfigurationStatus.ErrorRequiresAdministrator:
                    if(Platform.IsVistaOrLater)
                    {
                        messageTitle = NetworkSettingsResources.MessageTitle_NotAdminVistaOrLater;
                        message      = NetworkSettingsResources.Message_NotAdminVistaOrLater;
                    }
                    else
                    {
                        messageTitle = NetworkSettingsResources.MessageTitle_NotAdminXP;
                        message      = NetworkSettingsResources.Message_NotAdminXP;
                    }
                    break;

                case NetworkConfigurationStatus.ErrorGeneral:
                case NetworkConfigurationStatus.InvalidCommandLine:
                case NetworkConfigurationStatus.PipeError:
                case NetworkConfigurationStatus.ErrorCrash:
                case NetworkConfigurationStatus.FailedToStart:
                    messageTitle = NetworkSettingsResources.MessageTitle_ProcessingError;
                    message      = NetworkSettingsResources.Message_ProcessingError;
                    break;

                case NetworkConfigurationStatus.DidNotMatch:
                    messageTitle = NetworkSettingsResources.MessageTitle_DidNotMatch;
                    message      = NetworkSettingsResources.Message_DidNotMatch;
                    break;

                case NetworkConfigurationStatus.Pending:
                    messageVisible = false;
                    break;

                default:
                    // A status added to the enum without a case here throws, and it would do so
                    // inside the constructor or the StatusChanged handler.
                    throw new UnexpectedEnumValueException("returnCode", (int)status, typeof(NetworkConfigurationStatus));
            }

            // Update UI
            MessageTitle   = messageTitle;
            Message        = message;
            MessageIsVisible = messageVisible;
        }

        public bool MessageIsVisible
        {
            get { return m_messageIsVisible; }
            set
            {
                if(m_messageIsVisible != value)
                {
                    m_messageIsVisible = value;
                    OnPropertyChanged(s_messageIsVisibleChangedArgs);
                }
            }
        }
        #endregion

        #region HaveRoutingProblems

        private static readonly PropertyChangedEventArgs s_haveRoutingProblemsChangedArgs = new PropertyChangedEventArgs("HaveRoutingProblems");

        public bool HaveRoutingProblems
        {
            get { return m_haveRoutingProblems; }
            private set
            {
                if(m_haveRoutingProblems != value)
                {
                    m_haveRoutingProblems = value;
                    OnPropertyChanged(s_haveRoutingProblemsChangedArgs);
                }
            }
        }

        /// <summary>
        /// This may be raised off the UI thread. Nothing here switches threads before the bound
        /// property is updated.
        /// </summary>
        private void m_ethernetDiscovery_HaveRoutingProblemsChanged(object sender, System.EventArgs e)
        {
            HaveRoutingProblems = m_ethernetDiscovery.HaveRoutingProblems;
        }
        #endregion

        #region Restore Settings

        public ParameterlessCommand RestorePreviousSettingsCommand
        {
            get;
            private set;
        }

        private void RestorePreviousSettings()
        {
            if(AdapterList.CanRevertAll)
            {
                // Set before RevertAll because a synchronous status change would read the flag
                // right away.
                m_isRestoreJob = true;

                AdapterList.RevertAll();
            }
        }

        private void UpdateCanRestorePreviousSettings()
        {
            RestorePreviousSettingsCommand.IsExecuteDisabled = !AdapterList.CanRevertAll;
        }
        #endregion

        #region RefreshNetworkSettings Command
        public ParameterlessCommand RefreshNetworkSettingsCommand
        {
            get;
            private set;
        }

        private void RefreshNetworkSettings()
        {
            AdapterList.Refresh();
        }
        #endregion

        #region Static property changed event args
        private static readonly PropertyChangedEventArgs s_errorTitleChangedArgs             = new PropertyChangedEventArgs("ErrorTitle");
        private static readonly PropertyChangedEventArgs s_errorMessageChangedArgs           = new PropertyChangedEventArgs("ErrorMessage");
        private static readonly PropertyChangedEventArgs s_processingChangedArgs             = new PropertyChangedEventArgs("Processing");
        private static readonly PropertyChangedEventArgs s_messageTitleChangedArgs           = new PropertyChangedEventArgs("MessageTitle");
        private static readonly PropertyChangedEventArgs s_messageChangedArgs                = new PropertyChangedEventArgs("Message");
        private static readonly PropertyChangedEventArgs s_messageIsVisibleChangedArgs       = new PropertyChangedEventArgs("MessageIsVisible");
        private static readonly PropertyChangedEventArgs s_multiplePiNetworkAdaptersChangedArgs = new PropertyChangedEventArgs("MultiplePiNetworkAdapters");
        #endregion
    }
}
