namespace DordaVio.Toolset.Ethernet.Send
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using DordaVio.Diagnostics;
    using DordaVio.Toolset.Ethernet.DataSets;
    using DordaVio.Toolset.Ethernet.Properties;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Send;

    /// <summary>
    /// Implements an operation to send a <see cref="IDataSetStore"/> to the device.
    /// </summary>
    public sealed class DataSetStoreSendTask : ISendTask, IReportsProgress
    {
        /// <summary>
        /// Timeout when sending to the device.
        /// </summary>
        private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The device properties.
        /// </summary>
        private readonly IDeviceProperties m_deviceProperties;

        /// <summary>
        /// The store.
        /// </summary>
        private readonly ModifiableDataSetStore m_store;

        /// <summary>
        /// End points for stream of data sets being sent.
        /// This is a dictionary whose keys represent the device names and values the corresponding devices.
        /// Empty key represents the 'default' / 'main' device as opposed to auxiliary devices (e.g. a suspension based system).
        /// </summary>
        private readonly Dictionary<string, DeviceConnectionInfo> m_endPoints = new Dictionary<string, DeviceConnectionInfo>();

        /// <summary>
        /// Indicates to the receiving device if the sent data sets are to be added to or replace the current set in its storage.
        /// True to add, false to replace.
        /// </summary>
        private readonly bool m_dynamic;

        /// <summary>
        /// The data sets to send to their respective devices.
        /// </summary>
        private readonly Dictionary<string, List<DataSetSendInfo>> m_dataSetsToSendDictionary = new Dictionary<string, List<DataSetSendInfo>>();

        /// <summary>
        /// The specific data sets target - must not change once first set.
        /// </summary>
        private List<DataSetSendInfo> m_pcSpecificDataSetsTarget;

        /// <summary>
        /// The store used by the target device for getting its PC-specific data sets.
        /// </summary>
        private string m_pcSpecificDataSetsTargetStoreName;

        /// <summary>
        /// The total number of bytes to send.
        /// </summary>
        private int m_totalBytesToSend;

        /// <summary>
        /// The total number of bytes sent.
        /// </summary>
        private int m_totalBytesSent;

        /// <summary>
        /// Maximum number of attempts sending to the device.
        /// </summary>
        private const int s_maxSendAttempts = 5;

        /// <summary>
        /// Maximum number of attempts connecting to the device.
        /// </summary>
        private const int s_maxConnectionAttempts = 3;

        /// <summary>
        /// Log source name for this class.
        /// </summary>
        private const string s_logSource = "DataSetStoreSendTask";

        /// <summary>
        /// Constructs a new instance of the <see cref="DataSetStoreSendTask"/> class for a send to the primary device.
        /// <see cref="DataSetStoreOperations.EnableMultiDevice "/> must not have been set on <paramref name="store"/>.
        /// If the data sets are to be added to the current set within the receiving device's data set storage, set the "dynamic" flag to True.
        /// If the data sets are to replace the current set within the device's data set storage, set the "dynamic" flag to False. 
        /// </summary>
        /// <param name="sendPhase">The phase in which this task should be executed.</param>
        /// <param name="description">The send task description.</param>
        /// <param name="deviceProperties">The target device's properties.</param>
        /// <param name="store">The store to send.</param>
        /// <param name="endPoints">The list of information about devices to connect to.</param>
        public DataSetStoreSendTask(SendPhase sendPhase, string description, IDeviceProperties deviceProperties, ModifiableDataSetStore store, Dictionary<string, DeviceConnectionInfo> endPoints)
            : this(sendPhase, description, deviceProperties, store, endPoints, false)
        {            
        }

        /// <summary>
        /// Constructs a new instance of the <see cref="DataSetStoreSendTask"/> class for a send to the primary device.
        /// <see cref="DataSetStoreOperations.EnableMultiDevice "/> must not have been set on <paramref name="store"/>.
        /// If the data sets are to be added to the current set within the receiving device's data set storage, set the "dynamic" flag to True.
        /// If the data sets are to replace the current set within the device's data set storage, set the "dynamic" flag to False. 
        /// </summary>
        /// <param name="sendPhase">The phase in which this task should be executed.</param>
        /// <param name="description">The send task description.</param>
        /// <param name="deviceProperties">The target device's properties.</param>
        /// <param name="store">The store to send.</param>
        /// <param name="endPoints">The list of information about devices to connect to.</param>
        /// <param name="dynamic">
        /// Flag indicating to the receiving device if the sent data sets are to be added to or replace the current set in its storage.
        /// True to add, false to replace.
        /// </param>
        public DataSetStoreSendTask(SendPhase sendPhase, string description, IDeviceProperties deviceProperties, ModifiableDataSetStore store, Dictionary<string, DeviceConnectionInfo> endPoints, bool dynamic)
        {
            // An empty description is rejected here too, though the exception type names it as
            // null.
            if (string.IsNullOrEmpty(description))
            {
                throw new ArgumentNullException("description");
            }
            else if (deviceProperties == null)
            {
                throw new ArgumentNullException("deviceProperties");
            }
            else if (store == null)
            {
                throw new ArgumentNullException("store");
            }
            else if (endPoints == null)
            {
                throw new ArgumentNullException("endPoints");
            }
            else if (!endPoints.Any())
            {
                // At least one endpoint is required; each key becomes a bucket in the send
                // dictionary, and the empty key marks the main device.
                throw new ArgumentException("endPoints must not be empty", "endPoints");
            }

            this.SendPhase = sendPhase;
            this.Description = description;
            this.m_deviceProperties = deviceProperties;
            this.m_store = store;
            this.m_dynamic = dynamic;

            // configure the device endpoints
            foreach (KeyValuePair<string, DeviceConnectionInfo> kvp in endPoints)
            {
                // Both dictionaries share the same keys, so every bucket found later in the send
                // dictionary has a matching connection in m_endPoints; a duplicate key cannot
                // arise here because the source is itself a dictionary.
                string endpointKey = kvp.Key;
                this.m_endPoints.Add(endpointKey, kvp.Value);

                // Every endpoint gets a bucket even if nothing is later extracted for it;
                // SendAsync skips the empty buckets and creates no sender for them.
                List<DataSetSendInfo> dataSetsToSend = new List<DataSetSendInfo>();
                this.m_dataSetsToSendDictionary.Add(endpointKey, dataSetsToSend);
            }

            // determine which settings to send
            this.DeterminePcSpecificDatasetsTarget();
        }

        /// <summary>
        /// Gets the phase in which this task should be executed.
        /// </summary>
        public SendPhase SendPhase { get; private set; }

        /// <summary>
        /// Gets a send task human readable description.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Executes the send task.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to cancel the send task.</param>
        /// <param name="deviceConnectionStatus">The device connection status.</param>
        /// <param name="parameters">The metadata parameters of the currently selected device.</param>
        /// <exception cref="OperationCanceledException">Thrown if <paramref name="cancellationToken"/> is signaled.</exception>
        public void Execute(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus, MetadataDeviceContextParameters parameters)
        {
            if (deviceConnectionStatus == null)
            {
                throw new ArgumentNullException("deviceConnectionStatus");
            }
            else if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            this.PopulateDataSets();
            this.SendAsync(cancellationToken, deviceConnectionStatus).Wait();
        }

        /// <summary>
        /// Gets or sets an object to report proportion completion to.
        /// </summary>
        public IProgress<double> ProgressProportion { get; set; }

        /// <summary>
        /// Gets or sets an object to report progress text to.
        /// </summary>
        public IProgress<string> ProgressDetails { get; set; }

        /// <summary>
        /// Finds the datasets that should be considered specific to this PC based on <see cref="IDataSetStore.IsForRemoteDevice"/> set to false.
        /// </summary>
        private void DeterminePcSpecificDatasetsTarget()
        {
            this.m_pcSpecificDataSetsTargetStoreName = string.Empty;
            // Only direct child stores are examined here; remote stores nested deeper are not
            // considered when choosing the PC-specific target.
            var remoteStores = m_store.Stores.Where(s => s.IsForRemoteDevice).ToList();

            // Several devices together with remote stores require a specific dataset target
            if (m_dataSetsToSendDictionary.Count > 1 && remoteStores.Any())
            {
                // Try to find a store with explicit specification of PC stores (TRUE/FALSE)
                IDataSetStore target = remoteStores.FirstOrDefault(s => s.CanBeUsedAsRemoteDevicePCSpecificStore == true);
                if (target != null)
                {
                    // found a store with explicit specification
                    this.m_pcSpecificDataSetsTarget = m_dataSetsToSendDictionary[target.Name];
                    m_pcSpecificDataSetsTargetStoreName = target.Name;
                }
                else
                {
                    // Try to find a store without specification of PC stores (NULL), while some others have FALSE
                    target = remoteStores.FirstOrDefault(s => s.CanBeUsedAsRemoteDevicePCSpecificStore == null);
                    if (target != null)
                    {
                        // found a store without explicit specification
                        this.m_pcSpecificDataSetsTarget = m_dataSetsToSendDictionary[target.Name];
                        m_pcSpecificDataSetsTargetStoreName = target.Name;
                    }
                }
            }

            // Try to find which device to target based on the standard behaviour
            if (this.m_pcSpecificDataSetsTarget == null)
            {
                // If there is a store with empty key, it is the primary device, with higher priority than other devices
                KeyValuePair<string, List<DataSetSendInfo>> primaryDataset =
                    this.m_dataSetsToSendDictionary.FirstOrDefault(kvp => string.IsNullOrEmpty(kvp.Key));
                // FirstOrDefault returns default(KeyValuePair) when no key is empty, which
                // compares equal to the default and leaves the target null; PC-specific data sets
                // are then dropped in PopulateDataSets.
                this.m_pcSpecificDataSetsTarget = primaryDataset.Equals(default(KeyValuePair<string, List<DataSetSendInfo>>)) ? null : primaryDataset.Value;
            }
        }

        /// <summary>
        /// Send data sets to the device, note that other additional devices might be poked by this operation.
        /// </summary>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <param name="deviceConnectionStatus">The device connection status.</param>
        /// <remarks>This method is asynchronous so the send does not occur on the calling thread.</remarks>
        private async Task SendAsync(CancellationToken cancellationToken, DeviceConnectionStatus deviceConnectionStatus)
        {
            List<AsyncDataSetSender> senders = new List<AsyncDataSetSender>();
            foreach (KeyValuePair<string, List<DataSetSendInfo>> kvp in this.m_dataSetsToSendDictionary)
            {
                // A device whose bucket is empty is only logged, so it is never contacted at all.
                if (kvp.Value.Any()) // do not create sender with no datasets to send
                {
                    DeviceConnectionInfo endPoint = this.m_endPoints[kvp.Key];
                    senders.Add(new AsyncDataSetSender(kvp.Key, endPoint.Address, kvp.Value, endPoint.IsLittleEndian, this.m_dynamic));
                }
                else
                {
                    this.AddLogEntry(
                        Severity.Normal,
                        "No datasets to send to " + (!string.IsNullOrEmpty(kvp.Key) ? kvp.Key : "main") + " device");
                }
            }

            // This is the whole store's size, not the sum of the buckets, so PC-specific data sets
            // that had no target still count toward it. A store with TotalSize 0 makes the
            // proportion below 0/0, which is NaN.
            this.m_totalBytesToSend = this.m_store.TotalSize;

            // progress and completion
            var senderProgress = new Progress<int>(bytesSent => this.UpdateProgress(bytesSent));

            // start all the transfers
            await Task.WhenAll(senders.Select(sender => sender.Send(
                s_maxSendAttempts,
                s_maxConnectionAttempts,
                s_timeout,
                senderProgress,
                cancellationToken,
                deviceConnectionStatus)));
        }

        /// <summary>
        /// Updates the progress outputs.
        /// </summary>
        /// <param name="bytesSent">numbers of bytes we just sent.</param>
        private void UpdateProgress(int bytesSent)
        {
            // The running total is clamped into 0..m_totalBytesToSend, so the proportion stays
            // within 0..1 even if senders over-report or report negative amounts.
            this.m_totalBytesSent += bytesSent;

            if (this.m_totalBytesSent > this.m_totalBytesToSend)
            {
                this.AddLogEntry(
                    Severity.Normal,
                    string.Format(CultureInfo.InvariantCulture, "Total bytes sent {0}, has exceeded total bytes to send {1}", this.m_totalBytesSent, this.m_totalBytesToSend));
                this.m_totalBytesSent = this.m_totalBytesToSend;
            }
            else if (this.m_totalBytesSent < 0)
            {
                this.AddLogEntry(
                    Severity.Normal,
                    string.Format(CultureInfo.InvariantCulture, "Total bytes sent {0} is negative", this.m_totalBytesSent));
                this.m_totalBytesSent = 0;
            }

            if (this.ProgressProportion != null)
            {
                // With 3000 bytes sent out of 10240 in total, this gives about 0.293.
                double progress = (double)this.m_totalBytesSent / this.m_totalBytesToSend;
                this.ProgressProportion.Report(progress);
            }

            if (this.ProgressDetails != null)
            {
                // The totals are shown in whole kilobytes, rounded down. The denominator is at
                // least 1 so a store under 1 KB never shows "of 0"; with 3000 sent of 10240, the
                // text reads "2 of 10".
                string details = string.Format(
                    CultureInfo.CurrentCulture,
                    Resources.XOfYKilobytesSent,
                    this.m_totalBytesSent / 1024,
                    Math.Max(this.m_totalBytesToSend / 1024, 1));
                this.ProgressDetails.Report(details);
            }
        }

        /// <summary>
        /// Populates the data sets being sent.
        /// </summary>
        private void PopulateDataSets()
        {
            // The root store is filed under the empty key, so its ordinary data sets go to the
            // main device.
            string deviceIdentifier = string.Empty;

            // the PC-specific datasets from the default ("main") device come before the multi-device ones in the "default" dataset
            List<DataSetSendInfo> pcSpecificDataSets = new List<DataSetSendInfo>();
            // This extracts in store order, into buckets that the constructor already created.
            this.ExtractDataSetsFromStore(this.m_store, deviceIdentifier, string.Empty, ref pcSpecificDataSets);

            // datasets to send "last" must be sent last
            foreach (KeyValuePair<string, List<DataSetSendInfo>> kvp in this.m_dataSetsToSendDictionary)
            {
                // Each SendLast entry is removed and re-added at the end in its original relative
                // order. This must happen before the PC-specific sets and the redirect are
                // appended, which are also marked to send last and stay after it.
                var toReorder = kvp.Value.Where(info => info.SendLast).ToList();
                foreach (DataSetSendInfo mustSendLast in toReorder)
                {
                    kvp.Value.Remove(mustSendLast);
                    kvp.Value.Add(mustSendLast);
                }
            }

            // if we actually found some PC-specific datasets and established a place to send them to
            if (pcSpecificDataSets.Any() && this.m_pcSpecificDataSetsTarget != null)
            {
                // append it to the target dataset
                this.m_pcSpecificDataSetsTarget.AddRange(pcSpecificDataSets);
                // The redirect is needed only when the target was picked from the remote stores,
                // since only then is the name non-empty; the main-device fallback leaves it empty.
                if (!string.IsNullOrEmpty(this.m_pcSpecificDataSetsTargetStoreName))
                {
                    // If PC-specific data contains links to other EDRs then the store we are sending needs to process the redirect and lookup for another EDR
                    var redirectInfo = new MetadataRedirect(m_deviceProperties.Key.MetafileName, m_pcSpecificDataSetsTargetStoreName);
                    var redirectDataset = redirectInfo.CreateDataSet();
                    // This indexer requires an endpoint with the empty key. If the target came
                    // from a remote store but no main device is configured, it throws
                    // KeyNotFoundException.
                    m_dataSetsToSendDictionary[string.Empty].Add(new DataSetSendInfo(redirectDataset.Key, redirectDataset.Value, true));
                }
            }
        }

        /// <summary>
        /// Moves the datasets from internal dataset store to external list.
        /// </summary>
        /// <param name="store">dataset store.</param>
        /// <param name="deviceIdentifier">The identifier of the device the store is stored on.</param>
        /// <param name="deviceDirectory">The directory where the dataset store will be sent to on the receiving device.</param>
        /// <param name="pcSpecificDataSets">Holds the PC specific datasets.</param>
        private void ExtractDataSetsFromStore(IDataSetStore store, string deviceIdentifier, string deviceDirectory, ref List<DataSetSendInfo> pcSpecificDataSets)
        {
            // An empty identifier is logged as [default]; the directory may also be empty, meaning
            // the root of the receiving device.
            this.AddLogEntry(
                Severity.Normal,
                string.Format(
                CultureInfo.InvariantCulture,
                "Extracting datasets to send to '{0}' device (directory '{1}') from the dataset store",
                string.IsNullOrEmpty(deviceIdentifier) ? "[default]" : deviceIdentifier,
                deviceDirectory));

            // extract all the datasets from this store, placing them in the list appropriate for their device
            foreach (string dataSetName in store.DataSets)
            {
                // Only the file name is compared and sent, so a data set path's own directories
                // are dropped in favour of deviceDirectory.
                string fileName = Path.GetFileName(dataSetName);

                // first is pc datasets
                if (fileName == DataSetStoreOperations.MetadataDataSetName || fileName == DataSetStoreOperations.PCPrivateDataSetName)
                {
                    pcSpecificDataSets.Add(new DataSetSendInfo(fileName, store.DataSets[dataSetName], true));
                }
                else
                {
                    List<DataSetSendInfo> targetDeviceDataSetList;

                    // its not a pc dataset, so its an actual EDR this, but which EDR? empty device identifier is main device...
                    if (this.m_dataSetsToSendDictionary.TryGetValue(deviceIdentifier, out targetDeviceDataSetList))
                    {
                        // For example, a store not flattened, with deviceDirectory "a\\b" and file
                        // "x.bin", is sent as "a\\b\\x.bin".
                        string targetFileName = store.FlattenDirectoryStructureOnSend ? fileName : Path.Combine(deviceDirectory, fileName);

                        targetDeviceDataSetList.Add(
                            new DataSetSendInfo(targetFileName, store.DataSets[dataSetName], fileName == store.DataSetToSendLast));
                    }
                }
            }

            // extract all the datasets from any sub-stores, combining them with the datasets from this store
            foreach (IDataSetStore dataSetStore in store.Stores)
            {
                if (!dataSetStore.IsForRemoteDevice)
                {
                    // A flattened sub-store resets the path to the root, not just its own level,
                    // so nested directories above it are discarded.
                    string subStoreDeviceDirectory = dataSetStore.FlattenDirectoryStructureOnSend
                                                        ? string.Empty
                                                        : Path.Combine(deviceDirectory, Path.GetFileName(dataSetStore.Name));
                    this.ExtractDataSetsFromStore(dataSetStore, deviceIdentifier, subStoreDeviceDirectory, ref pcSpecificDataSets);
                }
                else
                {
                    // A remote sub-store switches the target device to its own name and restarts
                    // at the root directory; its own sub-stores inherit that device.
                    this.ExtractDataSetsFromStore(dataSetStore, dataSetStore.Name, string.Empty, ref pcSpecificDataSets);
                }
            }
        }

        /// <summary>
        /// Add a log entry for this task.
        /// </summary>
        /// <param name="severity">The severity of the log entry.</param>
        /// <param name="logText">The log text.</param>
        private void AddLogEntry(Severity severity, string logText)
        {
            // Each entry is prefixed with the device key so that logs from parallel sends to
            // several devices can be told apart.
            Log.Add(severity, s_logSource, "'{0}' {1}", this.m_deviceProperties.Key.ToString(), logText);
        }
    }
}
