/*
 * Keeps a persistent set of Ethernet devices and auxiliary devices, restores it from a versioned
 * binary file when built, and keeps one socket connection handler per device endpoint in step with
 * what discovery reports. The constructor checks its inputs, wires cache events, reads discovery
 * state and then the device collections, drops devices whose discovery context is missing or
 * carries no known persistence version, and deletes a file it cannot read. Start must be called
 * after construction: it starts discovery, opens connections for restored devices, attaches
 * telemetry radio decode engines and only then subscribes to collection changes. Connection
 * handlers in m_deviceConnections are shared by every device that reaches the same endpoint, and
 * the two presence maps let DetailsChanged events find their device. Dispose saves first and then
 * tears everything down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Threading;
using DordaVio;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.Ethernet.Offload;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Service;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Discovery;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.FirmwareUpdate;
using EthernetDiscovery = Qualefen.Chp.Communication.Discovery.EthernetDiscovery;


namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// Service for managing connections to Ethernet devices
    /// </summary>
    public partial class EthernetService : IEthernetService, IDisposable, IRadioDecodeEngineCallback, IDecodeEngineCallback
    {
        /// <summary>
        /// Captured on the constructing thread; radio decode engine callbacks queue their
        /// UpdateDevices calls on this dispatcher, so they run there one at a time with other
        /// dispatcher work.
        /// </summary>
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// The constructor reads this file and Save overwrites it, so both must agree on the record
        /// layout.
        /// </summary>
        private readonly string m_persistenceFilePath;
        private readonly TelemetryService m_telemetryService;
        /// <summary>
        /// Each handler serves one device endpoint and may carry several main, ancillary or
        /// auxiliary devices; on a non-detaching removal a handler is disposed once its last device
        /// leaves.
        /// </summary>
        private readonly List<ConnectedSocketHandler> m_deviceConnections = new List<ConnectedSocketHandler>();
        /// <summary>
        /// Reverse link from a discovery context to its device, so context_DetailsChanged can find
        /// the device; entries are added together with the DetailsChanged subscription and removed
        /// together with the unsubscribe.
        /// </summary>
        private readonly Dictionary<IDevicePresenceContext, EthernetDevice> m_presenceMap = new Dictionary<IDevicePresenceContext, EthernetDevice>();
        /// <summary>
        /// Same role as m_presenceMap for auxiliary devices, paired with
        /// auxiliaryContext_DetailsChanged.
        /// </summary>
        private readonly Dictionary<IAuxiliaryDevicePresenceContext, AuxiliaryEthernetDevice> m_auxiliaryPresenceMap = new Dictionary<IAuxiliaryDevicePresenceContext, AuxiliaryEthernetDevice>();
        private DecodeService m_decodeService = new DecodeService();
        /// <summary>
        /// Set at the very end of Dispose(true); deferred dispatcher actions and UpdateDevices
        /// check it so they do nothing after teardown.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Save writes this as the first Int32 of the file, and the load accepts any version up to
        /// it: version 4 stores discovery in the current format, version 3 adds the auxiliary
        /// collection, and version 1 has a trailing endpoint block.
        /// </summary>
        private const int s_persistenceVersion = 4;
        private const string s_deviceCompatibilityFileName = "DeviceCompatibility.xaml";
        private const string s_firmwareComponentsFileName = "FirmwareComponents.xaml";
        private const string s_source = "EthernetService";

        /// <summary>
        /// Constructs a new instance of the <see cref="EthernetService"/> class for the specified persistence file.
        /// </summary>
        /// <param name="persistenceFilePath">The persistence file path</param>
        /// <param name="nameCache">A cache (using hashes) of the known device names (with their variant aliases)</param>
        /// <param name="pcPrivateDataSetCache">A cache of PC private data sets for each device; if the 
        /// <paramref name="pcPrivateDataSetCache"/> is <c>null</c>, a new cache will be created to cache the 
        /// device data sets as they are downloaded. This is required for offloading historic recordings from a 
        /// sniffer device as the crypto information for device data sets is only known by the device itself.</param>
        /// <param name="metadataCache">A cache containing the firmware configuration metadata (device compatibility, firmware components)</param>
        /// <param name="channelDatabase">A channel database to persist processed statistics</param>
        /// <param name="offloadOptions">Offload options to control offload tasks</param>
        /// <param name="connectionOptions">Connection options for controlling connection timeouts</param>
        /// <param name="telemetryService">A telemetry service for decoding radio data delivered from device telemetry connections</param>
        /// <param name="compatibilityCache">The compatibility cache containing the compatibility information for all devices</param>
        /// <param name="componentCache">The component cache containing the device specific firmware update details information for all devices</param>
        public EthernetService(string persistenceFilePath, IDeviceNameCache nameCache, PCPrivateDataSetCache pcPrivateDataSetCache, DordaVio.Toolset.Metadata.MetadataCache metadataCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, IConnectionOptions connectionOptions, TelemetryService telemetryService, IFirmwareCompatibilityCache compatibilityCache, IFirmwareComponentCache componentCache)
            : this(persistenceFilePath, nameCache, pcPrivateDataSetCache, metadataCache, channelDatabase, offloadOptions, connectionOptions, telemetryService, compatibilityCache, componentCache, null, false)
        {
        }

        /// <summary>
        /// Constructs a new instance of the <see cref="EthernetService"/> class for the specified persistence file.
        /// </summary>
        /// <param name="persistenceFilePath">The persistence file path</param>
        /// <param name="nameCache">A cache (using hashes) of the known device names (with their variant aliases)</param>
        /// <param name="pcPrivateDataSetCache">A cache of PC private data sets for each device; if the 
        /// <paramref name="pcPrivateDataSetCache"/> is <c>null</c>, a new cache will be created to cache the 
        /// device data sets as they are downloaded. This is required for offloading historic recordings from a 
        /// sniffer device as the crypto information for device data sets is only known by the device itself.</param>
        /// <param name="metadataCache">A cache containing the firmware configuration metadata (device compatibility, firmware components)</param>
        /// <param name="channelDatabase">A channel database to persist processed statistics</param>
        /// <param name="offloadOptions">Offload options to control offload tasks</param>
        /// <param name="telemetryService">A telemetry service for decoding radio data delivered from device telemetry connections</param>
        /// <param name="compatibilityCache">The compatibility cache containing the compatibility information for all devices</param>
        /// <param name="componentCache">The component cache containing the device specific firmware update details information for all devices</param>
        /// <param name="deviceCategoryCache">A cache of device categories containing all device categories keyed by device metadata names</param>
        /// <param name="connectionOptions">Connection options for controlling connection timeouts</param>
        /// <param name="rebuildCompatibilityCache">True to rebuild compatibility cache</param>
        public EthernetService(string persistenceFilePath, IDeviceNameCache nameCache, PCPrivateDataSetCache pcPrivateDataSetCache, DordaVio.Toolset.Metadata.MetadataCache metadataCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, IConnectionOptions connectionOptions, TelemetryService telemetryService, IFirmwareCompatibilityCache compatibilityCache, IFirmwareComponentCache componentCache, IDeviceCategoryCache deviceCategoryCache, bool rebuildCompatibilityCache)
        {
            // An empty path is rejected with the same exception as a null one, because the path is
            // later used both to open and to create the file.
            if (string.IsNullOrEmpty(persistenceFilePath))
                throw new ArgumentNullException("persistenceFilePath");

            if (nameCache == null)
                throw new ArgumentNullException("nameCache");

            if (pcPrivateDataSetCache == null)
                throw new ArgumentNullException("pcPrivateDataSetCache");

            if (metadataCache == null)
                throw new ArgumentNullException("metadataCache");

            if (channelDatabase == null)
                throw new ArgumentNullException("channelDatabase");

            if (offloadOptions == null)
                throw new ArgumentNullException("offloadOptions");

            if (connectionOptions == null)
                throw new ArgumentException("connectionOptions");

            if (telemetryService == null)
                throw new ArgumentNullException("telemetryService");

            if(compatibilityCache == null)
                throw new ArgumentNullException("compatibilityCache");

            if(componentCache == null)
                throw new ArgumentNullException("componentCache");

            // The properties are assigned before the optional rebuild and the event subscriptions
            // below, which reach the caches through them.
            m_persistenceFilePath = persistenceFilePath;
            this.DeviceNameCache = nameCache;
            this.PCPrivateDataSetCache = pcPrivateDataSetCache;
            this.MetadataCache = metadataCache;
            this.ChannelDatabase = channelDatabase;
            this.OffloadOptions = offloadOptions;
            this.ConnectionOptions = connectionOptions;
            m_telemetryService = telemetryService;
            this.CompatibilityCache = compatibilityCache;
            this.ComponentCache = componentCache;
            // This cache is not null-checked and may be null; UpdateDevicePropertiesMappings tests
            // it before use.
            this.DeviceCategoryCache = deviceCategoryCache;
            
            // When the flag is set, the compatibility data is rebuilt once here; after that,
            // rebuilds come only from the CacheReset and MetadataAdded handlers.
            if(rebuildCompatibilityCache)
            {
                PopulateCompatibleDeviceFromMetadata();
            }

            // Both subscriptions are removed in Dispose before the cache properties are set to
            // null.
            CompatibilityCache.CacheReset += new EventHandler(CompatibilityCache_CacheReset);
            MetadataCache.MetadataAdded += new EventHandler(MetadataCache_MetadataAdded);

            this.BackgroundOutingService = new BackgroundOutingService();
            // Registers the unknown device name as its own alias, with no variant aliases, before
            // any device is deserialized.
            DeviceNameCache.Add(EthernetDevice.UnknownDeviceName, EthernetDevice.UnknownDeviceName, Enumerable.Empty<string>());

            // With no file, loading is skipped and the defaults below create empty discovery and
            // device collections.
            if (File.Exists(persistenceFilePath))
            {
                // This becomes true only when every record was read and the devices were filtered;
                // in every other case, including an IOException or a version that is too new, the
                // file is deleted after a warning.
                bool upgrade = false;
                try
                {
                    using (Stream stream = File.Open(persistenceFilePath, FileMode.Open, FileAccess.Read))
                    using (BinaryReader br = new BinaryReader(stream))
                    {
                        // The version is read through the BinaryReader, and the formatters then
                        // read the same stream, so the layout is one Int32 followed by the objects
                        // in the order Save writes them.
                        int version = br.ReadInt32();
                        // A version above s_persistenceVersion is skipped entirely, so upgrade
                        // stays false and the file is reset.
                        if (version <= s_persistenceVersion)
                        {
                            // Hands this service to the deserialized objects through
                            // StreamingContext.Context so they can be rebuilt against it.
                            var deserializationContext =
                                new EthernetServiceDeserializationContext(this);
                            var context =
                                new StreamingContext(StreamingContextStates.Persistence, deserializationContext);

                            IFormatter formatter = new BinaryFormatter(null, context);
                            bool loadSuccessful = false;
                            try
                            {   
                                // From version 4 on, discovery is read by its own formatter, whose
                                // context carries the compatibility cache and the subnet discovery
                                // option.
                                if(version > 3)
                                {
                                    var discContext = new EthernetDiscoveryDeserializationContext(compatibilityCache, DiscoveryOptions.UseSubnetDiscovery);

                                    var duContext = new StreamingContext(StreamingContextStates.Persistence, discContext);
                                    IFormatter duFormatter = new BinaryFormatter(null, duContext);
                                    Discovery = (EthernetDiscovery)duFormatter.Deserialize(stream);
                                }
                                else
                                {
                                    // For versions 1 to 3, the older discovery type is read and
                                    // only its device and auxiliary contexts are copied into a
                                    // freshly built discovery object.
                                    var discovery =
                                        (DordaVio.Toolset.Ethernet.Discovery.EthernetDiscovery)formatter.Deserialize(stream);

                                    var newDiscovery = new EthernetDiscovery(compatibilityCache, DiscoveryOptions.UseSubnetDiscovery);
                                    newDiscovery.AddLegacyDeviceContexts(discovery.GetDeviceContexts());
                                    newDiscovery.AddLegacyAuxiliaryDeviceContexts(discovery.GetAuxiliaryDeviceContexts());
                                    Discovery = newDiscovery;
                                }

                                // The device collection follows discovery in the stream and uses
                                // the service-level context built above.
                                Devices = (EthernetDeviceCollection)formatter.Deserialize(stream);
                                // The auxiliary collection exists only from version 3; for older
                                // files it stays null and an empty collection is created after
                                // loading.
                                if (version > 2)
                                {
                                    AuxiliaryDevices = (AuxiliaryEthernetDeviceCollection)formatter.Deserialize(stream);
                                }
                                // Reached only when every read above succeeded; an exception
                                // partway through leaves this false and leads to the reset branch.
                                loadSuccessful = true;
                            }
                            catch (SerializationException)
                            {
                                // we've tried to load data from a persistence file created
                                // by a different version of the system, simply swallow the  
                                // exception and let the system recreate a new persistence file
                            }
                            catch (TargetInvocationException tie)
                            {
                                // when we support different persistence versions in this file
                                // it is likely we'll get SerializationException instances nested
                                // into TargetInvocationException instances (since the formatter
                                // instantiates EthernetDiscovery and EthernetDevice objects.
                                // Swallow the exception only if it is a nested SerializationException,
                                // otherwise re-throw
                                if (!(tie.InnerException is SerializationException))
                                    throw;
                            }

                            // Filtering and trailing-data handling run only on a full load,
                            // because they walk Devices and query Discovery.
                            if (loadSuccessful)
                            {
                                // we used to persist the IPEndPoint and local IPAddress objects
                                // associated with a device, but this has been removed in version 2,
                                // so we need to skip through the remaining data.
                                if (version == 1)
                                {
                                    // The version 1 trailer is a count followed by that many
                                    // endpoint and address pairs, which are read only to move past
                                    // them.
                                    int remaining = br.ReadInt32();
                                    for (int i = 0; i < remaining; i++)
                                    {
                                        br.ReadIPEndPoint();
                                        br.ReadIPAddress();
                                    }
                                }

                                // the devices collection has been deserialized. A subset of the devices in this collection
                                // need to be removed since they represent offload tasks in an inconsistent state (i.e. they
                                // were resuming but haven't finished).
                                var offload = new List<DeviceKey>();
                                // Keys of devices that survive filtering; they are later passed to
                                // Discovery.CleanUp as the devices to keep.
                                var devicesOnNetwork = new List<DeviceKey>();
                                foreach (var device in Devices)
                                {
                                    // get the DeviceKey for the key
                                    DeviceKey deviceKey = device.Key;

                                    // the device collection isn't aware of the discovered devices from the
                                    // network service, so only remove devices if we know it isn't in the
                                    // discovered collection.
                                    // Note: we have to make this assertion using the Configuration and not 
                                    // SerialNumber as the current serial number for offload tasks 
                                    // is the chosen serial number for decoding (which may have changed since 
                                    // we were last connected to the device)
                                    IDevicePresenceContext deviceContext = 
                                        Discovery.GetContext(deviceKey.ToDeviceInfo());
                                    // A device is kept only when discovery has a context whose
                                    // Details exist and report a known persistence version; for
                                    // example, a device whose context is missing is disposed and
                                    // queued for removal.
                                    if (deviceContext != null)
                                    {
                                        // we shouldn't have any versions of the service without this data
                                        // but we can't trust it since a power cut/PC failure may have destroyed
                                        // the persistence file and recreated it with the loaded data.
                                        if (deviceContext.Details == null || !deviceContext.Details.HasKnownPersistenceVersion)
                                        {
                                            device.Dispose();
                                            offload.Add(device.Key);
                                        }
                                        else
                                        {
                                            devicesOnNetwork.Add(deviceKey);
                                        }
                                    }
                                    else
                                    {
                                        device.Dispose();
                                        offload.Add(device.Key);
                                    }
                                }

                                // Removal happens after the loop because removing from Devices
                                // while enumerating it would change the collection
                                // mid-enumeration.
                                foreach (var key in offload)
                                {
                                    Devices.Remove(key);
                                }

                                // Discovery receives the device infos of only the kept devices.
                                Discovery.CleanUp(
                                    devicesOnNetwork.Select(key => key.ToDeviceInfo()).ToList());

                                upgrade = true;
                            }
                            else
                            {
                                // we couldn't load the data, so reset to null for now.
                                // we can create a new collection when we've finished the 
                                // deserialization loop.
                                if (Discovery != null)
                                {
                                    // Any partly loaded discovery object is disposed so that the
                                    // default below builds a fresh one.
                                    Discovery.Dispose();
                                    Discovery = null;
                                }
                                // AuxiliaryDevices needs no reset here: it is the last record
                                // read, so if it was assigned, the load succeeded.
                                if (Devices != null)
                                {
                                    Devices.CleanUp();
                                    Devices = null;
                                }
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }

                // This branch also covers a swallowed IOException, a version that is too new and a
                // failed deserialization.
                if (!upgrade)
                {
                    Log.Add(Severity.Warning, s_source, "EthernetService persistence file format not understood. Resetting file.");
                    // With the file deleted, the next Save writes a fresh file in the current
                    // format.
                    m_persistenceFilePath.TryDelete();
                }
            }

            // Anything not restored from the file is created empty here, so the three properties
            // are never null once the constructor returns.
            if (Discovery == null)
            {
                Discovery = new EthernetDiscovery(this.CompatibilityCache, DiscoveryOptions.UseSubnetDiscovery);
            }

            if (Devices == null)
            {
                Devices = new EthernetDeviceCollection(this);
            }

            if (AuxiliaryDevices == null)
            {
                // The auxiliary collection is built from Discovery, so Discovery must already be
                // assigned at this point.
                this.AuxiliaryDevices = new AuxiliaryEthernetDeviceCollection(this.Discovery, this.DeviceCategoryCache);
            }
            
            // Without subnet discovery, this handler moves newly discovered devices whose address
            // was requested through AddDevice into the device collections; Dispose removes it
            // under the same condition.
            if (!DiscoveryOptions.UseSubnetDiscovery)
            {
                ((System.Collections.Specialized.INotifyCollectionChanged)this.Discovery.DevicesOnNetwork).CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Discovery_DevicesOnNetwork_CollectionChanged);
            }
        }

        /// <summary>
        /// A reset of the compatibility cache triggers a repopulation from metadata.
        /// </summary>
        void CompatibilityCache_CacheReset(object sender, EventArgs e)
        {
            PopulateCompatibleDeviceFromMetadata();
        }

        void MetadataCache_MetadataAdded(object sender, EventArgs e)
        {
            // New metadata refreshes the component cache first and then the compatibility data.
            PopulateComponentCacheFromMetadata();
            PopulateCompatibleDeviceFromMetadata();
        }

        /// <summary>
        /// The dictionary acts as a set: several cached keys that share one latest key collapse
        /// into a single entry, so three cached versions of the same metadata yield one key.
        /// </summary>
        private IEnumerable<MetadataKey> GetLatestMetdataKeys()
        {
            // Setup a temporary dictionary to get pick out the latest version for each metadata key
            Dictionary<MetadataKey, bool> temp = new Dictionary<MetadataKey, bool>();
            foreach (MetadataKey metadataKey in MetadataCache.GetCachedMetadataKeys())
            {
                MetadataKey latestKey = MetadataCache.GetLatestMetadataKey(metadataKey);
                temp[latestKey] = true;
            }
            return temp.Keys;
        }

        /// <summary>
        /// Starts the Ethernet service
        /// </summary>
        public void Start()
        {
            // Order matters: discovery starts, connections are opened for restored devices,
            // engines are attached, and only then are collection events subscribed.
            this.Discovery.Start();

            // Start must run only once, because AddDeviceConnections adds contexts to the presence
            // maps with Dictionary.Add, which throws on a duplicate key.
            AddDeviceConnections(Devices);
            AddAuxiliaryDeviceConnections(AuxiliaryDevices.Cast<AuxiliaryEthernetDevice>());

            // Devices that UpdateDevices adds during this hookup are not seen by
            // Devices_CollectionChanged, since that subscription comes later; the final
            // UpdateDevicePropertiesMappings covers the whole collection, including them.
            HookupTelemetryRadioDecodeEngines(m_telemetryService.DecodeEngines.OfType<RadioDecodeEngine>());

            this.Devices.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Devices_CollectionChanged);
            this.AuxiliaryDevices.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(AuxiliaryDevices_CollectionChanged);
            m_telemetryService.DecodeEngines.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(DecodeEngines_CollectionChanged);
            m_telemetryService.DevicePropertiesMappingsChanged += new EventHandler(m_telemetryService_DevicePropertiesMappingsChanged);

            // Pushes property mappings for every current device, whether restored or added by
            // telemetry, to the telemetry service.
            UpdateDevicePropertiesMappings(Devices);
        }

        #region IDisposable Members

        /// <summary>
        /// Finalize the object
        /// </summary>
        ~EthernetService()
        {
            // The finalizer path does nothing, because Dispose(false) acts only when disposing is
            // true.
            Dispose(false);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="EthernetService"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The managed teardown has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Set right after the final Save in Dispose, so that any Save triggered during teardown
        /// returns without writing.
        /// </summary>
        private bool m_isDiposing;

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="EthernetService"/> and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Save runs first, while Discovery and both collections are still intact; after
                // that, the flag blocks further writes.
                Save();
                m_isDiposing = true;

                if (m_decodeService != null)
                {
                    m_decodeService.Dispose();
                    m_decodeService = null;
                }

                // The devices are cleaned up before their CollectionChanged handlers are removed.
                Devices.CleanUp();
                Devices.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Devices_CollectionChanged);
                AuxiliaryDevices.CleanUp();
                AuxiliaryDevices.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(AuxiliaryDevices_CollectionChanged);

                if (this.Discovery != null)
                {
                    // The same condition as in the constructor decides whether the handler was
                    // attached, so only an attached handler is removed.
                    if (!DiscoveryOptions.UseSubnetDiscovery)
                    {
                        ((System.Collections.Specialized.INotifyCollectionChanged)this.Discovery.DevicesOnNetwork).CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Discovery_DevicesOnNetwork_CollectionChanged);
                    }
                    this.Discovery.Dispose();
                    this.Discovery = null;
                }

                if (this.MetadataCache != null)
                {
                    this.MetadataCache.MetadataAdded -= new EventHandler(MetadataCache_MetadataAdded);
                    // The cache properties are set to null only after their events are
                    // unsubscribed.
                    this.MetadataCache = null;
                }

                if (this.CompatibilityCache != null)
                {
                    this.CompatibilityCache.CacheReset -= new EventHandler(CompatibilityCache_CacheReset);
                    this.CompatibilityCache = null;
                }

                // Dispose ethernet connections
                foreach (ConnectedSocketHandler handler in m_deviceConnections)
                {
                    // Every handler is disposed, including shared ones, since no device needs a
                    // connection anymore.
                    handler.Dispose();
                }
                m_deviceConnections.Clear();

                // Dispose Telemetry Decode Engines
                m_telemetryService.DecodeEngines.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(DecodeEngines_CollectionChanged);
                // Detaches each radio engine from the device that holds it and unsubscribes this
                // service from the engine.
                UnhookTelemetryRadioDecodeEngines(m_telemetryService.DecodeEngines.OfType<RadioDecodeEngine>());
                m_telemetryService.DevicePropertiesMappingsChanged -= new EventHandler(m_telemetryService_DevicePropertiesMappingsChanged);

                if (this.BackgroundOutingService != null)
                {
                    this.BackgroundOutingService.Dispose();
                    this.BackgroundOutingService = null;
                }

                // Set last, so deferred actions queued before or during Dispose see it and skip
                // their work.
                m_isDisposed = true;
            }
        }
        #endregion IDisposable Members

        #region IEthernetService Members

        /// <summary>
        /// Gets the collection of <see cref="EthernetDevice"/> objects for the service
        /// </summary>
        public EthernetDeviceCollection Devices
        {
            // Assigned only in the constructor, either from the file or as a new empty collection.
            get;
            private set;
        }

        /// <summary>
        /// The auxiliary device collection; it is assigned only in the constructor and cleaned up
        /// in Dispose.
        /// </summary>
        public AuxiliaryEthernetDeviceCollection AuxiliaryDevices
        {
            get;
            private set;
        }

        /// <summary>
        /// The discovery object; Dispose disposes it and sets it to null.
        /// </summary>
        public EthernetDiscovery Discovery
        {
            get;
            private set;
        }

        internal IDeviceNameCache DeviceNameCache
        {
            get;
            private set;
        }

        internal PCPrivateDataSetCache PCPrivateDataSetCache
        {
            get;
            private set;
        }

        internal MetadataCache MetadataCache
        {
            get;
            private set;
        }

        internal IChannelDatabase ChannelDatabase
        {
            get;
            private set;
        }

        internal OffloadOptions OffloadOptions
        {
            get;
            private set;
        }

        /// <summary>
        /// Get-only, so it can be assigned only in the constructor.
        /// </summary>
        internal IConnectionOptions ConnectionOptions
        {
            get;
        }

        internal DecodeService DecodeService
        {
            // Returns null after Dispose has released the decode service.
            get { return m_decodeService; }
        }

        internal TelemetryService TelemetryService
        {
            get { return m_telemetryService; }
        }

        internal IFirmwareCompatibilityCache CompatibilityCache
        {
            get;
            private set;
        }

        internal IFirmwareComponentCache ComponentCache
        {
            get;
            private set;
        }

        internal IDeviceCategoryCache DeviceCategoryCache
        {
            get;
            private set;
        }

        #endregion IEthernetService Members

        /// <summary>
        /// Writes the persist data for the service to file
        /// </summary>
        internal void Save()
        {
            // Saves are ignored once disposal has begun, so teardown cannot write out collections
            // that are being cleaned up.
            if (m_isDiposing)
            {
                return;
            }
            
            // Writing needs no extra context object; only the reading side needs the
            // deserialization contexts.
            IFormatter formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.Persistence));

            // File.Create truncates any existing file, and the write order of version, discovery,
            // devices and auxiliary devices must match the read order in the constructor.
            using (Stream stream = File.Create(m_persistenceFilePath))
            using (BinaryWriter bw = new BinaryWriter(stream))
            {
                // Files are always written at the current version, so an older file becomes a
                // version 4 file after its first Save.
                bw.Write(s_persistenceVersion);
                formatter.Serialize(stream, Discovery);
                formatter.Serialize(stream, Devices);
                formatter.Serialize(stream, AuxiliaryDevices);
            }
        }

        /// <summary>
        /// Resolves the specified IP address as an ECU device and adds a 
        /// device connection for that address if one could not be found.
        /// </summary>
        /// <param name="address">The IP Address of the device to be resolved</param>
        /// <exception cref="ArgumentNullException"><paramref name="address"/> is <c>null</c></exception>
        public void AddDevice(IPAddress address)
        {
            // Only usable IPv4 unicast addresses are accepted: null, non-IPv4 addresses,
            // IPAddress.None, IPAddress.Any and IPAddress.Broadcast are rejected before any
            // lookup.
            if (address == null)
                throw new ArgumentNullException("address");
            else if (address.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("IP address must be an IPv4 address", "address");
            else if (address.Equals(IPAddress.None) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.Broadcast))
                throw new ArgumentException("IP address must be a valid IPv4 address", "address");

            bool found = false;
            IEnumerable<IDevice> devices = Devices;
            IEnumerable<IAuxiliaryDevice> auxDevices = AuxiliaryDevices;
            // Each discovered device not already in either collection is checked against the
            // requested address using the address discovery holds for it.
            foreach (var key in Discovery.DevicesOnNetwork.Select(info => info.ToDeviceKey()))
            {
                // check we haven't already added this device
                if (!devices.Any(dev => key.Equals(dev.Key)) && !auxDevices.Any(aux => key.Equals(aux.Key)))
                {
                    // check the IP address matches
                    IPAddress deviceAddress = Discovery.GetIPAddress(key);
                    if (address.Equals(deviceAddress))
                    {
                        found = true;

                        // A key is either a DeviceKey or an AuxiliaryDeviceKey; a key of any other
                        // type is matched but added nowhere.
                        DeviceKey devKey = key as DeviceKey;
                        if (devKey != null)
                        {
                            Devices.Add(devKey);
                        }
                        else
                        {
                            AuxiliaryDeviceKey aux = key as AuxiliaryDeviceKey;
                            if (aux != null)
                                AuxiliaryDevices.Add(aux);
                        }

                        // remove the address from the additional addresses 
                        // collection since it moves to the device collection.
                        this.Discovery.RemoveRemoteAddress(address);
                    }
                }
            }

            // if we didn't find the device on the network, then add the address
            // to a collection for querying
            if (!found)
            {
                // An address not yet discovered is handed to discovery to query; with subnet
                // discovery off, Discovery_DevicesOnNetwork_CollectionChanged adds the device once
                // it appears.
                this.Discovery.AddRemoteAddress(address);
            }
        }

        /// <summary>
        /// Cancels the specified IP address as an ECU device so that it
        /// is removed from the list of addresses to query
        /// </summary>
        /// <param name="address">The IP Address of the device to be resolved</param>
        /// <exception cref="ArgumentNullException"><paramref name="address"/> is <c>null</c></exception>
        public void CancelAddDevice(System.Net.IPAddress address)
        {
            if (address == null)
                throw new ArgumentNullException("address");

            // Only the pending query is withdrawn; devices already added for this address stay in
            // place.
            this.Discovery.RemoveRemoteAddress(address);
        }

        /// <summary>
        /// Handles the DevicesOnNetwork.CollectionChanged event of the EthernetDiscovery object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void Discovery_DevicesOnNetwork_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only additions matter, because the handler matches new discoveries against pending
            // addresses.
            if (e.NewItems == null)
                return;

            // we just need to check to see whether any new devices have been discovered that
            // are remached against an IP address we've already defined as an additional address
            // to query.
            foreach (var key in e.NewItems.Cast<IDeviceInfo>().Select(info => info.ToDeviceKey()))
            {
                IPAddress address = Discovery.GetIPAddress(key);
                // Discovered devices whose address was never requested through AddDevice are left
                // alone.
                if (Discovery.AdditionalRemoteAddresses.Contains(address))
                {
                    DeviceKey deviceKey = key as DeviceKey;
                    if (deviceKey != null)
                    {
                        // Dump devices currently in collection for diagnostics
                        Log.Add(Severity.Verbose, s_source, "Discovered Devices Changed");
                        // Logs the current device list before a possible addition.
                        Devices.DumpDevices();

                        // The duplicate check keeps a device already in the collection from being
                        // added twice, which would raise a second CollectionChanged.
                        if (!Devices.Cast<IDevice>().Any(dev => deviceKey.Equals(dev.Key)))
                        {
                            Devices.Add(deviceKey);

                            // remove the address from the additional addresses 
                            // collection since it moves to the device collection.
                            this.Discovery.RemoveRemoteAddress(address);
                        }
                    }
                    else
                    {
                        AuxiliaryDeviceKey auxKey = key as AuxiliaryDeviceKey;
                        if ((auxKey != null) && !AuxiliaryDevices.Any(dev => auxKey.Equals(dev.Key)))
                        {
                            AuxiliaryDevices.Add(auxKey);
                            this.Discovery.RemoveRemoteAddress(address);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds device connections to the specified devices
        /// </summary>
        /// <param name="devices">The collection of devices</param>
        private void AddDeviceConnections(IEnumerable<EthernetDevice> devices)
        {
            // Only devices with IsDiscoveryDevice set get a presence-map entry and socket
            // connections; other devices pass through untouched.
            foreach (var device in devices)
            {
                if (device.IsDiscoveryDevice)
                {
                    DeviceInfo key = device.Key.ToDeviceInfo();
                    // The context and its Details are used without a null check, so a discovery
                    // device is expected to have a context.
                    IDevicePresenceContext context = Discovery.GetContext(key);
                    DevicePresenceDetails deviceDetails = context.Details;

                    // map the context to the device in case either changes
                    m_presenceMap.Add(context, device);
                    context.DetailsChanged += new EventHandler(context_DetailsChanged);

                    // Can be only one connection per IP/section in case of devices with the same phisical connection e.g. Jet-Vario on the back of Sparx
                    bool hasConnection = false;
                    // A device whose endpoint already has a handler joins that handler instead of
                    // opening a second socket.
                    foreach (var connection in m_deviceConnections)
                    {
                        if (deviceDetails.ConnectivityEndPoint.Equals(connection.DeviceEndPoint))
                        {
                            connection.Add(device);
                            hasConnection = true;
                            break;
                        }
                    }

                    if (!hasConnection)
                    {
                        // Create a new connection handler and initialize it
                        // with the local IP address
                        IPAddress localIPAddress = deviceDetails.LocalIPAddress;
                        // When LocalIPAddress equals IPAddress.None, no main handler is created,
                        // but ancillary connections are still attempted below.
                        if (!localIPAddress.Equals(IPAddress.None))
                        {
                            // The handler is registered and given its device before Initialize,
                            // which receives the local address to use.
                            ConnectedSocketHandler connection =
                                new ConnectedSocketHandler(deviceDetails.ConnectivityEndPoint, ConnectionType.Main, this.CompatibilityCache, null, device.IsLittleEndian, false, false, Settings.Default.UseDebugConnectionTimeout);
                            m_deviceConnections.Add(connection);

                            connection.Add(device);
                            connection.Initialize(localIPAddress);
                        }
                    }

                    // Ancillary connections are added whether the main connection was reused,
                    // created or skipped.
                    AddAncillaryDeviceConnections(device, context);
                }
            }
        }

        /// <summary>
        /// Adds anccillary device connections to the specified device connection
        /// </summary>
        /// <param name="device">The <see cref="EthernetDevice"/> instance</param>
        /// <param name="context">The <see cref="IDevicePresenceContext"/> instance for the device</param>
        private void AddAncillaryDeviceConnections(EthernetDevice device, IDevicePresenceContext context)
        {
            // Each ancillary endpoint either reuses an existing handler or, for non-auxiliary
            // entries, gets a new one.
            foreach (var ancillary in context.AncillaryDevices)
            {
                bool hasConnection = false;
                foreach (var connection in m_deviceConnections)
                {
                    if (ancillary.ConnectivityEndPoint.Equals(connection.DeviceEndPoint))
                    {
                        connection.Add(device);
                        hasConnection = true;
                        break;
                    }
                }

                // for now, don't connect to auxiliary devices through addresses
                // connected to the main device. Obviously, this isn't the definition
                // but it works for now and I'm just going to leave the system in a stable
                // state.
                if (!hasConnection && !ancillary.IsAuxiliary)
                {
                    // Create a new connection handler and initialize it
                    // with the local IP address
                    IPAddress localIPAddress = ancillary.LocalIPAddress;
                    // As with main connections, an ancillary entry whose local address equals
                    // IPAddress.None gets no handler.
                    if (!localIPAddress.Equals(IPAddress.None))
                    {
                        // An ancillary entry that is not marked for device connection opens its
                        // handler in software-update mode.
                        bool isSoftwareUpdateDevice = !ancillary.ConnectToDevice;
                        ConnectedSocketHandler connection =
                            new ConnectedSocketHandler(ancillary.ConnectivityEndPoint, ConnectionType.Ancillary, this.CompatibilityCache, ancillary.Name, ancillary.IsLittleEndian, isSoftwareUpdateDevice, ancillary.IsEcu, Settings.Default.UseDebugConnectionTimeout);
                        m_deviceConnections.Add(connection);

                        connection.Add(device);
                        connection.Initialize(localIPAddress);                        
                    }
                }
            }
        }

        /// <summary>
        /// Removes device connections from the specified device
        /// </summary>
        /// <param name="devices">The collection of devices</param>
        /// <param name="detach">true to detach the device, false otherwise</param>
        private void RemoveDeviceConnections(IEnumerable<EthernetDevice> devices, bool detach)
        {
            // Supplies the main-device presence map and the matching DetailsChanged unhook to the
            // shared removal routine.
            RemoveDeviceConnections(devices, m_presenceMap, 
                context => { context.DetailsChanged -= new EventHandler(context_DetailsChanged); },
                (deviceConnection, device) => { deviceConnection.Remove(device, detach); },
                detach);
        }

        /// <summary>
        /// Shared removal for main and auxiliary devices: it detaches each device from every
        /// handler, unhooks and unmaps its context, and disposes handlers left empty only when
        /// detach is false.
        /// </summary>
        private void RemoveDeviceConnections<TDevice, TContext>(IEnumerable<TDevice> devices, Dictionary<TContext, TDevice> presenceMap, Action<TContext> unhookChangedEvent, Action<ConnectedSocketHandler, TDevice> removeDevice, bool detach) where TContext : class
        {
            List<ConnectedSocketHandler> handlers = new List<ConnectedSocketHandler>();
            // A snapshot is iterated, and the Contains check skips any handler that has left the
            // live list in the meantime.
            List<ConnectedSocketHandler> connections = this.m_deviceConnections.ToList();
            foreach (var device in devices)
            {
                // look for this device in any connection handler lists
                foreach (var deviceConnection in connections)
                {
                    if (m_deviceConnections.Contains(deviceConnection))
                    {
                        removeDevice(deviceConnection, device);
                        // if the detach flag is set, don't dispose of the connection handler.
                        // This means that we've been asked to serialize a devices connection
                        // elsewhere, and we want to avoid any unnecessary socket connections.
                        // For normal processing (delete device/remove) we want to dispose of a handler
                        // if it doesn't have any mapping devices.
                        if (!detach && deviceConnection.HasNoDevices)
                        {
                            // Empty handlers are collected and disposed after the loop, so the
                            // list is not changed while devices are still being removed.
                            handlers.Add(deviceConnection);
                        }
                    }
                }

                // unhook from any context changed events
                TContext context = null;
                // The map is keyed by context, so finding a device's context needs a linear scan;
                // the cast to object forces a reference comparison for the generic device type.
                foreach (var pair in presenceMap)
                {
                    if ((object)pair.Value == (object)device)
                    {
                        context = pair.Key;
                        break;
                    }
                }

                // A device with no map entry, such as a non-discovery device, has nothing to
                // unhook.
                if (context != null)
                {
                    unhookChangedEvent(context);
                    presenceMap.Remove(context);
                }
            }

            // Clean up connections to any device no longer available
            foreach (var deviceConnection in handlers)
            {
                // The handler is disposed and dropped from the live list together.
                deviceConnection.Dispose();
                m_deviceConnections.Remove(deviceConnection);
            }
        }

        /// <summary>
        /// Handles the CollectionChanged event of the EthernetDevice object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void Devices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Removals are handled before additions, so a replace event frees the old connections
            // before new ones are made.
            if (e.OldItems != null)
            {
                RemoveDeviceConnections(e.OldItems.Cast<EthernetDevice>(), false);
            }

            if (e.NewItems != null)
            {
                IEnumerable<EthernetDevice> devices = e.NewItems.Cast<EthernetDevice>();
                AddDeviceConnections(devices);
                // Only the added devices are sent to the telemetry service as new property
                // mappings.
                UpdateDevicePropertiesMappings(devices);
            }

            // Check if TXSniffer Telemetry Device should be added
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // if the toolset has been disposed since we started this action, do nothing
                    if (m_isDisposed)
                        return;

                    foreach (RadioDecodeEngine engine in m_telemetryService.DecodeEngines.OfType<RadioDecodeEngine>())
                    {
                        UpdateDevices(engine);
                    }
                }));
        }

        /// <summary>
        /// Adds device connections to the specified auxiliary devices
        /// </summary>
        /// <param name="devices">The collection of auxiliary devices</param>
        private void AddAuxiliaryDeviceConnections(IEnumerable<AuxiliaryEthernetDevice> devices)
        {
            // Unlike main devices, auxiliary devices are not filtered by IsDiscoveryDevice, so
            // each one needs a discovery context.
            foreach (var device in devices)
            {
                var context = Discovery.GetContext(device.Key.ToDeviceInfo());
                AncillaryDevicePresenceDetails deviceDetails = context.Details;

                // map the context to the device in case either changes
                m_auxiliaryPresenceMap.Add(context, device);
                context.DetailsChanged += new EventHandler(auxiliaryContext_DetailsChanged);

                // Create a new connection handler and initialize it
                bool hasConnection = false;
                foreach (var connection in m_deviceConnections)
                {
                    if (deviceDetails.ConnectivityEndPoint.Equals(connection.DeviceEndPoint))
                    {
                        connection.Add(device);
                        // A reused auxiliary handler also carries the main devices that list this
                        // auxiliary device among their ancillary devices.
                        AddAnyAssociatedDevicesToAuxiliaryConnection(context, connection);
                        hasConnection = true;
                        break;
                    }
                }

                if (!hasConnection)
                {
                    // with the local IP address
                    IPAddress localIPAddress = deviceDetails.LocalIPAddress;
                    // An auxiliary device whose local address equals IPAddress.None gets no
                    // connection.
                    if (!localIPAddress.Equals(IPAddress.None))
                    {
                        ConnectedSocketHandler connection =
                            new ConnectedSocketHandler(deviceDetails.ConnectivityEndPoint, ConnectionType.Auxiliary, this.CompatibilityCache, null, device.IsLittleEndian, false, false, Settings.Default.UseDebugConnectionTimeout);
                        m_deviceConnections.Add(connection);

                        connection.Add(device);
                        connection.Initialize(localIPAddress);
                        AddAnyAssociatedDevicesToAuxiliaryConnection(context, connection);
                    }
                }
            }
        }

        private void AddAnyAssociatedDevicesToAuxiliaryConnection(IAuxiliaryDevicePresenceContext context, ConnectedSocketHandler deviceConnection)
        {
            // A main device matches when its context's ancillary list contains this auxiliary
            // context's Details, compared with AncillaryDevicePresenceDetailsEqualityComparer
            // rather than by reference.
            foreach (EthernetDevice device in m_presenceMap.Where(pres => pres.Key.AncillaryDevices.Contains(context.Details, AncillaryDevicePresenceDetailsEqualityComparer.Instance)).Select(pres => pres.Value))
            {
                deviceConnection.Add(device);
            }
        }

        /// <summary>
        /// Removes device connections from the specified auxiliary device
        /// </summary>
        /// <param name="devices">The collection of auxiliary devices</param>
        /// <param name="detach">true to detach the device, false otherwise</param>
        private void RemoveAuxiliaryDeviceConnections(IEnumerable<AuxiliaryEthernetDevice> devices, bool detach)
        {
            RemoveDeviceConnections(devices, m_auxiliaryPresenceMap,
                context => { context.DetailsChanged -= new EventHandler(auxiliaryContext_DetailsChanged); },
                (deviceConnection, device) => { deviceConnection.Remove(device, detach); },
                detach);
        }

        /// <summary>
        /// Handles the CollectionChanged event of the AuxiliaryDevices object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void AuxiliaryDevices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                RemoveAuxiliaryDeviceConnections(e.OldItems.Cast<AuxiliaryEthernetDevice>(), false);
            }

            if (e.NewItems != null)
            {
                IEnumerable<AuxiliaryEthernetDevice> devices = e.NewItems.Cast<AuxiliaryEthernetDevice>();
                AddAuxiliaryDeviceConnections(devices);
            }
        }

        /// <summary>
        /// Builds one mapping per device as a deferred query, which is evaluated when the telemetry
        /// service enumerates it.
        /// </summary>
        internal void UpdateDevicePropertiesMappings(IEnumerable<EthernetDevice> devices)
        {
            // get the IDs for all the supplied devices
            var deviceIdMappings = from device in devices
                                   select new DevicePropertiesMapping
                                   {
                                       // Category fallback order is the device's own category,
                                       // then the cache default for the key's metadata name, then
                                       // an empty string; for example, an empty category with a
                                       // key and a cache present uses ObtainDefaultDeviceCategory.
                                       DeviceType = device.DeviceName,
                                       SerialNumber = device.SerialNumber,
                                       DeviceId = device.Id,
                                       Name = device.OffloadProperties.Name,
                                       DeviceCategory = !String.IsNullOrEmpty(device.OffloadProperties.DeviceCategory)
                                                                    ? device.OffloadProperties.DeviceCategory :
                                                                        (device.Key != null && DeviceCategoryCache != null ?
                                                                            DeviceCategoryCache.ObtainDefaultDeviceCategory(device.Key.MetadataName) : string.Empty),
                                       ShortComment = device.OffloadProperties.ShortComment,
                                       LongComment = device.OffloadProperties.LongComment,
                                       UserComment = device.OffloadProperties.UserComment,
                                       LastUpdateTime = device.PropertiesTimestamp,
                                   };

            m_telemetryService.UpdateDevicePropertiesMappings(deviceIdMappings);
        }

        internal DevicePropertiesMapping GetDevicePropertiesMapping(string deviceName, int serialNumber)
        {
            // Returns the first mapping with this device type and serial number, or null when none
            // matches.
            return m_telemetryService.DevicePropertiesMappings.FirstOrDefault(idMapping => idMapping.DeviceType == deviceName && idMapping.SerialNumber == serialNumber);
        }

        void m_telemetryService_DevicePropertiesMappingsChanged(object sender, EventArgs e)
        {
            // go through all the devices in the telemetry device id mapping collection and update the devices
            // associated with those found in the ethernet service.
            var mappings = m_telemetryService.DevicePropertiesMappings;
            IEnumerable<EthernetDevice> devices = Devices;
            foreach (var mapping in mappings)
            {
                var device = devices.FirstOrDefault(x => x.DeviceName == mapping.DeviceType && x.SerialNumber == mapping.SerialNumber);
                if (device != null)
                {
                    // Only the first matching device is updated for each mapping.
                    device.UpdateProperties(mapping.DeviceId, mapping.Name, mapping.DeviceCategory, mapping.ShortComment, mapping.LongComment, mapping.UserComment, mapping.LastUpdateTime);
                }
            }
        }

        /// <summary>
        /// Handles the DetailsChanged event of the IDevicePresenceContext object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void context_DetailsChanged(object sender, EventArgs e)
        {
            // The sender must be an IDevicePresenceContext, since this handler is attached only to
            // such contexts.
            var context = (IDevicePresenceContext)sender;
            EthernetDevice device;
            // Contexts no longer in the map, such as those of removed devices, are ignored.
            if (m_presenceMap.TryGetValue(context, out device))
            {
                // The first handler that carries the device decides the outcome: a different
                // endpoint means a full reconnect, and the same endpoint means only ancillary
                // connections are added.
                foreach (var deviceConnection in m_deviceConnections)
                {
                    if (deviceConnection.ContainsDevice(device))
                    {
                        if (!context.Details.ConnectivityEndPoint.Equals(deviceConnection.DeviceEndPoint))
                        {
                            // the connection has changed (but a device with the 
                            // key still exists)
                            List<EthernetDevice> tempList =
                                new List<EthernetDevice>();
                            tempList.Add(device);

                            // Detaching keeps the old handler even if it is now empty, and it
                            // unmaps and unhooks the context, so the re-add below can map it again
                            // without a duplicate key.
                            RemoveDeviceConnections(tempList, true);
                            AddDeviceConnections(tempList);
                        }
                        else
                        {
                            // if the connection hasn't changed, but the device state has, the we just
                            // need to add any new ancillary devices to the existing connection.
                            AddAncillaryDeviceConnections(device, context);
                        }

                        // The loop must stop here, because AddDeviceConnections may have appended
                        // to m_deviceConnections, which is being enumerated.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the DetailsChanged event of the IAuxiliaryDevicePresenceContext object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void auxiliaryContext_DetailsChanged(object sender, EventArgs e)
        {
            // The sender must be an IAuxiliaryDevicePresenceContext, the only context type this
            // handler is attached to.
            var context = (IAuxiliaryDevicePresenceContext)sender;
            AuxiliaryEthernetDevice device;
            if (m_auxiliaryPresenceMap.TryGetValue(context, out device))
            {
                // since we can only have one auxiliary device, we can just dispose of
                // the device connections and add the device back to a new handler
                // with the connection details changed
                List<AuxiliaryEthernetDevice> tempList =
                    new List<AuxiliaryEthernetDevice>();
                tempList.Add(device);

                // Any details change rebuilds the auxiliary connection, detaching without
                // disposing so the old handler stays in the list.
                RemoveAuxiliaryDeviceConnections(tempList, true);
                AddAuxiliaryDeviceConnections(tempList);
            }
        }

        /// <summary>
        /// Adds telemetry radio decode engine hooks
        /// </summary>
        /// <param name="decodeEngines">The radio decode engines for the telemetry service</param>
        private void HookupTelemetryRadioDecodeEngines(IEnumerable<RadioDecodeEngine> decodeEngines)
        {
            // Each engine is matched to devices before this service subscribes to its callbacks.
            foreach (RadioDecodeEngine engine in decodeEngines)
            {
                UpdateDevices(engine);
                engine.Subscribe(this);
            }
        }

        /// <summary>
        /// Updates the devices to contain a device for the specified telemetry radio decode engine,
        /// removing any other devices that might exist for previous telemetry engines.
        /// </summary>
        /// <param name="engine">The <see cref="RadioDecodeEngine"/> instance to add/remove from devices.</param>
        private void UpdateDevices(RadioDecodeEngine engine)
        {
            // if the toolset has been disposed since we started this action, do nothing
            if (m_isDisposed || engine.IsPendingDisposal)
                return;

            // The engine's device name and serial number identify the device it belongs to.
            string deviceName = engine.DeviceName;
            int serialNumber = engine.SerialNumber;

            // Engines with no device name neither attach to nor detach from any device.
            if (!String.IsNullOrEmpty(deviceName))
            {
                EthernetDevice telemetryDevice = null;
                // The engine is attached to the device with its name and serial number and removed
                // from devices before it that still hold it; the scan stops at the first match, so
                // later devices are not checked.
                foreach (var device in Devices)
                {

                    if (device.DeviceName == deviceName && device.SerialNumber == serialNumber)
                    {
                        device.AddTelemetryDataSource(engine);
                        telemetryDevice = device;
                        break;
                    }
                    else
                    {
                        if (device.TelemetryDataSources.Contains(engine))
                        {
                            device.RemoveTelemetryDataSource(engine);
                            continue;
                        }
                    }
                }

                // A new device is created only when no device matched and the engine is enabled
                // and decoding; for example, an engine for name X and serial 12 yields a device
                // built with X and 12, and adding it raises Devices_CollectionChanged.
                if (telemetryDevice == null && engine.IsEnabled && engine.IsDecodingData)
                {
                    EthernetDevice device = new EthernetDevice(this, deviceName, serialNumber, false);
                    device.AddTelemetryDataSource(engine);
                    Log.Add(Severity.Verbose, s_source, "Adding telemetry device: {0} #{1}", deviceName, serialNumber);
                    Devices.Add(device);
                }
            }
        }

        /// <summary>
        /// Removes telemetry radio decode engine hooks and removes associated 
        /// devices.
        /// </summary>
        /// <param name="decodeEngines">The radio decode engines for the telemetry service</param>
        private void UnhookTelemetryRadioDecodeEngines(IEnumerable<RadioDecodeEngine> decodeEngines)
        {
            // For each engine, only the first device found holding it loses it as a source; the
            // engine is then unsubscribed from this service.
            foreach (RadioDecodeEngine engine in decodeEngines)
            {
                // Find the ethernet device associated with this nic and remove it
                foreach (var device in Devices)
                {
                    if (device.TelemetryDataSources.Contains(engine))
                    {
                        device.RemoveTelemetryDataSource(engine);
                        break;
                    }
                }
                engine.Unsubscribe(this);
            }
        }

        /// <summary>
        /// Handles the CollectionChanged event of the Decode Engines object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void DecodeEngines_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Removed engines are unhooked before added ones are hooked up.
            if (e.OldItems != null)
            {
                UnhookTelemetryRadioDecodeEngines(e.OldItems.OfType<RadioDecodeEngine>());
            }

            if (e.NewItems != null)
            {
                HookupTelemetryRadioDecodeEngines(e.NewItems.OfType<RadioDecodeEngine>());
            }
        }

        #region IRadioDecodeEngineCallback Members

        void IRadioDecodeEngineCallback.OnServicesChanged(RadioDecodeEngine engine)
        {
            // Callbacks queue UpdateDevices on the captured dispatcher instead of running it at
            // once.
            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    UpdateDevices(engine);
                })
            );
        }

        /// <summary>
        /// Channel name changes do not affect which device an engine belongs to, so nothing is
        /// done.
        /// </summary>
        void IRadioDecodeEngineCallback.OnStatisticsChannelNamesChanged(RadioDecodeEngine engine)
        {
        }

        void IRadioDecodeEngineCallback.OnIsDecodingDataChanged(RadioDecodeEngine engine)
        {
      
            // A change in decoding state can add a telemetry device, because UpdateDevices creates
            // one only while the engine is decoding.
            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                { 
                    UpdateDevices(engine);
                })
            );
        }

        void IRadioDecodeEngineCallback.OnConnectedDeviceChanged(RadioDecodeEngine engine)
        {
     
            // A change of connected device can move the engine to another device entry.
            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                   UpdateDevices(engine);
                })
            );
        }

        /// <summary>
        /// Setup information changes need no action here.
        /// </summary>
        void IRadioDecodeEngineCallback.OnSetupInformationChanged(RadioDecodeEngine engine)
        {
        }

        /// <summary>
        /// Logging information changes need no action here.
        /// </summary>
        void IRadioDecodeEngineCallback.OnLoggingInformationChanged(RadioDecodeEngine engine)
        {
        }

        #endregion IRadioDecodeEngineCallback Members

        #region IDecodeEngineCallback Members

        /// <summary>
        /// The general decode engine callbacks require no device changes, so all of them are empty.
        /// </summary>
        void IDecodeEngineCallback.OnConnected(DecodeEngine engine)
        {
        }

        void IDecodeEngineCallback.OnDisconnected(DecodeEngine engine)
        {
        }

        void IDecodeEngineCallback.OnStateChanged(DecodeEngine engine)
        {
        }

        void IDecodeEngineCallback.OnSourceNameChanged(DecodeEngine engine)
        {
        }

        void IDecodeEngineCallback.OnConnectionMessageChanged(DecodeEngine engine)
        {
        }

        void IDecodeEngineCallback.OnConnectionStatusMessageChanged(DecodeEngine engine)
        {
        }

        #endregion IDecodeEngineCallback Members

        /// <summary>
        /// Created in the constructor and disposed and set to null in Dispose.
        /// </summary>
        internal BackgroundOutingService BackgroundOutingService { get; private set; }
    }
}
