/*
 * Represents one Ethernet-discovered device and keeps its version, component and connection state
 * current as the connection service reports on it. The IConnectableDevice calls drive the device.
 * ConnectMainDevice sets OSPort, which rewrites the main endpoint under the key String.Empty in
 * IPEndPoints. It then merges the reported versions and components, marks the device connected and
 * starts a version query. The VersionRetriever callback decodes each product version into a
 * component. While m_expectingReset is set, connecting the main device and associating ancillaries
 * are held back until OnResetDetected marks the device connected and replays the pending ancillary
 * names. Property changes are announced through per-property events, and Components is rebuilt
 * from the stored state on every read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Resources;
using System.Text.RegularExpressions;
using System.Windows.Threading;

using Qualefen.UI;

using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.Communication.Discovery;
using Qualefen.Chp.Communication.OSMessages;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.FirmwareUpdate;
using Version = System.Version;

using DordaVio.CalTool.EthernetCodeLoader.Ethernet;
using DordaVio.CalTool.EthernetCodeLoader.Ethernet.States;

using DordaVio.CodeLoading;
using DordaVio.Diagnostics;


namespace DordaVio.CalTool.EthernetCodeLoader.Device
{
	/// <summary>
	/// The CA2000 suppression applies because helpers created here, such as the socket handler,
	/// reset monitor, firmware helper and version retriever, are released in Dispose(Boolean)
	/// rather than where they are created.
	/// </summary>
	[SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Member implements IDisposable.")]
	internal class EthernetDevice : IConnectableDevice, INotifyPropertyChanged
	{
		#region Fields

		/// <summary>
		/// This list is exposed for callers to fill; DisconnectAncillary removes the name from it
		/// when that ancillary disconnects.
		/// </summary>
		public IList<String> AncillariesRequiringSetupSendRequest { get; } = new List<String>();
		private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;
		/// <summary>
		/// ConnectMainDevice writes this field directly from SetupIdentifier, so that write does
		/// not raise HasSetupChanged.
		/// </summary>
		private Boolean m_hasSetup = false;
		private DeviceInfo m_key;
		private FirmwareComponentCache m_firmwareComponentCache;
		private IDevicePresenceContext m_presenceContext;
		/// <summary>
		/// Holds the version query that is in flight; each RetrieveVersions call replaces it, and
		/// it is disposed after its callback runs or on Dispose.
		/// </summary>
		private VersionRetriever m_versionRetriever;
		/// <summary>
		/// The constructor replaces this with the type name plus DeviceInfo as soon as DeviceInfo
		/// is assigned.
		/// </summary>
		private String m_source = "EthernetDevice";
		/// <summary>
		/// Read only when IsDiscoveryDevice is false; otherwise SerialNumber comes from DeviceInfo.
		/// </summary>
		private Int32 m_serialNumber;
		private DateTime m_propertiesTimestamp = DateTime.MinValue;
		private Boolean m_isConnected;
		private OSUtilitySocketHandler m_utilityHandler;
		private readonly List<String> m_connectedAncillaryDevices = new List<String>();
		private readonly List<AuxiliaryDeviceInfo> m_connectedAuxiliaryDeviceKeys = new List<AuxiliaryDeviceInfo>();
		/// <summary>
		/// Keyed by component name and written both by ConnectMainDevice and by decoded version
		/// responses, so a later write with the same name replaces the earlier entry.
		/// </summary>
		private readonly Dictionary<String, IFirmwareUpdateDeviceComponent> m_deviceComponents = new Dictionary<String, IFirmwareUpdateDeviceComponent>();
		/// <summary>
		/// Keyed by the product number text of components the cache cannot name; these never appear
		/// in Components and raise no event.
		/// </summary>
		private readonly Dictionary<String, IFirmwareUpdateDeviceComponent> m_unknownDeviceComponents = new Dictionary<String, IFirmwareUpdateDeviceComponent>();
		/// <summary>
		/// Keyed by ancillary name; Components flattens all of these after the main device's
		/// entries.
		/// </summary>
		private readonly Dictionary<String, IEnumerable<IFirmwareUpdateDeviceComponent>> m_ancillaryDeviceComponents = new Dictionary<String, IEnumerable<IFirmwareUpdateDeviceComponent>>();
		private readonly Dictionary<String, IEnumerable<IFirmwareUpdateDeviceComponent>> m_auxiliaryDeviceComponents = new Dictionary<String, IEnumerable<IFirmwareUpdateDeviceComponent>>();
		private String m_bootVersion;
		private String m_osVersion;
		private String m_applicationVersion;
		private String m_applicationDeviceName;
		private String m_firmwareName;
		private String m_connectedMachineName;
		private Boolean m_isConnectedToADifferentPort;
		private Int32 m_osPort;
		private String m_deviceName;
		/// <summary>
		/// Names whose association is deferred while a reset is expected; OnResetDetected swaps in
		/// a fresh list before it replays the old one.
		/// </summary>
		private List<String> m_pendingAncillaryDevices = new List<String>();
		/// <summary>
		/// Fixed at construction from DeviceInfo and passed to the utility socket handler and to
		/// each CodeLoader.
		/// </summary>
		private readonly Boolean m_isLittleEndian;
		/// <summary>
		/// While true, ConnectMainDevice leaves IsConnected unchanged and ancillary associations
		/// are queued; OnResetDetected and Dispose clear it.
		/// </summary>
		private Boolean m_expectingReset;
		private DateTime m_lastConnectedUtc;
		private EthernetDiscovery m_discovery;
		private ResetTimeMonitor m_resetTimeMonitor;
		private FirmwareUpdateHelper m_firmwareUpdateHelper;

		private const String s_defaultDeviceNamePrefix = "[";

		#endregion

		/// <summary>
		/// DeviceInfo is assigned first because m_source, IsLittleEndian and Initialize all read
		/// it, so Initialize has to run last.
		/// </summary>
		public EthernetDevice(DeviceInfo deviceInfo, EthernetDiscovery discovery, FirmwareComponentCache firmwareComponentCache, EthernetConnectionService parentService)
		{
			if (deviceInfo == null) { throw new ArgumentNullException(nameof(deviceInfo)); }
			if (firmwareComponentCache == null) { throw new ArgumentNullException(nameof(firmwareComponentCache)); }
			if (parentService == null) { throw new ArgumentNullException(nameof(parentService)); }

			this.DeviceInfo = deviceInfo;
			// Goes through the setter, so a non-null name raises DeviceNameChanged and
			// ComponentsChanged even though nothing can be subscribed yet.
			this.DeviceName = deviceInfo.DeviceName;
			this.ParentService = parentService;
			m_firmwareComponentCache = firmwareComponentCache;
			m_discovery = discovery;
			m_presenceContext = discovery.GetContext(deviceInfo);
			m_isLittleEndian = this.DeviceInfo.IsLittleEndian;
			Initialize();
		}

		#region IDisposable

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Clearing the flags and setting IsConnected to false comes first, so the setter stops the
		/// reset monitor before the monitor is disposed. Every helper is nulled after disposal, so
		/// a second call finds nothing to dispose and raises no event, because IsConnected is
		/// already false.
		/// </summary>
		private void Dispose(Boolean disposing)
		{
			if (disposing) {
				m_expectingReset = false;
				m_pendingAncillaryDevices.Clear();
				this.IsConnected = false;
				if (m_firmwareUpdateHelper != null) {
					// Unsubscribing before disposal stops any error the helper raises from here on
					// from reaching FirmwareError.
					m_firmwareUpdateHelper.Error -= m_firmwareUpdateHelper_Error;
					m_firmwareUpdateHelper.Dispose();
					m_firmwareUpdateHelper = null;
				}
				if (m_utilityHandler != null) {
					m_utilityHandler.Dispose();
					m_utilityHandler = null;
				}
				if (m_resetTimeMonitor != null) {
					m_resetTimeMonitor.Dispose();
					m_resetTimeMonitor = null;
				}
				// The cache passed to the constructor is disposed here, so this device owns it
				// from construction on.
				if (m_firmwareComponentCache != null) {
					m_firmwareComponentCache.Dispose();
					m_firmwareComponentCache = null;
				}
				if (m_versionRetriever != null) {
					CleanupVersionRetriever();
				}
			}
		}

		#endregion

		#region Initialization and Re-Initialization

		/// <summary>
		/// IsDiscoveryDevice always returns true, so this branch always runs. IPEndPoints must
		/// exist before OSPort or RetrieveVersions index into it.
		/// </summary>
		private void Initialize()
		{
			if (this.IsDiscoveryDevice) {
				this.IPEndPoints = new Dictionary<String, IPEndPoint>();
				m_utilityHandler = new OSUtilitySocketHandler(this.DeviceInfo.ToString(), IsLittleEndian);
				// Binding to IPAddress.Any with port 0 lets the operating system choose a free
				// local port for the utility socket.
				m_utilityHandler.Start(new IPEndPoint(IPAddress.Any, 0), false);

				m_resetTimeMonitor = new ResetTimeMonitor(this);
			}

			// Provisional name used by IsFirmwarePackageCompatible; ConnectMainDevice overwrites
			// it from the reported firmware name.
			m_firmwareName = this.DeviceInfo?.MetadataName ?? this.DeviceName ?? UnknownDeviceName;
		}

		#endregion

		public String Id { get; set; }

		public DeviceInfo DeviceInfo
		{
			get { return m_key; }
			private set
			{
				m_key = value;
				m_source = $"{nameof(EthernetDevice)} {this.DeviceInfo}";
			}
		}

		#region Endianness

		public Boolean IsLittleEndian
		{
			get { return m_isLittleEndian; }
		}

		#endregion

		DeviceInfo IConnectableDevice.Info { get { return m_key; } }

		public Boolean IsDiscoveryDevice
		{
			get { return true; }
		}

		/// <summary>
		/// A change also raises ComponentsChanged because Components contains a "Device" entry
		/// built from this name.
		/// </summary>
		public String DeviceName
		{
			get { return m_deviceName; }
			private set
			{
				if (m_deviceName != value) {
					m_deviceName = value;
					this.OnDeviceNameChanged(EventArgs.Empty);
					this.OnComponentsChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler<EventArgs> DeviceNameChanged;

		protected virtual void OnDeviceNameChanged(EventArgs args)
		{
			this.DeviceNameChanged?.Invoke(this, args);
		}

		public Int32 SerialNumber
		{
			// IsDiscoveryDevice is always true, so reads come from DeviceInfo and the setter
			// stores nothing.
			get { return this.IsDiscoveryDevice ? this.DeviceInfo.SerialNumber : m_serialNumber; }
			private set { if (!this.IsDiscoveryDevice) { m_serialNumber = value; } }
		}

		/// <summary>
		/// This property has no setter: ConnectMainDevice writes the field and raises
		/// BootVersionChanged itself, and the same holds for OSVersion and ApplicationVersion.
		/// </summary>
		public String BootVersion
		{
			get { return m_bootVersion; }
		}

		public event EventHandler<EventArgs> BootVersionChanged;

		protected virtual void OnBootVersionChanged(EventArgs args)
		{
			this.BootVersionChanged?.Invoke(this, args);
		}

		public String OSVersion
		{
			get { return m_osVersion; }
		}

		public event EventHandler<EventArgs> OSVersionChanged;

		protected virtual void OnOSVersionChanged(EventArgs args)
		{
			this.OSVersionChanged?.Invoke(this, args);
		}

		public String ApplicationVersion
		{
			get { return m_applicationVersion; }
		}

		public event EventHandler<EventArgs> ApplicationVersionChanged;

		protected virtual void OnApplicationVersionChanged(EventArgs args)
		{
			this.ApplicationVersionChanged?.Invoke(this, args);
		}

		public String ConnectedMachineName
		{
			get { return m_connectedMachineName; }
			private set
			{
				if (m_connectedMachineName != value) {
					m_connectedMachineName = value;
					this.OnConnectedMachineNameChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler<EventArgs> ConnectedMachineNameChanged;

		protected virtual void OnConnectedMachineNameChanged(EventArgs args)
		{
			this.ConnectedMachineNameChanged?.Invoke(this, args);
		}

		public Boolean IsConnectedToADifferentPort
		{
			get { return m_isConnectedToADifferentPort; }
			private set
			{
				if (m_isConnectedToADifferentPort != value) {
					m_isConnectedToADifferentPort = value;
					this.OnIsConnectedToADifferentPortChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler<EventArgs> IsConnectedToADifferentPortChanged;

		protected virtual void OnIsConnectedToADifferentPortChanged(EventArgs args)
		{
			this.IsConnectedToADifferentPortChanged?.Invoke(this, args);
		}

		/// <summary>
		/// Each read builds a new list: three fixed entries, then the application entries, the main
		/// components and the ancillary components. Unknown components are never included.
		/// </summary>
		public ReadOnlyCollection<IFirmwareUpdateDeviceComponent> Components
		{
			get {
				var components = new List<IFirmwareUpdateDeviceComponent>() { new EthernetDeviceComponent("Bootloader", BootVersion, null),
				                                                              new EthernetDeviceComponent("Operating System", OSVersion, null),
				                                                              new EthernetDeviceComponent("Device", m_deviceName, null)
				                                                            };

				if (this.DeviceInfo != null && this.DeviceInfo.IsAutoCoding) {
					Version appVersionNumber;
					if (Version.TryParse(this.ApplicationVersion, out appVersionNumber)) {
						Version apptypeVersionNumber = appVersionNumber.Build >= 0 ? new Version(appVersionNumber.Major, appVersionNumber.Minor, appVersionNumber.Build) : new Version(appVersionNumber.Major, appVersionNumber.Minor);
						Version modelVersionNumber = new Version(appVersionNumber.Major, 0);

						components.Add(new EthernetDeviceComponent("Embedded Version", this.ApplicationVersion, null));
						components.Add(new EthernetDeviceComponent("Application", apptypeVersionNumber.ToString(), null));
						components.Add(new EthernetDeviceComponent("Model Version", String.Format(CultureInfo.CurrentCulture, modelVersionNumber.ToString(1)), null));
						components.Add(new EthernetDeviceComponent("Project", String.Format(CultureInfo.CurrentCulture, this.DeviceInfo.ProjectName), null));
					}
				} else {
					// For other devices the raw ApplicationVersion is used, even when it is null.
					components.Add(new EthernetDeviceComponent("Application", this.ApplicationVersion, null));
				}

				components.AddRange(m_deviceComponents.Values);
				components.AddRange(m_ancillaryDeviceComponents.Values.SelectMany(a => a));
				return components.AsReadOnly();
			}
		}

		public event EventHandler<EventArgs> ComponentsChanged;

		protected virtual void OnComponentsChanged(EventArgs args)
		{
			this.ComponentsChanged?.Invoke(this, args);
		}

		public Boolean SupportsFirmwareUpdates { get { return true; } }

		public event EventHandler<EventArgs> SupportsFirmwareUpdatesChanged;

		protected virtual void OnSupportsFirmwareUpdatesChanged(EventArgs args)
		{
			this.SupportsFirmwareUpdatesChanged?.Invoke(this, args);
		}

		/// <summary>
		/// The endpoint under String.Empty is rewritten even when the port is unchanged, so it
		/// always pairs the presence context's current IP address with this port.
		/// DevicePresenceContext.Details must therefore be available.
		/// </summary>
		public Int32 OSPort
		{
			get { return m_osPort; }
			private set
			{
				if (m_osPort != value) {
					m_osPort = value;
					this.OnOSPortChanged(EventArgs.Empty);
				}

				// We'll now refer to the actual used OS port (by creating a new endpoint including the IP)
				this.IPEndPoints[String.Empty] = new IPEndPoint(this.DevicePresenceContext.Details.IPAddress, value);
			}
		}

		public event EventHandler<EventArgs> OSPortChanged;

		protected virtual void OnOSPortChanged(EventArgs args)
		{
			this.OSPortChanged?.Invoke(this, args);
		}

		public Boolean IsConnected
		{
			get { return m_isConnected; }
			private set
			{
				// The reset monitor starts and stops only on real transitions, and
				// IsConnectedChanged is raised only then.
				if (m_isConnected != value) {
					m_isConnected = value;

					if (m_resetTimeMonitor != null) {
						if (m_isConnected) {
							m_resetTimeMonitor.Start();
						} else {
							m_resetTimeMonitor.Stop();
						}
					}

					this.OnIsConnectedChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler IsConnectedChanged;

		protected virtual void OnIsConnectedChanged(EventArgs args)
		{
			this.IsConnectedChanged?.Invoke(this, args);
		}

		public IEnumerable<String> ConnectedAncillaryDevices
		{
			// The internal list itself is returned, not a copy, so it reflects later connects and
			// disconnects.
			get { return m_connectedAncillaryDevices; }
		}

		public event EventHandler ConnectedAncillaryDevicesChanged;

		protected virtual void OnConnectedAncillaryDevicesChanged(EventArgs args)
		{
			this.ConnectedAncillaryDevicesChanged?.Invoke(this, args);
		}

		/// <summary>
		/// IsFirmwarePackageCompatible compares m_firmwareName against this text by value; while it
		/// holds this text, every package counts as compatible.
		/// </summary>
		public static String UnknownDeviceName
		{
			get { return "<Unknown>"; }
		}

		public static String HardwareUpdateDeviceName
		{
			get { return "HW Update"; }
		}

		public Boolean HasSetup
		{
			get { return m_hasSetup; }
			private set
			{
				if (m_hasSetup != value) {
					m_hasSetup = value;
					this.OnHasSetupChanged(EventArgs.Empty);
				}
			}
		}

		public event EventHandler<EventArgs> HasSetupChanged;

		protected virtual void OnHasSetupChanged(EventArgs args)
		{
			this.HasSetupChanged?.Invoke(this, args);
		}

		public Boolean CanUpdateFirmware { get { return true; } }

		public event EventHandler<EventArgs> CanUpdateFirmwareChanged;

		protected virtual void OnCanUpdateFirmwareChanged(EventArgs args)
		{
			this.CanUpdateFirmwareChanged?.Invoke(this, args);
		}
		
		/// <summary>
		/// The named group takes the first run of word characters, and \w includes digits. So
		/// "[Alpha 12]" gives "Alpha", but "Alpha12" gives "Alpha12", because \w+ consumes the
		/// digits before \d* is tried.
		/// </summary>
		private static Regex s_deviceNameRegex = new Regex(@"(?<device>\w+)(\s*)(\d*)");
		
		/// <summary>
		/// Returns true when the firmware name is unknown. Otherwise it needs a non-null
		/// MetadataName and both names must match the regex with equal device groups. For example,
		/// "Alpha 2" and "Alpha 7" both give "Alpha" and are compatible. A null MetadataName or a
		/// name with no word character gives false.
		/// </summary>
		public Boolean IsFirmwarePackageCompatible(ICodePackageProperties codePackageProperties)
		{
			if (codePackageProperties == null) { throw new ArgumentNullException(nameof(codePackageProperties)); }

			Boolean ok = m_firmwareName == UnknownDeviceName;

			if (!ok) {
				if (codePackageProperties.MetadataName != null) {
					if (!ok) {
						Match match = s_deviceNameRegex.Match(m_firmwareName);
						
						if (match.Success) {
							Match innerMatch = s_deviceNameRegex.Match(codePackageProperties.MetadataName);
							if (innerMatch.Success) {
								ok = (match.Groups["device"].Value == innerMatch.Groups["device"].Value);
							}
						}
					}
				}
			}

			return ok;
		}

		public event EventHandler FirmwareError;

		public void BeginFirmwareUpdate(UpdateEthernetFirmwareOperation updateFirmwareOperation)
		{
			if (updateFirmwareOperation == null) { throw new ArgumentNullException(nameof(updateFirmwareOperation)); }

			// An incompatible package makes this return without starting anything and without
			// raising an error.
			if (this.SupportsFirmwareUpdates && this.IsFirmwarePackageCompatible(updateFirmwareOperation.CodePackage.Properties)) {
				m_firmwareUpdateHelper = new FirmwareUpdateHelper(this, new CodeLoader(m_isLittleEndian), updateFirmwareOperation);
				// The Error handler is attached before Initialize, so errors raised during
				// initialization are already forwarded.
				m_firmwareUpdateHelper.Error += m_firmwareUpdateHelper_Error;
				m_firmwareUpdateHelper.Initialize();
			}
		}

		private void m_firmwareUpdateHelper_Error(Object sender, EventArgs e)
		{
			// The helper's error is re-raised with this device as sender, passing the same event
			// arguments.
			this.FirmwareError?.Invoke(this, e);
		}

		private void ExpectReset()
		{
			// Setting this flag makes later main connections and ancillary associations wait for
			// OnResetDetected.
			m_expectingReset = true;
			this.OnIsResetPendingChanged(EventArgs.Empty);
		}

		internal event EventHandler<EventArgs> ResetDetected;

		protected virtual void OnResetDetected(EventArgs e)
		{
			// The flag is cleared before IsConnected is set, so handlers that run from these
			// events see no pending reset.
			m_expectingReset = false;
			this.IsConnected = true;
			// The pending list is swapped for a new one before replay, so names queued during the
			// replay go to the new list and the list being enumerated is not modified.
			List<String> pendingNames = m_pendingAncillaryDevices;
			m_pendingAncillaryDevices = new List<String>();
			foreach (String ancillary in pendingNames) { AssociateAncillaryDevice(ancillary); }
			this.ResetDetected?.Invoke(this, e);
		}

		public event EventHandler IsResetPendingChanged;

		protected virtual void OnIsResetPendingChanged(EventArgs e)
		{
			this.IsResetPendingChanged?.Invoke(this, e);
		}

		/// <summary>
		/// OSPort is set first so the main endpoint exists before RetrieveVersions reads it at the
		/// end. Version and component changes are collected in wasAnythingUpdated, so
		/// ComponentsChanged is raised at most once per call.
		/// </summary>
		void IConnectableDevice.ConnectMainDevice(ConnectedDeviceDetails details, IEnumerable<DeviceComponent> components)
		{
			if (details == null) { throw new ArgumentNullException(nameof(details)); }
			if (components == null) { throw new ArgumentNullException(nameof(components)); }

			Log.Add(Severity.Informational, m_source, "Connecting main device");

			m_hasSetup = details.SetupIdentifier != Guid.Empty;

			this.OSPort = details.OSPort;

			var wasAnythingUpdated = false;

			if (m_bootVersion != details.BootVersion) {
				m_bootVersion = details.BootVersion;
				this.OnBootVersionChanged(EventArgs.Empty);
				wasAnythingUpdated = true;
			}

			if (m_osVersion != details.OSVersion) {
				m_osVersion = details.OSVersion;
				this.OnOSVersionChanged(EventArgs.Empty);
				wasAnythingUpdated = true;
			}

			if (m_applicationVersion != details.ApplicationVersion) {
				m_applicationVersion = details.ApplicationVersion;
				this.OnApplicationVersionChanged(EventArgs.Empty);
				wasAnythingUpdated = true;
			}

			m_applicationDeviceName = details.ApplicationDeviceName;
			this.ConnectedMachineName = details.ConnectedMachineName;
			this.IsConnectedToADifferentPort = details.IsConnectedToADifferentPort;

			m_lastConnectedUtc = DateTime.UtcNow;

			foreach (DeviceComponent component in components) {
				IFirmwareUpdateDeviceComponent knownComponent;
				// A component is stored when its name is new or when the stored entry does not
				// compare equal; unchanged entries do not count as an update.
				if (!m_deviceComponents.TryGetValue(component.Name, out knownComponent) || !knownComponent.Equals(component)) {
					m_deviceComponents[component.Name] = component;
					wasAnythingUpdated = true;
				}
			}

			m_firmwareName = !String.IsNullOrEmpty(details.FirmwareName) ? details.FirmwareName.Split('@').First() : UnknownDeviceName;

			if (wasAnythingUpdated) { OnComponentsChanged(EventArgs.Empty); }

			// If our device's O/S version reset, we won't be connected until the O/S version ticks up
			if (!m_expectingReset) {
				this.IsConnected = true;
			} else {
				// We're connected in a virtual sense - we want to mark the device as being connected properly once the first time-tick goes by
				Log.Add(Severity.Informational, m_source, "Pending reporting connection to main device");
				// The monitor is started here even though IsConnected stays false until a reset is
				// detected.
				if (m_resetTimeMonitor != null) { m_resetTimeMonitor.Start(); }
			}

			RetrieveVersions(true);
		}

		/// <summary>
		/// The stored set is replaced when the name is new, the counts differ, or any new component
		/// is missing from the old set. For example, old {A, B} and new {B, A} count as unchanged.
		/// The enumerable is stored as given and is enumerated several times here.
		/// </summary>
		void IConnectableDevice.SetAncillaryDeviceComponents(String name, IEnumerable<DeviceComponent> components)
		{
			IEnumerable<IFirmwareUpdateDeviceComponent> oldComponents;

			if (String.IsNullOrEmpty(name)) { throw new ArgumentNullException(nameof(name)); }
			if (components == null) { throw new ArgumentNullException(nameof(components)); }

			if (!m_ancillaryDeviceComponents.TryGetValue(name, out oldComponents) || oldComponents.ToList().Count != components.ToList().Count || components.Any(c => !oldComponents.Contains(c))) {
				m_ancillaryDeviceComponents[name] = components;
				this.OnComponentsChanged(EventArgs.Empty);
			}
		}

		void IConnectableDevice.SetAuxiliaryDeviceComponents(String name, IEnumerable<DeviceComponent> components)
		{
		}

		/// <summary>
		/// The main endpoint is refreshed from the presence context and the current OSPort before
		/// the ancillary's endpoint is recorded under its name.
		/// </summary>
		void IConnectableDevice.AssociateAncillaryDevice(String name, IPEndPoint ipEndPoint)
		{
			if (String.IsNullOrEmpty(name)) { throw new ArgumentNullException(nameof(name)); }
			if (ipEndPoint == null) { throw new ArgumentNullException(nameof(ipEndPoint)); }

			Log.Add(Severity.Informational, m_source, $"Connecting ancillary device \"{name}\"");

			// We'll now refer to the actual used OS port (by creating a new endpoint including the IP)
			this.IPEndPoints[String.Empty] = new IPEndPoint(DevicePresenceContext.Details.IPAddress, this.OSPort);

			this.IPEndPoints[name] = ipEndPoint;

			// If our device's O/S version reset, we won't be connected until the O/S version ticks up
			if (!m_expectingReset) {
			    AssociateAncillaryDevice(name);
			} else if (!m_pendingAncillaryDevices.Contains(name)) {
				Log.Add(Severity.Informational, m_source, $"Pending reporting connection to ancillary device \"{name}\"");
				m_pendingAncillaryDevices.Add(name);
			}
		}

		/// <summary>
		/// ConnectedAncillaryDevicesChanged is raised only when the name is new, but
		/// IsConnectedChanged is raised on every call, even though IsConnected itself does not
		/// change here.
		/// </summary>
		private void AssociateAncillaryDevice(String name)
		{
			if (!m_connectedAncillaryDevices.Contains(name)) {
				m_connectedAncillaryDevices.Add(name);
				this.OnConnectedAncillaryDevicesChanged(EventArgs.Empty);
			}

			this.OnIsConnectedChanged(EventArgs.Empty);
		}

		void IConnectableDevice.AssociateAuxiliaryDevice(AuxiliaryDeviceInfo auxiliaryKey, IPEndPoint ipEndPoint)
		{
		}

		/// <summary>
		/// Only the main device is marked disconnected; ancillary names and IPEndPoints entries are
		/// kept. Setting IsConnected to false stops the reset monitor.
		/// </summary>
		void IConnectableDevice.Disconnect()
		{
			if (this.IsConnected) {
				Log.Add(Severity.Informational, m_source, $"Disconnected main device");
				this.IsConnected = false;
			}
		}

		/// <summary>
		/// Names that are not connected are ignored. The ancillary's IPEndPoints entry is kept.
		/// </summary>
		void IConnectableDevice.DisconnectAncillary(String ancillaryName)
		{
			if (m_connectedAncillaryDevices.Contains(ancillaryName)) {
				this.AncillariesRequiringSetupSendRequest.Remove(ancillaryName);
				Log.Add(Severity.Informational, m_source, $"Disconnected ancillary device \"{ancillaryName}\"");
				m_connectedAncillaryDevices.Remove(ancillaryName);
				this.OnConnectedAncillaryDevicesChanged(EventArgs.Empty);
			}
		}

		void IConnectableDevice.DisconnectAuxiliary(AuxiliaryDeviceInfo auxiliaryKey)
		{
		}

		#region Version

		/// <summary>
		/// The query targets the main endpoint under String.Empty, so this needs a prior
		/// ConnectMainDevice, which sets that entry through OSPort. Without that entry the
		/// dictionary lookup throws KeyNotFoundException.
		/// </summary>
		internal void RetrieveVersions(Boolean retryIfBusy)
		{
			m_versionRetriever = new VersionRetriever(m_utilityHandler, this.IPEndPoints[String.Empty], this.DeviceInfo, OnRetrievedVersions, retryIfBusy);
		}

		private void CleanupVersionRetriever()
		{
			if (m_versionRetriever != null) {
				m_versionRetriever.Dispose();
				m_versionRetriever = null;
			}
		}

		/// <summary>
		/// Each version is formatted as eight hex digits. For example, 0x1203040A gives "1203040A":
		/// the first digit "1" is the build type, and pairs from index 2 give major 3, minor 4 and
		/// patch 10, so the description is "1 3.4.10". The digit at index 1 is not part of the
		/// version.
		/// </summary>
		private void OnRetrievedVersions(RetrievedVersionEventArgs e)
		{
			if (e.Response != null) {
				Boolean updated = false;
				foreach (ProductVersionInfo productVersionInfo in e.Response.Data) {
					String productNumber = Convert.ToString(productVersionInfo.ProductNumber, CultureInfo.CurrentCulture);
					String versionNumberText = productVersionInfo.VersionNumber.ToString("X8", CultureInfo.CurrentCulture);

					String buildTypeVersionNumberText = versionNumberText.Substring(0, 1);
					Int32 majorVersionNumber = Convert.ToInt32(versionNumberText.Substring(2, 2), 16);
					Int32 minorVersionNumber = Convert.ToInt32(versionNumberText.Substring(4, 2), 16);
					Int32 patchVersionNumber = Convert.ToInt32(versionNumberText.Substring(6, 2), 16);

					Version versionNumber = new Version(majorVersionNumber, minorVersionNumber, patchVersionNumber, 0);
					String versionDescription = $"{buildTypeVersionNumberText} {versionNumber.ToString(3)}";
					// Known product numbers are stored under the cache's component name, replacing
					// any same-named entry from ConnectMainDevice; only these raise
					// ComponentsChanged.
					String componentName = m_firmwareComponentCache.ObtainComponentNameFromProductNumber(productNumber);
					if (!String.IsNullOrEmpty(componentName)) {
						Log.Add(Severity.Debug, m_source, $"{componentName}: {versionDescription}");
						m_deviceComponents[componentName] = new EthernetDeviceComponent(componentName, versionDescription, versionNumber);
						updated = true;
					} else {
						Log.Add(Severity.Debug, m_source, $"Detected unknown device component ({productNumber}): {versionDescription}");
						m_unknownDeviceComponents[productNumber] = new EthernetDeviceComponent(productNumber, versionDescription, versionNumber);
					}
				}

				if (updated) { OnComponentsChanged(EventArgs.Empty); }
			}

			// Handlers are notified even when Response is null, and before the retriever is
			// disposed.
			NotifyRetrievedVersions(e);
			CleanupVersionRetriever();
		}

		internal event EventHandler<RetrievedVersionEventArgs> RetrievedVersions;

		private void NotifyRetrievedVersions(RetrievedVersionEventArgs args)
		{
			RetrievedVersions?.Invoke(this, args);
		}

		#endregion

		internal OSUtilitySocketHandler UtilitySocketHandler
		{
			get { return m_utilityHandler; }
		}

		internal IDevicePresenceContext DevicePresenceContext
		{
			get { return m_presenceContext; }
		}

        #region Connectivity

        /// <summary>Dictionary of currently known IP endpoints that this project is reachable on.</summary>
        /// <remarks>
        ///     <para>We employ a few vital tricks to get this to work:
        ///       1) We'll use the main device key IP address and new OS port for the key String.Empty; and
        ///       2) We'll use the latest IP endpoint reported for each ancillary device, keyed by its name.</para>
        /// </remarks>
        internal Dictionary<String, IPEndPoint> IPEndPoints { get; private set; }

        #endregion

        #region Reset time

        /// <summary>
        /// Any reset-time change is treated as a reset, and OnResetDetected runs whether or not
        /// m_expectingReset is set.
        /// </summary>
        internal void OnResetTimeChanged()
        {
            this.OnResetDetected(EventArgs.Empty);
        }

        #endregion

        internal EthernetConnectionService ParentService { get; private set; }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            this.PropertyChanged?.Invoke(this, args);
        }

        #endregion
    }
}
