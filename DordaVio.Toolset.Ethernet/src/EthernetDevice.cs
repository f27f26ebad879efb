/*
 * Represents one network-attached device to the rest of the toolset: it keeps the connection
 * details that discovery reports and runs a state machine of DeviceState objects. It also owns
 * setup-dependent services (offload, watch and metadata device context), which it builds from the
 * cached PC Private data set. Connection callbacks such as ConnectMainDevice feed versions,
 * components and variants in, and GoToState swaps the current state. The state objects report back
 * through Completed, Connected, Disconnected and Error handlers, which choose the next state.
 * Attached telemetry decode engines supply the setup identifier, watch service and telltale
 * service through UpdateServices. Instances persist through ISerializable with a versioned field
 * set and finish initialising in OnDeserialization.
 */
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.Communication.Discovery;
using Qualefen.Chp.Communication.OSMessages;
using Qualefen.Chp.FirmwareUpdate;
using DordaVio.CodeLoading;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Ethernet.States;
using DordaVio.Toolset.Ethernet.CodeLoading;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.Ethernet.Offload;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.Ethernet
{
    /// <summary>
    /// Serializable for persisting discovered devices and a MarshalByRefObject, so other AppDomains
    /// reach it by reference. Decode engine callbacks are posted to the dispatcher captured at
    /// construction rather than handled on the calling thread.
    /// </summary>
    [Serializable]
    public class EthernetDevice : MarshalByRefObject, IDevice, IFirmwareUpdateableDevice, IDisposable, IMarshalByRefObject, IEthernetDevice, IConnectableDevice, IDeviceProperties, IResettableDevice, IRadioDecodeEngineCallback, IDecodeEngineCallback, ISerializable, INotifyPropertyChanged, IDeserializationCallback
    {
        /// <summary>
        /// Discovery key, or null for devices built from a name and serial number;
        /// IsDiscoveryDevice tests exactly that. It is assigned only through the Key setter, so the
        /// log source string follows it.
        /// </summary>
        DeviceKey m_key;

        /// <summary>
        /// Discovery presence context for this key, supplying the current IP address and ancillary
        /// details. Initialize creates it only for discovery devices, so it stays null otherwise
        /// and NetworkAddress then reports IPAddress.None.
        /// </summary>
        IDevicePresenceContext m_presenceContext;

        readonly EthernetService m_parentService;

        string m_id;

        int m_serialNumber;

        bool m_isConnected;

        /// <summary>
        /// Socket handler that queued device operations and version retrieval are given. Initialize
        /// starts it for discovery devices, and Dispose disposes it.
        /// </summary>
        OSUtilitySocketHandler m_utilityHandler;

        string m_variant;

        /// <summary>
        /// Variant reported by the device while a send is running. PrepareToSend clears it, and
        /// m_state_Completed resolves it against any pending variant change when the Sending state
        /// completes.
        /// </summary>
        string m_variantAfterSend;

        string m_bootVersion;

        string m_osVersion;

        string m_applicationVersion;

        string m_applicationDeviceName;

        string m_firmwareName;

        string m_connectedMachineName;

        /// <summary>
        /// Set from connection details; together with a non-empty ConnectedMachineName it makes
        /// UpdateState choose Unavailable instead of Disconnected.
        /// </summary>
        bool m_isConnectedToADifferentPort;

        /// <summary>
        /// Raw pending flag. The public getter also requires variant support, so this can hold true
        /// while IsVariantChangePending reads false.
        /// </summary>
        bool m_isVariantChangePending;

        Version m_variantVersion;

        bool m_supportsVariants;

        bool m_supportsFirmwareUpdates;

        bool m_supportsNetworkAddressChange;

        /// <summary>
        /// Port reported by the device at connection. When a state reports a connection, a positive
        /// value leads to Initializing and zero leads to NotSupported.
        /// </summary>
        int m_osPort;

        /// <summary>
        /// Current state object. It is null only between CleanUpState and the assignment of the
        /// next state, or after Dispose; State reports those cases as Disconnected and Disposed.
        /// </summary>
        DeviceState m_state;

        /// <summary>
        /// Cached result of UpdateCanRead, refreshed on state changes, setup identifier changes and
        /// metadata-cache additions.
        /// </summary>
        bool m_canRead;

        Offload.OffloadService m_offloadService;

        DeviceWatchService m_watchService;

        IMetadataDeviceContext m_metadataDeviceContext;

        /// <summary>
        /// Failed PC Private lookups made from StartIdling since the last success, compared against
        /// s_maxAttemptsToGetPCPrivate to stop retrying Initializing.
        /// </summary>
        int m_attemptsMadeToGetPCPrivate;

        /// <summary>
        /// Log source name. The Key setter rewrites it to the class name followed by the key text,
        /// so discovery devices log under their key.
        /// </summary>
        string m_source = "EthernetDevice";

        /// <summary>
        /// Time of the last accepted id or offload-property update. Updates with an older or equal
        /// timestamp are ignored, and MinValue means that none has been accepted yet.
        /// </summary>
        DateTime m_propertiesTimestamp = DateTime.MinValue;

        /// <summary>
        /// Dispatcher of the thread that created the object. Engine callbacks and the deferred move
        /// to Unavailable in ConnectMainDevice are posted to it.
        /// </summary>
        readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

        //
        // Summary:
        //     Variant reported by the device when it last connected. A requested variant that differs from it
        //     marks a variant change as pending.
        string m_originalVariant;

        string m_deviceName;

        bool m_canUpdateFirmware;

        /// <summary>
        /// Names of connected ancillary devices. AssociateAuxiliaryDevice adds auxiliary device ids
        /// here too, so the list covers both kinds.
        /// </summary>
        readonly List<string> m_connectedAncillaryDevices = new List<string>();

        /// <summary>
        /// Keys of connected auxiliary devices. Adds and removes match freshly built
        /// AuxiliaryDeviceKey instances by their equality.
        /// </summary>
        readonly List<AuxiliaryDeviceKey> m_connectedAuxiliaryDeviceKeys = new List<AuxiliaryDeviceKey>();

        ITelltaleService m_telltaleService;

        ResetTimeMonitor m_resetTimeMonitor;

        /// <summary>
        /// Set by PrepareToSend and cleared by ConnectMainDevice. While it is set, UpdateServices
        /// adopts nothing from the attached telemetry engines.
        /// </summary>
        bool m_telemetryDisabledWhileSendInProgress;

        VersionRetriever m_versionRetriever;

        /// <summary>
        /// Setup identifier and stream of the cached offload setup. Both are changed only together
        /// through SetCachedOffloadSetupStream.
        /// </summary>
        Guid m_cachedOffloadSetupIdentifier;

        Stream m_cachedOffloadSetupStream;

        /// <summary>
        /// Operation taken from m_pendingOperations; at most one runs at a time.
        /// OnCompletedOperation or CancelPendingOperations clears it.
        /// </summary>
        IEthernetDeviceOperation m_currentlyExecutingOperation;

        /// <summary>
        /// Byte order for device communication. It is fixed at construction from the key or
        /// argument, or restored from persisted data of format 5 and above.
        /// </summary>
        readonly bool m_isLittleEndian;

        /// <summary>
        /// Zero means no request port. Connected-PC telemetry then stays unsupported on the watch
        /// service even when enabled.
        /// </summary>
        ushort m_connectedPCTelemetryRequestPort;

        bool m_isConnectedPCTelemetryEnabled;

        bool m_isHidden;

        bool m_isDisposed;

        /// <summary>
        /// int.MinValue until a constructor, deserialization or ConnectMainDevice supplies a value;
        /// the name-and-serial constructor leaves it at that value.
        /// </summary>
        int m_metafileVersion = int.MinValue;

        Guid m_setupIdentifier = Guid.Empty;

        /// <summary>
        /// Remoting lease sponsor. The MetadataDeviceContext setter registers it on the lease of
        /// the context it holds and unregisters it from the context it replaces.
        /// </summary>
        private readonly ISponsor m_sponsor = new ClientSponsor();

        /// <summary>
        /// Set by ExpectReset. While it is true, ConnectMainDevice holds back IsConnected, and
        /// ancillary associations wait in m_pendingAncillaryDevices until OnResetDetected.
        /// </summary>
        bool m_expectingReset;

        /// <summary>
        /// UTC time of the last ConnectMainDevice. DateTime.MinValue means never, which
        /// LastConnected turns into null.
        /// </summary>
        DateTime m_lastConnectedUtc;

        static Regex s_deviceNameRegex = new Regex(@"(?<device>\w+)(\s*)(\d*)");

        /// <summary>
        /// Attached telemetry decode engines. The first one not pending disposal is the source that
        /// UpdateServices and the WatchService setter use.
        /// </summary>
        readonly List<RadioDecodeEngine> m_telemetryRadioDecodeEngines = new List<RadioDecodeEngine>();

        /// <summary>
        /// Main device components keyed by name. They come from retrieved versions, connection
        /// details, persisted data and promoted unknown components.
        /// </summary>
        readonly Dictionary<string, EthernetDeviceComponent> m_deviceComponents = new Dictionary<string, EthernetDeviceComponent>();

        /// <summary>
        /// Retrieved components whose product number had no name in the component cache. They are
        /// keyed by that product number until ComponentCache_CacheUpdated resolves them.
        /// </summary>
        readonly Dictionary<string, EthernetDeviceComponent> m_unknownDeviceComponents = new Dictionary<string, EthernetDeviceComponent>();

        /// <summary>
        /// Components per ancillary device name; Components lists them, and FindComponent checks
        /// them first.
        /// </summary>
        readonly Dictionary<string, IEnumerable<EthernetDeviceComponent>> m_ancillaryDeviceComponents = new Dictionary<string, IEnumerable<EthernetDeviceComponent>>();

        /// <summary>
        /// Components per auxiliary device name. Only FindComponent consults them; Components does
        /// not list them.
        /// </summary>
        readonly Dictionary<string, IEnumerable<EthernetDeviceComponent>> m_auxiliaryDeviceComponents = new Dictionary<string, IEnumerable<EthernetDeviceComponent>>();

        /// <summary>
        /// A new Guid for every instance, deserialized ones included, because field initialisers
        /// run in every constructor.
        /// </summary>
        readonly Guid m_patchingToken = Guid.NewGuid();

        /// <summary>
        /// Replaced rather than edited by SetDynamicDataSetChecksum and by completion of
        /// CheckingDataSets, so a dictionary handed out earlier keeps its contents.
        /// </summary>
        private IDictionary<string, uint> m_dynamicDataSetChecksums = new Dictionary<string,uint>();

        /// <summary>
        /// Network operations waiting for the device to be idle and connected; they start in
        /// first-in, first-out order.
        /// </summary>
        readonly Queue<IEthernetDeviceOperation> m_pendingOperations = new Queue<IEthernetDeviceOperation>();

        /// <summary>
        /// Ancillary names whose association arrived while a reset was expected; OnResetDetected
        /// replays them.
        /// </summary>
        List<string> m_pendingAncillaryDevices = new List<string>();

        /// <summary>
        /// Serialises adding, removing and reading the two plain reset events declared further
        /// down.
        /// </summary>
        readonly object m_resetCallbackLock = new object();

       /// <summary>
       /// Persistence format version that GetObjectData writes; the deserialization constructor
       /// rejects anything higher.
       /// </summary>
       const int s_currentVersion = 7;

       /// <summary>
       /// With the &lt;= test in StartIdling, a device gets up to four Initializing retries
       /// (attempt counts 0 to 3) before it idles without its setup metadata.
       /// </summary>
       const int s_maxAttemptsToGetPCPrivate = 3;

       /// <summary>
       /// Maximum short-id length before GetShortId truncates the Id with an ellipsis.
       /// </summary>
       const int s_maxShortIdLength = 31;

       const int s_shortIdMaxPostfixLength = 7;

       /// <summary>
       /// Limit on the counter that GetShortId appends to make a name unique.
       /// </summary>
       const int s_shortIdMaxPostfix = 10000;

       /// <summary>
       /// DeviceNameCache_CacheUpdated refreshes device names that begin with this prefix and keeps
       /// all others.
       /// </summary>
       const string s_defaultDeviceNamePrefix = "[";

       const string s_versionSerializationKey = "Version";

       const string s_keySerializationKey = "DeviceKey";

       const string s_idSerializationKey = "ID";

       const string s_propertiesTimestampSerializationKey = "IDTimestamp";

       const string s_metafileVersionSerializationKey = "MetafileVersion";

       const string s_variantSerializationKey = "Variant";

       const string s_isVariantChangePendingSerializationKey = "IsVariantChangePending";

       const string s_pendingVariantMajorVersionSerializationKey = "PendingVariantMajorVersion";

       const string s_pendingVariantMinorVersionSerializationKey = "PendingVariantMinorVersion";

       const string s_variantVersionPersistedKey = "VariantVersionPersisted";

       const string s_variantMajorVersionSerializationKey = "VariantMajorVersion";

       const string s_variantMinorVersionSerializationKey = "VariantMinorVersion";

       const string s_bootVersionSerializationKey = "BootVersion";

       const string s_osVersionSerializationKey = "OSVersion";

       const string s_applicationVersionSerializationKey = "ApplicationVersion";

       const string s_setupIdentifierSerializationKey = "SetupIdentifier";

       const string s_deviceOffloadPropertiesSerializationKey = "DeviceOffloadProperties";

       const string s_componentCountSerializationKey = "ComponentCount";

       /// <summary>
       /// Formatted with the invariant culture and a zero-based index, which gives keys such as
       /// "Component 0" and "Component 1".
       /// </summary>
       const string s_componentSerializationKeyTemplate = "Component {0}";

       const string s_isLittleEndianSerializationKey = "IsLittleEndian";

       const string s_applicationDeviceNameSerializationKey = "ApplicationDeviceName";

       const string s_lastConnectedKey = "LastConnected";

       const string s_deviceCompatibility = "DeviceCompatibility.xaml";

        /// <summary>
        /// Each list backs the public event of the matching name and is raised with this device as
        /// sender; most raisers also send PropertyChanged.
        /// </summary>
        readonly CrossAppDomainEventInvocationList m_isHiddenChanged = new CrossAppDomainEventInvocationList();

        readonly CrossAppDomainEventInvocationList m_isReceivingTelemetryChanged = new CrossAppDomainEventInvocationList();

        readonly CrossAppDomainEventInvocationList m_isRemoteChanged = new CrossAppDomainEventInvocationList();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_isConnectedPCTelemetryEnabledChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList m_isConnectedChanged = new CrossAppDomainEventInvocationList();

        readonly CrossAppDomainEventInvocationList m_connectedAncillaryDevicesChanged = new CrossAppDomainEventInvocationList();

        readonly CrossAppDomainEventInvocationList m_connectedAuxiliaryDevicesChanged = new CrossAppDomainEventInvocationList();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_stateChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_metafileVersionChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_variantChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_isVariantChangePendingChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_variantVersionChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_bootVersionChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_osVersionChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_applicationVersionChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_supportsVariantsChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_supportsFirmwareUpdatesChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_supportsNetworkAddressChangeChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_setupIdentifierChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_oSPortChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_canReadChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_idChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_deviceNameChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_watchServiceChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_watchServiceChanging = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_offloadServiceChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_offloadServiceChanging = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_metadataDeviceContextChanging = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_metadataDeviceContextChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_componentsChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_canUpdateFirmwareChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_telltaleServiceChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_networkAddressChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_connectedPCTelemetryRequestPortChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_dynamicDataSetChecksumsChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_connectedMachineNameChanged = new CrossAppDomainEventInvocationList<EventArgs>();

        readonly CrossAppDomainEventInvocationList<EventArgs> m_isConnectedToADifferentPortChanged = new CrossAppDomainEventInvocationList<EventArgs>();


        /// <summary>
        /// Plain events, unlike the lists above. They are accessed under m_resetCallbackLock and
        /// raised through a copied delegate.
        /// </summary>
        private event EventHandler m_isResetPendingChanged;

        private event EventHandler<EventArgs> m_resetDetected;

        /// <summary>
        /// Names of ancillary devices that need a setup send request. Within this class, entries
        /// are only removed, in DisconnectAncillary.
        /// </summary>
        public IList<string> AncillariesRequiringSetupSendRequest { get; private set; } = new List<string>();

        /// <summary>
        /// Creates a device for a discovered key. The metafile version comes from the discovery
        /// context details for that key, and Initialize then wires the caches, the socket handler
        /// and the initial Disconnected state.
        /// </summary>
        public EthernetDevice(EthernetService parent, DeviceKey key)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            m_parentService = parent;
            // Assigned through the setter so m_source picks up the key before anything logs.
            Key = key;
            m_metafileVersion = parent.Discovery.GetContext(key.ToDeviceInfo()).Details.MetafileVersion;
            m_isLittleEndian = Key.IsLittleEndian;
            Initialize();
        }

        /// <summary>
        /// Creates a device with no discovery key, known only by name and serial number.
        /// IsDiscoveryDevice is false, so no presence context, socket handler, endpoint map or
        /// reset monitor is created. A negative serial number throws; zero is accepted.
        /// </summary>
        public EthernetDevice(EthernetService parent, string deviceName, int serialNumber, bool isLittleEndian)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            if (string.IsNullOrEmpty(deviceName))
            {
                throw new ArgumentNullException("deviceName");
            }

            if (serialNumber < 0)
            {
                throw new ArgumentOutOfRangeException("serialNumber");
            }

            m_parentService = parent;
            m_isLittleEndian = isLittleEndian;
            // Name and serial number are set before Initialize because Initialize looks up the
            // properties mapping by both.
            DeviceName = deviceName;
            SerialNumber = serialNumber;
            Initialize();
        }

        /// <summary>
        /// Same as the key constructor, except that the caller supplies the metafile version
        /// instead of discovery.
        /// </summary>
        public EthernetDevice(EthernetService parent, DeviceKey key, int metafileVersion)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            m_parentService = parent;
            Key = key;
            m_metafileVersion = metafileVersion;
            m_isLittleEndian = Key.IsLittleEndian;
            Initialize();
        }

        /// <summary>
        /// Restores persisted fields but leaves wiring to OnDeserialization, which runs Initialize
        /// once deserialization completes. Key, id, metafile version, setup identifier and offload
        /// properties are always read; the other fields depend on the stored format version.
        /// </summary>
        protected EthernetDevice(SerializationInfo info, StreamingContext context) : base()
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            Key = (DeviceKey)info.GetValue(s_keySerializationKey, typeof(DeviceKey));
            m_id = info.GetString(s_idSerializationKey);
            m_metafileVersion = info.GetInt32(s_metafileVersionSerializationKey);
            m_setupIdentifier = (Guid)info.GetValue(s_setupIdentifierSerializationKey, typeof(Guid));
            OffloadProperties = (DeviceOffloadProperties)info.GetValue(s_deviceOffloadPropertiesSerializationKey, typeof(DeviceOffloadProperties));
            // When the data holds more than five values, it carries a format version and the
            // versioned fields; with five or fewer, only the fields above are restored.
            if (info.MemberCount > 5)
            {
                int version = info.GetInt32(s_versionSerializationKey);
                // Data from a format newer than s_currentVersion is refused rather than read in
                // part. Each later field is read only under its own version check, so a new persisted
                // field needs s_currentVersion raised and one more nested check here.
                if (version > s_currentVersion)
                {
                    throw new IOException(Resources.Exception_DeviceDiscoveryPersistenceTooNew);
                }

                m_variant = info.GetString(s_variantSerializationKey);
                m_bootVersion = info.GetString(s_bootVersionSerializationKey);
                m_osVersion = info.GetString(s_osVersionSerializationKey);
                m_applicationVersion = info.GetString(s_applicationVersionSerializationKey);
                m_isVariantChangePending = info.GetBoolean(s_isVariantChangePendingSerializationKey);
                // The pending-variant keys are read only for formats below 3, and only when a
                // change to a named variant was pending. From format 3 on, the version is read
                // from its own keys further down.
                if ((version < 3) && (m_isVariantChangePending) && (!string.IsNullOrEmpty(m_variant)))
                {
                    m_variantVersion = new Version(info.GetInt32(s_pendingVariantMajorVersionSerializationKey), info.GetInt32(s_pendingVariantMinorVersionSerializationKey));
                }

                // Support is inferred from a non-empty persisted variant, and firmware-update
                // support mirrors it, as in ConnectMainDevice.
                SupportsVariants = !string.IsNullOrEmpty(m_variant);
                SupportsFirmwareUpdates = SupportsVariants;
                if (version > 1)
                {
                    // Components were written as a count plus one entry per index. Entries that do
                    // not come back as EthernetDeviceComponent are skipped, and Dictionary.Add
                    // throws if two entries share a name.
                    int componentCount = info.GetInt32(s_componentCountSerializationKey);
                    for (int offset = 0; offset < componentCount; ++offset)
                    {
                        EthernetDeviceComponent deviceComponent = info.GetValue(String.Format(CultureInfo.InvariantCulture, s_componentSerializationKeyTemplate, offset), typeof(EthernetDeviceComponent)) as EthernetDeviceComponent;
                        if (deviceComponent != null)
                        {
                            m_deviceComponents.Add(deviceComponent.Name, deviceComponent);
                        }
                    }

                    if (version > 2)
                    {
                        // A flag records whether the variant version was written, so a null
                        // version is restored as null.
                        if (info.GetBoolean(s_variantVersionPersistedKey) == true)
                        {
                            m_variantVersion = new Version(info.GetInt32(s_variantMajorVersionSerializationKey), info.GetInt32(s_variantMinorVersionSerializationKey));
                        }

                        // Each deeper check adds one field per format: 4 adds the properties
                        // timestamp, 5 the byte order, 6 the application device name and 7 the
                        // last-connected time.
                        if (version > 3)
                        {
                            m_propertiesTimestamp = info.GetDateTime(s_propertiesTimestampSerializationKey);
                            if (version > 4)
                            {
                                m_isLittleEndian = info.GetBoolean(s_isLittleEndianSerializationKey);
                                if (version > 5)
                                {
                                    m_applicationDeviceName = info.GetString(s_applicationDeviceNameSerializationKey);
                                    if (version > 6)
                                    {
                                        m_lastConnectedUtc = info.GetDateTime(s_lastConnectedKey);
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // The streaming context must carry an EthernetServiceDeserializationContext that names
            // the parent service; a null context value throws ArgumentException.
            var esdc = (EthernetServiceDeserializationContext)context.Context;
            if (esdc == null)
            {
                throw new ArgumentException("The StreamingContext should contain a EthernetServiceDeserializationContext.", "context");
            }

            m_parentService = esdc.Service;
        }

        /// <summary>
        /// Public teardown. The class has no finalizer, so resources are released only through this
        /// call.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases things in this order: reset monitor, version retrieval and queued operations,
        /// connection flag, cache and presence subscriptions, setup-dependent services, telemetry
        /// engines, the state object, the socket handler and the cached offload stream.
        /// m_isDisposed is set last.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The monitor is disposed and nulled before IsConnected is cleared, so the
                // IsConnected setter finds no monitor to stop.
                if (m_resetTimeMonitor != null)
                {
                    m_resetTimeMonitor.Dispose();
                    m_resetTimeMonitor = null;
                }

                m_expectingReset = false;
                m_pendingAncillaryDevices.Clear();
                CleanupVersionRetriever();
                CancelPendingOperations();
                IsConnected = false;
                if (m_parentService != null)
                {
                    if (m_parentService.MetadataCache != null)
                    {
                        m_parentService.MetadataCache.MetadataAdded -= MetadataCache_MetadataAdded;
                    }

                    if (m_parentService.ComponentCache != null)
                    {
                        m_parentService.ComponentCache.CacheUpdated -= ComponentCache_CacheUpdated;
                    }

                    if (m_parentService.DeviceCategoryCache != null)
                    {
                        m_parentService.DeviceCategoryCache.CacheUpdated -= DeviceCategoryCache_CacheUpdated;
                    }

                    // Matches Initialize, which subscribes to the device name cache only for
                    // discovery devices.
                    if (IsDiscoveryDevice && m_parentService.DeviceNameCache != null)
                    {
                        m_parentService.DeviceNameCache.CacheUpdated -= DeviceNameCache_CacheUpdated;
                    }
                }

                if (OffloadProperties != null)
                {
                    OffloadProperties.PropertiesChanged -= OffloadProperties_PropertiesChanged;
                }

                if (m_presenceContext != null)
                {
                    m_presenceContext.DetailsChanged -= m_presenceContext_DetailsChanged;
                }

                // The OffloadService, WatchService and MetadataDeviceContext setters dispose the
                // service they replace and raise their changing and changed events.
                // TelltaleService and BackgroundOutingService are only cleared.
                OffloadService = null;
                WatchService = null;
                TelltaleService = null;
                MetadataDeviceContext = null;
                BackgroundOutingService = null;
                // Iterates a copy because RemoveTelemetryDataSource removes entries from
                // m_telemetryRadioDecodeEngines.
                foreach (var engine in m_telemetryRadioDecodeEngines.ToList())
                {
                    RemoveTelemetryDataSource(engine);
                }

                // Unhooks and disposes the current state and leaves m_state null. State then reads
                // Disconnected until m_isDisposed is set.
                CleanUpState();
                if (m_utilityHandler != null)
                {
                    m_utilityHandler.Dispose();
                    m_utilityHandler = null;
                }

                // Disposes any cached offload stream and clears its identifier.
                SetCachedOffloadSetupStream(Guid.Empty, null);
                m_isDisposed = true;
            }
        }

        #region ISerializable Members

        void IDeserializationCallback.OnDeserialization(object sender)
        {
            OnDeserialization(sender);
        }
        #endregion

        /// <summary>
        /// Completes deserialization by running the same Initialize used by the other constructors,
        /// now that Key and the persisted fields are in place.
        /// </summary>
        protected virtual void OnDeserialization(object sender)
        {
            Initialize();
        }

        /// <summary>
        /// Shared setup for every construction path. Discovery devices get an endpoint map, a
        /// cached device name, a presence subscription, a started socket handler, a reset monitor
        /// and a metadata-cache subscription. Every device then resolves its Id and offload
        /// properties from the parent service's properties mapping, subscribes to cache updates,
        /// takes the background outing service and a firmware name, and enters Disconnected.
        /// </summary>
        void Initialize()
        {
            if (IsDiscoveryDevice)
            {
                IPEndPoints = new Dictionary<string, IPEndPoint>();
                DeviceName = m_parentService.DeviceNameCache.GetDeviceName(Key.MetadataName);
                m_presenceContext = m_parentService.Discovery.GetContext(Key.ToDeviceInfo());
                m_presenceContext.DetailsChanged += m_presenceContext_DetailsChanged;
                m_utilityHandler = new OSUtilitySocketHandler(Key.ToString(), IsLittleEndian);
                // Started on the wildcard address with port 0, not on the device address. Queued
                // operations and version retrieval are given the device endpoint separately.
                m_utilityHandler.Start(new IPEndPoint(IPAddress.Any, 0), false);
                m_resetTimeMonitor = new ResetTimeMonitor(this);
                ParentService.MetadataCache.MetadataAdded += MetadataCache_MetadataAdded;
            }

            // Deserialized devices bring their own offload properties; the others start with a
            // new, empty set.
            if (OffloadProperties == null)
            {
                OffloadProperties = new DeviceOffloadProperties();
            }

            OffloadProperties.PropertiesChanged += OffloadProperties_PropertiesChanged;
            var propertiesMapping = ParentService.GetDevicePropertiesMapping(DeviceName, SerialNumber);
            if (propertiesMapping != null)
            {
                // A stored mapping wins when it is newer than the last accepted update or when
                // there is no Id yet. m_id is written directly, so no IdChanged event is raised
                // during initialisation.
                if ((propertiesMapping.LastUpdateTime > m_propertiesTimestamp) || string.IsNullOrEmpty(m_id))
                {
                    m_id = propertiesMapping.DeviceId;
                    // Offload properties are copied only when the name and the short and long
                    // comments are all present. A missing category falls back to the current one.
                    if (propertiesMapping.Name != null && propertiesMapping.ShortComment != null && propertiesMapping.LongComment != null)
                    {
                        OffloadProperties.UpdateProperties(propertiesMapping.Name, (propertiesMapping.DeviceCategory ?? OffloadProperties.DeviceCategory), propertiesMapping.ShortComment, propertiesMapping.LongComment, propertiesMapping.UserComment, propertiesMapping.LastUpdateTime);
                    }

                    m_propertiesTimestamp = propertiesMapping.LastUpdateTime;
                }
            }
            else
            {
                // Without a mapping, a default Id is built with the DeviceIdFormat resource from
                // the key's discovered variant (or else the device name) and the serial number. A
                // restored Id is kept only if it has a non-minimum timestamp.
                if ((m_propertiesTimestamp == DateTime.MinValue) || string.IsNullOrEmpty(m_id))
                {
                    string deviceNameToUse = (IsDiscoveryDevice && !string.IsNullOrEmpty(Key.DiscoveredVariant)) ? Key.DiscoveredVariant : DeviceName;
                    m_id = string.Format(CultureInfo.CurrentCulture, Properties.Resources.DeviceIdFormat, deviceNameToUse, SerialNumber);
                }
            }

            m_parentService.ComponentCache.CacheUpdated += ComponentCache_CacheUpdated;
            if (m_parentService.DeviceCategoryCache != null)
            {
                m_parentService.DeviceCategoryCache.CacheUpdated += DeviceCategoryCache_CacheUpdated;
            }

            if (IsDiscoveryDevice && m_parentService.DeviceNameCache != null)
            {
                m_parentService.DeviceNameCache.CacheUpdated += DeviceNameCache_CacheUpdated;
            }

            BackgroundOutingService = m_parentService.BackgroundOutingService;
            // The firmware name falls back from the metadata key to the discovery key's metadata
            // name, then the device name, then UnknownDeviceName. ConnectMainDevice later replaces
            // it with the name the device reports.
            m_firmwareName = this.MetadataKey?.MetadataName ?? this.Key?.MetadataName ?? this.DeviceName ?? UnknownDeviceName;
            // Every device starts Disconnected; entering that state also clears setup-dependent
            // services and runs UpdateServices.
            GoToState(DeviceStateType.Disconnected);
        }

        #region ISerializable Members

        /// <summary>
        /// Writes every field under its key together with s_currentVersion, so the output always
        /// takes the fully versioned read path of the deserialization constructor. Components are
        /// written as a count plus indexed entries, in dictionary enumeration order.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            info.AddValue(s_keySerializationKey, Key);
            info.AddValue(s_idSerializationKey, m_id);
            info.AddValue(s_propertiesTimestampSerializationKey, m_propertiesTimestamp);
            info.AddValue(s_setupIdentifierSerializationKey, m_setupIdentifier);
            info.AddValue(s_metafileVersionSerializationKey, m_metafileVersion);
            info.AddValue(s_deviceOffloadPropertiesSerializationKey, OffloadProperties);
            info.AddValue(s_variantSerializationKey, m_variant);
            info.AddValue(s_bootVersionSerializationKey, m_bootVersion);
            info.AddValue(s_osVersionSerializationKey, m_osVersion);
            info.AddValue(s_applicationVersionSerializationKey, m_applicationVersion);
            info.AddValue(s_versionSerializationKey, s_currentVersion);
            info.AddValue(s_isVariantChangePendingSerializationKey, m_isVariantChangePending);
            info.AddValue(s_componentCountSerializationKey, m_deviceComponents.Count);
            int offset = 0;
            foreach (EthernetDeviceComponent deviceComponent in m_deviceComponents.Values)
            {
                info.AddValue(String.Format(CultureInfo.InvariantCulture, s_componentSerializationKeyTemplate, offset), deviceComponent);
                ++offset;
            }

            // Only the major and minor parts of the variant version are written, behind a flag;
            // build and revision are not persisted.
            if (m_variantVersion != null)
            {
                info.AddValue(s_variantVersionPersistedKey, true);
                info.AddValue(s_variantMajorVersionSerializationKey, m_variantVersion.Major);
                info.AddValue(s_variantMinorVersionSerializationKey, m_variantVersion.Minor);
            }
            else
            {
                info.AddValue(s_variantVersionPersistedKey, false);
            }

            info.AddValue(s_isLittleEndianSerializationKey, m_isLittleEndian);
            info.AddValue(s_applicationDeviceNameSerializationKey, m_applicationDeviceName);
            info.AddValue(s_lastConnectedKey, this.m_lastConnectedUtc);
        }

        #endregion
        /// <summary>
        /// Returns this object's remoting lifetime lease as ILease, or null when it has none. The
        /// MetadataDeviceContext setter calls the same method on the context to attach m_sponsor.
        /// </summary>
        public ILease GetLifetimeServiceAsILease()
        {
            return this.GetLifetimeService() as ILease;
        }

        public DeviceKey Key
        {
            get
            {
                return m_key;
            }

            private set
            {
                m_key = value;
                m_source = string.Format("{0} {1}", "EthernetDevice", Key);
            }
        }

        /// <summary>
        /// Explicit interface view of the key as discovery DeviceInfo; it dereferences m_key, so it
        /// needs a discovery device.
        /// </summary>
        Qualefen.Chp.Communication.DeviceInfo IConnectableDevice.Info
        {
            get
            {
                return m_key.ToDeviceInfo();
            }
        }

        public bool IsLittleEndian
        {
            get
            {
                return m_isLittleEndian;
            }
        }

        [SuppressMessage(category: "Microsoft.Design", checkId: "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Class EthernetDevice does not have any subclasses.")]
        public bool IsDiscoveryDevice
        {
            [DebuggerStepThrough]
            get
            {
                return (Key != null);
            }
        }
        public event EventHandler IsHiddenChanged
        {
            add
            {
                m_isHiddenChanged.AddHandler(value);
            }

            remove
            {
                m_isHiddenChanged.RemoveHandler(value);
            }
        }

        public bool IsHidden
        {
            get
            {
                return m_isHidden;
            }

            // Raises IsHiddenChanged and PropertyChanged only when the value actually changes.
            internal set
            {
                if (value != m_isHidden)
                {
                    m_isHidden = value;
                    OnIsHiddenChanged();
                }
            }
        }

        static readonly PropertyChangedEventArgs s_isHiddenPropertyChanged = new PropertyChangedEventArgs("IsHidden");

        void OnIsHiddenChanged()
        {
            m_isHiddenChanged.RaiseEvent(this, EventArgs.Empty);
            OnPropertyChanged(s_isHiddenPropertyChanged);
        }

        internal bool IsUsedAsSecondaryLogger { get; set; }

        internal Guid CachedOffloadSetupIdentifier
        {
            [DebuggerStepThrough]
            get
            {
                return m_cachedOffloadSetupIdentifier;
            }
        }

        internal Stream CachedOffloadSetupStream
        {
            [DebuggerStepThrough]
            get
            {
                return m_cachedOffloadSetupStream;
            }
        }

        /// <summary>
        /// Takes over the given stream: the stream held before is disposed first. Passing
        /// Guid.Empty and null, as Dispose does, just releases the current one.
        /// </summary>
        internal void SetCachedOffloadSetupStream(Guid setupIdentifier, Stream stream)
        {
            if (m_cachedOffloadSetupStream != null)
            {
                m_cachedOffloadSetupStream.Dispose();
            }

            m_cachedOffloadSetupIdentifier = setupIdentifier;
            m_cachedOffloadSetupStream = stream;
        }

        public string Id
        {
            get
            {
                return m_id;
            }

            // Raises IdChanged only on a real change and then pushes the new Id to every attached
            // telemetry engine.
            private set
            {
                if (m_id != value)
                {
                    m_id = value;
                    OnIdChanged(EventArgs.Empty);
                    foreach (var telemetryDataSource in m_telemetryRadioDecodeEngines)
                    {
                        telemetryDataSource.UpdateDeviceId(value);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts the id only when the timestamp is strictly newer than the last accepted update,
        /// then passes this device to the parent service to store the mapping. Example: with 10:00
        /// stored, a call stamped 10:00 is ignored and one stamped 10:05 is applied.
        /// </summary>
        public void UpdateId(string id, DateTime timestamp)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (m_propertiesTimestamp < timestamp)
            {
                m_propertiesTimestamp = timestamp;
                Id = id;
                ParentService.UpdateDevicePropertiesMappings(Enumerable.Repeat(this, 1));
            }
        }

        /// <summary>
        /// Returns the Id shortened to at most 31 characters. If that collides with existingNames,
        /// it shortens to 24 and appends " (n)", counting n from 1 until the candidate is unused or
        /// n reaches the limit. Example: Id "Logger 7" with that name taken gives "Logger 7 (1)",
        /// or "Logger 7 (2)" if that is also taken. A null existingNames skips the check.
        /// </summary>
        public string GetShortId(IEnumerable<string> existingNames)
        {
            string shortId = TruncateWithEllipsis(Id, s_maxShortIdLength);
            if ((existingNames != null) && existingNames.Contains(shortId))
            {
                shortId = TruncateWithEllipsis(Id, 24);
                string extendedName;
                int counter = 1;
                do
                {
                    extendedName = string.Format("{0} ({1})", shortId, counter);
                    ++counter;
                }
                while (existingNames.Contains(extendedName) && (counter < s_shortIdMaxPostfix));
                // counter is one past the last suffix tried, so it reaches the limit once suffix
                // 9999 has been tried. The warning is then logged, and that last candidate is
                // returned regardless.
                if (counter == s_shortIdMaxPostfix)
                {
                    Log.Add(Severity.Warning, m_source, "Failed to find a unique short Id for " + Id);
                }

                shortId = extendedName;
            }

            return shortId;
        }

        /// <summary>
        /// Text within maxLength comes back unchanged. Longer input keeps the first and last
        /// (maxLength - 3) / 2 characters of Id around "...". For 31 that is 14 + 3 + 14 = 31
        /// characters; for 24 it is 10 + 3 + 10 = 23, because the halving rounds down.
        /// </summary>
        private string TruncateWithEllipsis(string text, int maxLength)
        {
            string shortId;
            int sourceLength = text.Length;
            if (sourceLength <= maxLength)
            {
                shortId = text;
            }
            else
            {
                int portionLength = (maxLength - 3) / 2;
                shortId = Id.Substring(0, portionLength) + "..." + Id.Substring(sourceLength - portionLength, portionLength);
            }

            return shortId;
        }

        /// <summary>
        /// Routes edits made on the offload properties object through UpdateProperties, stamped
        /// with that object's own timestamp. They are accepted only if newer than the last update,
        /// and the parent service then stores them.
        /// </summary>
        void OffloadProperties_PropertiesChanged(object sender, EventArgs e)
        {
            UpdateProperties(Id, OffloadProperties.Name, OffloadProperties.DeviceCategory, OffloadProperties.ShortComment, OffloadProperties.LongComment, OffloadProperties.UserComment, OffloadProperties.PropertiesTimestamp);
        }

        /// <summary>
        /// Overload that keeps the current device category.
        /// </summary>
        public void UpdateProperties(string id, string offloadName, string offloadShortComment, string offloadLongComment, string offloadUserComment, DateTime timestamp)
        {
            UpdateProperties(id, offloadName, OffloadProperties.DeviceCategory, offloadShortComment, offloadLongComment, offloadUserComment, timestamp);
        }

        /// <summary>
        /// Applies an id and offload-property update only if timestamp is strictly newer than the
        /// last accepted one. A null text argument keeps the current value. Offload properties are
        /// rewritten only when the name or one of the three comments is non-null, so a
        /// category-only change is not applied there. The parent service then stores the mapping.
        /// </summary>
        public void UpdateProperties(string id, string offloadName, string offloadDeviceCategory, string offloadShortComment, string offloadLongComment, string offloadUserComment, DateTime timestamp)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            if (m_propertiesTimestamp < timestamp)
            {
                m_propertiesTimestamp = timestamp;
                Id = id;
                if ((offloadName != null) || (offloadShortComment != null) || (offloadLongComment != null) || (offloadUserComment != null))
                {
                    OffloadProperties.UpdateProperties(offloadName ?? OffloadProperties.Name, offloadDeviceCategory ?? OffloadProperties.DeviceCategory, offloadShortComment ?? OffloadProperties.ShortComment, offloadLongComment ?? OffloadProperties.LongComment, offloadUserComment ?? OffloadProperties.UserComment, timestamp);
                }

                ParentService.UpdateDevicePropertiesMappings(Enumerable.Repeat(this, 1));
            }
        }

        public DateTime PropertiesTimestamp
        {
            [DebuggerStepThrough]
            get
            {
                return m_propertiesTimestamp;
            }
        }
        public event EventHandler<EventArgs> IdChanged
        {
            add
            {
                m_idChanged.AddHandler(value);
            }

            remove
            {
                m_idChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_idPropertyChanged = new PropertyChangedEventArgs("Id");

        protected virtual void OnIdChanged(EventArgs args)
        {
            m_idChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_idPropertyChanged);
        }

        public string DeviceName
        {
            [DebuggerStepThrough]
            get
            {
                return m_deviceName;
            }

            // The setter also raises ComponentsChanged, because Components lists this name as its
            // "Device" entry.
            private set
            {
                if (m_deviceName != value)
                {
                    m_deviceName = value;
                    OnDeviceNameChanged(EventArgs.Empty);
                    OnComponentsChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> DeviceNameChanged
        {
            add
            {
                m_deviceNameChanged.AddHandler(value);
            }

            remove
            {
                m_deviceNameChanged.RemoveHandler(value);
            }
        }

        protected virtual void OnDeviceNameChanged(EventArgs args)
        {
            m_deviceNameChanged.RaiseEvent(this, args);
        }

        public int SerialNumber
        {
            get
            {
                // Discovery devices always report the key's serial number, and the setter ignores
                // them; other devices use the stored value.
                return IsDiscoveryDevice ? Key.SerialNumber : m_serialNumber;
            }

            private set
            {
                if (!IsDiscoveryDevice)
                {
                    m_serialNumber = value;
                }
            }
        }

        public Guid SetupIdentifier
        {
            [DebuggerStepThrough]
            get
            {
                return m_setupIdentifier;
            }

            // Logs the identifier in braced form (format "B") and re-evaluates CanRead, which
            // depends on it.
            private set
            {
                if (m_setupIdentifier != value)
                {
                    m_setupIdentifier = value;
                    Log.Add(Severity.Information, m_source, "Setup identifier set to " + m_setupIdentifier.ToString("B"));
                    OnSetupIdentifierChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> SetupIdentifierChanged
        {
            add
            {
                m_setupIdentifierChanged.AddHandler(value);
            }

            remove
            {
                m_setupIdentifierChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_setupIdentifierChanged = new PropertyChangedEventArgs("SetupIdentifier");

        protected virtual void OnSetupIdentifierChanged(EventArgs args)
        {
            m_setupIdentifierChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_setupIdentifierChanged);
            UpdateCanRead();
        }

        public int MetafileVersion
        {
            [DebuggerStepThrough]
            get
            {
                return m_metafileVersion;
            }

            private set
            {
                if (m_metafileVersion != value)
                {
                    m_metafileVersion = value;
                    OnMetafileVersionChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> MetafileVersionChanged
        {
            add
            {
                m_metafileVersionChanged.AddHandler(value);
            }

            remove
            {
                m_metafileVersionChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_metafileVersionChanged = new PropertyChangedEventArgs("MetafileVersion");

        protected virtual void OnMetafileVersionChanged(EventArgs args)
        {
            m_metafileVersionChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_metafileVersionChanged);
        }

        /// <summary>
        /// Set by CreateSetupDependentMetadata from the setup's PC Private and null before that.
        /// Read uses it for the metafile name, and DeviceCategoryCache_CacheUpdated does nothing
        /// while it is null.
        /// </summary>
        public MetadataKey MetadataKey { get; private set; }

        public string Variant
        {
            [DebuggerStepThrough]
            get
            {
                // Reads as empty whenever variants are unsupported, whatever m_variant holds.
                return m_supportsVariants ? m_variant : string.Empty;
            }

            private set
            {
                if (m_variant != value)
                {
                    m_variant = value;
                    OnVariantChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> VariantChanged
        {
            add
            {
                m_variantChanged.AddHandler(value);
            }

            remove
            {
                m_variantChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_variantChanged = new PropertyChangedEventArgs("Variant");

        protected virtual void OnVariantChanged(EventArgs args)
        {
            m_variantChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_variantChanged);
        }

        public bool IsVariantChangePending
        {
            [DebuggerStepThrough]
            get
            {
                return m_supportsVariants && m_isVariantChangePending;
            }

            private set
            {
                if (m_isVariantChangePending != value)
                {
                    m_isVariantChangePending = value;
                    OnIsVariantChangePendingChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> IsVariantChangePendingChanged
        {
            add
            {
                m_isVariantChangePendingChanged.AddHandler(value);
            }

            remove
            {
                m_isVariantChangePendingChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_isVariantChangePendingChanged = new PropertyChangedEventArgs("IsVariantChangePending");

        protected virtual void OnIsVariantChangePendingChanged(EventArgs args)
        {
            m_isVariantChangePendingChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_isVariantChangePendingChanged);
        }

        public Version VariantVersion
        {
            [DebuggerStepThrough]
            get
            {
                // Reads as null while variants are unsupported.
                return m_supportsVariants ? m_variantVersion : null;
            }

            private set
            {
                if (m_variantVersion != value)
                {
                    m_variantVersion = value;
                    OnVariantVersionChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> VariantVersionChanged
        {
            add
            {
                m_variantVersionChanged.AddHandler(value);
            }

            remove
            {
                m_variantVersionChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_variantVersionChanged = new PropertyChangedEventArgs("VariantVersion");

        protected virtual void OnVariantVersionChanged(EventArgs args)
        {
            m_variantVersionChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_variantVersionChanged);
        }

        /// <summary>
        /// Boot, OS and application versions have no setter; ConnectMainDevice writes the fields
        /// and raises their events.
        /// </summary>
        public string BootVersion
        {
            [DebuggerStepThrough]
            get
            {
                return m_bootVersion;
            }
        }
        public event EventHandler<EventArgs> BootVersionChanged
        {
            add
            {
                m_bootVersionChanged.AddHandler(value);
            }

            remove
            {
                m_bootVersionChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_bootVersionChanged = new PropertyChangedEventArgs("BootVersion");

        protected virtual void OnBootVersionChanged(EventArgs args)
        {
            m_bootVersionChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_bootVersionChanged);
        }

        public string OSVersion
        {
            [DebuggerStepThrough]
            get
            {
                return m_osVersion;
            }
        }
        public event EventHandler<EventArgs> OSVersionChanged
        {
            add
            {
                m_osVersionChanged.AddHandler(value);
            }

            remove
            {
                m_osVersionChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_osVersionChanged = new PropertyChangedEventArgs("OSVersion");

        protected virtual void OnOSVersionChanged(EventArgs args)
        {
            m_osVersionChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_osVersionChanged);
        }

        public string ApplicationVersion
        {
            [DebuggerStepThrough]
            get
            {
                return m_applicationVersion;
            }
        }
        public event EventHandler<EventArgs> ApplicationVersionChanged
        {
            add
            {
                m_applicationVersionChanged.AddHandler(value);
            }

            remove
            {
                m_applicationVersionChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_applicationVersionChanged = new PropertyChangedEventArgs("ApplicationVersion");

        protected virtual void OnApplicationVersionChanged(EventArgs args)
        {
            m_applicationVersionChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_applicationVersionChanged);
        }

        public string ConnectedMachineName
        {
            [DebuggerStepThrough]
            get
            {
                return m_connectedMachineName;
            }

            private set
            {
                if (m_connectedMachineName != value)
                {
                    m_connectedMachineName = value;
                    OnConnectedMachineNameChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> ConnectedMachineNameChanged
        {
            add
            {
                m_connectedMachineNameChanged.AddHandler(value);
            }

            remove
            {
                m_connectedMachineNameChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_connectedMachineNameChanged = new PropertyChangedEventArgs("ConnectedMachineName");

        protected virtual void OnConnectedMachineNameChanged(EventArgs args)
        {
            m_connectedMachineNameChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_connectedMachineNameChanged);
        }

        public bool IsConnectedToADifferentPort
        {
            [DebuggerStepThrough]
            get
            {
                return m_isConnectedToADifferentPort;
            }

            private set
            {
                if (m_isConnectedToADifferentPort != value)
                {
                    m_isConnectedToADifferentPort = value;
                    OnIsConnectedToADifferentPortChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> IsConnectedToADifferentPortChanged
        {
            add
            {
                m_isConnectedToADifferentPortChanged.AddHandler(value);
            }

            remove
            {
                m_isConnectedToADifferentPortChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_isConnectedToADifferentPortChanged = new PropertyChangedEventArgs("IsConnectedToADifferentPort");

        protected virtual void OnIsConnectedToADifferentPortChanged(EventArgs args)
        {
            m_isConnectedToADifferentPortChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_isConnectedToADifferentPortChanged);
        }

        public DateTime? LastConnected
        {
            // Converts the stored UTC time to local time; it returns null when the device has not
            // connected since the field was created or restored.
            get
            {
                if (this.m_lastConnectedUtc != DateTime.MinValue)
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(this.m_lastConnectedUtc, TimeZoneInfo.Local);
                }
                else 
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Builds a new read-only list on every call. It holds fixed Bootloader, Operating System
        /// and Device entries, then the application version, then the main device components, then
        /// every ancillary device's components. Auxiliary device components are not included.
        /// </summary>
        public ReadOnlyCollection<IDeviceComponent> Components
        {
            get
            {
                List<IDeviceComponent> components = new List<IDeviceComponent>();
                components.Add(new EthernetDeviceComponent("Bootloader", BootVersion, null));
                components.Add(new EthernetDeviceComponent("Operating System", OSVersion, null));
                components.Add(new EthernetDeviceComponent("Device", m_deviceName, null));
                if (!string.IsNullOrEmpty(ApplicationVersion))
                {
                    // For auto-coding keys the application version is split up, and text that
                    // fails to match or parse adds no application entries. Example: "5.2.1 (Beta)"
                    // yields version "5.2.1" and state " (Beta)". Major 5 goes to
                    // MetadataKey.SplitMetafileVersion, and the Application entry shows that
                    // call's metadata major followed by ".2.1 (Beta)".
                    if ((Key != null) && (Key.IsAutoCoding))
                    {
                        var matchResult = s_applicationVersionRegex.Match(ApplicationVersion);
                        if (matchResult.Success)
                        {
                            string versionPart = matchResult.Groups["version"].Value;
                            string statePart = matchResult.Groups["state"].Value;
                            Version appVersion;
                            if (Version.TryParse(versionPart, out appVersion))
                            {
                                SplitMetadataModelMajorVersions splitVersions = MetadataKey.SplitMetafileVersion(appVersion.Major);
                                Version displayVersion = new Version(splitVersions.MetadataVersionMajor, appVersion.Minor, appVersion.Build);
                                string displayVersionStringPart = displayVersion.ToString();
                                string compoundDeviceApplicationVersionString = string.IsNullOrEmpty(statePart) ? displayVersionStringPart : displayVersionStringPart + statePart;
                                components.Add(new EthernetDeviceComponent("Embedded Version", ApplicationVersion, null));
                                components.Add(new EthernetDeviceComponent("Application", compoundDeviceApplicationVersionString, null));
                                components.Add(new EthernetDeviceComponent("Model Version", splitVersions.ModelVersionMajor.ToString(), null));
                                components.Add(new EthernetDeviceComponent("Project", string.Format(CultureInfo.CurrentCulture, Key.ProjectName), null));
                            }
                        }
                    }
                    else
                    {
                        components.Add(new EthernetDeviceComponent("Application", ApplicationVersion, null));
                    }
                }

                components.AddRange(m_deviceComponents.Values);

                components.AddRange(m_ancillaryDeviceComponents.Values.SelectMany(c => c));
                return components.AsReadOnly();
            }
        }

        public event EventHandler<EventArgs> ComponentsChanged
        {
            add
            {
                m_componentsChanged.AddHandler(value);
            }

            remove
            {
                m_componentsChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_componentsChanged = new PropertyChangedEventArgs("Components");

        protected virtual void OnComponentsChanged(EventArgs args)
        {
            m_componentsChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_componentsChanged);
        }

        /// <summary>
        /// Rebuilds the cache from metadata if it is dirty, then promotes each unknown component
        /// whose product number now maps to a name. The component is removed from the unknown map,
        /// renamed, and stored in the main map, overwriting any entry of that name.
        /// ComponentsChanged is raised once if anything moved.
        /// </summary>
        private void ComponentCache_CacheUpdated(object sender, EventArgs e)
        {
            if (m_parentService.ComponentCache.IsCacheDirty)
            {
                m_parentService.PopulateComponentCacheFromMetadata();
            }

            bool updated = false;
            // Iterates a copy because entries are removed from m_unknownDeviceComponents inside
            // the loop.
            foreach (EthernetDeviceComponent deviceComponent in m_unknownDeviceComponents.Values.ToList())
            {
                string name = m_parentService.ComponentCache.ObtainComponentNameFromProductNumber(deviceComponent.Name);
                if (!string.IsNullOrEmpty(name))
                {
                    Log.Add(Severity.Information, m_source, deviceComponent.Name + " is '" + name + "': " + deviceComponent.VersionDescription);
                    updated = true;
                    m_unknownDeviceComponents.Remove(deviceComponent.Name);
                    deviceComponent.Name = name;
                    m_deviceComponents[name] = deviceComponent;
                }
            }

            if (updated)
            {
                OnComponentsChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Fills in a default category only when a metadata key is known and no category is set.
        /// The change goes through UpdateProperties with the current properties timestamp, so it
        /// applies only if that timestamp is newer than the last accepted one.
        /// </summary>
        private void DeviceCategoryCache_CacheUpdated(object sender, EventArgs e)
        {
            if ((MetadataKey != null) && string.IsNullOrEmpty(OffloadProperties.DeviceCategory))
            {
                string newDefault = m_parentService.DeviceCategoryCache.ObtainDefaultDeviceCategory(MetadataKey.MetadataName);
                if (newDefault != OffloadProperties.DeviceCategory)
                {
                    UpdateProperties(Id, OffloadProperties.Name, newDefault, OffloadProperties.ShortComment, OffloadProperties.LongComment, OffloadProperties.UserComment, OffloadProperties.PropertiesTimestamp);
                }
            }
        }

        public bool SupportsVariants
        {
            [DebuggerStepThrough]
            get
            {
                return m_supportsVariants;
            }

            // Variant and IsVariantChangePending read through m_supportsVariants, so their change
            // events are raised too.
            private set
            {
                if (m_supportsVariants != value)
                {
                    m_supportsVariants = value;
                    OnSupportsVariantsChanged(EventArgs.Empty);
                    OnVariantChanged(EventArgs.Empty);
                    OnIsVariantChangePendingChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> SupportsVariantsChanged
        {
            add
            {
                m_supportsVariantsChanged.AddHandler(value);
            }

            remove
            {
                m_supportsVariantsChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_supportsVariantsChanged = new PropertyChangedEventArgs("SupportsVariants");

        protected virtual void OnSupportsVariantsChanged(EventArgs args)
        {
            m_supportsVariantsChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_supportsVariantsChanged);
        }

        public bool SupportsFirmwareUpdates
        {
            [DebuggerStepThrough]
            get
            {
                return m_supportsFirmwareUpdates;
            }

            // Recomputes CanUpdateFirmware, which needs both this flag and the Idle state.
            private set
            {
                if (m_supportsFirmwareUpdates != value)
                {
                    m_supportsFirmwareUpdates = value;
                    OnSupportsFirmwareUpdatesChanged(EventArgs.Empty);
                    UpdateCanUpdateFirmware();
                }
            }
        }
        public event EventHandler<EventArgs> SupportsFirmwareUpdatesChanged
        {
            add
            {
                m_supportsFirmwareUpdatesChanged.AddHandler(value);
            }

            remove
            {
                m_supportsFirmwareUpdatesChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_supportsFirmwareUpdatesChanged = new PropertyChangedEventArgs("SupportsFirmwareUpdates");

        protected virtual void OnSupportsFirmwareUpdatesChanged(EventArgs args)
        {
            m_supportsFirmwareUpdatesChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_supportsFirmwareUpdatesChanged);
        }

        public int OSPort
        {
            [DebuggerStepThrough]
            get
            {
                return m_osPort;
            }

            // The main device's IPEndPoints entry, keyed by the empty string, is rebuilt on every
            // assignment, even with an unchanged port, using the presence context's current
            // address. This needs a discovery device, since only those have an endpoint map and a
            // presence context.
            private set
            {
                if (m_osPort != value)
                {
                    m_osPort = value;
                    OnOSPortChanged(EventArgs.Empty);
                }

                IPEndPoints[string.Empty] = new IPEndPoint(DevicePresenceContext.Details.IPAddress, value);
            }
        }
        public event EventHandler<EventArgs> OSPortChanged
        {
            add
            {
                m_oSPortChanged.AddHandler(value);
            }

            remove
            {
                m_oSPortChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_oSPortChanged = new PropertyChangedEventArgs("OSPort");

        protected virtual void OnOSPortChanged(EventArgs args)
        {
            m_oSPortChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_oSPortChanged);
        }
        public DeviceStateType State
        {
            get
            {
                // Null m_state is reported as Disposed after disposal and as Disconnected
                // otherwise.
                return (m_state == null) ? (m_isDisposed ? DeviceStateType.Disposed : DeviceStateType.Disconnected) : m_state.StateType;
            }
        }

        protected virtual void OnStateChanged(EventArgs args)
        {
            m_stateChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_stateChanged);
        }
        public event EventHandler<EventArgs> StateChanged
        {
            add
            {
                m_stateChanged.AddHandler(value);
            }

            remove
            {
                m_stateChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_stateChanged = new PropertyChangedEventArgs("State");

        /// <summary>
        /// Marks a pending change to no variant. It throws NotSupportedException when the device
        /// does not support variants.
        /// </summary>
        public void RemoveVariant()
        {
            if (!SupportsVariants)
            {
                throw new NotSupportedException();
            }

            IsVariantChangePending = true;
            VariantVersion = null;
            Variant = null;
        }

        /// <summary>
        /// Allows the device variant to be changed to the device variant specified in the token package, this method will throw
        ///  exceptions when the device does not support variants, and token content is null. This is a convenience method for the existing SetVariant method.
        /// <see cref="SetVariant(string, Version)"/>
        /// </summary>
        /// <exception cref="System.NotSupportedException"></exception>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <param name="token">The <see cref="CapabilitiesTokenPackage"/> specifying the new variant and version </param>
        public void SetVariant(CapabilitiesTokenPackage token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            SetVariant(token.VariantName, token.VariantVersion);
        }

        /// <summary>
        /// Allows the device variant to be changed to the device variant specified in the token package, this method will throw
        ///  exceptions when the device does not support variants, and token content is null.
        /// </summary>
        /// <exception cref="System.NotSupportedException"></exception>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <param name="variantName">The variant name to change the device to</param>
        /// <param name="variantVersion">The variant version to apply to the device</param>
        public void SetVariant(string variantName, Version variantVersion)
        {
            if (string.IsNullOrEmpty(variantName))
            {
                throw new ArgumentNullException("variantName", "RemoveVariant should be used to clear the variant");
            }

            if (variantVersion == null)
            {
                throw new ArgumentNullException("variantVersion", "RemoveVariant should be used to clear the variant");
            }

            if (!SupportsVariants)
            {
                throw new NotSupportedException();
            }

            // A change is only pending when the requested variant differs from the one the device reported.
            IsVariantChangePending = (variantName != m_originalVariant);
            Variant = variantName;
            VariantVersion = variantVersion;
        }

        /// <summary>
        /// Starts a send if the device can take it; otherwise it reports failure through
        /// sendProgress instead of throwing. Update sends skip the component version check. Other
        /// sends must pass CheckMinimumComponentVersionsMet, which writes its own failure summary
        /// and leaves the state unchanged.
        /// </summary>
        public void BeginSend(SendProgress sendProgress)
        {
            if (sendProgress == null)
            {
                throw new ArgumentNullException("sendProgress");
            }

            // A null target list means everything, and an empty-string entry stands for the main
            // device. Example: targets {"", "Aux1"} include the main device, while targets
            // {"Aux1"} do not.
            bool sendingToMainDevice = ((sendProgress.TargetAuxiliaries == null) || sendProgress.TargetAuxiliaries.Contains(string.Empty));
            if (sendProgress.SendingUpdates || CheckMinimumComponentVersionsMet(sendingToMainDevice, sendProgress))
            {
                // From Idle, update sends go to SendingUpdates, sends that include the main device
                // go to Sending, and auxiliary-only sends go to SendingToAuxiliaries.
                if (m_state.StateType == DeviceStateType.Idle)
                {
                    if (sendProgress.SendingUpdates)
                    {
                        GoToState(DeviceStateType.SendingUpdates, sendProgress);
                    }
                    else
                    {
                        GoToState(sendingToMainDevice ? DeviceStateType.Sending : DeviceStateType.SendingToAuxiliaries, sendProgress);
                    }
                }
                else if ((m_state.StateType == DeviceStateType.Disconnected) && !sendingToMainDevice && sendProgress.TargetAuxiliaries.Any(ta => !string.IsNullOrEmpty(ta)))
                {
                    // A disconnected main device still allows an auxiliary-only send that names at
                    // least one non-empty target.
                    GoToState(DeviceStateType.SendingToAuxiliaries, sendProgress);
                }
                else
                {
                    // Any other state keeps its current state and fails the send with this
                    // summary.
                    sendProgress.Summary = Resources.SendSummary_DeviceMustBeIdle;
                    sendProgress.Result = false;
                }
            }
        }

        /// <summary>
        /// Starts a CheckingDataSets pass only from Idle; in any other state the request is
        /// ignored. A null list throws.
        /// </summary>
        public void BeginCheckingDynamicDataSets(IEnumerable<string> dataSets)
        {
            if (dataSets == null)
            {
                throw new ArgumentNullException("dataSets");
            }

            if (m_state.StateType == DeviceStateType.Idle)
            {
                GoToState(DeviceStateType.CheckingDataSets, dataSets);
            }
        }

        /// <summary>
        /// Gets a token used during patching the setup of the device, 
        /// used to be able to know which patching operations are appropriate to use with the device.
        /// </summary>
        public Guid DynamicDataSetsPatchingToken
        {
            get
            {
                return m_patchingToken;
            }
        }

        public IDictionary<string, uint> DynamicDataSetChecksums
        {
             get
             {
                 return m_dynamicDataSetChecksums;
             }

             private set
             {
                 // Compares by reference, so assigning a new dictionary with equal contents still
                 // raises the event.
                 if (value != m_dynamicDataSetChecksums)
                 {
                     m_dynamicDataSetChecksums = value;
                     OnDynamicDataSetChecksumsChanged();
                 }
             }
        }

        /// <summary>
        /// Copies the dictionary, sets or overwrites the entry and swaps the copy in, so a
        /// dictionary obtained earlier keeps its old contents. The event is raised even when the
        /// checksum is unchanged.
        /// </summary>
        public void SetDynamicDataSetChecksum(string name, uint checksum)
        {
            var checksums = new Dictionary<string, uint>(m_dynamicDataSetChecksums);
            checksums[name] = checksum;
            m_dynamicDataSetChecksums = checksums;
            OnDynamicDataSetChecksumsChanged();
        }

        public event EventHandler<EventArgs> DynamicDataSetChecksumsChanged
        {
            add
            {
                m_dynamicDataSetChecksumsChanged.AddHandler(value);
            }

            remove
            {
                m_dynamicDataSetChecksumsChanged.RemoveHandler(value);
            }
        }

        private void OnDynamicDataSetChecksumsChanged()
        {
            m_dynamicDataSetChecksumsChanged.RaiseEvent(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true unless the setup being sent declares a component version that a targeted
        /// device fails to meet. Requirements come from the requirements data set inside the
        /// setup's PC Private store. A setup missing from SendCache, an unreadable PC Private or an
        /// invalid requirements set all count as no requirements. The first failing requirement
        /// writes the summary, sets Result false and ends the loop.
        /// </summary>
        bool CheckMinimumComponentVersionsMet(bool sendIncludesMainDevice, SendProgress sendProgress)
        {
            var result = true;
            IDataSetStore sendSetDataSetStore = null;
            try
            {
                if (SendCache.TryRetrieve(sendProgress.SetupToSend, out sendSetDataSetStore))
                {
                    IDataSetStore pcPrivateDataSetStore = null;
                    Stream pcPrivateStream = sendSetDataSetStore.DataSets[DataSetStoreOperations.PCPrivateDataSetName];
                    try
                    {
                        pcPrivateDataSetStore = DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivateStream);
                    }
                    catch (FileFormatException)
                    {
                    }

                    if (pcPrivateDataSetStore != null)
                    {
                        RequiredComponentVersionsDataSet requirementsDataSet = null;
                        try
                        {
                            requirementsDataSet = new RequiredComponentVersionsDataSet(pcPrivateDataSetStore);
                        }
                        catch (IOException)
                        {
                        }

                        if ((requirementsDataSet != null) && requirementsDataSet.IsValid)
                        {
                            foreach (var requirement in requirementsDataSet.RequiredComponentVersions)
                            {
                                var requirementMet = false;
                                var requiredDeviceNamePart = string.Empty;
                                var component = FindComponent(requirement, sendProgress, sendIncludesMainDevice, out requirementMet, out requiredDeviceNamePart);
                                // Requirements for devices outside this send come back as not
                                // required and are skipped.
                                if (requirementMet)
                                {
                                    if (component != null)
                                    {
                                        // Example: a requirement of Firmware 2.1 fails with
                                        // Error_RequiredComponentVersionNotMet when the component
                                        // is at 2.0; at 2.1 or 2.3 the next requirement is
                                        // checked.
                                        if (component.Version >= requirement.Version)
                                        {
                                            continue;
                                        }

                                        sendProgress.Summary = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Error_RequiredComponentVersionNotMet, (string.IsNullOrEmpty(requiredDeviceNamePart) ? string.Empty : requiredDeviceNamePart + " "), requirement.Name, requirement.Version, component.Version);
                                        sendProgress.Result = false;
                                        result = false;
                                    }
                                    else
                                    {
                                        sendProgress.Summary = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Error_RequiredComponentNotFound, (string.IsNullOrEmpty(requiredDeviceNamePart) ? string.Empty : requiredDeviceNamePart + " "), requirement.Name, requirement.Version);
                                        sendProgress.Result = false;
                                        result = false;
                                    }

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // The store retrieved from SendCache is disposed here whatever the outcome.
                if (sendSetDataSetStore != null)
                {
                    sendSetDataSetStore.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Decides whether a requirement applies to this send and finds the matching component.
        /// Main-device requirements (empty ancillary name) apply only when the send includes the
        /// main device. Ancillary ones apply when there is no target list or it names that device;
        /// they are looked up among ancillary components, then auxiliary ones. deviceName is set
        /// only for auxiliary matches, to prefix the error text. Names compare case-insensitively.
        /// </summary>
        private EthernetDeviceComponent FindComponent(RequiredComponentVersion requirement, SendProgress sendProgress, bool sendIncludesMainDevice, out bool required, out string deviceName)
        {
            required = false;
            deviceName = string.Empty;
            IEnumerable<EthernetDeviceComponent> components = null;
            if (string.IsNullOrEmpty(requirement.AncillaryDevice))
            {
                if (sendIncludesMainDevice)
                {
                    required = true;
                    components = m_deviceComponents.Values.ToList();
                }
            }else if ((sendProgress.TargetAuxiliaries == null) || (sendProgress.TargetAuxiliaries.Contains(requirement.AncillaryDevice)))
            {
                required = true;
                if (!m_ancillaryDeviceComponents.TryGetValue(requirement.AncillaryDevice, out components))
                {
                    if (m_auxiliaryDeviceComponents.TryGetValue(requirement.AncillaryDevice, out components))
                    {
                        deviceName = requirement.AncillaryDevice;
                    }
                }
            }

            EthernetDeviceComponent component = null;
            if (components != null)
            {
                component = components.FirstOrDefault(c => string.Equals(c.Name, requirement.Name, StringComparison.OrdinalIgnoreCase));
            }

            return component;
        }

        public DeviceOffloadProperties OffloadProperties { get; private set; }

        public IOffloadService OffloadService
        {
            [DebuggerStepThrough]
            get
            {
                return m_offloadService;
            }

            // Raises OffloadServiceChanging first, then unsubscribes from and disposes the old
            // service, then subscribes to and initialises the new one before
            // OffloadServiceChanged. The value must be an Offload.OffloadService; the cast throws
            // InvalidCastException for any other IOffloadService.
            private set
            {
                if (m_offloadService != value)
                {
                    Log.Add(Severity.Debug, m_source, "Updating Offload Service on {0} #{1}", DeviceName, SerialNumber);
                    OnOffloadServiceChanging(EventArgs.Empty);
                    if (m_offloadService != null)
                    {
                        m_offloadService.StateChanged -= OffloadService_StateChanged;
                        m_offloadService.Dispose();
                        m_offloadService = null;
                    }

                    m_offloadService = (Offload.OffloadService)value;
                    if (m_offloadService != null)
                    {
                        m_offloadService.StateChanged += OffloadService_StateChanged;
                        m_offloadService.Initialize();
                    }

                    OnOffloadServiceChanged(EventArgs.Empty);
                    Log.Add(Severity.Debug, m_source, "Updated Offload Service on {0} #{1}", DeviceName, SerialNumber);
                }
            }
        }
        public event EventHandler<EventArgs> OffloadServiceChanged
        {
            add
            {
                m_offloadServiceChanged.AddHandler(value);
            }

            remove
            {
                m_offloadServiceChanged.RemoveHandler(value);
            }
        }
        public event EventHandler<EventArgs> OffloadServiceChanging
        {
            add
            {
                m_offloadServiceChanging.AddHandler(value);
            }

            remove
            {
                m_offloadServiceChanging.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_offloadServiceChanged = new PropertyChangedEventArgs("OffloadService");
        protected virtual void OnOffloadServiceChanged(EventArgs args)
        {
            m_offloadServiceChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_offloadServiceChanged);
        }

        protected virtual void OnOffloadServiceChanging(EventArgs args)
        {
            m_offloadServiceChanging.RaiseEvent(this, args);
        }
        public IWatchService WatchService
        {
            [DebuggerStepThrough]
            get
            {
                return m_watchService;
            }

            // The old service is disconnected and disposed. A new one takes its telemetry watch
            // service, and the device its TelltaleService, from the first engine not pending
            // disposal (null if none). It connects at once if the device is connected. The value
            // must be the concrete DeviceWatchService type.
            private set
            {
                if (m_watchService != value)
                {
                    OnWatchServiceChanging(EventArgs.Empty);
                    if (m_watchService != null)
                    {
                        m_watchService.Disconnect();
                        m_watchService.Dispose();
                        m_watchService = null;
                    }

                    m_watchService = (DeviceWatchService)value;
                    if (m_watchService != null)
                    {
                        var source = (from eng in m_telemetryRadioDecodeEngines where !eng.IsPendingDisposal select eng).FirstOrDefault();
                        m_watchService.TelemetryWatchService = (source == null) ? null : source.WatchService;

                        TelltaleService = (source == null) ? null : source.TelltaleService;
                        if (IsConnected)
                        {
                            m_watchService.Connect();
                        }
                    }

                    OnWatchServiceChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler<EventArgs> WatchServiceChanging
        {
            add
            {
                m_watchServiceChanging.AddHandler(value);
            }

            remove
            {
                m_watchServiceChanging.RemoveHandler(value);
            }
        }

        public event EventHandler<EventArgs> WatchServiceChanged
        {
            add
            {
                m_watchServiceChanged.AddHandler(value);
            }

            remove
            {
                m_watchServiceChanged.RemoveHandler(value);
            }
        }

        protected virtual void OnWatchServiceChanging(EventArgs args)
        {
            m_watchServiceChanging.RaiseEvent(this, args);
        }

        static readonly PropertyChangedEventArgs s_watchServiceChanged = new PropertyChangedEventArgs("WatchService");

        protected virtual void OnWatchServiceChanged(EventArgs args)
        {
            m_watchServiceChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_watchServiceChanged);
        }

        public bool IsReceivingTelemetry
        {
            get
            {
                // Counts only engines that are decoding and not pending disposal, and leaves out
                // ConnectedPCDecodeEngine and DummyDecodeEngine instances.
                return m_telemetryRadioDecodeEngines.Any(e => !(e is ConnectedPCDecodeEngine) && !(e is DummyDecodeEngine) && e.IsDecodingData && !e.IsPendingDisposal);
            }
        }

        public event EventHandler IsReceivingTelemetryChanged
        {
            add
            {
                m_isReceivingTelemetryChanged.AddHandler(value);
            }

            remove
            {
                m_isReceivingTelemetryChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_isReceivingTelemetryChanged = new PropertyChangedEventArgs("IsReceivingTelemetry");

        private void OnIsReceivingTelemetryChanged(EventArgs args)
        {
            // Suppressed after disposal, because these notifications are also posted through the
            // dispatcher and may run after Dispose.
            if (!m_isDisposed)
            {
                m_isReceivingTelemetryChanged.RaiseEvent(this, args);
                OnPropertyChanged(s_isReceivingTelemetryChanged);
            }
        }
        public bool IsRemote
        {
            get
            {
                // True only when exactly one engine is attached and it is a
                // RemoteRadioDecodeEngine; a remote engine alongside others gives false.
                return (m_telemetryRadioDecodeEngines.Count == 1) && (m_telemetryRadioDecodeEngines[0] is RemoteRadioDecodeEngine);
            }
        }

        public event EventHandler IsRemoteChanged
        {
            add
            {
                m_isRemoteChanged.AddHandler(value);
            }

            remove
            {
                m_isRemoteChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_isRemoteChanged = new PropertyChangedEventArgs("IsRemote");

        private void OnIsRemoteChanged(EventArgs args)
        {
            if (!m_isDisposed)
            {
                m_isRemoteChanged.RaiseEvent(this, args);
                OnPropertyChanged(s_isRemoteChanged);
            }
        }

        public bool IsConnectedPCTelemetryEnabled
        {
            [DebuggerStepThrough]
            get
            {
                return m_isConnectedPCTelemetryEnabled;
            }

            // The watch service supports connected-PC telemetry only when this flag is on and the
            // request port is non-zero; both setters recompute that.
            set
            {
                if (value != m_isConnectedPCTelemetryEnabled)
                {
                    m_isConnectedPCTelemetryEnabled = value;
                    OnIsConnectedPCTelemetryEnabledChanged(EventArgs.Empty);
                    if (m_watchService != null)
                    {
                        m_watchService.IsConnectedPCTelemetrySupported = (IsConnectedPCTelemetryEnabled && (ConnectedPCTelemetryRequestPort != 0));
                    }
                }
            }
        }
        public event EventHandler<EventArgs> IsConnectedPCTelemetryEnabledChanged
        {
            add
            {
                m_isConnectedPCTelemetryEnabledChanged.AddHandler(value);
            }

            remove
            {
                m_isConnectedPCTelemetryEnabledChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_isConnectedPCTelemetryEnabledChangedEventArgs = new PropertyChangedEventArgs("IsConnectedPCTelemetryEnabled");

        protected virtual void OnIsConnectedPCTelemetryEnabledChanged(EventArgs args)
        {
            m_isConnectedPCTelemetryEnabledChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_isConnectedPCTelemetryEnabledChangedEventArgs);
        }

        public ITelltaleService TelltaleService
        {
            [DebuggerStepThrough]
            get
            {
                return m_telltaleService;
            }

            private set
            {
                if (m_telltaleService != value)
                {
                    m_telltaleService = value;
                    OnTelltaleServiceChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler<EventArgs> TelltaleServiceChanged
        {
            add
            {
                m_telltaleServiceChanged.AddHandler(value);
            }

            remove
            {
                m_telltaleServiceChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_telltaleServiceChangedEventArgs = new PropertyChangedEventArgs("TelltaleService");

        protected virtual void OnTelltaleServiceChanged(EventArgs args)
        {
            m_telltaleServiceChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_telltaleServiceChangedEventArgs);
        }

        #region IRadioDecodeEngineCallback Members

        /// <summary>
        /// Not handled inline: UpdateServices is posted to m_dispatcher at normal priority.
        /// </summary>
        void IRadioDecodeEngineCallback.OnServicesChanged(RadioDecodeEngine engine)
        {
            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(UpdateServices));
        }
        /// <summary>
        /// Statistics, connected-device, setup and logging notifications have no effect on the
        /// device.
        /// </summary>
        void IRadioDecodeEngineCallback.OnStatisticsChannelNamesChanged(RadioDecodeEngine engine)
        {
        }

        void IRadioDecodeEngineCallback.OnIsDecodingDataChanged(RadioDecodeEngine engine)
        {
            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnIsReceivingTelemetryChanged(EventArgs.Empty)));
        }
        void IRadioDecodeEngineCallback.OnConnectedDeviceChanged(RadioDecodeEngine engine)
        {
        }
        void IRadioDecodeEngineCallback.OnSetupInformationChanged(RadioDecodeEngine engine)
        {
        }
        void IRadioDecodeEngineCallback.OnLoggingInformationChanged(RadioDecodeEngine engine)
        {
        }
        #endregion

        #region IDecodeEngineCallback Members

        /// <summary>
        /// Connection and status notifications from the base decode engine interface have no effect
        /// on the device.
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
        #endregion

        internal IEnumerable<RadioDecodeEngine> TelemetryDataSources
        {
            [DebuggerStepThrough]
            get
            {
                // Returns the live engine list, not a copy.
                return m_telemetryRadioDecodeEngines;
            }
        }

        /// <summary>
        /// Snapshots IsReceivingTelemetry and IsRemote, adds the engine if it is new, re-runs
        /// UpdateServices, and raises each change event only if its value flipped. A new engine
        /// receives the device name, Id, versions, metafile version, components and offload
        /// properties, and is subscribed for callbacks. Adding an engine twice only re-runs
        /// UpdateServices.
        /// </summary>
        internal void AddTelemetryDataSource(RadioDecodeEngine engine)
        {
            bool wasReceivingTelemetry = IsReceivingTelemetry;
            bool wasRemote = IsRemote;

            bool radioEngineAdded = false;
            if (!m_telemetryRadioDecodeEngines.Contains(engine))
            {
                radioEngineAdded = true;
                m_telemetryRadioDecodeEngines.Add(engine);
            }

            UpdateServices();
            if (radioEngineAdded)
            {
                engine.SetDeviceInformation(DeviceName, Id, BootVersion, OSVersion, ApplicationVersion, MetafileVersion, Components);
                engine.SetOffloadProperties(OffloadProperties);
                engine.Subscribe(this);
            }

            if (IsReceivingTelemetry != wasReceivingTelemetry)
            {
                OnIsReceivingTelemetryChanged(EventArgs.Empty);
            }

            if (IsRemote != wasRemote)
            {
                OnIsRemoteChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Does nothing for engines that are not attached. Otherwise it unsubscribes and removes
        /// the engine, re-runs UpdateServices and raises IsReceivingTelemetryChanged or
        /// IsRemoteChanged only for values that flipped.
        /// </summary>
        internal void RemoveTelemetryDataSource(RadioDecodeEngine engine)
        {
            if (m_telemetryRadioDecodeEngines.Contains(engine))
            {
                bool wasReceivingTelemetry = IsReceivingTelemetry;
                bool wasRemote = IsRemote;

                engine.Unsubscribe(this);
                m_telemetryRadioDecodeEngines.Remove(engine);

                UpdateServices();
                if (IsReceivingTelemetry != wasReceivingTelemetry)
                {
                    OnIsReceivingTelemetryChanged(EventArgs.Empty);
                }

                if (IsRemote != wasRemote)
                {
                    OnIsRemoteChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Reconciles the setup identifier, watch service and telltale service with the first
        /// engine not pending disposal. With no send in progress, a non-discovery device always
        /// adopts that engine's setup identifier; a discovery device adopts it only when its own is
        /// empty and the engine's is not, or when both match. With no such engine, the telemetry
        /// source and telltale service are dropped, and a non-discovery device loses its setup
        /// identifier.
        /// </summary>
        private void UpdateServices()
        {
            if (!m_isDisposed)
            {
                var source = (from eng in m_telemetryRadioDecodeEngines where !eng.IsPendingDisposal select eng).FirstOrDefault();
                if (source != null)
                {
                    if (!m_telemetryDisabledWhileSendInProgress)
                    {
                        bool updateSetupIdentifier = false;
                        if (!IsDiscoveryDevice)
                        {
                            updateSetupIdentifier = true;
                        }
                        else
                        {
                            // Example for a discovery device: with device setup A and engine setup
                            // B, nothing changes. With an empty device setup and engine A, the
                            // device takes A. With A on both, the services are refreshed.
                            if (SetupIdentifier != Guid.Empty)
                            {
                                updateSetupIdentifier = (SetupIdentifier == source.SetupIdentifier);
                            }
                            else
                            {
                                if (source.SetupIdentifier != Guid.Empty)
                                {
                                    updateSetupIdentifier = true;
                                }
                            }
                        }

                        if (updateSetupIdentifier)
                        {
                            SetupIdentifier = source.SetupIdentifier;
                            if (m_watchService == null)
                            {
                                CreateWatchService();
                            }
                            else
                            {
                                // For an existing watch service, OnWatchServiceChanging is raised
                                // only when the telemetry source actually changes, but
                                // WatchServiceChanged is raised on every adoption.
                                if (source.WatchService != m_watchService.TelemetryWatchService)
                                {
                                    OnWatchServiceChanging(EventArgs.Empty);
                                    m_watchService.TelemetryWatchService = source.WatchService;
                                }

                                TelltaleService = source.TelltaleService;
                                OnWatchServiceChanged(EventArgs.Empty);
                            }

                            return;
                        }
                    }
                }
                else
                {
                    if (m_watchService != null)
                    {
                        if (m_watchService.TelemetryWatchService != null)
                        {
                            OnWatchServiceChanging(EventArgs.Empty);
                            m_watchService.TelemetryWatchService = null;
                            OnWatchServiceChanged(EventArgs.Empty);
                        }
                    }

                    TelltaleService = null;
                    if (!IsDiscoveryDevice)
                    {
                        SetupIdentifier = Guid.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the watch service from the cached PC Private of the current setup; nothing
        /// happens if none is cached. A stream that cannot be parsed is disposed and nulled, so the
        /// finally block skips it, and is removed from the cache.
        /// </summary>
        private void CreateWatchService()
        {
            Stream pcPrivateDataSet;
            if (ParentService.PCPrivateDataSetCache.TryOpenDataSetRead(SetupIdentifier, out pcPrivateDataSet))
            {
                try
                {
                    IDataSetStore pcPrivateDataSetStore = DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivateDataSet);
                    CreateWatchService(pcPrivateDataSetStore);
                }
                catch (FileFormatException)
                {
                    // we couldn't understand the data set, remove it from the cache and give up
                    pcPrivateDataSet.Dispose();
                    pcPrivateDataSet = null;
                    ParentService.PCPrivateDataSetCache.Remove(SetupIdentifier);
                }
                finally
                {
                    if (pcPrivateDataSet != null)
                    {
                        pcPrivateDataSet.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Discovery devices get a watch service aimed at the presence context address and OSPort,
        /// with connected-PC telemetry on only for an enabled flag and a non-zero request port.
        /// Other devices get one built from the store and channel database alone. Assigning
        /// WatchService disposes any existing one.
        /// </summary>
        private void CreateWatchService(IDataSetStore pcPrivateStore)
        {
            if (IsDiscoveryDevice)
            {
                bool connectedPCTelemetryEnabled = (IsConnectedPCTelemetryEnabled && (ConnectedPCTelemetryRequestPort != 0));
                WatchService = new DeviceWatchService(connectedPCTelemetryEnabled, new IPEndPoint(m_presenceContext.Details.IPAddress, OSPort), pcPrivateStore, ParentService.ChannelDatabase, Key, IsLittleEndian);
            }
            else
            {
                WatchService = new DeviceWatchService(pcPrivateStore, ParentService.ChannelDatabase);
            }
        }

        MetadataKey DetermineMetadataKeyFromPCPrivate(IDataSetStore pcPrivateStore)
        {
            Version metadataVersion;
            Stream metadataVersionDataSet;
            if (pcPrivateStore.DataSets.TryGetValue(DataSetStoreOperations.MetadataVersionDataSetName, out metadataVersionDataSet))
            {
                // Opened with leaveOpen set to true, so disposing the reader leaves the data set
                // stream open for the store.
                using (var reader = new BinaryReader(metadataVersionDataSet, Encoding.Default, true))
                {
                    metadataVersion = reader.ReadVersion();
                }

                Log.Add(Severity.Debug, m_source, string.Format("Setup detected as needing metadata version {0}", metadataVersion));
            }
            else
            {
                metadataVersion = new Version(MetafileVersion, 0, 0, 0);
                Log.Add(Severity.Debug, m_source, string.Format("Failed to auto-detect setup metadata version. Assuming version {0}", metadataVersion));
            }

            return new MetadataKey(Key.MetafileName, metadataVersion);
        }

        /// <summary>
        /// Recovers the setup currently on the device as a temporary file and returns its path and
        /// display name; both are null when nothing could be read. Throws InvalidOperationException
        /// unless CanRead. A missing or corrupt PC Private, or one that cannot rebuild the setup,
        /// sends the device back to Initializing to fetch it again.
        /// </summary>
        public void Read(out string fileName, out string setupName)
        {
            setupName = null;
            fileName = null;
            if (CanRead)
            {
                Log.Add(Severity.Debug, m_source, "Reading setup");
                bool pcPrivateIsCorrupt = false;
                Stream pcPrivateDataSet;
                if (m_parentService.PCPrivateDataSetCache.TryOpenDataSetRead(SetupIdentifier, out pcPrivateDataSet))
                {
                    try
                    {
                        using (IDataSetStore pcPrivateDataSetStore = DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivateDataSet))
                        {
                            if (pcPrivateDataSetStore.DataSets.Contains(DataSetStoreOperations.SetupNameDataSetName))
                            {
                                // PC Private will give us the file back
                                Log.Add(Severity.Debug, m_source, "Read Setup: Reconstructing setup from PC Private");
                                // Reconstruction uses MetadataKey's metafile name. The setup name
                                // data set holds a path string, and its file name without
                                // extension becomes setupName.
                                if (SetupPackage.CreateTemporaryFileFromPCPrivate(MetadataKey.MetafileName, pcPrivateDataSetStore, ParentService.MetadataCache, out fileName))
                                {
                                    var stream = pcPrivateDataSetStore.DataSets[DataSetStoreOperations.SetupNameDataSetName];
                                    // Rewound so the name string is read from the start of the
                                    // data set, whatever position the stream had before.
                                    stream.Position = 0;
                                    using (var reader = new BinaryReader(stream, Encoding.Default, true))
                                    {
                                        setupName = Path.GetFileNameWithoutExtension(reader.ReadString());
                                    }

                                    Log.Add(Severity.Information, m_source, "Successfully read setup '" + setupName + "'");
                                }
                                else
                                {
                                    Log.Add(Severity.Error, m_source, "Failed to reconstruct setup, trying to re-read metadata and PC Private");
                                    pcPrivateIsCorrupt = true;
                                }
                            }
                            else
                            {
                                // PC Private will give us an extracted setup
                                Log.Add(Severity.Debug, m_source, "Read setup: Extracting whole setup from PC Private");

                                // Takes the first entry whose name ends with the metadata package
                                // extension, compared case-insensitively, and copies it into a new
                                // temporary file. The entry name without extension becomes
                                // setupName. When no such entry exists, an error is logged and
                                // both results stay null without reinitialising.
                                string fileStreamPath = pcPrivateDataSetStore.DataSets.FirstOrDefault(x =>
                                        x.EndsWith(MetadataPackage.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase));
                                if (!string.IsNullOrEmpty(fileStreamPath))
                                {
                                    var stream = pcPrivateDataSetStore.DataSets[fileStreamPath];
                                    stream.Position = 0;
                                    fileName = Path.GetTempFileName();
                                    using (var setupFile = File.Create(fileName))
                                    {
                                        stream.Position = 0;
                                        stream.CopyTo(setupFile);
                                    }

                                    stream.Position = 0;

                                    setupName = Path.GetFileNameWithoutExtension(fileStreamPath);
                                    Log.Add(Severity.Information, m_source, "Successfully read legacy setup '" + setupName + "'");
                                }
                                else
                                {
                                    Log.Add(Severity.Error, m_source, "Failed to locate setup file in PC Private.");
                                }
                            }
                        }
                    }
                    catch (FileFormatException)
                    {
                        // An unparsable PC Private is removed from the cache, and the stream is
                        // nulled so the finally block skips it; reinitialising then fetches the
                        // data again.
                        Log.Add(Severity.Error, m_source, "Failed to read setup (PC Private is corrupt).");
                        pcPrivateDataSet.Dispose();
                        pcPrivateDataSet = null;
                        ParentService.PCPrivateDataSetCache.Remove(SetupIdentifier);
                        pcPrivateIsCorrupt = true;
                    }
                    catch (IOException ioEx)
                    {
                        Log.Add(Severity.Error, m_source, "Failed to read setup (" + ioEx.Message + ").");
                        pcPrivateDataSet.Dispose();
                        pcPrivateDataSet = null;
                        ParentService.PCPrivateDataSetCache.Remove(SetupIdentifier);
                        // Data persisted in a newer format (PersistenceVersionTooNewException) is
                        // removed from the cache but not treated as corrupt, so the device does
                        // not reinitialise to fetch it again.
                        pcPrivateIsCorrupt = !(ioEx is PersistenceVersionTooNewException);
                    }
                    finally
                    {
                        if (pcPrivateDataSet != null)
                        {
                            pcPrivateDataSet.Dispose();
                        }
                    }
                }
                else
                {
                    Log.Add(Severity.Error, m_source, "Failed to read setup (missing PC Private).");
                    pcPrivateIsCorrupt = true;
                }

                // Clears any partial result, including a file path set before the failure, so
                // callers get nulls.
                if (pcPrivateIsCorrupt)
                {
                    GoToState(DeviceStateType.Initializing);
                    setupName = null;
                    fileName = null;
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public bool CanRead
        {
            [DebuggerStepThrough]
            get
            {
                return m_canRead;
            }

            private set
            {
                if (m_canRead != value)
                {
                    m_canRead = value;
                    OnCanReadChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler<EventArgs> CanReadChanged
        {
            add
            {
                m_canReadChanged.AddHandler(value);
            }

            remove
            {
                m_canReadChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_canReadChanged = new PropertyChangedEventArgs("CanRead");

        protected virtual void OnCanReadChanged(EventArgs args)
        {
            m_canReadChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_canReadChanged);
        }

        public IMetadataDeviceContext MetadataDeviceContext
        {
            [DebuggerStepThrough]
            get
            {
                return m_metadataDeviceContext;
            }

            // Raises Changing first, then unhooks the old context, unregisters the sponsor from
            // its lease and disposes it. The sponsor and busy handler are attached to the new
            // context before Changed is raised. Lease calls are skipped when a context has no
            // lease.
            private set
            {
                if (m_metadataDeviceContext != value)
                {
                    OnMetadataDeviceContextChanging(EventArgs.Empty);
                    if (m_metadataDeviceContext != null)
                    {
                        m_metadataDeviceContext.IsBusyChanged -= (m_metadataDeviceContext_IsBusyChanged);
                        m_metadataDeviceContext.GetLifetimeServiceAsILease()?.Unregister(m_sponsor);
                        m_metadataDeviceContext.Dispose();
                    }

                    m_metadataDeviceContext = value;
                    if (m_metadataDeviceContext != null)
                    {
                        m_metadataDeviceContext.GetLifetimeServiceAsILease()?.Register(m_sponsor);
                        m_metadataDeviceContext.IsBusyChanged += (m_metadataDeviceContext_IsBusyChanged);
                    }

                    OnMetadataDeviceContextChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> MetadataDeviceContextChanging
        {
            add
            {
                m_metadataDeviceContextChanging.AddHandler(value);
            }

            remove
            {
                m_metadataDeviceContextChanging.RemoveHandler(value);
            }
        }
        public event EventHandler<EventArgs> MetadataDeviceContextChanged
        {
            add
            {
                m_metadataDeviceContextChanged.AddHandler(value);
            }

            remove
            {
                m_metadataDeviceContextChanged.RemoveHandler(value);
            }
        }

        protected virtual void OnMetadataDeviceContextChanging(EventArgs args)
        {
            m_metadataDeviceContextChanging.RaiseEvent(this, args);
        }

        protected virtual void OnMetadataDeviceContextChanged(EventArgs args)
        {
            m_metadataDeviceContextChanged.RaiseEvent(this, args);
        }

        public bool IsConnected
        {
            [DebuggerStepThrough]
            get
            {
                return m_isConnected;
            }

            // The reset monitor runs only while the device is connected. ConnectMainDevice also
            // starts the monitor itself while a reset is expected, before this flag is set.
            private set
            {
                if (m_isConnected != value)
                {
                    m_isConnected = value;
                    if (m_resetTimeMonitor != null)
                    {
                        if (m_isConnected)
                        {
                            m_resetTimeMonitor.Start();
                        }
                        else
                        {
                            m_resetTimeMonitor.Stop();
                        }
                    }

                    OnIsConnectedChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler IsConnectedChanged
        {
            add
            {
                m_isConnectedChanged.AddHandler(value);
            }

            remove
            {
                m_isConnectedChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_isConnectedChanged = new PropertyChangedEventArgs("IsConnected");

        protected virtual void OnIsConnectedChanged(EventArgs args)
        {
            m_isConnectedChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_isConnectedChanged);
        }


        /// <summary>
        /// Returns the live list, which changes as devices connect and disconnect.
        /// ConnectedAuxiliaryDevices, by contrast, returns a copied list of ids.
        /// </summary>
        public IEnumerable<string> ConnectedAncillaryDevices
        {
            [DebuggerStepThrough]
            get
            {
                return m_connectedAncillaryDevices;
            }
        }
        public event EventHandler ConnectedAncillaryDevicesChanged
        {
            add
            {
                m_connectedAncillaryDevicesChanged.AddHandler(value);
            }

            remove
            {
                m_connectedAncillaryDevicesChanged.RemoveHandler(value);
            }
        }

        protected virtual void OnConnectedAncillaryDevicesChanged(EventArgs args)
        {
            m_connectedAncillaryDevicesChanged.RaiseEvent(this, args);
        }

        public IEnumerable<string> ConnectedAuxiliaryDevices
        {
            get
            {
                return m_connectedAuxiliaryDeviceKeys.Select(k => k.Id).ToList();
            }
        }

        public event EventHandler ConnectedAuxiliaryDevicesChanged
        {
            add
            {
                m_connectedAuxiliaryDevicesChanged.AddHandler(value);
            }

            remove
            {
                m_connectedAuxiliaryDevicesChanged.RemoveHandler(value);
            }
        }

        protected virtual void OnConnectedAuxiliaryDevicesChanged(EventArgs args)
        {
            m_connectedAuxiliaryDevicesChanged.RaiseEvent(this, args);
        }

        public static string UnknownDeviceName
        {
            get
            {
                return "<Unknown>";
            }
        }

        public static string HardwareUpdateDeviceName
        {
            get
            {
                return "HW Update";
            }
        }

        public IPAddress NetworkAddress
        {
            get
            {
                return m_presenceContext == null ? IPAddress.None : m_presenceContext.Details.IPAddress;
            }
        }
        public event EventHandler<EventArgs> NetworkAddressChanged
        {
            add
            {
                m_networkAddressChanged.AddHandler(value);
            }

            remove
            {
                m_networkAddressChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_networkAddressChanged = new PropertyChangedEventArgs("NetworkAddress");

        protected virtual void OnNetworkAddressChanged(EventArgs args)
        {
            m_networkAddressChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_networkAddressChanged);
        }

        /// <summary>
        /// Presence details carry the IP address, so every detail change is reported as a network
        /// address change.
        /// </summary>
        void m_presenceContext_DetailsChanged(object sender, EventArgs e)
        {
            OnNetworkAddressChanged(EventArgs.Empty);
        }

        public bool SupportsAssociation
        {
            get
            {
                // Association and renaming are not supported by this device type.
                return false;
            }
        }

        public bool SupportsNetworkAddressChange
        {
            [DebuggerStepThrough]
            get
            {
                return m_supportsNetworkAddressChange;
            }

            private set
            {
                if (m_supportsNetworkAddressChange != value)
                {
                    m_supportsNetworkAddressChange = value;
                    OnSupportsNetworkAddressChangeChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> SupportsNetworkAddressChangeChanged
        {
            add
            {
                m_supportsNetworkAddressChangeChanged.AddHandler(value);
            }

            remove
            {
                m_supportsNetworkAddressChangeChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_supportsNetworkAddressChangePropertyChangedEventArgs = new PropertyChangedEventArgs("SupportsNetworkAddressChange");

        void OnSupportsNetworkAddressChangeChanged(EventArgs args)
        {
            m_supportsNetworkAddressChangeChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_supportsNetworkAddressChangePropertyChangedEventArgs);
        }

        public bool SupportsRename
        {
            get
            {
                return false;
            }
        }

        public ushort ConnectedPCTelemetryRequestPort
        {
            [DebuggerStepThrough]
            get
            {
                return m_connectedPCTelemetryRequestPort;
            }

            set
            {
                if (value != m_connectedPCTelemetryRequestPort)
                {
                    m_connectedPCTelemetryRequestPort = value;
                    OnConnectedPCTelemetryRequestPortChanged(EventArgs.Empty);
                    if (m_watchService != null)
                    {
                        m_watchService.IsConnectedPCTelemetrySupported = (IsConnectedPCTelemetryEnabled && (value != 0));
                    }
                }
            }
        }
        public event EventHandler<EventArgs> ConnectedPCTelemetryRequestPortChanged
        {
            add
            {
                m_connectedPCTelemetryRequestPortChanged.AddHandler(value);
            }

            remove
            {
                m_connectedPCTelemetryRequestPortChanged.RemoveHandler(value);
            }
        }

        void OnConnectedPCTelemetryRequestPortChanged(EventArgs e)
        {
            m_connectedPCTelemetryRequestPortChanged.RaiseEvent(this, e);
        }

        /// <summary>
        /// Queues an address change. It throws unless the operation is the Ethernet-specific
        /// subtype and the device reports support for address changes, and it runs once the device
        /// is idle and connected.
        /// </summary>
        public void BeginNetworkAddressChange(UpdateNetworkAddressOperation updateNetworkAddressOperation)
        {
            if (updateNetworkAddressOperation == null)
            {
                throw new ArgumentNullException("updateNetworkAddressOperation");
            }

            if (!SupportsNetworkAddressChange)
            {
                throw new NotSupportedException("This EthernetDevice does not support changing network address.");
            }

            var op = updateNetworkAddressOperation as EthernetUpdateNetworkAddressOperation;
            if (op == null)
            {
                throw new ArgumentException("Incorrect operation type", "updateNetworkAddressOperation");
            }

            QueueOperation(op);
        }

        /// <summary>
        /// Queues a reset operation of the Ethernet-specific subtype; unlike an address change,
        /// there is no support check.
        /// </summary>
        public void ResetDevice(ResetDeviceOperation resetOperation)
        {
            if (resetOperation == null)
            {
                throw new ArgumentNullException("resetOperation");
            }

            var op = resetOperation as EthernetResetDeviceOperation;
            if (op == null)
            {
                throw new ArgumentException("Incorrect operation type", "resetOperation");
            }

            QueueOperation(op);
        }

        /// <summary>
        /// Adds the operation to the queue and, if the device is Idle, starts the head at once and
        /// moves to Busy. In other states it waits, and StartIdling starts it on the next move to
        /// Idle. If the device is Idle but disconnected, the whole queue is cancelled, the new
        /// operation included.
        /// </summary>
        void QueueOperation(IEthernetDeviceOperation operation)
        {
            m_pendingOperations.Enqueue(operation);
            if ((State == DeviceStateType.Idle) && StartAnyPendingEthernetDeviceOperation())
            {
                GoToState(DeviceStateType.Busy);
            }
        }

        /// <summary>
        /// Returns true when an operation is running or has just started. With nothing running and
        /// the device connected, it starts the oldest queued operation with the utility socket, the
        /// device Id, the main endpoint and OnCompletedOperation as callback. When disconnected, it
        /// cancels every queued operation and returns false.
        /// </summary>
        bool StartAnyPendingEthernetDeviceOperation()
        {
            bool isOperationRunningOrPending = false;
            if (m_currentlyExecutingOperation == null)
            {
                if (m_pendingOperations.Any())
                {
                    if (IsConnected)
                    {
                        isOperationRunningOrPending = true;
                        m_currentlyExecutingOperation = m_pendingOperations.Dequeue();
                        m_currentlyExecutingOperation.Start(UtilitySocketHandler, this.Id, IPEndPoints[string.Empty], OnCompletedOperation);
                    }
                    else
                    {
                        CancelPendingOperations();
                    }
                }
            }
            else
            {
                isOperationRunningOrPending = true;
            }

            return isOperationRunningOrPending;
        }

        /// <summary>
        /// Cancels the queued operations first, in order, then the running one, leaving the queue
        /// empty and nothing running.
        /// </summary>
        void CancelPendingOperations()
        {
            foreach (var operation in m_pendingOperations)
            {
                operation.Cancel();
            }

            m_pendingOperations.Clear();
            if (m_currentlyExecutingOperation != null)
            {
                m_currentlyExecutingOperation.Cancel();
                m_currentlyExecutingOperation = null;
            }
        }

        /// <summary>
        /// Completion callback for the running operation. shouldContinue false cancels everything
        /// still queued. UpdateState then moves to Idle, where StartIdling starts the next queued
        /// operation, or to Unavailable or Disconnected when no longer connected.
        /// </summary>
        void OnCompletedOperation(bool shouldContinue)
        {
            m_currentlyExecutingOperation = null;
            if (!shouldContinue)
            {
                CancelPendingOperations();
            }

            UpdateState();
        }

        /// <summary>
        /// A disconnected device held by another machine or port is reported as Unavailable rather
        /// than Disconnected.
        /// </summary>
        void UpdateState()
        {
            if (IsConnected)
            {
                GoToState(DeviceStateType.Idle);
            }
            else
            {
                if (IsConnectedToADifferentPort || !string.IsNullOrEmpty(ConnectedMachineName))
                {
                    GoToState(DeviceStateType.Unavailable);
                }
                else
                {
                    GoToState(DeviceStateType.Disconnected);
                }
            }
        }

        public bool CanUpdateFirmware
        {
            [DebuggerStepThrough]
            get
            {
                return m_canUpdateFirmware;
            }

            private set
            {
                if (m_canUpdateFirmware != value)
                {
                    m_canUpdateFirmware = value;
                    OnCanUpdateFirmwareChanged(EventArgs.Empty);
                }
            }
        }
        public event EventHandler<EventArgs> CanUpdateFirmwareChanged
        {
            add
            {
                m_canUpdateFirmwareChanged.AddHandler(value);
            }

            remove
            {
                m_canUpdateFirmwareChanged.RemoveHandler(value);
            }
        }

        static readonly PropertyChangedEventArgs s_canUpdateFirmwareChanged = new PropertyChangedEventArgs("CanUpdateFirmware");

        protected virtual void OnCanUpdateFirmwareChanged(EventArgs args)
        {
            m_canUpdateFirmwareChanged.RaiseEvent(this, args);
            OnPropertyChanged(s_canUpdateFirmwareChanged);
        }

        /// <summary>
        /// Firmware updates are offered only while Idle and supported; this is re-run after every
        /// state change and support change.
        /// </summary>
        private void UpdateCanUpdateFirmware()
        {
            CanUpdateFirmware = ((m_state != null) && (m_state.StateType == DeviceStateType.Idle)) && SupportsFirmwareUpdates;
        }

        /// <summary>
        /// Decides whether a firmware package suits this device; an unknown firmware name accepts
        /// any package. Otherwise the metadata key comes from ICodePackageData, or from the
        /// package's metadata name and version when both are set. With automatic metadata updates,
        /// the newest cached key replaces it. The compatibility cache then decides for the firmware
        /// name and that key. A package that yields no key is rejected.
        /// </summary>
        [SuppressMessage(category: "Microsoft.Design", checkId: "CA1062:Validate arguments of public methods", Justification = "It reads validly as is.")]
        public bool IsFirmwarePackageCompatible(Qualefen.Chp.CodePackage.ICodePackageProperties codePackageProperties)
        {
            if (codePackageProperties == null)
            {
                throw new ArgumentNullException("codePackageProperties");
            }

            var result = (m_firmwareName == UnknownDeviceName);
            if (!result)
            {
                MetadataKey key = null;
                var dataBase = codePackageProperties as ICodePackageData;
                if (dataBase != null)
                {
                    key = dataBase.MetadataKey;
                }
                else
                {
                    if ((codePackageProperties.MetadataName != null) && (codePackageProperties.MetadataVersion != null))
                    {
                        key = new MetadataKey(codePackageProperties.MetadataName, codePackageProperties.MetadataVersion);
                    }
                }

                if (key != null)
                {
                    if (ParentService.MetadataCache.MetadataOptions.AutomaticallyUpdateMetadata)
                    {
                        var newKey = ParentService.MetadataCache.GetLatestMetadataKey(key);
                        if (newKey != null)
                        {
                            key = newKey;
                        }
                    }

                    result = ParentService.CompatibilityCache.IsFirmwareCompatible(m_firmwareName, key.MetadataVersion, key.MetadataName);
                }   
            }

            return result;
        }

        /// <summary>
        /// Starts UpdatingFirmware only when the device is Idle, supported and compatible;
        /// otherwise the request is ignored without error. GoToState casts the operation to
        /// UpdateEthernetFirmwareOperation, so any other subtype throws InvalidCastException there.
        /// </summary>
        [SuppressMessage(category: "Microsoft.Design", checkId: "CA1062:Validate arguments of public methods", Justification = "This reads validly as is.")]
        [SuppressMessage(category: "Microsoft.Design", checkId: "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Device must operate as it currently does.")]
        public void BeginFirmwareUpdate(UpdateFirmwareOperation updateFirmwareOperation)
        {
            if (updateFirmwareOperation == null)
            {
                throw new ArgumentNullException("updateFirmwareOperation");
            }

            if ((m_state.StateType == DeviceStateType.Idle) && SupportsFirmwareUpdates && IsFirmwarePackageCompatible(updateFirmwareOperation.CodePackage.Properties))
            {
                GoToState(DeviceStateType.UpdatingFirmware, updateFirmwareOperation);
            }
        }


        /// <summary>
        /// Announces a reset. While the flag is set, ConnectMainDevice holds back IsConnected and
        /// ancillary associations are queued, until OnResetDetected replays them.
        /// </summary>
        void IResettableDevice.ExpectReset()
        {
            m_expectingReset = true;
            OnIsResetPendingChanged(EventArgs.Empty);
        }

        event EventHandler<EventArgs> IResettableDevice.ResetDetected
        {
            add
            {
                lock (m_resetCallbackLock)
                {
                    m_resetDetected += value;
                }
            }

            remove
            {
                lock (m_resetCallbackLock)
                {
                    m_resetDetected -= value;
                }
            }
        }

        /// <summary>
        /// Ends a reset wait: it clears the flag, marks the device connected, replays the queued
        /// ancillary associations and then raises ResetDetected. The flag is cleared first, so
        /// associations arriving during the replay are applied directly.
        /// </summary>
        protected virtual void OnResetDetected(EventArgs e)
        {
            m_expectingReset = false;
            IsConnected = true;
            // The list is swapped for a new one before the replay, so the loop works on a fixed
            // list and later deferrals start empty.
            List<string> pendingAncillaryDevices = m_pendingAncillaryDevices;
            m_pendingAncillaryDevices = new List<string>();
            foreach (var name in pendingAncillaryDevices)
            {
                AssociateAncillaryDevice(name);
            }

            // The handler is read under the lock and invoked after the lock is released, so
            // handlers never run while it is held.
            EventHandler<EventArgs> callback;
            lock (m_resetCallbackLock)
            {
                callback = m_resetDetected;
            }

            if (callback != null)
            {
                callback(this, e);
            }
        }

        event EventHandler IConnectableDevice.IsResetPendingChanged
        {
            add
            {
                lock (m_resetCallbackLock)
                {
                    m_isResetPendingChanged += value;
                }
            }

            remove
            {
                lock (m_resetCallbackLock)
                {
                    m_isResetPendingChanged -= value;
                }
            }
        }

        protected virtual void OnIsResetPendingChanged(EventArgs e)
        {
            EventHandler callback;
            lock (m_resetCallbackLock)
            {
                callback = m_isResetPendingChanged;
            }

            if (callback != null)
            {
                callback(this, e);
            }
        }

        /// <summary>
        /// Applies a connection report for the main device. It re-enables telemetry adoption;
        /// copies the setup identifier, metafile version, port, versions, support flags and
        /// connection owner; records the connect time and merges components. It then settles the
        /// variant for the current state, drops engines of another setup, and sets IsConnected
        /// unless a reset is expected. A device held elsewhere ends up Unavailable.
        /// </summary>
        void IConnectableDevice.ConnectMainDevice(ConnectedDeviceDetails details, IEnumerable<DeviceComponent> components)
        {
            if (details == null)
            {
                throw new ArgumentNullException("details");
            }

            if (components == null)
            {
                throw new ArgumentNullException("components");
            }

            Log.Add(Severity.Debug, m_source, "Connecting main device");
            m_telemetryDisabledWhileSendInProgress = false;
            SetupIdentifier = details.SetupIdentifier;
            MetafileVersion = details.MetafileVersion;
            // Assigning OSPort also rebuilds the main endpoint in IPEndPoints.
            OSPort = details.OSPort;

            // Collects version and component changes so that ComponentsChanged is raised once.
            bool infoChanged = false;
            if (m_bootVersion != details.BootVersion)
            {
                m_bootVersion = details.BootVersion;
                OnBootVersionChanged(EventArgs.Empty);
                infoChanged = true;
            }

            if (m_osVersion != details.OSVersion)
            {
                m_osVersion = details.OSVersion;
                OnOSVersionChanged(EventArgs.Empty);
                infoChanged = true;
            }

            if (m_applicationVersion != details.ApplicationVersion)
            {
                m_applicationVersion = details.ApplicationVersion;
                OnApplicationVersionChanged(EventArgs.Empty);
                infoChanged = true;
            }

            m_applicationDeviceName = details.ApplicationDeviceName;
            SupportsVariants = details.SupportsVariants;
            // Firmware updates are offered exactly when variants are supported.
            SupportsFirmwareUpdates = SupportsVariants;
            SupportsNetworkAddressChange = details.SupportsNetworkAddressChange;
            ConnectedMachineName = details.ConnectedMachineName;
            IsConnectedToADifferentPort = details.IsConnectedToADifferentPort;
            this.m_lastConnectedUtc = DateTime.UtcNow;
            this.OnPropertyChanged(s_lastConnectedChanged);

            // Components are merged by name: new or differing ones replace the stored entry, and
            // stored components missing from the report are kept.
            foreach (var converted in ConvertDeviceComponentsToEthernetDeviceComponents(components))
            {
                EthernetDeviceComponent current;
                if (!m_deviceComponents.TryGetValue(converted.Name, out current) || !current.Equals(converted))
                {
                    m_deviceComponents[converted.Name] = converted;
                    infoChanged = true;
                }
            }

            m_firmwareName = !string.IsNullOrEmpty(details.FirmwareName) ? details.FirmwareName.Split('@').First() : UnknownDeviceName;
            if (infoChanged)
            {
                OnComponentsChanged(EventArgs.Empty);
            }

            // The reported variant becomes the baseline that SetVariant compares against.
            m_originalVariant = details.Variant;
            switch (State)
            {
                case DeviceStateType.Disconnected:
                case DeviceStateType.Initializing:
                case DeviceStateType.Idle:
                case DeviceStateType.Busy:
                case DeviceStateType.UpdatingFirmware:
                case DeviceStateType.Offloading:
                    // In settled states the reported variant is adopted, unless a locally
                    // requested change is still pending, in which case the request is kept.
                    if (IsVariantChangePending)
                    {
                        break;
                    }

                    Variant = details.Variant;
                    break;
                case DeviceStateType.Sending:
                    // During a send the reported variant is held back, and m_state_Completed
                    // resolves it against any pending change once Sending completes.
                    m_variantAfterSend = details.Variant;
                    break;

                case DeviceStateType.SendingToAuxiliaries:
                case DeviceStateType.SendingUpdates:
                case DeviceStateType.CheckingDataSets:
                case DeviceStateType.Error:
                case DeviceStateType.Disposed:
                case DeviceStateType.NotSupported:
                case DeviceStateType.Unavailable:
                    break;
                default:
                    throw new UnexpectedEnumValueException("StateType", (int)m_state.StateType, typeof(DeviceStateType));
            }

            // Engines decoding a setup other than the one the device now reports are detached; a
            // copy is iterated because removal edits the list.
            foreach (RadioDecodeEngine engine in m_telemetryRadioDecodeEngines.ToList())
            {
                if (engine.SetupIdentifier != details.SetupIdentifier)
                {
                    RemoveTelemetryDataSource(engine);
                }
            }

            // While a reset is expected, OnResetDetected reports the connection later. The reset
            // monitor is started here directly, since the IsConnected setter that normally starts
            // it does not run.
            if (!m_expectingReset)
            {
                IsConnected = true;
            }
            else
            {
                Log.Add(Severity.Debug, m_source, "Pending reporting connection to main device");
                if (m_resetTimeMonitor != null)
                {
                    m_resetTimeMonitor.Start();
                }
            }

            // When the device is held elsewhere, a running send is aborted first, and the move to
            // Unavailable is posted to the dispatcher, where it is skipped if the device has been
            // disposed by then. Otherwise the move happens at once.
            if (!string.IsNullOrEmpty(details.ConnectedMachineName) || details.IsConnectedToADifferentPort)
            {
                var sendingState = m_state as SendingState;
                if (sendingState != null)
                {
                    sendingState.Abort(Properties.Resources.SendResult_SocketConnectionFailure);
                    m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            if (!m_isDisposed)
                            {
                                GoToState(DeviceStateType.Unavailable);
                            }
                        }));
                }
                else
                {
                    this.GoToState(DeviceStateType.Unavailable);
                }
            }
        }
        /// <summary>
        /// Replaces an ancillary device's components and raises ComponentsChanged only when none
        /// were stored, the count differs, or a new component is not among the stored ones by
        /// EthernetDeviceComponent equality. The stored value is a deferred Select over the
        /// caller's sequence, so every enumeration creates new component objects.
        /// </summary>
        void IConnectableDevice.SetAncillaryDeviceComponents(string name, IEnumerable<DeviceComponent> components)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (components == null)
            {
                throw new ArgumentNullException("components");
            }

            IEnumerable<EthernetDeviceComponent> oldComponents;
            if (!m_ancillaryDeviceComponents.TryGetValue(name, out oldComponents) || oldComponents.ToList().Count != components.ToList().Count || components.Any(c => !oldComponents.Contains(ConvertDeviceComponentToEthernetDeviceComponent(c))))
            {
                m_ancillaryDeviceComponents[name] = ConvertDeviceComponentsToEthernetDeviceComponents(components);
                OnComponentsChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stores an auxiliary device's components for FindComponent. They are replaced on every
        /// call with no event, since Components does not list them.
        /// </summary>
        void IConnectableDevice.SetAuxiliaryDeviceComponents(string name, IEnumerable<DeviceComponent> components)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (components == null)
            {
                throw new ArgumentNullException("components");
            }

            m_auxiliaryDeviceComponents[name] = ConvertDeviceComponentsToEthernetDeviceComponents(components);
        }

        /// <summary>
        /// Records the ancillary endpoint and refreshes the main one. The device is then marked
        /// connected at once or, while a reset is expected, its name is queued once for
        /// OnResetDetected.
        /// </summary>
        void IConnectableDevice.AssociateAncillaryDevice(string name, IPEndPoint ipEndPoint)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (ipEndPoint == null)
            {
                throw new ArgumentNullException("ipEndPoint");
            }

            Log.Add(Severity.Debug, m_source, "Connecting ancillary device \"" + name + "\"");
            IPEndPoints[string.Empty] = new IPEndPoint(DevicePresenceContext.Details.IPAddress, OSPort);
            IPEndPoints[name] = ipEndPoint;
            if (!m_expectingReset)
            {
                AssociateAncillaryDevice(name);
            }
            else
            {
                if (!m_pendingAncillaryDevices.Contains(name))
                {
                    Log.Add(Severity.Debug, m_source, "Pending reporting connection to ancillary device \"" + name + "\"");
                    m_pendingAncillaryDevices.Add(name);
                }
            }
        }

        /// <summary>
        /// Adds the name once, but raises IsConnectedChanged on every call, repeat associations
        /// included.
        /// </summary>
        private void AssociateAncillaryDevice(string name)
        {
            if (!m_connectedAncillaryDevices.Contains(name))
            {
                m_connectedAncillaryDevices.Add(name);
                OnConnectedAncillaryDevicesChanged(EventArgs.Empty);
            }

            OnIsConnectedChanged(EventArgs.Empty);
            if (SetupIdentifier != Guid.Empty && !m_parentService.PCPrivateDataSetCache.Contains(SetupIdentifier))
            {
                // The PC Private data may only be obtainable once the ancillary device is present, so try again.
                Log.Add(Severity.Information, m_source, "Ancillary device detected, attempting to obtain PC-Private again");
                GoToState(DeviceStateType.Initializing);
            }
        }

        /// <summary>
        /// Records an auxiliary device's endpoints, and adds its key to the auxiliary list and its
        /// id to the ancillary name list, each only if absent. Unlike ancillary devices, it is not
        /// deferred while a reset is expected.
        /// </summary>
        void IConnectableDevice.AssociateAuxiliaryDevice(AuxiliaryDeviceInfo auxiliaryKey, IPEndPoint ipEndPoint)
        {
            if (auxiliaryKey == null)
            {
                throw new ArgumentNullException("auxiliaryKey");
            }

            if (ipEndPoint == null)
            {
                throw new ArgumentNullException("ipEndPoint");
            }

            var name = auxiliaryKey.Id;
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The Id of the auxiliary key can not be null", "auxiliaryKey");
            }

            Log.Add(Severity.Debug, m_source, "Connecting auxiliary device \"" + name + "\"");
            IPEndPoints[string.Empty] = new IPEndPoint(DevicePresenceContext.Details.IPAddress, OSPort);
            IPEndPoints[name] = ipEndPoint;
            if (!m_connectedAuxiliaryDeviceKeys.Contains(new AuxiliaryDeviceKey(auxiliaryKey)))
            {
                m_connectedAuxiliaryDeviceKeys.Add(new AuxiliaryDeviceKey(auxiliaryKey));
                OnConnectedAuxiliaryDevicesChanged(EventArgs.Empty);
            }

            if (!m_connectedAncillaryDevices.Contains(name))
            {
                m_connectedAncillaryDevices.Add(name);
                OnConnectedAncillaryDevicesChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Clears the setup identifier on every call, even when not connected, then drops
        /// IsConnected, which stops the reset monitor and raises IsConnectedChanged.
        /// </summary>
        void IConnectableDevice.Disconnect()
        {
            SetupIdentifier = Guid.Empty;
            if (IsConnected)
            {
                Log.Add(Severity.Debug, m_source, "Disconnected main device");
                IsConnected = false;
            }
        }

        /// <summary>
        /// Also removes the name from AncillariesRequiringSetupSendRequest; names that are not
        /// connected are ignored.
        /// </summary>
        void IConnectableDevice.DisconnectAncillary(string ancillaryName)
        {
            if (m_connectedAncillaryDevices.Contains(ancillaryName))
            {
                AncillariesRequiringSetupSendRequest.Remove(ancillaryName);
                Log.Add(Severity.Debug, m_source, "Disconnected ancillary device \"" + ancillaryName + "\"");
                m_connectedAncillaryDevices.Remove(ancillaryName);
                OnConnectedAncillaryDevicesChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Removes both the auxiliary key and its id from the ancillary name list, raising a change
        /// event for each list that held it.
        /// </summary>
        void IConnectableDevice.DisconnectAuxiliary(AuxiliaryDeviceInfo auxiliaryKey)
        {
            var auxiliaryDeviceName = auxiliaryKey.Id;
            if (m_connectedAuxiliaryDeviceKeys.Contains(new AuxiliaryDeviceKey(auxiliaryKey)))
            {
                Log.Add(Severity.Debug, m_source, "Disconnected auxiliary device \"" + auxiliaryDeviceName + "\"");
                m_connectedAuxiliaryDeviceKeys.Remove(new AuxiliaryDeviceKey(auxiliaryKey));
                OnConnectedAuxiliaryDevicesChanged(EventArgs.Empty);
            }

            if (m_connectedAncillaryDevices.Contains(auxiliaryDeviceName))
            {
                m_connectedAncillaryDevices.Remove(auxiliaryDeviceName);
                OnConnectedAncillaryDevicesChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Treats a change of the device's reset time as a detected reset.
        /// </summary>
        internal void OnResetTimeChanged()
        {
            OnResetDetected(EventArgs.Empty);
        }

        internal OSUtilitySocketHandler UtilitySocketHandler
        {
            [DebuggerStepThrough]
            get
            {
                return m_utilityHandler;
            }
        }

        internal IDevicePresenceContext DevicePresenceContext
        {
            [DebuggerStepThrough]
            get
            {
                return m_presenceContext;
            }
        }

        internal EthernetService ParentService
        {
            [DebuggerStepThrough]
            get
            {
                return m_parentService;
            }
        }

        /// <summary>
        /// Rebuilds the setup-dependent services for the setup being sent, from its PC Private if
        /// it is cached.
        /// </summary>
        internal void OnPreSendComplete(Guid setupBeingSent)
        {
            RecreateSetupDependentMetadata(setupBeingSent);
        }

        /// <summary>
        /// Endpoints by device name, with the empty string standing for the main device; only
        /// discovery devices get this map.
        /// </summary>
        internal Dictionary<string, IPEndPoint> IPEndPoints
        {
            get;
            private set;
        }

        /// <summary>
        /// Taken from the parent service in Initialize and cleared in Dispose.
        /// </summary>
        internal BackgroundOutingService BackgroundOutingService
        {
            get;
            private set;
        }

        void GoToState(DeviceStateType deviceStateType)
        {
            GoToState(deviceStateType, null);
        }

        /// <summary>
        /// Single entry point for state changes. It disposes the current state, builds the new one
        /// with any per-state cleanup, hooks Completed, Connected, Disconnected and Error before
        /// Initialize so events raised there are handled, then raises StateChanged and refreshes
        /// CanRead and CanUpdateFirmware. param must match: SendProgress for sends,
        /// IEnumerable&lt;string&gt; for CheckingDataSets, UpdateEthernetFirmwareOperation for
        /// firmware.
        /// </summary>
        void GoToState(DeviceStateType deviceStateType, object param)
        {
            string oldStateName = CleanUpState();
            Log.Add(Severity.Debug, m_source, string.Format("State changing from '{0}' to '{1}'", oldStateName, deviceStateType));

            switch (deviceStateType)
            {
                case DeviceStateType.Busy:
                    m_state = new BusyState(this);
                    break;
                case DeviceStateType.Offloading:
                    m_state = new OffloadingState(this);
                    break;
                case DeviceStateType.Disconnected:
                    m_state = new DisconnectedState(this);
                    CleanUpSetupDependentMetadata();
                    UpdateServices();
                    break;
                case DeviceStateType.NotSupported:
                    CleanUpSetupDependentMetadata();
                    UpdateServices();
                    m_state = new NotSupportedState(this);
                    break;
                case DeviceStateType.Initializing:
                    CleanUpSetupDependentMetadata();
                    m_state = new InitializingState(this);
                    break;
                case DeviceStateType.Idle:
                    // StartIdling may create a BusyState or InitializingState instead of an
                    // IdleState, so the closing log line names the class actually created.
                    StartIdling();
                    
                    break;
                case DeviceStateType.Error:
                    m_state = new ErrorState(this);
                    CleanUpSetupDependentMetadata();
                    UpdateServices();
                    break;
                case DeviceStateType.Sending:
                case DeviceStateType.SendingToAuxiliaries:
                    // Setup services are rebuilt and telemetry is switched off before the sending
                    // state is constructed.
                    PrepareToSend();
                    m_state = new SendingState(this, (SendProgress)param, deviceStateType);
                    break;
                case DeviceStateType.SendingUpdates:
                    m_state = new SendingUpdatesState(this, (SendProgress)param);
                    break;
                case DeviceStateType.CheckingDataSets:
                    m_state = new CheckingDataSetsState(this, (IEnumerable<string>)param);
                    break;
                case DeviceStateType.UpdatingFirmware:
                    CleanUpSetupDependentMetadata();
                    m_state = new UpdatingFirmwareState(this, new CodeLoader(m_isLittleEndian), (UpdateEthernetFirmwareOperation)param);
                    break;
                case DeviceStateType.Unavailable:
                    m_state = new UnavailableState(this);
                    break;
                case DeviceStateType.Disposed:
                    CleanUpSetupDependentMetadata();
                    // Disposed cannot be entered here. Setup metadata is cleaned up before the
                    // exception, and m_state stays null.
                    throw new InvalidEnumArgumentException("'Disposed' is not an appropriate value for this method.");
                default:
                    throw new InvalidEnumArgumentException("deviceStateType", (int)deviceStateType, typeof(DeviceStateType));
            }

            Log.Add(Severity.Debug, m_source, "State changed from '" + oldStateName + "' to '" + m_state.GetType().Name + "'");
            m_state.Completed += m_state_Completed;
            m_state.Connected += m_state_Connected;
            m_state.Disconnected += m_state_Disconnected;
            m_state.Error += m_state_Error;
            m_state.Initialize();
            OnStateChanged(EventArgs.Empty);
            UpdateCanRead();
            UpdateCanUpdateFirmware();
        }

        /// <summary>
        /// Unhooks and disposes the current state and returns its class name for logging, or
        /// "(none)" if there was no state.
        /// </summary>
        string CleanUpState()
        {
            string oldName;
            if (m_state != null)
            {
                oldName = m_state.GetType().Name;
                m_state.Completed -= m_state_Completed;
                m_state.Connected -= m_state_Connected;
                m_state.Disconnected -= m_state_Disconnected;
                m_state.Error -= m_state_Error;
                m_state.Dispose();
                m_state = null;
            }
            else
            {
                oldName = "(none)";
            }

            return oldName;
        }

        /// <summary>
        /// Chooses the state behind a request for Idle. A queued operation wins and gives Busy.
        /// Otherwise setup services are built: on success the device idles, resets the retry count
        /// and connects the watch service. On failure it retries through Initializing while the
        /// count is at most s_maxAttemptsToGetPCPrivate, then idles without auto-offload. Example:
        /// failures at counts 0 to 3 each retry, and the fifth failure idles.
        /// </summary>
        void StartIdling()
        {
            if (StartAnyPendingEthernetDeviceOperation())
            {
                m_state = new BusyState(this);
            }
            else
            {
                var oldOffloadService = OffloadService;
                if (CreateSetupDependentMetadata(SetupIdentifier))
                {
                    // Auto-offload is offered only when this call created a new offload service,
                    // so returning to Idle with the same service does not trigger another offload.
                    // Automatic mode follows the global offload option, AlwaysEnabled always
                    // enables it, and any other mode disables it.
                    bool autoOffloadEnabled = (oldOffloadService != OffloadService) && ((OffloadProperties.AutoOffloadMode == AutoOffloadMode.Automatic) ? ParentService.OffloadOptions.IsAutoOffloadEnabled : (OffloadProperties.AutoOffloadMode == AutoOffloadMode.AlwaysEnabled));
                    m_state = new IdleState(this, autoOffloadEnabled);
                    m_attemptsMadeToGetPCPrivate = 0;
                    if (m_watchService != null)
                    {
                        m_watchService.Connect();
                    }
                }
                else if (m_attemptsMadeToGetPCPrivate <= s_maxAttemptsToGetPCPrivate)
                {
                    m_state = new InitializingState(this);
                    ++m_attemptsMadeToGetPCPrivate;
                }
                else
                {
                    m_state = new IdleState(this, false);
                }
            }
        }

        /// <summary>
        /// Readies a send. It drops the offload service, stops UpdateServices adopting telemetry
        /// until the next ConnectMainDevice, detaches every engine and forgets any variant reported
        /// during an earlier send. It then rebuilds the setup services and clears the watch
        /// service's telemetry channels.
        /// </summary>
        void PrepareToSend()
        {
            OffloadService = null;
            m_telemetryDisabledWhileSendInProgress = true;
            foreach (RadioDecodeEngine engine in m_telemetryRadioDecodeEngines.ToList())
            {
                RemoveTelemetryDataSource(engine);
            }

            m_variantAfterSend = null;
            RecreateSetupDependentMetadata(SetupIdentifier);
            if (m_watchService != null)
            {
                m_watchService.ClearTelemetryChannels();
            }
        }

        /// <summary>
        /// Cleanup nulls all three services first, so the following create rebuilds each of them.
        /// </summary>
        void RecreateSetupDependentMetadata(Guid setupIdentifier)
        {
            CleanUpSetupDependentMetadata();
            CreateSetupDependentMetadata(setupIdentifier);
        }

        /// <summary>
        /// Each assignment goes through a property setter; the offload, context and watch setters
        /// dispose and unhook the service they replace.
        /// </summary>
        void CleanUpSetupDependentMetadata()
        {
            Log.Add(Severity.Information, m_source, "Cleaning up setup dependent metadata");
            OffloadService = null;
            MetadataDeviceContext = null;
            WatchService = null;
            TelltaleService = null;
            Log.Add(Severity.Information, m_source, "Finished cleaning up setup dependent metadata");
        }

        /// <summary>
        /// Builds whichever of metadata device context, offload service and watch service is
        /// missing, from the cached PC Private for setupIdentifier, and reports whether the setup
        /// metadata is available. An empty identifier needs nothing and returns true. An uncached
        /// PC Private returns false, as does an unparsable one, which is also removed from the
        /// cache. When all three exist, it returns true.
        /// </summary>
        bool CreateSetupDependentMetadata(Guid setupIdentifier)
        {
            bool metadataCreated = true;
            // DeviceName is refreshed from the name cache first; this reads Key, so the method
            // needs a discovery device.
            DeviceName = m_parentService.DeviceNameCache.GetDeviceName(Key.MetadataName);
            if (setupIdentifier != Guid.Empty)
            {
                metadataCreated = false;
                Stream pcPrivateDataSet;
                if (ParentService.PCPrivateDataSetCache.TryOpenDataSetRead(setupIdentifier, out pcPrivateDataSet))
                {
                    try
                    {
                        Log.Add(Severity.Information, m_source, "Recreating setup dependent metadata");
                        metadataCreated = true;
                        if (OffloadService == null || WatchService == null || MetadataDeviceContext == null)
                        {
                            metadataCreated = false;
                            IDataSetStore pcPrivateDataSetStore = null;
                            try
                            {
                                Log.Add(Severity.Information, m_source, "Obtaining PCPrivate DataSetStore");
                                pcPrivateDataSetStore = DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivateDataSet);
                                metadataCreated = true;
                                Log.Add(Severity.Information, m_source, "Successfully obtained PCPrivate DataSetStore");
                            }
                            catch (FileFormatException)
                            {
                                Log.Add(Severity.Information, m_source, "Failed to obtain PCPrivate DataSetStore");
                                pcPrivateDataSet.Dispose();
                                pcPrivateDataSet = null;
                                Log.Add(Severity.Information, m_source, "Removed PC Private stream as we couldn't understand it");
                                ParentService.PCPrivateDataSetCache.Remove(setupIdentifier);
                            }

                            if (metadataCreated)
                            {
                                if (MetadataDeviceContext == null)
                                {
                                    var metadataKey = DetermineMetadataKeyFromPCPrivate(pcPrivateDataSetStore);
                                    if (metadataKey != null)
                                    {
                                        // MetadataKey may move to the latest cached version. The
                                        // context itself is created with the key the setup
                                        // requires, and only when the cache reports that key
                                        // compatible.
                                        MetadataKey = ParentService.MetadataCache.MetadataOptions.AutomaticallyUpdateMetadata ? ParentService.MetadataCache.GetLatestMetadataKey(metadataKey) : metadataKey;
                                        Version metadataVersion;
                                        if (ParentService.MetadataCache.IsCompatible(metadataKey, out metadataVersion))
                                        {
                                            try
                                            {
                                                Log.Add(Severity.Information, m_source, "Recreating MetadataDeviceContext");
                                                MetadataDeviceContext = MetadataDeviceContextFactory.CreateContext(metadataKey, CreateMetadataDeviceContextParameters(setupIdentifier), this, ParentService.MetadataCache, pcPrivateDataSet);
                                                Log.Add(Severity.Information, m_source, "Successfully recreated MetadataDeviceContext");
                                            }
                                            catch (KeyNotFoundException)
                                            {
                                                // A missing metadata entry leaves the context null
                                                // but still counts as success, so the offload and
                                                // watch services are built anyway.
                                                Log.Add(Severity.Information, m_source, "Failed to recreate MetadataDeviceContext - no appropriate metadata in cache (PC private cache does contain setup)");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log.Add(Severity.Information, m_source, "Failed to recreate MetadataDeviceContext - no appropriate metadata in cache");
                                    }
                                }

                                if (OffloadService == null)
                                {
                                    OffloadService = new Offload.OffloadService(this, pcPrivateDataSetStore, ParentService.OffloadOptions);
                                }

                                // The watch service is rebuilt whenever any of the three was
                                // missing, replacing an existing one.
                                CreateWatchService(pcPrivateDataSetStore);
                            }
                        }
                    }
                    finally
                    {
                        // The PC Private stream is disposed here on every path that still holds
                        // it.
                        if (pcPrivateDataSet != null)
                        {
                            pcPrivateDataSet.Dispose();
                        }
                    }
                }
            }

            return metadataCreated;
        }

        /// <summary>
        /// The parameters carry the main endpoint, byte order, setup identifier and the ancillaries
        /// listed in the presence details.
        /// </summary>
        MetadataDeviceContextParameters CreateMetadataDeviceContextParameters(Guid setupIdentifier)
        {
            Log.Add(Severity.Information, m_source, "Creating MetadataDeviceContextParameters");
            MetadataDeviceContextParameters result = new MetadataDeviceContextParameters(new IPEndPoint(m_presenceContext.Details.IPAddress, OSPort), IsLittleEndian, setupIdentifier, m_presenceContext.Details.Ancillaries.Values.ToMetadataDeviceContextInfos());
            Log.Add(Severity.Information, m_source, "Finished creating MetadataDeviceContextParameters");
            return result;
        }

        /// <summary>
        /// CanRead needs an Idle or Busy state, a known setup identifier with its PC Private in the
        /// cache, and the metadata that setup requires. With automatic metadata updates any version
        /// at least that high will do; otherwise it must be that exact version. An unparsable PC
        /// Private is removed from the cache and gives false.
        /// </summary>
        void UpdateCanRead()
        {
            bool canRead = (((State == DeviceStateType.Idle) || (State == DeviceStateType.Busy)) && (SetupIdentifier != Guid.Empty) && (ParentService.PCPrivateDataSetCache.Contains(SetupIdentifier)));
            Stream pcPrivateDataSet;
            if (canRead && ParentService.PCPrivateDataSetCache.TryOpenDataSetRead(SetupIdentifier, out pcPrivateDataSet))
            {
                try
                {
                    using (IDataSetStore pcPrivateDataSetStore = DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivateDataSet))
                    {
                        var metadataKey = DetermineMetadataKeyFromPCPrivate(pcPrivateDataSetStore);
                        canRead = ParentService.MetadataCache.MetadataOptions.AutomaticallyUpdateMetadata ? ParentService.MetadataCache.ContainsAtLeastMetadata(metadataKey) : ParentService.MetadataCache.ContainsSpecificMetadata(metadataKey);
                    }
                }
                catch (FileFormatException)
                {
                    pcPrivateDataSet.Dispose();
                    pcPrivateDataSet = null;
                    ParentService.PCPrivateDataSetCache.Remove(SetupIdentifier);
                    canRead = false;
                }
                finally
                {
                    if (pcPrivateDataSet != null)
                    {
                        pcPrivateDataSet.Dispose();
                    }
                }
            }

            CanRead = canRead;
        }

        /// <summary>
        /// Maps the offload state to a device state: Error to Error; Offloading, Deleting and
        /// Refreshing to Offloading; Idle to Idle. It applies that state only while the device is
        /// Idle or Offloading and the mapped state differs; other device states ignore offload
        /// changes.
        /// </summary>
        void OffloadService_StateChanged(object sender, EventArgs e)
        {
            if (OffloadService != null)
            {
                DeviceStateType newState;
                switch (OffloadService.State)
                {
                    case OffloadServiceState.Error:
                        newState = DeviceStateType.Error;
                        break;
                    case OffloadServiceState.Offloading:
                    case OffloadServiceState.Deleting:
                    case OffloadServiceState.Refreshing:
                        newState = DeviceStateType.Offloading;
                        break;
                    case OffloadServiceState.Idle:
                        newState = DeviceStateType.Idle;
                        break;
                    default:
                        throw new UnexpectedEnumValueException("State", (int)OffloadService.State, typeof(OffloadServiceState));
                }

                switch (State)
                {
                    case DeviceStateType.Disconnected:
                        break;
                    case DeviceStateType.Initializing:
                        break;
                    case DeviceStateType.Busy:
                        break;
                    case DeviceStateType.Sending:
                        break;
                    case DeviceStateType.SendingToAuxiliaries:
                        break;
                    case DeviceStateType.SendingUpdates:
                        break;
                    case DeviceStateType.CheckingDataSets:
                        break;
                    case DeviceStateType.Error:
                        break;
                    case DeviceStateType.NotSupported:
                        break;
                    case DeviceStateType.Disposed:
                        break;
                    case DeviceStateType.UpdatingFirmware:
                        break;
                    case DeviceStateType.Unavailable:
                        break;
                    case DeviceStateType.Idle:
                    case DeviceStateType.Offloading:
                        if (newState != State)
                        {
                            GoToState(newState);
                        }

                        break;
                    default:
                        throw new UnexpectedEnumValueException("State", (int)State, typeof(DeviceStateType));
                }
            }
        }

        /// <summary>
        /// Keeps Busy in step with the metadata device context while the device is Idle or Busy. A
        /// busy context turns Idle into Busy, and a context that stops being busy moves Busy to the
        /// state matching the offload service. Other states ignore the change.
        /// </summary>
        void m_metadataDeviceContext_IsBusyChanged(object sender, EventArgs e)
        {
            switch (State)
            {
                case DeviceStateType.Idle:
                case DeviceStateType.Busy:
                    bool isBusy = false;
                    if (MetadataDeviceContext != null)
                    {
                        isBusy = MetadataDeviceContext.IsBusy;
                    }

                    if (State == DeviceStateType.Busy)
                    {
                        if (!isBusy)
                        {
                            // Leaving Busy, the offload state decides the target, so an offload
                            // still in progress resumes Offloading instead of Idle.
                            switch (OffloadService.State)
                            {
                                case OffloadServiceState.Error:
                                    GoToState(DeviceStateType.Error);
                                    break;
                                case OffloadServiceState.Offloading:
                                case OffloadServiceState.Deleting:
                                case OffloadServiceState.Refreshing:
                                    GoToState(DeviceStateType.Offloading);
                                    break;
                                case OffloadServiceState.Idle:
                                    GoToState(DeviceStateType.Idle);
                                    break;
                                default:
                                    throw new UnexpectedEnumValueException("State", (int)OffloadService.State, typeof(OffloadServiceState));
                            }
                        }
                    }
                    else
                    {
                        if (isBusy)
                        {
                            GoToState(DeviceStateType.Busy);
                        }
                    }

                    break;
                case DeviceStateType.Initializing:
                case DeviceStateType.Sending:
                case DeviceStateType.SendingToAuxiliaries:
                case DeviceStateType.CheckingDataSets:
                case DeviceStateType.Error:
                case DeviceStateType.NotSupported:
                case DeviceStateType.Disposed:
                case DeviceStateType.Offloading:
                case DeviceStateType.UpdatingFirmware:
                case DeviceStateType.SendingUpdates:
                case DeviceStateType.Unavailable:
                case DeviceStateType.Disconnected:
                    return;
                default:
                    throw new UnexpectedEnumValueException("State", (int)State, typeof(DeviceStateType));
            }
        }
        /// <summary>
        /// Moves to Error unless the device is already there. An error during an auxiliary-only
        /// send instead returns to Idle when connected, or to Disconnected otherwise.
        /// </summary>
        void m_state_Error(object sender, EventArgs e)
        {
            if ((m_state != null) && (m_state.StateType != DeviceStateType.Error))
            {
                if (m_state.StateType != DeviceStateType.SendingToAuxiliaries)
                {
                    Log.Add(Severity.Debug, m_source, string.Format("Error reported by current state '{0}', move device to error state.", m_state.StateType));
                    GoToState(DeviceStateType.Error);
                }
                else
                {
                    if (IsConnected)
                    {
                        Log.Add(Severity.Debug, m_source, "Error reported during auxiliary send, move device to idle state.");
                        GoToState(DeviceStateType.Idle);
                    }
                    else
                    {
                        Log.Add(Severity.Debug, m_source, "Error reported during auxiliary send, move device to disconnected state.");
                        GoToState(DeviceStateType.Disconnected);
                    }
                }
            }
        }

        /// <summary>
        /// Moves to Disconnected when the current state reports a disconnection, unless the device
        /// is already there.
        /// </summary>
        void m_state_Disconnected(object sender, EventArgs e)
        {
            if ((m_state != null) && (m_state.StateType != DeviceStateType.Disconnected))
            {
                GoToState(DeviceStateType.Disconnected);
            }
        }

        /// <summary>
        /// A connection reported while Disconnected, in Error or Unavailable restarts setup if the
        /// device is connected: Initializing when it reported a positive OS port, NotSupported
        /// otherwise. Other states ignore it.
        /// </summary>
        void m_state_Connected(object sender, EventArgs e)
        {
            if (m_state != null)
            {
                switch (m_state.StateType)
                {
                    case DeviceStateType.Initializing:
                        break;
                    case DeviceStateType.Idle:
                        break;
                    case DeviceStateType.Busy:
                        break;
                    case DeviceStateType.Sending:
                        break;
                    case DeviceStateType.SendingToAuxiliaries:
                        break;
                    case DeviceStateType.SendingUpdates:
                        break;
                    case DeviceStateType.CheckingDataSets:
                        break;
                    case DeviceStateType.NotSupported:
                        break;
                    case DeviceStateType.Disposed:
                        break;
                    case DeviceStateType.Offloading:
                        break;
                    case DeviceStateType.UpdatingFirmware:
                        break;
                    case DeviceStateType.Disconnected:
                    case DeviceStateType.Error:
                    case DeviceStateType.Unavailable:
                        if (IsConnected)
                        {
                            GoToState((OSPort > 0) ? DeviceStateType.Initializing : DeviceStateType.NotSupported);
                        }
                        break;
                    default:
                        throw new UnexpectedEnumValueException("StateType", (int)m_state.StateType, typeof(DeviceStateType));
                }
            }
        }

        /// <summary>
        /// Chooses the state after the current one finishes. Settled states stay put. Initializing,
        /// Busy, Offloading and firmware updates return to Idle, and data-set checks keep their
        /// checksums and then idle. Sends resolve the variant and idle, while auxiliary and update
        /// sends go to Idle or Disconnected depending on the connection.
        /// </summary>
        void m_state_Completed(object sender, EventArgs e)
        {
            if (m_state != null)
            {
                switch (m_state.StateType)
                {
                    case DeviceStateType.Disconnected:
                        break;
                    case DeviceStateType.Idle:
                        break;
                    case DeviceStateType.Error:
                        break;
                    case DeviceStateType.NotSupported:
                        break;
                    case DeviceStateType.Disposed:
                        break;
                    case DeviceStateType.Unavailable:
                        break;
                    case DeviceStateType.Initializing:
                    case DeviceStateType.Busy:
                    case DeviceStateType.Offloading:
                    case DeviceStateType.UpdatingFirmware:
                        GoToState(DeviceStateType.Idle);
                        break;
                    case DeviceStateType.CheckingDataSets:
                        // The checksums are copied before GoToState, which disposes this state
                        // object.
                        var state = (CheckingDataSetsState)m_state;
                        DynamicDataSetChecksums = new Dictionary<string, uint>(state.Checksums);
                        GoToState(DeviceStateType.Idle);
                        break;
                    case DeviceStateType.Sending:
                        // Example: with "B" requested and pending, a report of "B" during the send
                        // clears the pending flag, while a report of "A" leaves it pending. With
                        // nothing pending, the reported variant is taken as is, including null
                        // when nothing was reported.
                        if (IsVariantChangePending)
                        {
                            if (Variant == m_variantAfterSend)
                            {
                                IsVariantChangePending = false;
                            }
                        }
                        else
                        {
                            Variant = m_variantAfterSend;
                        }

                        GoToState(DeviceStateType.Idle);
                        break;
                    case DeviceStateType.SendingToAuxiliaries:
                    case DeviceStateType.SendingUpdates:
                        if (IsConnected)
                        {
                            GoToState(DeviceStateType.Idle);
                        }
                        else
                        {
                            GoToState(DeviceStateType.Disconnected);
                        }

                        break;
                    default:
                        throw new UnexpectedEnumValueException("StateType", (int)m_state.StateType, typeof(DeviceStateType));
                }
            }
        }

        /// <summary>
        /// Newly added metadata can make a cached setup readable.
        /// </summary>
        void MetadataCache_MetadataAdded(object sender, EventArgs e)
        {
            UpdateCanRead();
        }

        void DeviceNameCache_CacheUpdated(object sender, EventArgs e)
        {
            // Only names starting with s_defaultDeviceNamePrefix are refreshed; any other name is
            // left alone.
            if (DeviceName.StartsWith(s_defaultDeviceNamePrefix))
            {
                DeviceName = ParentService.DeviceNameCache.GetDeviceName(Key.MetadataName);
            }
        }

        /// <summary>
        /// Single-item conversion, used by SetAncillaryDeviceComponents to compare new components
        /// with stored ones.
        /// </summary>
        private static EthernetDeviceComponent ConvertDeviceComponentToEthernetDeviceComponent(DeviceComponent component)
        {
            if (component == null)
            {
                throw new ArgumentNullException("component");
            }

            return new EthernetDeviceComponent(component.Name, component.VersionDescription, component.Version);
        }

        /// <summary>
        /// Returns a deferred Select; each component is converted when the result is enumerated,
        /// not here.
        /// </summary>
        private static IEnumerable<EthernetDeviceComponent> ConvertDeviceComponentsToEthernetDeviceComponents(IEnumerable<DeviceComponent> components)
        {
            if (components == null)
            {
                throw new ArgumentNullException("components");
            }

            return components.Select(component => new EthernetDeviceComponent(component.Name, component.VersionDescription, component.Version));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Captures three numbers separated by single characters as version, and an optional space
        /// followed by a parenthesised word as state, as in "5.2.1 (Beta)".
        /// </summary>
        static Regex s_applicationVersionRegex = new Regex(@"(?<version>\d+.\d+.\d+)(?<state>\s\(\w+\))?");
        static readonly PropertyChangedEventArgs s_lastConnectedChanged = new PropertyChangedEventArgs("LastConnected");

        /// <summary>
        /// Copies the handler before the null check, so a handler removed between the check and the
        /// call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Creates a VersionRetriever for the main endpoint with OnRetrievedVersions as its
        /// callback and passes retryIfBusy through; the field is replaced without disposing an
        /// earlier retriever.
        /// </summary>
        internal void RetrieveVersions(bool retryIfBusy)
        {
            m_versionRetriever = new VersionRetriever(UtilitySocketHandler, IPEndPoints[string.Empty], Key, OnRetrievedVersions, retryIfBusy);
        }

        private void CleanupVersionRetriever()
        {
            if (m_versionRetriever != null)
            {
                m_versionRetriever.Dispose();
                m_versionRetriever = null;
            }
        }

        /// <summary>
        /// Turns a version response into components. Each product number is named through the
        /// component cache; named ones go into the main map and unnamed ones into the unknown map
        /// under their product number. ComponentsChanged is raised once if any named component was
        /// stored. Listeners are notified and the retriever disposed even when the response is
        /// null.
        /// </summary>
        private void OnRetrievedVersions(RetrievedVersionEventArgs e)
        {
            if (e.Response != null)
            {
                string productIdentifier, versionDescription, name;
                bool metadataCacheChanged = false;
                if (ParentService.ComponentCache.IsCacheDirty)
                {
                    ParentService.PopulateComponentCacheFromMetadata();
                }

                foreach (ProductVersionInfo productVersionInfo in e.Response.Data)
                {
                    // Product numbers are formatted with the current culture, and that text is
                    // also the key in the unknown map.
                    productIdentifier = Convert.ToString(productVersionInfo.ProductNumber, CultureInfo.CurrentCulture);
                    // NOTE: It is presumed that the first byte is reserved for a character prefix to the version. e.g. A 1.0.6.0
                    // This is done to distinguish between similar numberings in different projects.
                    string numberWithoutVersion = productVersionInfo.VersionNumber.ToString("X8", CultureInfo.CurrentCulture);
                    string highByteNumber = numberWithoutVersion.Substring(0, 1);
                    int secondhighByteNumber = Convert.ToInt32(numberWithoutVersion.Substring(2, 2), 16);
                    int secondLowByteNumber = Convert.ToInt32(numberWithoutVersion.Substring(4, 2), 16);
                    int lowByteNumber = Convert.ToInt32(numberWithoutVersion.Substring(6, 2), 16);
                    var version = new Version(secondhighByteNumber, secondLowByteNumber, lowByteNumber, 0);
                    versionDescription = highByteNumber + " " + version.ToString(3);
                    name = ParentService.ComponentCache.ObtainComponentNameFromProductNumber(productIdentifier);
                    if (!string.IsNullOrEmpty(name))
                    {
                        Log.Add(Severity.Information, m_source, name + ": " + versionDescription);
                        // Overwrites any component already stored under that name.
                        m_deviceComponents[name] = new EthernetDeviceComponent(name, versionDescription, version);
                        metadataCacheChanged = true;
                    }
                    else
                    {
                        Log.Add(Severity.Information, m_source, "Detected unknown device component (" + productIdentifier + "): " + versionDescription);
                        m_unknownDeviceComponents[productIdentifier] = new EthernetDeviceComponent(productIdentifier, versionDescription, version);
                    }
                }

                if (metadataCacheChanged)
                {
                    OnComponentsChanged(EventArgs.Empty);
                }
            }

            NotifyRetrievedVersions(e);
            CleanupVersionRetriever();
        }

        /// <summary>
        /// Raised after every retrieval, whether or not it returned a response.
        /// </summary>
        internal event EventHandler<RetrievedVersionEventArgs> VersionRetrieverRetrievedVersions;

        private void NotifyRetrievedVersions(RetrievedVersionEventArgs args)
        {
            if (VersionRetrieverRetrievedVersions != null)
            {
                VersionRetrieverRetrievedVersions(this, args);
            }
        }
    }
}
