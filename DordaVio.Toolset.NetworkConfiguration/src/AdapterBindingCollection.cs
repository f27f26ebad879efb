/*
 * Keeps an observable, process-wide list of the machine's Ethernet, wireless and type-53 network
 * adapters, and rebuilds it on the WPF dispatcher whenever the OS reports an address or
 * availability change. UseAdapter and RevertAll edit the adapters and then call CommitChanges,
 * which serializes the desired configuration and the backup settings to XML. It then launches the
 * assembly that holds NetworkConfigurationStatus as a separate process and sends that process the
 * configuration over a randomly named pipe. When that process exits with Success, a two-minute
 * timer watches until the live adapters match a snapshot taken at commit time, and Status then
 * becomes Success or DidNotMatch. The backup XML is read from a versioned binary file in the
 * constructor and written back to it in Dispose.
 */
namespace DordaVio.Toolset.NetworkConfiguration
{
    using System;
    using System.Xml;
    using System.IO;
    using System.IO.Pipes;
    using System.Xml.Serialization;
    using System.Net;
    using System.Net.Sockets;
    using System.Net.NetworkInformation;
    using System.Windows;
    using System.Windows.Threading;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.ComponentModel;
    using System.Threading;
    using System.Runtime.Serialization;
    using System.Timers;
    using System.Linq;
    using DordaVio.Diagnostics;

    /// <summary>
    /// Derives from ObservableCollection, so rebuilding the list raises collection-changed
    /// notifications to bound views. State is touched from the dispatcher, the timer thread, pipe
    /// I/O callbacks and the process Exited callback, so it is split across two locks.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class AdapterBindingCollection :
        ObservableCollection<RealAdapter>, IDisposable
    {
        /// <summary>
        /// Guards m_status, m_HaveProblematicAdapterNames, m_matches, the timer and the helper
        /// process across the dispatcher, timer and process-exit threads.
        /// </summary>
        private readonly object m_threadLock = new object();
        /// <summary>
        /// Guards only m_pipeServerStream. PipeConnected holds it for its whole exchange with the
        /// helper, up to the idle timeout, so Dispose and CommitChanges wait here while an exchange
        /// is running.
        /// </summary>
        private readonly object m_pipeServerStreamLock = new Object();

        /// <summary>
        /// Built when the type is first used. That first use therefore reads the persistence file
        /// and enumerates the network interfaces.
        /// </summary>
        private static readonly AdapterBindingCollection s_instance = new AdapterBindingCollection(GetPersistencePath());

        /// <summary>
        /// Cached delegates, so every dispatcher call for status notification or refresh reuses one
        /// instance.
        /// </summary>
        private Action m_onStatusChangedDelegate;
        private Action m_getAdaptersDelegate;

        private Process m_helperProcess;
        /// <summary>
        /// Two minutes. This is the timer interval, which caps how long CommitChanges waits for the
        /// live adapters to match the committed configuration after the helper succeeds.
        /// </summary>
        private const int ApplyConfigurationChangeTimeoutMs = 120000;
        /// <summary>
        /// Serialized backup settings for all adapters. CommitChanges(false) replaces it,
        /// EraseBackupInformation empties it, a parse failure resets it to an empty root, and
        /// Dispose persists it.
        /// </summary>
        private string m_adapterBackupXml;
        private string m_persistenceFilePath;
        private bool m_isDisposed;
        /// <summary>
        /// Written as the first Int32 of the persistence file; the constructor rejects a file with
        /// any other value.
        /// </summary>
        private const int s_persistenceVersion = 1;
        private const string s_source = "AdapterBindingCollection";
        /// <summary>
        /// Cast to NetworkInterfaceType in IncludeInterface so adapters reporting this raw type
        /// value are also listed.
        /// </summary>
        private const int s_vitrualNetworkAdapterType = 53;
        /// <summary>
        /// Snapshot of every adapter taken at commit time; AdapterListComparer checks the live list
        /// against it.
        /// </summary>
        private Collection<ShadowAdapter> m_shadowAdapters = new Collection<ShadowAdapter>();
        private static readonly PropertyChangedEventArgs s_havePiDhcpServerPropertyChangedEventArgs = new PropertyChangedEventArgs("HavePiDhcpServer");

        private static readonly PropertyChangedEventArgs s_HaveProblematicAdapterNamesPropertyChangedEventArgs =
            new PropertyChangedEventArgs("HaveProblematicAdapterNames");

        /// <summary>
        /// Started only by helper_Exited after a successful helper run, and stopped by its own
        /// Elapsed handler or by an early match in GetAdapters, so it behaves as a single deadline.
        /// </summary>
        private System.Timers.Timer m_timer = new System.Timers.Timer(ApplyConfigurationChangeTimeoutMs);

        private bool m_HaveProblematicAdapterNames;
        private NetworkConfigurationStatus m_status;

        private bool m_havePiDhcpServer;

        /// <summary>
        /// Set on every commit that gets through: true for RevertAll, so backups are dropped once
        /// the revert succeeds, and false for UseAdapter.
        /// </summary>
        private bool m_eraseBackupInformationOnSuccess;
        /// <summary>
        /// Whether the live list matched m_shadowAdapters at the last check. helper_Exited resets
        /// it to false when the watch starts.
        /// </summary>
        private bool m_matches;
        private NamedPipeServerStream m_pipeServerStream;

        /// <summary>
        /// Signalled by Dispose so the read loop in PipeConnected ends at its next 50 ms wait.
        /// </summary>
        private readonly AutoResetEvent m_pipeServerDisposeRequested = new AutoResetEvent(false);

        [SuppressMessage(
            "Microsoft.Usage",
            "CA2202:Do not dispose objects multiple times",
            Justification = "BinaryReader disposes of the undrelying stream")]
        [SuppressMessage(
            "Microsoft.Usage",
            "CA2214:DoNotCallOverridableMethodsInConstructors")]
        private AdapterBindingCollection(string persistenceFilePath)
            : base()
        {
            // An empty path is also rejected with ArgumentNullException.
            if (String.IsNullOrEmpty(persistenceFilePath))
            {
                throw new ArgumentNullException("persistenceFilePath");
            }
            
            m_persistenceFilePath = persistenceFilePath;

            if (File.Exists(persistenceFilePath))
            {
                try
                {
                    // The file layout is an Int32 version followed by a length-prefixed string, as
                    // written by BinaryWriter.Write(string) in Dispose.
                    using (Stream s = File.Open(persistenceFilePath, FileMode.Open, FileAccess.Read))
                    {
                        using (BinaryReader r = new BinaryReader(s))
                        {
                            int version = r.ReadInt32();
                            if (version != s_persistenceVersion)
                            {
                                throw new SerializationException("Persistence Format is not understood.");
                            }
                            m_adapterBackupXml = r.ReadString();
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                }
                catch (Exception ex) when (ex is EndOfStreamException || ex is SerializationException)
                {
                    Log.Add(Severity.Error, s_source, "Persistence file could not be read. Details: {0}.", ex.Message);
                }
            }

            // A missing file, an unreadable file or an empty stored string all end up as an empty
            // Adapters root, so ReadBackupXML always has a document to parse.
            if (String.IsNullOrEmpty(m_adapterBackupXml))
            {
                m_adapterBackupXml = "<Adapters></Adapters>";
            }

            // The delegates are assigned before the event subscriptions below, because those
            // handlers pass them to the dispatcher.
            m_onStatusChangedDelegate = OnStatusChanged;
            m_getAdaptersDelegate = GetAdapters;

            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            m_timer.Elapsed += m_timer_Elapsed;
            Status = NetworkConfigurationStatus.Success;
            // Fills the collection and restores per-adapter backup flags from m_adapterBackupXml
            // before the instance is published.
            GetAdapters();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SuppressMessage(
            "Microsoft.Usage",
            "CA2202:Do not dispose objects multiple times",
            Justification = "BinaryWriter disposes of the underlying stream")]
        protected virtual void Dispose(bool disposing)
        {
            // Work happens only on the disposing path; a call with false does nothing and there is
            // no finalizer.
            if (disposing)
            {
                // Dispose of the helper
                lock (m_threadLock)
                {
                    if (m_helperProcess != null)
                    {
                        m_helperProcess.Dispose();
                        m_helperProcess = null;
                    }
                    if (m_timer != null)
                    {
                        m_timer.Dispose();
                        m_timer = null;
                    }
                }
                // Release the pipe server thread
                m_pipeServerDisposeRequested.Set();
                lock (m_pipeServerStreamLock)
                {
                    if (m_pipeServerStream != null)
                    {
                        m_pipeServerStream.Dispose();
                        m_pipeServerStream = null;
                    }
                }
                if (m_pipeServerDisposeRequested != null) { m_pipeServerDisposeRequested.Close(); }

                // File.Create truncates any old file. A null backup is written as an empty string,
                // which the constructor treats as having no backup.
                using (Stream s = File.Create(m_persistenceFilePath))
                {
                    using (BinaryWriter w = new BinaryWriter(s))
                    {
                        w.Write(s_persistenceVersion);
                        if (m_adapterBackupXml != null)
                        {
                            w.Write(m_adapterBackupXml);
                        }
                        else
                        {
                            w.Write(String.Empty);
                        }
                    }
                }
                // From here on GetAdapters and OnStatusChanged do nothing, so late network events
                // or queued dispatcher callbacks have no effect.
                m_isDisposed = true;
            }
        }

        public static AdapterBindingCollection Instance
        {
            get
            {
                return s_instance;
            }
        }

        /// <summary>
        /// True as soon as one adapter reports a backup; an empty collection yields false.
        /// </summary>
        public bool CanRevertAll
        {
            get
            {
                bool result = false;
                foreach (RealAdapter a in this)
                {
                    if (a.BackupExists)
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
        }

        public bool HavePiDhcpServer
        {
            get
            {
                return m_havePiDhcpServer;
            }
            // Raises PropertyChanged only on a real change. GetAdapters resets it to false at the
            // start of each rebuild, so it stays true only if a Pi-subnet DHCP lease is found
            // again.
            private set
            {
                if (m_havePiDhcpServer != value)
                {
                    m_havePiDhcpServer = value;
                    OnPropertyChanged(s_havePiDhcpServerPropertyChangedEventArgs);
                }
            }
        }

        public bool HaveProblematicAdapterNames
        {
            get
            {
                lock (m_threadLock)
                {
                    return m_HaveProblematicAdapterNames;
                }
            }
            // The comparison is made under the lock, but the event is raised after the lock is
            // released, so handlers never run while holding m_threadLock.
            private set
            {
                bool changed = false;
                lock (m_threadLock)
                {
                    if (value != m_HaveProblematicAdapterNames)
                    {
                        m_HaveProblematicAdapterNames = value;
                        changed = true;
                    }
                }
                if (changed)
                {
                    OnPropertyChanged(s_HaveProblematicAdapterNamesPropertyChangedEventArgs);
                }
            }
        }

        public void Refresh()
        {
            GetAdapters();
        }

        /// <summary>
        /// When a DHCP server is already detected on the Pi subnet, no adapter is edited, yet
        /// CommitChanges still runs. Otherwise every other adapter holding a Pi-subnet address is
        /// backed up and switched to DHCP. The chosen adapter is backed up and given Pi defaults
        /// unless it is already the Pi adapter. Passing false makes CommitChanges record the new
        /// backups in m_adapterBackupXml.
        /// </summary>
        public void UseAdapter(RealAdapter chosenAdapter)
        {
            if (!HavePiDhcpServer)
            {
                foreach (RealAdapter a in this)
                {
                    if (!a.Equals(chosenAdapter))
                    {
                        if (a.HasPiSubnetAddresses)
                        {
                            a.OverwriteBackup();
                            a.SetToDhcp();
                        }
                    }
                    else
                    {
                        // Set adapter as defaults
                        bool shouldMakePiAdapter = true;
                        if (a.IsPiAdapter)
                        {
                            shouldMakePiAdapter = false;
                        }
                        if (shouldMakePiAdapter)
                        {
                            a.OverwriteBackup();
                            a.SetToPiDefaults();
                        }
                    }
                }
            }
            CommitChanges(false);
        }

        /// <summary>
        /// Reverts every adapter, then commits with erase-on-success, so backup flags and the
        /// stored backup XML are cleared once the helper's changes are confirmed.
        /// </summary>
        public void RevertAll()
        {
            foreach (RealAdapter a in this)
            {
                a.RevertToBackup();
            }
            CommitChanges(true);
        }

        public NetworkConfigurationStatus Status
        {
            get
            {
                lock (m_threadLock)
                {
                    return m_status;
                }
            }
            // Callers often hold m_threadLock when they set this; the lock is reentrant, so
            // nesting is allowed.
            private set
            {
                bool changed = false;
                lock (m_threadLock)
                {
                    if (value != m_status)
                    {
                        m_status = value;
                        changed = true;
                    }
                }

                if (changed)
                {
                    // StatusChanged therefore always reaches listeners on the dispatcher thread.
                    // From other threads it is queued asynchronously, so the setter never waits
                    // for the UI.
                    if (Application.Current.Dispatcher.CheckAccess())
                    {
                        OnStatusChanged();
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke(m_onStatusChangedDelegate);
                    }
                }
            }
        }

        public event EventHandler StatusChanged;

        /// <summary>
        /// Runs on a thread-pool thread once the deadline passes and no earlier refresh has
        /// matched.
        /// </summary>
        private void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            bool refresh = false;
            lock (m_threadLock)
            {
                // Stopping the timer here leaves the timer disabled, so CommitChanges can accept a
                // new request once this watch ends.
                m_timer.Stop();
                if (!m_matches)
                {
                    refresh = true;
                }
            }
            if (refresh)
            {
                // Invoke is made outside m_threadLock because GetAdapters takes that lock on the
                // dispatcher thread. Holding it across this synchronous call would deadlock.
                Application.Current.Dispatcher.Invoke(m_getAdaptersDelegate);
            }
            lock (m_threadLock)
            {
                if (refresh)
                {
                    // This comparison has to be redone here because, with the timer already
                    // stopped, GetAdapters skips its own comparison.
                    m_matches = AdapterListComparer.AdapterListsMatch(m_shadowAdapters, this);
                }
                FinishedWatchingConfiguration();
            }
        }

        /// <summary>
        /// Called with m_threadLock held, either from the timer or from an early match in
        /// GetAdapters. It turns m_matches into the final status.
        /// </summary>
        private void FinishedWatchingConfiguration()
        {
            if (m_matches)
            {
                Status = NetworkConfigurationStatus.Success;
            }
            else
            {
                Status = NetworkConfigurationStatus.DidNotMatch;
            }
            if (Status == NetworkConfigurationStatus.Success)
            {
                if (m_eraseBackupInformationOnSuccess)
                {
                    EraseBackupInformation();
                }
            }
        }


        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
        private void CommitChanges(bool eraseBackupInformationOnSuccess)
        {
            lock (m_threadLock)
            {
                bool helperAvailable = (m_helperProcess == null || m_helperProcess.HasExited) &&
                    !m_timer.Enabled;

                if (helperAvailable)
                {
                    Status = NetworkConfigurationStatus.Pending;
                    if (eraseBackupInformationOnSuccess)
                    {
                        m_eraseBackupInformationOnSuccess = true;
                    }
                    else
                    {
                        // For UseAdapter the backup XML is rebuilt from each adapter's backup
                        // state before the new configuration is serialized. For RevertAll the old
                        // backup XML is kept until success erases it.
                        m_eraseBackupInformationOnSuccess = false;
                        // Serialize back-up data
                        m_adapterBackupXml = GenerateAdapterXML(true);
                    }
                    // Serialize configuration
                    string configurationXml = GenerateAdapterXML(false);

                    // Snapshot of the intended configuration, compared later with freshly read
                    // adapters to confirm the helper's changes took effect.
                    m_shadowAdapters.Clear();
                    foreach (RealAdapter ra in this)
                    {
                        m_shadowAdapters.Add(new ShadowAdapter(ra));
                    }

                    // When nothing differs from the live settings, no helper is launched and
                    // Status goes straight to Success.
                    bool anyChanged = this.Any(adapter => adapter.IsConfigurationChanged);

                    if (anyChanged)
                    {
                        // The pipe name is new for each run, and the helper learns it only from
                        // its command-line argument.
                        string randomizedPipeName = Guid.NewGuid().ToString();
                        string helperFile = typeof(NetworkConfigurationStatus).Assembly.Location;

                        // Any pipe left from an earlier run is dropped. Its pending PipeConnected
                        // callback then sees a different stream reference and returns.
                        lock (m_pipeServerStreamLock)
                        {
                            if (m_pipeServerStream != null)
                            {
                                m_pipeServerStream.Dispose();
                                m_pipeServerStream = null;
                            }
                        }

                        if (m_helperProcess != null)
                        {
                            // The old Exited handler is detached first so the previous process
                            // cannot call helper_Exited, which reads the new m_helperProcess.
                            m_helperProcess.Exited -= helper_Exited;
                            m_helperProcess.Dispose();
                            m_helperProcess = null;
                        }
                        m_helperProcess = new Process();
                        m_helperProcess.StartInfo.FileName = helperFile;
                        m_helperProcess.StartInfo.Arguments = randomizedPipeName;
                        m_helperProcess.EnableRaisingEvents = true;
                        m_helperProcess.Exited += helper_Exited;

                        try
                        {
                            // The pipe is created after the process starts. It accepts one
                            // instance, and the stream plus the configuration are passed as state
                            // so PipeConnected can spot a stale callback.
                            if (m_helperProcess.Start())
                            {
                                lock (m_pipeServerStreamLock)
                                {
                                    m_pipeServerStream =
                                        new NamedPipeServerStream(randomizedPipeName, 
                                            PipeDirection.InOut, 1, PipeTransmissionMode.Byte, 
                                            PipeOptions.Asynchronous, PipeParameters.PipeBufferSizeBytes, PipeParameters.PipeBufferSizeBytes);
                                    m_pipeServerStream.BeginWaitForConnection(PipeConnected, new object[] { m_pipeServerStream, configurationXml });
                                }
                            }
                            else
                            {
                                m_helperProcess.Dispose();
                                m_helperProcess = null;
                                Status = NetworkConfigurationStatus.FailedToStart;
                            }
                        }
                        catch (Win32Exception ex)
                        {
                            // A Win32Exception from Start is logged and reported as
                            // ErrorRequiresAdministrator; the process object is discarded so the
                            // next commit counts the helper as available.
                            m_helperProcess.Dispose();
                            m_helperProcess = null;
                            Log.Add(Severity.Error, s_source, "Win32 exception whilst attempting to start the network configuration helper. Details: {0}.", ex.Message);
                            Status = NetworkConfigurationStatus.ErrorRequiresAdministrator;
                        }
                    }
                    else
                    {
                        if (m_eraseBackupInformationOnSuccess)
                        {
                            EraseBackupInformation();
                        }
                        Status = NetworkConfigurationStatus.Success;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the backup flag on every live adapter and empties the stored XML, so Dispose then
        /// persists an empty backup.
        /// </summary>
        private void EraseBackupInformation()
        {
            foreach (RealAdapter adapter in this)
            {
                adapter.InternalSetBackupExists(false);
            }
            m_adapterBackupXml = String.Empty;
        }

        /// <summary>
        /// Runs on an I/O thread when the helper connects or the wait is abandoned. It writes the
        /// configuration as one line, then reads the helper's output into a log entry.
        /// </summary>
        private void PipeConnected(IAsyncResult ar)
        {
            lock (m_pipeServerStreamLock)
            {
                object[] state = (object[])ar.AsyncState;
                // A disposed or replaced stream means the callback belongs to an earlier run; it
                // returns without ending the wait.
                if (!ReferenceEquals(m_pipeServerStream, state[0]))
                {
                    return;
                }
                m_pipeServerStream.EndWaitForConnection(ar);
                string configurationData = (string)state[1];
                string helperDebug = String.Empty;
                char[] data = new char[2048];
                using (StreamReader reader = new StreamReader(m_pipeServerStream))
                using (StreamWriter writer = new StreamWriter(m_pipeServerStream))
                {
                    // Make sure the output gets flushed.
                    writer.AutoFlush = true;
                    writer.WriteLine(configurationData);
                    const int processWaitSliceMs = 50;
                    const int pipeIdleTimeoutMs = 60000;
                    // Starts non-empty and without the finish token only so the loop runs at least
                    // once.
                    string readBuffer = "non-empty string";
                    int timeout = 0;
                    // The loop ends when the latest chunk contains the finish token, Dispose
                    // signals, or reads stay empty for too long. Each pass first waits 50 ms on
                    // the event.
                    while (!readBuffer.Contains(PipeParameters.FinishedWithPipeToken) &&
                           !m_pipeServerDisposeRequested.WaitOne(processWaitSliceMs) &&
                           timeout * processWaitSliceMs < pipeIdleTimeoutMs)
                    {
                        // Reads at most 2048 characters. Zero characters, for example at end of
                        // stream, counts as an idle pass.
                        int read = reader.Read(data, 0, 2048);
                        readBuffer = new string(data, 0, read);
                        helperDebug = helperDebug + "\n" + readBuffer;
                        if (String.IsNullOrEmpty(readBuffer))
                        {
                            // timeout counts consecutive empty reads. With 50 ms per pass, the
                            // loop quits once timeout reaches 1200, since 1200 × 50 = 60000 ms;
                            // any data resets the count to zero.
                            timeout++;
                        }
                        else
                        {
                            timeout = 0;
                        }
                    }
                }
                Log.Add(Severity.Information, s_source, "Network configuration utility completed, debug output: {0}", helperDebug);
                m_pipeServerStream.Dispose();
                m_pipeServerStream = null;
            }
        }

        /// <summary>
        /// Only these wired, wireless and type-53 interfaces are listed; loopback, tunnel and every
        /// other type are left out.
        /// </summary>
        private static bool IncludeInterface(NetworkInterfaceType interfaceType)
        {
            switch (interfaceType)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.Wireless80211:
                case (NetworkInterfaceType)(s_vitrualNetworkAdapterType):
                    return true;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// The backup file location comes from the toolset's hidden-file helper under the key
        /// NetworkConfiguration.
        /// </summary>
        private static string GetPersistencePath()
        {
            return DordaVio.Toolset.ApplicationDetails.GetHiddenFileLocation("NetworkConfiguration");
        }

        /// <summary>
        /// Called on the dispatcher thread by the change handlers, the timer and Refresh, and
        /// directly by the constructor. It rebuilds the list from scratch, so adapter objects are
        /// never reused between refreshes.
        /// </summary>
        private void GetAdapters()
        {
            if (!m_isDisposed)
            {
                Log.Add(Severity.Debug, s_source, "Resolving network adapters.");
                HavePiDhcpServer = false;
                ClearItems();
                bool invalidAdapterNameFound = false;
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in interfaces)
                {
                    if (IncludeInterface(adapter.NetworkInterfaceType))
                    {
                        IPInterfaceProperties properties = adapter.GetIPProperties();
                        UnicastIPAddressInformationCollection uniCast = properties.UnicastAddresses;
                        // Stays null when the interface reports no IPv4 properties; DhcpEnabled
                        // and SystemInterfaceIndex then keep their defaults.
                        IPv4InterfaceProperties ipv4 = null;
                        try
                        {
                            ipv4 = properties.GetIPv4Properties();
                        }
                        catch (NetworkInformationException)
                        {
                            // No IPV4 Properties
                        }
                        RealAdapter ra = new RealAdapter();
                        if (ipv4 != null)
                        {
                            ra.DhcpEnabled = ipv4.IsDhcpEnabled;
                            ra.SystemInterfaceIndex = ipv4.Index;
                        }
                        ra.ID = adapter.Id;
                        ra.InterfaceType = adapter.NetworkInterfaceType;
                        ra.OperationalStatus = adapter.OperationalStatus;
                        ra.ConnectionName = adapter.Name;
                        ra.ProductName = adapter.Description;
                        foreach (UnicastIPAddressInformation uniCastInfo in uniCast)
                        {
                            IPAddress address = uniCastInfo.Address;
                            IPAddress subnet = uniCastInfo.IPv4Mask;
                            // Only IPv4 addresses are kept. A missing mask is replaced by
                            // IPAddressExtensions.GuessSubnetMask, based on the address.
                            if (address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                if (subnet == null)
                                {
                                    subnet = IPAddressExtensions.GuessSubnetMask(address);
                                }
                                IPAddressPair ipPair = new IPAddressPair(address, subnet);

                                bool isDhcp;
                                try
                                {
                                    isDhcp = uniCastInfo.PrefixOrigin == PrefixOrigin.Dhcp ||
                                        uniCastInfo.SuffixOrigin == SuffixOrigin.OriginDhcp;
                                }
                                catch (NotImplementedException)
                                {
                                    // Mono on Linux does not tell where an address came from:
                                    // it counts as not obtained by DHCP.
                                    isDhcp = false;
                                }
                                ra.IPAddressPairs.Add(ipPair);

                                // This allows us to determine whether we have a DHCP
                                // server running on the Pi subnet
                                if (ipPair.ContainsPiSubnet && isDhcp)
                                {
                                    if (ra.OperationalStatus != OperationalStatus.Down)
                                    {
                                        HavePiDhcpServer = true;
                                        Log.Add(Severity.Error, s_source, "DHCP Server Conflict Detected");
                                    }
                                }
                            }
                        }

                        // A connection name that Console.InputEncoding cannot represent is
                        // flagged; the flag is surfaced only on pre-Vista platforms below.
                        if (!EncodingHelper.CanEncodeWithoutLoss(ra.ConnectionName, Console.InputEncoding))
                        {
                            invalidAdapterNameFound = true;
                            Log.Add(Severity.Error, s_source, "Invalid Network Adapter Name: \"{0}\"", ra.ConnectionName);
                        }

                        // The Pi adapter is any adapter with an address that matches the Pi
                        // address; more than one such adapter is only logged further down.
                        ra.IsPiAdapter = ra.IPAddressPairs.Any(ip => ip.MatchesPiAddress);
                        Add(ra);
                    }
                }

                //Console Applications work from Vista onwards
                if (Platform.IsVistaOrLater)
                {
                    HaveProblematicAdapterNames = false;
                }
                else
                {
                    HaveProblematicAdapterNames = invalidAdapterNameFound;
                }

                try
                {
                    // Fresh RealAdapter objects start with no backup state, so it is restored from
                    // the stored XML after every rebuild.
                    ReadBackupXML();
                }
                catch (XmlException ex)
                {
                    Log.Add(Severity.Error, s_source, "Exception while parsing XML. Exception message: {0}", ex.Message);
                    // A malformed backup is replaced by an empty root, so later refreshes parse
                    // cleanly and Dispose persists the empty version.
                    m_adapterBackupXml = "<Adapters></Adapters>";
                }

                lock (m_threadLock)
                {
                    // During a post-helper watch, every refresh retries the comparison, and a
                    // match ends the watch early with Success instead of waiting for the deadline.
                    if (m_timer.Enabled)
                    {
                        m_matches = AdapterListComparer.AdapterListsMatch(m_shadowAdapters, this);
                        if (m_matches)
                        {
                            m_timer.Stop();
                            FinishedWatchingConfiguration();
                        }
                    }
                }

                if (Count > 0)
                {
                    Log.Add(Severity.Debug, s_source, "Resolved {0} network adapters.", Count);
                    int piAdapters = this.Count(x => x.IsPiAdapter);
                    if (piAdapters > 1)
                    {
                        Log.Add(Severity.Error, s_source, "Multiple Pi Network Adapters Found");
                    }
                }
                else
                {
                    Log.Add(Severity.Error, s_source, "No Network Adapters Found");
                }

            }
        }

        /// <summary>
        /// NetworkChange raises its events on a background thread, so the rebuild is queued to the
        /// dispatcher instead of changing the collection here.
        /// </summary>
        void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, m_getAdaptersDelegate);
        }

        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, m_getAdaptersDelegate);
        }

        [SuppressMessage(
            "Microsoft.Usage",
            "CA2202:Do not dispose objects multiple times",
            Justification = "XmlReader closes the underlying stream")]
        private void ReadBackupXML()
        {
            // Expects an Adapters root with Adapter elements whose ID attribute is compared
            // exactly with NetworkInterface.Id. Each matched adapter gets its own subtree reader,
            // so it can read only its own element.
            string textReaderInput = m_adapterBackupXml;

            // Only parse if XML is available
            if (!String.IsNullOrEmpty(textReaderInput))
            {
                using (StringReader sr = new StringReader(textReaderInput))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    using (XmlReader reader = XmlReader.Create(sr, settings))
                    {
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    {
                                        string elementName = reader.Name;
                                        if (elementName == "Adapters")
                                        {
                                        }
                                        else if (elementName == "Adapter")
                                        {
                                            string adapterId = reader.GetAttribute("ID");
                                            RealAdapter foundAdapter = null;
                                            foreach (RealAdapter ra in this)
                                            {
                                                if (ra.ID == adapterId)
                                                {
                                                    foundAdapter = ra;
                                                    break;
                                                }
                                            }
                                            // An entry for an adapter that is no longer present is
                                            // read to its end and ignored, so its child elements
                                            // are never treated as top-level adapter entries.
                                            if (foundAdapter == null)
                                            {
                                                // skip over the rest of this
                                                XmlReader subTree = reader.ReadSubtree();
                                                while (subTree.Read())
                                                {
                                                }
                                            }
                                            else
                                            {
                                                // Read subTree
                                                foundAdapter.ReadBackupXmlFragment(reader.ReadSubtree());
                                            }
                                        }
                                    }
                                    break;
                                case XmlNodeType.EndElement:
                                    {
                                        string elementName = reader.Name;
                                        if (elementName == "Adapter")
                                        {
                                            // nothing
                                        }
                                        else if (elementName == "Adapters")
                                        {       
                                            // nothing
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the dispatcher, either directly or through the queued delegate, and stays silent
        /// after Dispose.
        /// </summary>
        private void OnStatusChanged()
        {
            if (!m_isDisposed)
            {
                if (StatusChanged != null)
                {
                    StatusChanged(this, EventArgs.Empty);
                }
            }
        }

        [SuppressMessage(
            "Microsoft.Usage",
            "CA2202:Do not dispose objects multiple times",
            Justification = "XmlWriter closes the underlying stream")]
        private string GenerateAdapterXML(bool useBackup)
        {
            string result;
            using (System.IO.StringWriter s = new System.IO.StringWriter(CultureInfo.InvariantCulture))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                settings.NewLineOnAttributes = false;
                using (XmlWriter writer = XmlWriter.Create(s, settings))
                {
                    writer.WriteStartElement("Adapters");
                    foreach (RealAdapter a in this)
                    {
                        a.WriteXmlFragment(writer, useBackup);
                    }
                    writer.WriteEndElement();
                }
                // The text is read only after the XmlWriter has been disposed, which makes sure
                // all buffered output has reached the StringWriter.
                result = s.ToString();
            }
            return result;
        }

        /// <summary>
        /// Runs on a thread-pool thread when the helper exits, because EnableRaisingEvents was set.
        /// </summary>
        private void helper_Exited(object sender, EventArgs e)
        {
            NetworkConfigurationStatus result;
            Type enumType = typeof(NetworkConfigurationStatus);
            int exitCode = m_helperProcess.ExitCode;
            // The exit code is the status value itself; a code that is not a defined
            // NetworkConfigurationStatus, such as from a crash, becomes ErrorCrash.
            if (Enum.IsDefined(enumType, exitCode))
            {
                result = (NetworkConfigurationStatus)exitCode;
            }
            else
            {
                result = NetworkConfigurationStatus.ErrorCrash;
            }

            lock (m_threadLock)
            {
                // Success is not reported yet: Status stays Pending while the timer watches for
                // the live adapters to match the snapshot. The running timer also blocks new
                // commits until the watch settles.
                if (result == NetworkConfigurationStatus.Success)
                {
                    m_matches = false;
                    m_timer.Start();
                }
                else
                {
                    Status = result;
                }
            }
        }
    }
}
