/*
 * Presents one device in the offload section. It mirrors the device's offload service (command
 * availability, scrutineering flag and outings) into the base view model, and shows the logging
 * memory remaining through a watch subscription. The offload and watch services are read from the
 * device and swapped on the device's Changing/Changed event pairs: the Changing handler detaches
 * from the old service and the Changed handler attaches to the new one. The watch client exists
 * only while the parent section is selected and a channel name is known. Selecting the section
 * refreshes the outings and creates the client; deselecting it stops background outing updates and
 * disposes the client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;
using System.Windows;
using DordaVio.Diagnostics;
using DordaVio.DataAccess;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Offload
{
    public class OffloadDeviceViewModel
        : OffloadViewModelBase
    {
        /// <summary>
        /// The order of the constructor's calls matters. The channel name is resolved before
        /// CreateWatchClient, which does nothing while ShowLoggingMemoryRemaining is false.
        /// GetWatchService runs before CreateWatchClient so the new client can be subscribed to the
        /// service.
        /// </summary>
        internal OffloadDeviceViewModel(
            OffloadSectionViewModel parent,
            IDevice device,
            string displayName,
            string id)
            : base(parent, displayName, id)
        {
            if (null == parent)
                throw new ArgumentNullException("parent");
            if (null == device)
                throw new ArgumentNullException("device");

            Device = device;
            Device.OffloadServiceChanged += Device_OffloadServiceChanged;
            Device.OffloadServiceChanging += Device_OffloadServiceChanging;
            Device.StateChanged += Device_StateChanged;
            Device.IdChanged += Device_IdChanged;
            Device.WatchServiceChanged += Device_WatchServiceChanged;
            Device.WatchServiceChanging += Device_WatchServiceChanging;
            Device.MetadataDeviceContextChanged += Device_MetadataDeviceContextChanged;
            Device.MetadataDeviceContextChanging += Device_MetadataDeviceContextChanging;

            m_parent = parent;
            m_parent.IsSelectedChanged += m_parent_IsSelectedChanged;

            // IsScrutineering is read here before Update has set it from the offload service, so
            // it still holds the base class value.
            UpdateLoggingMemoryRemainingChannelName();

            // SubscribeToOffloadService runs Update and PopulateOutings only when the device has a
            // service. The Update below also covers the no-service case, which disables all four
            // commands.
            SubscribeToOffloadService();
            GetWatchService();
            if (m_parent.IsSelected)
                CreateWatchClient();
            Update();
            UpdateRefreshOutingsState();
        }

        protected override void Dispose(bool disposing)
        {
            // The watch client is unsubscribed and disposed while m_watchService is still set,
            // because both steps need it. CleanUpWatchService then releases the lease and clears
            // the field.
            if (disposing)
            {
                // unbind from source
                Device.OffloadServiceChanged -= Device_OffloadServiceChanged;
                Device.OffloadServiceChanging -= Device_OffloadServiceChanging;
                Device.StateChanged -= Device_StateChanged;
                Device.IdChanged -= Device_IdChanged;
                Device.WatchServiceChanged -= Device_WatchServiceChanged;
                Device.WatchServiceChanging -= Device_WatchServiceChanging;
                Device.MetadataDeviceContextChanged -= Device_MetadataDeviceContextChanged;
                Device.MetadataDeviceContextChanging -= Device_MetadataDeviceContextChanging;

                m_parent.IsSelectedChanged -= m_parent_IsSelectedChanged;

                UnsubscribeFromOffloadService();

                UnsubscribeWatchClient();
                CleanupWatchClient();
                CleanUpWatchService();
            }

            base.Dispose(disposing);
        }

        #region Properties

        public IDevice Device { get; private set; }

        internal override IEnumerable<IOuting> OffloadableOutings
        {
            // Assumes every item in Outings is an OutingViewModel, since Cast throws otherwise.
            // Only Available and Error outings qualify, and ToList takes a snapshot.
            get { return Outings.Cast<OutingViewModel>().Select(vm => vm.Outing).Where(outing => outing.Status.State == OutingOffloadState.Available || outing.Status.State == OutingOffloadState.Error).ToList(); }
        }

        /// <summary>
        /// Holds a percentage (see UpdateLoggingMemoryRemaining). The change notification is raised
        /// only when the value actually differs.
        /// </summary>
        public double LoggingMemoryRemaining
        {
            get { return m_loggingMemoryRemaining; }
            set 
            {
                if (m_loggingMemoryRemaining != value)
                {
                    m_loggingMemoryRemaining = value;
                    OnPropertyChanged(s_loggingMemoryRemainingChanged);
                }
            }
        }

        public string LoggingMemoryRemainingChannelName
        {
            get { return m_loggingMemoryRemainingChannelName; }
            private set
            {
                if (m_loggingMemoryRemainingChannelName != value)
                {
                    m_loggingMemoryRemainingChannelName = value;
                    OnPropertyChanged(s_loggingMemoryRemainingChannelNameChanged);
                    // ShowLoggingMemoryRemaining is derived from the channel name, so its
                    // notification is raised alongside.
                    OnPropertyChanged(s_showLoggingMemoryRemainingChanged);
                }
            }
        }

        public bool ShowLoggingMemoryRemaining
        {
            get { return !String.IsNullOrEmpty(m_loggingMemoryRemainingChannelName); }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The watch callback delivers a fraction; for example, 0.25 becomes 25.
        /// </summary>
        private void UpdateLoggingMemoryRemaining(double value)
        {
            LoggingMemoryRemaining = value * 100d;
        }

        /// <summary>
        /// Takes the channel name from the logged-channels data set in the PC private store for the
        /// device's setup. An empty setup identifier or a missing store yields String.Empty, which
        /// hides the display and stops CreateWatchClient.
        /// </summary>
        private void UpdateLoggingMemoryRemainingChannelName()
        {
            if (Device.SetupIdentifier != Guid.Empty)
            {
                var dataStore = m_parent.OffloadSettings.GetPCPrivateStore(Device.SetupIdentifier);
                if (null != dataStore)
                {
                    var loggedChannels = new LoggedChannelsDataSet(dataStore, IsScrutineering);
                    LoggingMemoryRemainingChannelName = loggedChannels.LoggingMemoryRemainingChannelName;
                    return;
                }
            }

            LoggingMemoryRemainingChannelName = String.Empty;
        }

        /// <summary>
        /// Update runs with m_offloadService now null, so all commands are disabled and
        /// SourceOutings is cleared until the Changed event arrives.
        /// </summary>
        private void Device_OffloadServiceChanging(object sender, EventArgs e)
        {
            UnsubscribeFromOffloadService();
            Update();
        }

        private void Device_OffloadServiceChanged(object sender, EventArgs e)
        {
            SubscribeToOffloadService();
            Update();
        }

        private void Device_StateChanged(object sender, EventArgs e)
        {
            Update();
        }

        private void Device_IdChanged(object sender, EventArgs e)
        {
            DisplayName = Device.Id;
        }

        /// <summary>
        /// The client is detached while the old service is still held, and then the old service's
        /// lease is unregistered from m_sponsor.
        /// </summary>
        private void Device_WatchServiceChanging(object sender, EventArgs e)
        {
            UnsubscribeWatchClient();
            CleanupWatchClient();
            CleanUpWatchService();
        }

        /// <summary>
        /// A client is created only while the section is selected; otherwise the selection handler
        /// creates it later.
        /// </summary>
        private void Device_WatchServiceChanged(object sender, EventArgs e)
        {
            GetWatchService();
            if (m_parent.IsSelected)
                CreateWatchClient();
        }

        /// <summary>
        /// Only the client is dropped and the watch service is kept. The Changed handler recomputes
        /// the channel name before recreating the client, because the channel may differ in the new
        /// context.
        /// </summary>
        private void Device_MetadataDeviceContextChanging(object sender, EventArgs e)
        {
            UnsubscribeWatchClient();
            CleanupWatchClient();
        }

        private void Device_MetadataDeviceContextChanged(object sender, EventArgs e)
        {
            UpdateLoggingMemoryRemainingChannelName();
            if (m_parent.IsSelected)
                CreateWatchClient();
        }

        private void SubscribeToOffloadService()
        {
            // Detaching first means a repeat call never leaves handlers on a previous service or
            // subscribes them twice.
            UnsubscribeFromOffloadService();

            m_offloadService = Device.OffloadService;
            if (null != m_offloadService)
            {
                // All four capability events share one handler that re-runs Update.
                m_offloadService.CanCancelOffloadsChanged += m_offloadService_CanXXXChanged;
                m_offloadService.CanDeleteAllChanged += m_offloadService_CanXXXChanged;
                m_offloadService.CanOffloadAllChanged += m_offloadService_CanXXXChanged;
                m_offloadService.CanRefreshChanged += m_offloadService_CanXXXChanged;
                Update();
                PopulateOutings();
            }
        }

        private void UnsubscribeFromOffloadService()
        {
            if (null != m_offloadService)
            {
                m_offloadService.CanCancelOffloadsChanged -= m_offloadService_CanXXXChanged;
                m_offloadService.CanDeleteAllChanged -= m_offloadService_CanXXXChanged;
                m_offloadService.CanOffloadAllChanged -= m_offloadService_CanXXXChanged;
                m_offloadService.CanRefreshChanged -= m_offloadService_CanXXXChanged;
                m_offloadService = null;
            }
        }

        /// <summary>
        /// Overwrites m_watchService, so any earlier service's lease must already have been
        /// unregistered by CleanUpWatchService. Registering the sponsor with the service's remoting
        /// lease lets that lease be renewed while the service is held.
        /// </summary>
        private void GetWatchService()
        {
            m_watchService = Device.WatchService;
            if (null != m_watchService)
            {
                ILease lease = m_watchService.GetLifetimeServiceAsILease();
                if (null != lease)
                    lease.Register(m_sponsor);
            }
        }

        private void CleanUpWatchService()
        {
            if (null != m_watchService)
            {
                ILease lease = m_watchService.GetLifetimeServiceAsILease();
                if (null != lease)
                    lease.Unregister(m_sponsor);
                m_watchService = null;
            }
        }

        /// <summary>
        /// Only unsubscribes; the client stays in the field until CleanupWatchClient disposes it.
        /// </summary>
        private void UnsubscribeWatchClient()
        {
            if ((null != m_watchService) && (m_loggingMemoryRemainingWatchClient != null))
                m_watchService.Unsubscribe(new List<IWatchClient> { m_loggingMemoryRemainingWatchClient.Proxy });
        }

        /// <summary>
        /// With no watch service the client is still returned, unsubscribed. Once stored, it blocks
        /// CreateWatchClient from retrying until it is cleaned up.
        /// </summary>
        private WatchClient RegisterForWatchData(string name, Action<double> callback)
        {
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            if (null == callback)
                throw new ArgumentNullException("callback");

            WatchClient client = new WatchClient(name, callback, this);
            if (null != m_watchService)
                m_watchService.Subscribe(new List<IWatchClient> { client.Proxy });
            return client;
        }

        private void UnregisterForWatchData(WatchClient client)
        {
            if (null != m_watchService)
                m_watchService.Unsubscribe(new List<IWatchClient> { client.Proxy });
        }

        /// <summary>
        /// Creates at most one client, and only when a channel name is known.
        /// </summary>
        private void CreateWatchClient()
        {
            if ((null == m_loggingMemoryRemainingWatchClient) && ShowLoggingMemoryRemaining)
                m_loggingMemoryRemainingWatchClient = RegisterForWatchData(m_loggingMemoryRemainingChannelName, UpdateLoggingMemoryRemaining);
        }

        private void CleanupWatchClient()
        {
            if (m_loggingMemoryRemainingWatchClient != null)
            {
                // Disposing the client unsubscribes its proxy through UnregisterForWatchData.
                m_loggingMemoryRemainingWatchClient.Dispose();
                m_loggingMemoryRemainingWatchClient = null;
            }
        }
        #endregion

        #region Ui bound messages

        private void m_offloadService_CanXXXChanged(object sender, EventArgs e)
        {
            Update();
        }

        #endregion

        /// <summary>
        /// IsUpdating brackets the whole recomputation. The four flags default to false, so a
        /// device that is not a discovery device, or one without a service, gets every command
        /// disabled. For example, a Sending device whose service reports CanRefresh true hides its
        /// outings but keeps Refresh enabled.
        /// </summary>
        private void Update()
        {
            IsUpdating = true;

            bool canRefresh = false;
            bool canOffloadAll = false;
            bool canDeleteAll = false;
            bool canCancelOffloads = false;

            if (Device.IsDiscoveryDevice && (null != m_offloadService))
            {
                switch (Device.State)
                {
                    case DeviceStateType.Busy:
                    case DeviceStateType.Sending:
                    case DeviceStateType.SendingToAuxiliaries:
                    case DeviceStateType.SendingUpdates:
                    case DeviceStateType.UpdatingFirmware:
                        // While the device is busy changing its setup, memory or firmware, the
                        // outing list is hidden, but the command states are still read below.
                        DisplayOffloads = false;
                        break;
                    case DeviceStateType.Disconnected:
                    case DeviceStateType.Initializing:
                    case DeviceStateType.Idle:
                    case DeviceStateType.CheckingDataSets:
                    case DeviceStateType.Offloading:
                    case DeviceStateType.Error:
                    case DeviceStateType.NotSupported:
                    case DeviceStateType.Unavailable:
                    case DeviceStateType.Disposed:
                        DisplayOffloads = true;
                        break;
                    default:
                        // A state not listed above throws rather than leaving DisplayOffloads
                        // unchanged.
                        throw new UnexpectedEnumValueException("State", (int)Device.State, typeof(DeviceStateType));
                }

                canRefresh = m_offloadService.CanRefresh;
                canOffloadAll = m_offloadService.CanOffloadAll;
                canDeleteAll = m_offloadService.CanDeleteAll;
                canCancelOffloads = m_offloadService.CanCancelOffloads;

                IsScrutineering = m_offloadService.IsScrutineering;

                SourceOutings = m_offloadService.Outings;
            }
            else
            {
                DisplayOffloads = false;
                SourceOutings = null;
                IsScrutineering = false;
            }

            RefreshCommand.IsExecuteDisabled = !canRefresh;
            OffloadAllCommand.IsExecuteDisabled = !canOffloadAll;
            DeleteAllCommand.IsExecuteDisabled = !canDeleteAll;
            CancelOffloadsCommand.IsExecuteDisabled = !canCancelOffloads;

            // Lets the section recompute its own commands from the device-level states just set.
            Parent.UpdateCommands();

            IsUpdating = false;
        }

        /// <summary>
        /// Outings are refreshed only while the section is selected.
        /// </summary>
        internal void PopulateOutings()
        {
            if (Parent.IsSelected)
                Refresh();
        }

        private void m_parent_IsSelectedChanged(object sender, EventArgs e)
        {
            UpdateRefreshOutingsState();
            if (m_parent.IsSelected)
                CreateWatchClient();
            else
                CleanupWatchClient();
        }

        /// <summary>
        /// Selected and expanded triggers a refresh, and selected but collapsed does nothing. Not
        /// selected stops the service's background outing updates.
        /// </summary>
        private void UpdateRefreshOutingsState()
        {
            if (m_parent.IsSelected)
            {
                if (IsExpanded)
                    PopulateOutings();
            }
            else if (null != m_offloadService)
                m_offloadService.StopBackgroundOutingUpdates();
        }

        #region Device and offload commands

        /// <summary>
        /// Refresh, OffloadAll and DeleteAll do nothing for a hidden device or one without a
        /// service. CancelOffloads skips the IsHidden check.
        /// </summary>
        internal override void Refresh()
        {
            if ((null != Device) && (!Device.IsHidden) && (null != m_offloadService))
                m_offloadService.Refresh(false);
        }

        internal override void OffloadAll(bool checkForMissingSecondaryLoggers)
        {
            if ((null != Device) && (!Device.IsHidden) && (null != m_offloadService))
            {
                // if offloading with a check for missing secondary loggers has been requested, display message if required
                if (!checkForMissingSecondaryLoggers || OffloadSectionViewModel.CheckForMissingSecondaryLoggers(OffloadableOutings))
                {
                    m_offloadService.OffloadAll();
                }
            }
        }

        internal override void DeleteAll()
        {
            if ((null != Device) && (!Device.IsHidden) && (null != m_offloadService))
                m_offloadService.DeleteAll();
        }

        internal override void CancelOffloads()
        {
            if ((null != Device) && (null != m_offloadService))
                m_offloadService.CancelOffloads();
        }

        #endregion

        /// <summary>
        /// Cached event arguments are reused for every notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_loggingMemoryRemainingChanged = new PropertyChangedEventArgs("LoggingMemoryRemaining");
        private static readonly PropertyChangedEventArgs s_loggingMemoryRemainingChannelNameChanged = new PropertyChangedEventArgs("LoggingMemoryRemainingChannelName");
        private static readonly PropertyChangedEventArgs s_showLoggingMemoryRemainingChanged = new PropertyChangedEventArgs("ShowLoggingMemoryRemaining");

        #region class WatchClient : IWatchClient, IDisposable

        /// <summary>
        /// Receives watch values for one channel and forwards them to a callback. The service is
        /// subscribed and unsubscribed with Proxy, not with the client itself.
        /// </summary>
        private sealed class WatchClient
            : IWatchClient, IDisposable
        {
            public WatchClient(string name, Action<double> callback, OffloadDeviceViewModel viewModel)
            {
                ChannelName = name;
                m_callback = callback;
                m_viewModel = viewModel;
                Proxy = new WatchClientProxy(this);
            }

            /// <summary>
            /// Dispose(false) does no work, since the body acts only when disposing is true.
            /// </summary>
            ~WatchClient()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// m_disposed makes a repeat Dispose a no-op, so the proxy is unregistered at most
            /// once.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (disposing && !m_disposed)
                {
                    m_viewModel.UnregisterForWatchData(this);
                    Proxy = null;
                    m_disposed = true;
                }
            }

            #region IWatchClient Members

            public string ChannelName { get; private set; }

            public void UpdateValue(double value)
            {
                // Values arriving after disposal are dropped.
                if (!m_disposed)
                    m_callback(value);
            }

            #endregion

            #region properties

            public IWatchClient Proxy { get; private set; }

            #endregion

            private readonly Action<double> m_callback;
            private readonly OffloadDeviceViewModel m_viewModel;
            private bool m_disposed;
        }

        #endregion

        /// <summary>
        /// One sponsor is reused for the lease of every watch service this view model holds over
        /// its lifetime.
        /// </summary>
        private readonly ISponsor m_sponsor = new ClientSponsor();
        private IOffloadService m_offloadService;
        private readonly OffloadSectionViewModel m_parent;
        private double m_loggingMemoryRemaining;
        private string m_loggingMemoryRemainingChannelName;

        #region Watch client

        private IWatchService m_watchService;
        private WatchClient m_loggingMemoryRemainingWatchClient;

        #endregion
    }
}
