/*
 * Keeps an observable list of removable storage devices in step with the machine's drives, and
 * reports a single combined error string. The constructor fills the list from
 * DeviceInfo.GetDevices and, on Windows NT, starts a WMI watcher for volume change events. Those
 * events arrive on a watcher thread, so every change to the collection is re-posted to the
 * dispatcher captured at construction. Each event updates, adds or removes one device, and then
 * RefreshAll re-reads all drives, dropping any whose letter has gone. Device and DeviceInfo errors
 * are folded into LastError. Queued dispatcher work checks m_isDisposed and does nothing once
 * Dispose has run.
 */
namespace DordaVio.Toolset.RemovableStorage.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Management;
    using System.Threading;
    using System.Windows.Threading;

    public sealed class RemovableStorageManager : IDisposable
    {
        /// <summary>
        /// The numbers match the EventType values of Win32_VolumeChangeEvent. Any parsed value
        /// other than the first three, such as Docking, falls to the default case of the event
        /// handler, which throws.
        /// </summary>
        private enum EventType
        {
            ConfigurationChanged = 1,
            DeviceArrival,
            DeviceRemoval,
            Docking
        }

        private const string s_logSource = "RemoveableStorageManager";

        private readonly ObservableCollection<RemovableStorageDevice> m_devices =
            new ObservableCollection<RemovableStorageDevice>();

        /// <summary>
        /// This is the dispatcher of whichever thread constructs the manager. Collection changes
        /// and LastError notifications are marshalled to it, so the manager should be created on
        /// the thread that owns the bound UI.
        /// </summary>
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

        private ManagementEventWatcher m_watcher;
        private string m_lastError;
        private bool m_isDisposed;
        private bool m_watcherRunning;

        public RemovableStorageManager()
        {
            // Devices are loaded before the platform check, so the list is filled even when no
            // watcher is started or starting it fails.
            InitializeDevices();

            // Volume change events come from WMI, which only Windows has.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            try
            {
                m_watcher = new ManagementEventWatcher(
                    "SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 1 OR EventType = 2 OR EventType = 3");
                m_watcher.EventArrived += m_watcher_EventArrived;
                m_watcher.Start();
                // The flag is set only after Start succeeds, so Dispose waits for a Stopped event
                // only from a watcher that actually ran.
                m_watcherRunning = true;
            }
            catch (ManagementException ex)
            {
                // On failure the manager still works, but only with the devices found at
                // construction and later manual refreshes.
                Diagnostics.Log.Add(Diagnostics.Severity.Warning, s_logSource,
                                    @"Failed to register for drive change notifications ({0})", ex.Message);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// All cleanup happens under dispose true; there is no finalizer path that passes false.
        /// </summary>
        private void Dispose(Boolean dispose)
        {
            if (dispose)
            {
                if (m_watcher != null)
                {
                    // Unhooking first keeps an event that arrives during shutdown from touching
                    // devices that are about to be disposed.
                    m_watcher.EventArrived -= m_watcher_EventArrived;

                    if (m_watcherRunning)
                    {
                        // Stop is followed by a wait of at most two seconds for the Stopped event;
                        // on timeout disposal simply carries on.
                        ManualResetEvent watcherStopped = new ManualResetEvent(false);
                        StoppedEventHandler watcherStoppedHandler = (sender, e) => { watcherStopped.Set(); };
                        m_watcher.Stopped += watcherStoppedHandler;
                        m_watcher.Stop();
                        watcherStopped.WaitOne(TimeSpan.FromSeconds(2));
                        m_watcher.Stopped -= watcherStoppedHandler;
                        m_watcherRunning = false;
                    }

                    m_watcher.Dispose();
                    m_watcher = null;
                }

                // Devices are disposed but left in the collection.
                foreach (RemovableStorageDevice device in m_devices)
                {
                    device.Dispose();
                }

                // Set last, so callbacks already queued on the dispatcher see it and skip their
                // work.
                m_isDisposed = true;
            }
        }

        public ObservableCollection<RemovableStorageDevice> Devices
        {
            get { return m_devices; }
        }

        public string LastError
        {
            get
            {
                return m_lastError;
            }
            private set
            {
                // Off the dispatcher thread the setter re-posts itself. On it, the event is raised
                // only when the text really changes, so setting the same message twice raises it
                // once.
                if (m_dispatcher.CheckAccess())
                {
                    if (m_lastError != value)
                    {
                        m_lastError = value;
                        OnLastErrorChanged();
                    }
                }
                else
                {
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            if (!m_isDisposed)
                            {
                                LastError = value;
                            }
                        }));
                }
            }
        }

        public event EventHandler LastErrorChanged;

        private void OnLastErrorChanged()
        {
            if (LastErrorChanged != null)
            {
                LastErrorChanged(this, EventArgs.Empty);
            }
        }

        public void RefreshAll()
        {
            // The copy is taken on the dispatcher thread with a synchronous Invoke, so the loop
            // below is not disturbed by adds or removes from the watcher thread. An empty list
            // skips the drive query and leaves LastError untouched.
            List<RemovableStorageDevice> snapshot = (List<RemovableStorageDevice>)m_dispatcher.Invoke(
                DispatcherPriority.Normal, new Func<List<RemovableStorageDevice>>(() => m_devices.ToList()));
            if (snapshot.Any())
            {
                // One drive query is shared by every device in the snapshot.
                IReadOnlyDictionary<String, DeviceInfo> devices = DeviceInfo.GetDevices();
                LastError = DeviceInfo.LastError;
                foreach (RemovableStorageDevice device in snapshot)
                {
                    RefreshDevice(devices, device);
                }
            }
        }

        public Boolean RefreshDevice(RemovableStorageDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // Each call queries all drives afresh; false means the drive letter was not found and
            // the device is being removed.
            return RefreshDevice(DeviceInfo.GetDevices(), device);
        }

        private Boolean RefreshDevice(IReadOnlyDictionary<String, DeviceInfo> deviceInfos, RemovableStorageDevice device)
        {
            DeviceInfo deviceInfo;
            Boolean result = false;

            // A device whose letter is missing from the fresh query is removed. A device that is
            // still present gets its new DeviceInfo through a blocking Invoke at Send priority, so
            // the update has run when this returns true.
            if (deviceInfos.TryGetValue(device.DeviceInfo.DriveLetter, out deviceInfo))
            {
                result = true;
                m_dispatcher.Invoke(DispatcherPriority.Send, (Action)(() =>
                    {
                        if (!m_isDisposed)
                        {
                            device.DeviceInfo = deviceInfo;
                            // Files are re-read only for configurable devices here, whereas
                            // DeviceChanged always re-reads them.
                            if (device.IsConfigurable)
                            {
                                device.RefreshFiles();
                            }
                            UpdateLastError();
                        }
                    }));
            }
            else
            {
                RemoveDevice(device);
            }

            return result;
        }

        /// <summary>
        /// Runs on the WMI watcher thread, not the dispatcher thread.
        /// </summary>
        private void m_watcher_EventArrived(Object sender, EventArrivedEventArgs e)
        {
            EventType eventType;
            String type = String.Empty;
            String driveLetter = String.Empty;

            try
            {
                // A ManagementException leaves one or both strings empty, and the check below then
                // ignores the event.
                type = e.NewEvent["EventType"].ToString();
                driveLetter = e.NewEvent["DriveName"].ToString();
            }
            catch (ManagementException)
            {
            }

            if (!String.IsNullOrEmpty(type) && !String.IsNullOrEmpty(driveLetter) && Enum.TryParse(type, out eventType))
            {
                DeviceInfo deviceInfo;

                switch (eventType)
                {
                    case EventType.ConfigurationChanged:
                        // Docking...undocking...or the configuration of a device changing...
                        if (DeviceInfo.GetDevices().TryGetValue(driveLetter, out deviceInfo))
                        {
                            DeviceChanged(deviceInfo);
                        }
                        break;

                    case EventType.DeviceArrival:
                        // A new volume is added only if DeviceInfo.GetDevices reports its drive
                        // letter.
                        if (DeviceInfo.GetDevices().TryGetValue(driveLetter, out deviceInfo))
                        {
                            AddDevice(deviceInfo);
                        }
                        break;

                    case EventType.DeviceRemoval:
                        // Removal uses only the letter from the event, because the drive can no
                        // longer be queried.
                        RemoveDevice(driveLetter);
                        break;

                    default:
                        throw new UnexpectedEnumValueException("eventType", int.Parse(type, CultureInfo.CurrentCulture),
                                                               typeof (EventType));
                }

                // After any handled event every listed device is re-synced, which also removes
                // devices whose drives vanished without their own event.
                RefreshAll();
            }
        }

        private void InitializeDevices()
        {
            IReadOnlyDictionary<String, DeviceInfo> devices = DeviceInfo.GetDevices();
            // This is only a starting value; each AddDevice below recomputes LastError from the
            // devices.
            LastError = DeviceInfo.LastError;
            if (devices.Any())
            {
                foreach (DeviceInfo deviceInfo in devices.Values)
                {
                    AddDevice(deviceInfo);
                }
            }
        }

        private void DeviceChanged(DeviceInfo deviceInfo)
        {
            if (m_dispatcher.CheckAccess())
            {
                // Letters are compared ordinally. A change for a letter not yet listed is treated
                // as an arrival.
                RemovableStorageDevice device = m_devices.FirstOrDefault(d => String.Equals(d.DeviceInfo.DriveLetter,
                                                                                             deviceInfo.DriveLetter,
                                                                                             StringComparison.Ordinal));
                if (device != null)
                {
                    device.DeviceInfo = deviceInfo;
                    device.RefreshFiles();
                }
                else
                {
                    AddDevice(deviceInfo);
                }
            }
            else
            {
                // Calls from other threads are re-posted to the dispatcher, and skipped if the
                // manager was disposed before they run.
                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        if (!m_isDisposed)
                        {
                            DeviceChanged(deviceInfo);
                        }
                    }));
            }
        }

        private void AddDevice(DeviceInfo deviceInfo)
        {
            if (m_dispatcher.CheckAccess())
            {
                RemovableStorageDevice device = new RemovableStorageDevice(deviceInfo);
                // The subscription lets an error on any single device update the manager's
                // combined LastError.
                device.LastErrorChanged += device_LastErrorChanged;
                m_devices.Add(device);
                UpdateLastError();
            }
            else
            {
                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        if (!m_isDisposed)
                        {
                            AddDevice(deviceInfo);
                        }
                    }));
            }
        }

        private void RemoveDevice(String driveLetter)
        {
            if (m_dispatcher.CheckAccess())
            {
                RemovableStorageDevice device = m_devices.FirstOrDefault(d => String.Equals(d.DeviceInfo.DriveLetter,
                                                                                             driveLetter,
                                                                                             StringComparison.Ordinal));
                if (device != null)
                {
                    RemoveDevice(device);
                }
            }
            else
            {
                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        if (!m_isDisposed)
                        {
                            RemoveDevice(driveLetter);
                        }
                    }));
            }
        }

        private void RemoveDevice(RemovableStorageDevice device)
        {
            if (m_dispatcher.CheckAccess())
            {
                // Remove returns false when the device is already gone. So when a removal event
                // and RefreshAll both target one device, it is disposed only once here.
                if (m_devices.Remove(device))
                {
                    device.Dispose();
                    UpdateLastError();
                }
            }
            else
            {
                m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        if (!m_isDisposed)
                        {
                            RemoveDevice(device);
                        }
                    }));
            }
        }

        #region LastError Handling

        private void device_LastErrorChanged(object sender, EventArgs e)
        {
            UpdateLastError();
        }

        private void UpdateLastError()
        {
            String value;
            // The first device with an error, in collection order, wins. With two failing devices
            // only the earlier one is reported, formatted with its friendly name, drive letter and
            // message. With none, the text falls back to DeviceInfo.LastError, which may be null
            // or empty.
            RemovableStorageDevice error = m_devices.FirstOrDefault(d => !String.IsNullOrEmpty(d.LastError));
            if (error != null)
            {
                value = String.Format(CultureInfo.CurrentCulture,
                                      ManagerResources.Format_DeviceError,
                                      error.DeviceInfo.FriendlyName,
                                      error.DeviceInfo.DriveLetter,
                                      error.LastError);
            }
            else
            {
                value = DeviceInfo.LastError;
            }
            LastError = value;
        }

        #endregion

        public void UpdateDeviceIsConfigurable(RluFile file)
        {
            // This reads the collection directly on the calling thread, without going through the
            // dispatcher. A file that belongs to no listed device is ignored.
            RemovableStorageDevice device = m_devices.FirstOrDefault(d => d.Files.Contains(file));
            if (device != null)
            {
                device.UpdateIsConfigurable();
            }
        }
    }
}
