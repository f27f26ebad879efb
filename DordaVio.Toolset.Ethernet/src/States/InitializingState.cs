/*
 * Drives a connected Ethernet device through initialization as a chain of asynchronous steps, each
 * recorded in an InitState value: optional clock sync, version retrieval, then offload of the
 * metadata, metadata-redirect, PC-private and capabilities-token datasets. Each step sets State,
 * starts a request and returns. The completion event from the clock synchronizer, the version
 * retriever or a DataSetRetriever then calls Advance, which picks the next step from the current
 * State and the step's success. Two retrievers exist: the primary one on the device's own endpoint
 * and an optional ancillary one on the first named endpoint, tried first for metadata and
 * PC-private with fallback to the primary. The chain ends in OnCompleted, OnError or
 * OnDisconnected, and Dispose unhooks every subscription.
 */
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.DataSets.Messages;
using Qualefen.Chp.Communication.Discovery;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;


namespace DordaVio.Toolset.Ethernet.States
{
    internal class InitializingState : DeviceState
    {
        /// <summary>
        /// Set in the constructor and nulled in Dispose; the version-result handler is attached
        /// through it, so Dispose must unhook before clearing it.
        /// </summary>
        private EthernetDevice m_ethernetDevice;
        /// <summary>
        /// The step in progress; every event handler reads it to decide whether an incoming event
        /// belongs to that step. It starts at the enum default, WaitingForGetTimeResponse, and is
        /// written only through State so changes are logged.
        /// </summary>
        InitState m_state;

        /// <summary>
        /// Primary retriever on OSEndPoint with an empty device name; created when dataset
        /// retrieval begins and the only one used for the redirect and the capabilities token.
        /// </summary>
        DataSetRetriever m_dataSetRetriever;
        /// <summary>
        /// Retriever for the first named ancillary endpoint; null when none exists or after it
        /// disconnects, which is why callers write m_ancillaryDataSetRetriever ??
        /// m_dataSetRetriever to fall back to the primary.
        /// </summary>
        DataSetRetriever m_ancillaryDataSetRetriever;

        /// <summary>
        /// Device key text captured at construction and placed at the front of every entry written
        /// by AddLogEntry.
        /// </summary>
        string m_deviceLogName;

        /// <summary>
        /// Non-null only while a clock sync is running; released on completion or in Dispose.
        /// </summary>
        ClockSynchronizer m_clockSynchronizer;


        const string s_source = "Initializing State";


        /// <summary>
        /// Each value names the response being waited for. Declaration order is not run order;
        /// Advance fixes the sequence.
        /// </summary>
        enum InitState
        {
            WaitingForGetTimeResponse,
            WaitingForAncillaryMetadataOffloadedResponse,
            WaitingForMetadataOffloadedResponse,
            WaitingForAncillaryPCPrivateOffloadedResponse,
            WaitingForMetadataRedirectOffloadedResponse,
            WaitingForPCPrivateOffloadedResponse,
            WaitingForCapabilitiesTokenOffloadedResponse,
            WaitingForVersionRequestResponse,
        }


        /// <summary>
        /// Subscribes to the device's version results for the lifetime of this state; Dispose
        /// removes the handler again.
        /// </summary>
        public InitializingState(EthernetDevice device)
            : base(device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            m_ethernetDevice = device;
            m_ethernetDevice.VersionRetrieverRetrievedVersions += m_ethernetDevice_RetrievedVersions;
            m_deviceLogName = device.Key.ToString();
        }


        /// <summary>
        /// Stops the clock synchronizer and both retrievers first so their handlers are detached,
        /// then removes the version handler, then drops the device reference.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                CleanupClockSynchronizer();
                CleanupDataSetRetrievers();
                m_ethernetDevice.VersionRetrieverRetrievedVersions -= m_ethernetDevice_RetrievedVersions;
                m_ethernetDevice = null;
            }

            base.Dispose(disposing);
        }


        public override void Initialize()
        {
            // Initialization starts only on a live connection; otherwise disconnection is reported
            // at once.
            if (m_ethernetDevice.IsConnected == true)
            {
                // With clock sync disabled this advances synchronously, so version retrieval is
                // already requested before the device-name check below runs.
                SynchronizeClocks();

                if (m_ethernetDevice.DeviceName != EthernetDevice.UnknownDeviceName &&
                    m_ethernetDevice.DeviceName != EthernetDevice.HardwareUpdateDeviceName)
                {
                    // A real device name (neither unknown nor the hardware-update placeholder)
                    // clears the flag that allows the name to be discovered as empty.
                    m_ethernetDevice.DevicePresenceContext.Details.DeviceNameMayDiscoverAsEmpty = false;
                    // Make the updated state immediately available to consumers
                    m_ethernetDevice.ParentService.Save();
                }
            }
            else
            {
                OnDisconnected(EventArgs.Empty);
            }
        }


        public override DeviceStateType StateType
        {
            get { return DeviceStateType.Initializing; }
        }


        protected override void OnConnectionStateChanged(string ancillaryName, bool isConnected)
        {
            // Ancillary connection changes are not handled here; ancillary failures reach this
            // state through the ancillary retriever's Error and Disconnected events.
            if (string.IsNullOrEmpty(ancillaryName) == true && isConnected == false)
            {
                OnDisconnected(EventArgs.Empty);
            }
        }


        /// <summary>
        /// Logs with the current step, so the log shows how far initialization got before the
        /// disconnect.
        /// </summary>
        protected override void OnDisconnected(EventArgs e)
        {
            AddLogEntry(Severity.Verbose, "Disconnected");
            base.OnDisconnected(e);
        }


        void SynchronizeClocks()
        {
            // Set before any work so both the synchronizer's completion and the synchronous
            // Advance below are read as the end of the time step.
            State = InitState.WaitingForGetTimeResponse;

            // Set the system host time on the device
            if (m_ethernetDevice.ParentService.ConnectionOptions.SynchronizePCAndDeviceClocks == true)
            {
                m_clockSynchronizer = new ClockSynchronizer(m_ethernetDevice);
                // Complete is hooked before Run so a completion raised inside Run still reaches
                // the handler.
                m_clockSynchronizer.Complete += m_clockSynchronizer_Complete;
                m_clockSynchronizer.Run();
            }
            else
            {
                AddLogEntry(Severity.Verbose, "Skipping setting clock");
                // With sync turned off the time step counts as done and Advance moves on to
                // version retrieval.
                Advance(true);
            }
        }


        void CleanupClockSynchronizer()
        {
            if (m_clockSynchronizer != null)
            {
                m_clockSynchronizer.Complete -= m_clockSynchronizer_Complete;
                m_clockSynchronizer.Dispose();
                m_clockSynchronizer = null;
            }
        }


        /// <summary>
        /// The synchronizer's outcome is not inspected; the time step always advances with true,
        /// then the synchronizer is released.
        /// </summary>
        void m_clockSynchronizer_Complete(object sender, EventArgs e)
        {
            Advance(true);
            CleanupClockSynchronizer();
        }


        void RetrieveDatasets()
        {
            // The primary retriever is created only now, after versions arrive, using the device's
            // OS endpoint and an empty name, logged as [default].
            CreateDataSetRetriever(ref m_dataSetRetriever,
                                   string.Empty,
                                   OSEndPoint,
                                   m_ethernetDevice.IsLittleEndian);

            // Without a setup there is no PC-private to match, so only the capabilities token is
            // requested.
            if (Device.SetupIdentifier == Guid.Empty)
            {
                AddLogEntry(Severity.Warning, "No setup present on box - asking for capabilities token anyway");
                RetrieveCapabilitiesToken();
            }
            else
            {
                // Offload is needed when the setup's PC-private isn't cached, or when it is cached
                // but its metadata version is missing from the metadata cache. Example: cached
                // PC-private with matching metadata gives doOffload false, so only the device-name
                // cache update and the token request run.
                var doOffload = false;

                if (!ParentService.PCPrivateDataSetCache.Contains(Device.SetupIdentifier))
                {
                    doOffload = true;
                }
                else
                {
                    doOffload = !HaveMatchingMetadataForPCPrivate();

                    if (!doOffload)
                    {
                        AddLogEntry(Severity.Warning, "Skipping offload of metadata (already have necessary files)");
                    }
                }
                
                if (doOffload)
                {
                    RetrieveMetadata();
                }
                else
                {
                    // With the offload skipped, the device-name cache is filled from the
                    // PC-private already in the cache.
                    UpdateDeviceNameCache();
                    RetrieveCapabilitiesToken();
                }
            }
        }


        /// <summary>
        /// Returns true only when the cached PC-private opens, its setup information is valid and
        /// the metadata cache holds a matching package for this device's metafile name; any other
        /// outcome returns false, which makes RetrieveDatasets start an offload.
        /// </summary>
        bool HaveMatchingMetadataForPCPrivate()
        {
            var result = false;
            if (ParentService.PCPrivateDataSetCache.TryOpenDataSetRead(Device.SetupIdentifier,
                                                                       out var pcPrivateStream))
            {
                try
                {
                    using (var pcPrivateStore = DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivateStream))
                    {
                        var setupInfoDataSet = new SetupInformationDataSet(pcPrivateStore);

                        if (setupInfoDataSet.IsValid == true)
                        {
                            // The key pairs this device's metafile name with the metadata version
                            // recorded in the setup.
                            var metadataKey = new MetadataKey(m_ethernetDevice.Key.MetafileName,
                                                              setupInfoDataSet.MetadataVersion);

                            // When we have the automatically update options set to true we can use any metadata
                            // package that has a version with the same major and minor.  With this option turned
                            // off, we must have a package with an exact metadata version match in order to use it.
                            result = ParentService.MetadataCache.MetadataOptions.AutomaticallyUpdateMetadata ?
                                         ParentService.MetadataCache.ContainsAtLeastMetadata(metadataKey) :
                                         ParentService.MetadataCache.ContainsSpecificMetadata(metadataKey);
                        }
                        else
                        {
                            AddLogEntry(Severity.Error,
                                        "Failed to determine metadata version for setup '{0}'",
                                        Device.SetupIdentifier);
                        }
                    }
                }
                catch (FileFormatException ffe)
                {
                    // Removing the malformed entry means the later RetrievePCPrivate step finds no
                    // cached copy and offloads a fresh one.
                    AddLogEntry(Severity.Error,
                                "Failed to determine metadata version for setup '{0}' (PCPrivate is invalid ({1}))",
                                Device.SetupIdentifier,
                                ffe.Message);
                    pcPrivateStream.Dispose();
                    ParentService.PCPrivateDataSetCache.Remove(Device.SetupIdentifier);
                }
                finally
                {
                    pcPrivateStream.Dispose();
                }
            }

            return result;
        }


        /// <summary>
        /// Hooks all three events to shared handlers and assigns through ref so the caller's field
        /// holds the new retriever; the handlers tell primary from ancillary by comparing the
        /// sender with m_dataSetRetriever.
        /// </summary>
        void CreateDataSetRetriever(ref DataSetRetriever dataSetRetriever, string deviceName, IPEndPoint endPoint, Boolean isLittleEndian)
        {
            AddLogEntry(Severity.Verbose,
                        "Creating " + (!string.IsNullOrEmpty(deviceName) ? deviceName : "[default]") + " dataset retriever");
            dataSetRetriever = new DataSetRetriever(deviceName, endPoint, isLittleEndian);
            dataSetRetriever.RetrievedDataSet += dataSetRetriever_RetrievedDataSet;
            dataSetRetriever.Error += dataSetRetriever_Error;
            dataSetRetriever.Disconnected += dataSetRetriever_Disconnected;
        }


        void CleanupDataSetRetrievers()
        {
            // Called only from Dispose, so both retrievers go away together.
            AddLogEntry(Severity.Verbose, "Cleaning up dataset retrievers");
            CleanupRetriever(ref m_dataSetRetriever);
            CleanupRetriever(ref m_ancillaryDataSetRetriever);
        }


        void CleanupRetriever(ref DataSetRetriever dataSetRetriever)
        {
            if (dataSetRetriever != null)
            {
                // Handlers are removed before Dispose so a late event cannot reach this state. The
                // field is then nulled through ref so later ?? fallbacks and sender comparisons
                // treat it as gone.
                dataSetRetriever.RetrievedDataSet -= dataSetRetriever_RetrievedDataSet;
                dataSetRetriever.Error -= dataSetRetriever_Error;
                dataSetRetriever.Disconnected -= dataSetRetriever_Disconnected;
                dataSetRetriever.Dispose();
                dataSetRetriever = null;
            }
        }


        /// <summary>
        /// Accepts a response only when it comes from the retriever the current step used. A
        /// response from the other retriever, or one arriving during the time or version step,
        /// leaves advance false and is logged as unexpected. Example: in
        /// WaitingForAncillaryPCPrivateOffloadedResponse a response from m_dataSetRetriever is
        /// logged and ignored.
        /// </summary>
        void dataSetRetriever_RetrievedDataSet(object sender, RetrievedDataSetMessageEventArgs e)
        {
            AddLogEntry(Severity.Verbose, "Dataset response received");

            var retriever = (DataSetRetriever)sender;
            var advance = false;
            var result = false;

            switch (State)
            {
            case InitState.WaitingForMetadataOffloadedResponse:
                if (retriever == m_dataSetRetriever)
                {
                    advance = true;
                    result = OnRetrievedMetadata(e.Response);
                }
                break;
            case InitState.WaitingForAncillaryMetadataOffloadedResponse:
                if (retriever == m_ancillaryDataSetRetriever)
                {
                    advance = true;
                    result = OnRetrievedMetadata(e.Response);
                }
                break;
            case InitState.WaitingForMetadataRedirectOffloadedResponse:
                if (retriever == m_dataSetRetriever)
                {
                    // The redirect handler sets advance itself, leaving it false when it has
                    // replaced the device.
                    result = OnRetrievedMetadataRedirect(e.Response, ref advance);
                }
                break;

            case InitState.WaitingForPCPrivateOffloadedResponse:
                if (retriever == m_dataSetRetriever)
                {
                    advance = true;
                    result = OnRetrievedPCPrivate(e.Response);
                }
                break;
            case InitState.WaitingForAncillaryPCPrivateOffloadedResponse:
                if (retriever == m_ancillaryDataSetRetriever)
                {
                    advance = true;
                    result = OnRetrievedPCPrivate(e.Response);
                }
                break;
            
            case InitState.WaitingForCapabilitiesTokenOffloadedResponse:
                if (retriever == m_dataSetRetriever)
                {
                    advance = true;
                    result = OnRetrievedCapabilitiesToken(e.Response);
                }
                break;

            case InitState.WaitingForGetTimeResponse:
            case InitState.WaitingForVersionRequestResponse:
                break;

            default:
                // Reached only if InitState gains a value not listed here.
                throw new UnexpectedEnumValueException("State", (int)State, typeof(InitState));
            }

            if (advance == true)
            {
                Advance(result);
            }
            else
            {
                AddLogEntry(Severity.Error,
                            "Unexpected dataset response received: " +
                                (e.Response != null ? e.Response.GetType().Name : "null"));
            }
        }


        /// <summary>
        /// Losing the primary retriever ends initialization. Losing the ancillary one only discards
        /// it, so later steps fall back to the primary, and OnAncillaryError decides whether the
        /// current step is retried.
        /// </summary>
        void dataSetRetriever_Disconnected(object sender, EventArgs e)
        {
            if ((DataSetRetriever)sender == m_dataSetRetriever)
            {
                OnDisconnected(EventArgs.Empty);
            }
            else
            {
                CleanupRetriever(ref m_ancillaryDataSetRetriever);
                OnAncillaryError();
            }
        }


        /// <summary>
        /// Unlike a disconnect, an ancillary error keeps the ancillary retriever, so later steps
        /// may still use it.
        /// </summary>
        void dataSetRetriever_Error(object sender, EventArgs e)
        {
            if ((DataSetRetriever)sender == m_dataSetRetriever)
            {
                OnError(EventArgs.Empty);
            }
            else
            {
                OnAncillaryError();
            }
        }


        /// <summary>
        /// An ancillary failure during an ancillary step advances with false, which Advance turns
        /// into the same request on the primary retriever; in any other step it is ignored.
        /// </summary>
        void OnAncillaryError()
        {
            switch (State)
            {
            case InitState.WaitingForAncillaryMetadataOffloadedResponse:
            case InitState.WaitingForAncillaryPCPrivateOffloadedResponse:
                Advance(false);
                break;
            case InitState.WaitingForGetTimeResponse:
            case InitState.WaitingForMetadataOffloadedResponse:
            case InitState.WaitingForMetadataRedirectOffloadedResponse:
            case InitState.WaitingForPCPrivateOffloadedResponse:
            case InitState.WaitingForCapabilitiesTokenOffloadedResponse:
            case InitState.WaitingForVersionRequestResponse:
                // Ignore errors occurring for primary retrievers
                break;
            default:
                throw new UnexpectedEnumValueException("State", (int)State, typeof(InitState));
            }
        }


        /// <summary>
        /// Holds the transition table from the current step and its success to the next request.
        /// Example with a named endpoint and nothing cached: GetTime, Version, AncillaryMetadata
        /// (fails), Metadata on the primary (succeeds), AncillaryPCPrivate (succeeds),
        /// CapabilitiesToken, then OnCompleted.
        /// </summary>
        void Advance(Boolean success)
        {
            switch (State)
            {
            case InitState.WaitingForGetTimeResponse:
                // The success flag is not consulted here; after the time step, versions are always
                // requested.
                RetrieveVersions();
                break;
            case InitState.WaitingForVersionRequestResponse:
                RetrieveDatasets();
                break;
            case InitState.WaitingForAncillaryMetadataOffloadedResponse:
                if (success == true)
                {
                    // PC-private goes to the ancillary retriever if it still exists, else to the
                    // primary.
                    RetrievePCPrivate(m_ancillaryDataSetRetriever ?? m_dataSetRetriever);
                }
                else
                {
                    // The ancillary metadata request failed, so the same dataset is requested from
                    // the primary, which moves to the primary metadata step.
                    RetrieveMetadata(m_dataSetRetriever);
                }
                break;
            case InitState.WaitingForMetadataOffloadedResponse:
                if (success == true)
                {
                    RetrievePCPrivate(m_ancillaryDataSetRetriever ?? m_dataSetRetriever);
                }
                else
                {
                    // Metafile redirection only supported by the box so we do not worry
                    // about switching complete to the ancilliary device here.
                    RetrieveMetadataRedirect(m_dataSetRetriever);
                } 
                break;
            case InitState.WaitingForMetadataRedirectOffloadedResponse:
                // Reached only when the redirect named the same metafile or returned an error; a
                // real redirect replaces the device and never advances.
                RetrievePCPrivate(m_ancillaryDataSetRetriever ?? m_dataSetRetriever);
                break;
            case InitState.WaitingForAncillaryPCPrivateOffloadedResponse:
                if (success == true)
                {
                    RetrieveCapabilitiesToken();
                }
                else
                {
                    // The ancillary PC-private request failed, so it is retried on the primary
                    // retriever.
                    RetrievePCPrivate(m_dataSetRetriever);
                }
                break;
            case InitState.WaitingForPCPrivateOffloadedResponse:
                // The primary PC-private step moves on whatever its result, so a failed offload
                // still leads to the token request.
                RetrieveCapabilitiesToken();
                break;
            case InitState.WaitingForCapabilitiesTokenOffloadedResponse:
                // Completion is raised whether or not the token was cached successfully.
                OnCompleted(EventArgs.Empty);
                break;
            default:
                throw new UnexpectedEnumValueException("State", (int)State, typeof(InitState));
            }
        }


        void RetrieveMetadata()
        {
            // Takes the first endpoint with a non-empty name as the ancillary source. Because
            // KeyValuePair is a struct, finding none yields the default pair rather than null,
            // hence the Equals test.
            var metadataDetails = m_ethernetDevice.IPEndPoints.
                                     FirstOrDefault(ip => !string.IsNullOrEmpty(ip.Key));

            if (!metadataDetails.Equals(default(KeyValuePair<string, System.Net.IPEndPoint>)))
            {
                CreateDataSetRetriever(ref m_ancillaryDataSetRetriever,
                                       metadataDetails.Key,
                                       metadataDetails.Value,
                                       Device.IsLittleEndian);
            }

            // When no named endpoint exists the ancillary field stays null and metadata is
            // requested on the primary.
            RetrieveMetadata(m_ancillaryDataSetRetriever ?? m_dataSetRetriever);
        }


        void RetrieveMetadata(DataSetRetriever retriever)
        {
            // The step recorded depends on which retriever is passed, so the response handler can
            // match the sender to the step.
            State = retriever == m_dataSetRetriever ?
                                    InitState.WaitingForMetadataOffloadedResponse :
                                    InitState.WaitingForAncillaryMetadataOffloadedResponse;
            retriever.Retrieve(DataSetStoreOperations.MetadataDataSetName);
        }


        /// <summary>
        /// Any error code other than NoError gives false. NoError gives true even if caching
        /// throws, because IOException and FileFormatException are only logged, so Advance still
        /// moves on to PC-private.
        /// </summary>
        bool OnRetrievedMetadata(RetrievedDataSetMessage response)
        {
            var result = false;

            switch (response.ErrorCode)
            {
            case OSError.NoError:
                result = true;
                try
                {
                    // The response bytes are copied into a rewound memory stream for the cache to
                    // read from position 0.
                    using (var stream = new MemoryStream())
                    {
                        var data = response.GetData();
                        stream.Write(data, 0, data.Length);
                        stream.Position = 0;
                        ParentService.MetadataCache.UpdateFromStream(stream, ParentService.ChannelDatabase);
                    }
                }
                catch (IOException ex)
                {
                    AddLogEntry(Severity.Error,
                                "IOException caching metadata: " + ex.GetDetailedDescription());
                }
                catch (FileFormatException ex)
                {
                    AddLogEntry(Severity.Error,
                                "FileFormatException caching metadata " + ex.Message);
                }
                break;
            }

            return result;
        }


        void RetrieveMetadataRedirect(DataSetRetriever retriever)
        {
            State = InitState.WaitingForMetadataRedirectOffloadedResponse;
            retriever.Retrieve(DataSetStoreOperations.MetadataRedirectDataSetName);
        }


        bool OnRetrievedMetadataRedirect(RetrievedDataSetMessage response, ref Boolean advance)
        {
            var result = false;

            // Set true up front so every exit, including an error code or an IOException, advances
            // unless a redirect actually replaces the device.
            advance = true;

            switch (response.ErrorCode)
            {
            case OSError.NoError:
                result = true;

                try
                {
                    using (var stream = new MemoryStream())
                    {
                        var data = response.GetData();
                        stream.Write(data, 0, data.Length);
                        stream.Position = 0;

                        var redirect = new MetadataRedirect(stream);

                        // A name differing from this device's metadata name means the device must
                        // be rebuilt under the redirected metafile.
                        if (redirect.MetafileName != m_ethernetDevice.Key.MetadataName)
                        {
                            // Records the mapping from the old metadata name to the redirected one
                            // in both the name and compatibility caches.
                            ParentService.DeviceNameCache.Add(Device.Key.MetadataName,
                                                              redirect.MetafileName,
                                                              Device.ConnectedAncillaryDevices.
                                                                Except(Device.ConnectedAuxiliaryDevices));
                            ParentService.CompatibilityCache.Add(Device.Key.MetadataName,
                                                                 redirect.MetafileName,
                                                                 Device.MetadataKey.MetadataVersion);
                            // Only the metafile name changes; variant, serial number and byte
                            // order carry over from the current key.
                            var newDeviceKey = new DeviceKey(redirect.MetafileName,
                                                             m_ethernetDevice.Key.DiscoveredVariant,
                                                             m_ethernetDevice.Key.SerialNumber,
                                                             m_ethernetDevice.Key.IsLittleEndian);
                            // Presence details are deep-copied before the swap so they can be
                            // reassigned to the new device's discovery context once the old device
                            // is disposed.
                            var oldPresenceDetails = ParentService.Discovery.
                                                         GetContext(m_ethernetDevice.Key.ToDeviceInfo()).
                                                         Details.
                                                         DeepClone();

                            var devices = ParentService.Devices;
                            var discovery = ParentService.Discovery;
                            var oldDevice = m_ethernetDevice;
                            var newDevice = new EthernetDevice(ParentService,
                                                               newDeviceKey,
                                                               m_ethernetDevice.MetafileVersion);

                            // The new device takes the old one's place before the old one is
                            // disposed, leaving m_ethernetDevice pointing at a disposed device.
                            devices.Replace(newDevice, oldDevice);
                            oldDevice.Dispose();

                            discovery.GetContext(newDeviceKey.ToDeviceInfo()).Details =
                                oldPresenceDetails;

                            // Cleared so this state sends no further requests for the replaced
                            // device.
                            advance = false;
                        }
                    }
                }
                catch (IOException ex)
                {
                    // result is already true here, so after this logged IOException the chain
                    // still advances to PC-private.
                    AddLogEntry(Severity.Error,
                                "Metadata Redirection file invalid: " + ex.GetDetailedDescription());
                }
                break;
            }

            return result;
        }


        void RetrievePCPrivate(DataSetRetriever retriever)
        {
            // Without a setup the chain ends with OnCompleted here, without the capabilities
            // token.
            if (Device.SetupIdentifier == Guid.Empty)
            {
                OnCompleted(EventArgs.Empty);
            }
            else
            {
                if (!ParentService.PCPrivateDataSetCache.Contains(Device.SetupIdentifier))
                {
                    // As with metadata, the step recorded follows the retriever passed, so the
                    // response handler can check the sender.
                    State = retriever == m_dataSetRetriever ?
                                        InitState.WaitingForPCPrivateOffloadedResponse :
                                        InitState.WaitingForAncillaryPCPrivateOffloadedResponse;
                    retriever.Retrieve(DataSetStoreOperations.PCPrivateDataSetName);
                }
                else
                {
                    AddLogEntry(Severity.Warning, "Skipping offload of PC Private (already have necessary files)");
                    // A cached copy makes the offload unnecessary, so the chain jumps straight to
                    // the token.
                    RetrieveCapabilitiesToken();
                }
            }
        }


        /// <summary>
        /// Writes the dataset into the cache only if no copy exists, then reopens it to extract
        /// metadata. NoError returns true even when writing or extraction fails, since those
        /// failures are only logged.
        /// </summary>
        bool OnRetrievedPCPrivate(RetrievedDataSetMessage response)
        {
            var result = false;
            
            switch (response.ErrorCode)
            {
            case OSError.NoError:
                result = true;

                if (!ParentService.PCPrivateDataSetCache.Contains(Device.SetupIdentifier))
                {
                    // Extract PC-Private
                    try
                    {
                        using (Stream cacheWriteStream = ParentService.PCPrivateDataSetCache
                                                           .OpenDataSetCreate(Device.SetupIdentifier))
                        {
                            var packageBytes = response.GetData();
                            cacheWriteStream.Write(packageBytes, 0, packageBytes.Length);
                        }
                    }
                    catch (IOException ex)
                    {
                        AddLogEntry(Severity.Error,
                                    "IOException caching PC-Private dataset: " +
                                    ex.GetDetailedDescription());
                    }

                    // Extraction reads the copy back from the cache, not the response bytes, so it
                    // sees what was actually stored.
                    if (ParentService.PCPrivateDataSetCache.TryOpenDataSetRead(Device.SetupIdentifier,
                                                                               out var pcPrivateStream))
                    {
                        try
                        {
                            MetadataPackageExtractor.ExtractFromPcPrivate(pcPrivateStream,
                                                                          ParentService.MetadataCache,
                                                                          ParentService.ChannelDatabase);
                        }
                        catch (FileFormatException ex)
                        {
                            // A PC-private that can't be decoded is removed, so the next
                            // RetrieveDatasets finds no cached copy and offloads it again.
                            pcPrivateStream.Dispose();
                            pcPrivateStream = null;
                            ParentService.PCPrivateDataSetCache.Remove(Device.SetupIdentifier);
                            AddLogEntry(Severity.Error, "FileFormatException decoding setup dataset: " + ex.Message);
                        }
                        finally
                        {
                            if (pcPrivateStream != null)
                            {
                                pcPrivateStream.Dispose();
                            }
                        }
                    }
                    else
                    {
                        AddLogEntry(Severity.Info, "Failed to open PC-Private");
                    }
                }

                break;
            }

            return result;
        }


        void RetrieveCapabilitiesToken()
        {
            State = InitState.WaitingForCapabilitiesTokenOffloadedResponse;
            // The token is always requested on the primary retriever, never the ancillary one.
            m_dataSetRetriever.Retrieve(DataSetStoreOperations.CapabilitiesDataSetName);
        }


        /// <summary>
        /// NoError gives true. With a variant change pending the token is only stored; otherwise it
        /// is stored and unwrapped, and the device's variant is set from the package, or removed
        /// when unwrapping yields null.
        /// </summary>
        bool OnRetrievedCapabilitiesToken(RetrievedDataSetMessage response)
        {
            var result = false;

            switch (response.ErrorCode)
            {
            case OSError.NoError:
                result = true;

                try
                {
                    using (var stream = new MemoryStream())
                    {
                        var data = response.GetData();
                        stream.Write(data, 0, data.Length);
                        stream.Seek(0, SeekOrigin.Begin);

                        if (!Device.IsVariantChangePending)
                        {
                            using (var package = CapabilitiesTokenCache.Instance.AddAndUnwrap(stream))
                            {
                                var ethDevice = Device as EthernetDevice;
                                if (package != null)
                                {
                                    ethDevice.SetVariant(package);
                                }
                                else
                                {
                                    ethDevice.RemoveVariant();
                                }

                            }
                        }
                        else
                        {
                            CapabilitiesTokenCache.Instance.Add(stream);
                        }
                    }
                }
                catch (IOException ex)
                {
                    AddLogEntry(Severity.Error,
                                "IOException caching capabilities token: " + ex.GetDetailedDescription());
                }
                break;
            }

            return result;
        }


        void UpdateDeviceNameCache()
        {
            // Adds the setup's device name under this device's metadata name. A missing, invalid
            // or unreadable PC-private leaves the name cache unchanged, and a malformed one is
            // also removed from the cache.
            if (Device.SetupIdentifier != Guid.Empty)
            {
                if (ParentService.PCPrivateDataSetCache.TryOpenDataSetRead(Device.SetupIdentifier,
                                                                               out Stream pcPrivateStream))
                {
                    try
                    {
                        using (var pcPrivateStore = DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivateStream))
                        {
                            var dataSet = new SetupInformationDataSet(pcPrivateStore);
                            if (dataSet.IsValid == true)
                            {
                                ParentService.DeviceNameCache.Add(Device.Key.MetadataName,
                                                                  dataSet.DeviceName,
                                                                  Device.ConnectedAncillaryDevices.Except(Device.ConnectedAuxiliaryDevices));
                            }
                        }
                    }
                    catch (FileFormatException ex)
                    {
                        pcPrivateStream.Dispose();
                        pcPrivateStream = null;
                        ParentService.PCPrivateDataSetCache.Remove(Device.SetupIdentifier);
                        AddLogEntry(Severity.Error, "FileFormatException decoding info dataset: " + ex.Message);
                    }
                    catch (IOException ex)
                    {
                        AddLogEntry(Severity.Error, "IOException decoding setup info dataset: " + ex.Message);
                    }
                    finally
                    {
                        if (pcPrivateStream != null)
                        {
                            pcPrivateStream.Dispose();
                        }
                    }
                }
                else
                {
                    AddLogEntry(Severity.Info, "Failed to open PC-Private");
                }
            }
        }


        void RetrieveVersions()
        {
            // Set before the request so the version-result handler, which advances only in this
            // step, recognises the result.
            State = InitState.WaitingForVersionRequestResponse;
            m_ethernetDevice.RetrieveVersions(false);
        }


        /// <summary>
        /// Only a result arriving during the version step advances; results in any other step are
        /// ignored.
        /// </summary>
        private void m_ethernetDevice_RetrievedVersions(object sender, RetrievedVersionEventArgs e)
        {
            switch (State)
            {
            case InitState.WaitingForVersionRequestResponse:
                Advance(true);
                break;
            case InitState.WaitingForGetTimeResponse:
            case InitState.WaitingForAncillaryMetadataOffloadedResponse:
            case InitState.WaitingForMetadataOffloadedResponse:
            case InitState.WaitingForAncillaryPCPrivateOffloadedResponse:
            case InitState.WaitingForMetadataRedirectOffloadedResponse:
            case InitState.WaitingForPCPrivateOffloadedResponse:
            case InitState.WaitingForCapabilitiesTokenOffloadedResponse:
                break;
            default:
                throw new UnexpectedEnumValueException("State", (int)State, typeof(InitState));
            }
        }


        InitState State
        {
            get
            {
                return m_state;
            }
            set
            {
                // Writing the current value again is silent, so only real transitions are logged.
                if (value != m_state)
                {
                    AddLogEntry(Severity.Verbose, "State changing from " + m_state + " to " + value);
                    m_state = value;
                }
            }
        }


        /// <summary>
        /// logText is inserted as a plain argument into the prefix, so its own placeholders survive
        /// and Log.Add fills them from parameterValues. Example: "Failed for setup '{0}'" becomes
        /// "'key' Failed for setup '{0}' (state 'X')", and {0} then takes the setup identifier.
        /// </summary>
        void AddLogEntry(Severity severity, string logText, params object[] parameterValues)
        {
            string prefix = string.Format(CultureInfo.InvariantCulture,
                                          "'{0}' {1} (state '{2}')",
                                          m_deviceLogName,
                                          logText,
                                          m_state);
            Log.Add(severity, s_source, prefix, parameterValues);
        }
    }
}
