using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Windows.Threading;
using Qualefen.Chp.Communication.Messages;
using DordaVio;
using DordaVio.Diagnostics;

namespace Qualefen.Chp.Communication.Discovery
{
	/// <summary>
	/// This encapsulates the logic of discovering CHP devices over Ethernet
	/// </summary>
	[Serializable]
	public sealed class EthernetDiscovery : DispatcherObject, IDisposable, ISerializable
	{
		/// <summary>
		/// Initialises a new instance of <see cref="EthernetDiscovery"/>
		/// </summary>
		/// <param name="compatibilityCache">The cache of device information we consulted when we discovered data; who knows when we'll need it!</param>
		/// <param name="useSubnetDiscovery">A value indicating whether to use discovery across all subnets</param>
		public EthernetDiscovery(IFirmwareCompatibilityCache compatibilityCache, bool useSubnetDiscovery)
		{
			if (compatibilityCache == null)
			{
				throw new ArgumentNullException(nameof(compatibilityCache));
			}

			// The wrapper exposes the live collection, so later additions and removals reach its
			// subscribers.
			DevicesOnNetwork = new ReadOnlyObservableCollection<IDeviceInfo>(m_devicesOnNetwork);

			m_compatibilityCache = compatibilityCache;
			UseSubnetDiscovery = useSubnetDiscovery;
		}

		/// <summary>Deserialization constructor</summary>
		/// <param name="info">Details of the serialisation.</param>
		/// <param name="context">The context for the serialisation.</param>
		private EthernetDiscovery(SerializationInfo info, StreamingContext context)
		{
			// The count covers device and auxiliary entries together, written with one shared
			// index by GetObjectData. The type of each key decides which details type is read.
			int count = info.GetInt32(s_countSerializationKey);
			for (int i=0; i<count; ++i)
			{
				string deviceKey = string.Format(System.Globalization.CultureInfo.InvariantCulture, s_deviceKeySerializationKeyFormat, i);
				string detailsKey = string.Format(System.Globalization.CultureInfo.InvariantCulture, s_detailsKeySerializationKeyFormat, i);
				IDeviceInfo device = (IDeviceInfo)info.GetValue(deviceKey, typeof(IDeviceInfo));
				AuxiliaryDeviceInfo auxiliaryDevice = device as AuxiliaryDeviceInfo;
				if (auxiliaryDevice != null)
				{
					AncillaryDevicePresenceDetails details = (AncillaryDevicePresenceDetails)info.GetValue(detailsKey, typeof(AncillaryDevicePresenceDetails));
					// Dictionary.Add throws on a duplicate key, here and at the other Add calls
					// below.
					m_auxiliaryDevicePresenceContexts.Add(auxiliaryDevice, new AuxiliaryDevicePresenceContext(details));
				}
				else
				{
					DevicePresenceDetails details = (DevicePresenceDetails)info.GetValue(detailsKey, typeof(DevicePresenceDetails));
					// Entries with null details or an unknown persistence version are dropped
					// silently. A context created by GetContext and never discovered is written
					// with its details, so a null there is lost on reload.
					if ((details != null) && details.HasKnownPersistenceVersion)
					{
						m_devicePresenceContexts.Add(device, new DevicePresenceContext(details));
					}
				}
			}

			DevicesOnNetwork = new ReadOnlyObservableCollection<IDeviceInfo>(m_devicesOnNetwork);

			// The device entries are read before the context is checked. A context of any other
			// type throws InvalidCastException instead of the ArgumentException below.
			EthernetDiscoveryDeserializationContext customContext = (EthernetDiscoveryDeserializationContext)context.Context;
			if (customContext == null)
			{
				throw new ArgumentException("The StreamingContext should contain a EthernetServiceDeserializationContext.", nameof(context));
			}

			m_compatibilityCache = customContext.CompatibilityCache;
			UseSubnetDiscovery = customContext.UseSubnetDiscovery;
		}

		/// <summary>
		/// Gets a list of remote addresses we are discovering against
		/// </summary>
		public IEnumerable<IPAddress> AdditionalRemoteAddresses
		{
			get
			{
				return m_additionalRemoteAddresses;
			}
		}

		/// <summary>
		/// Gets a collection of the devices on the network
		/// </summary>
		public ReadOnlyObservableCollection<IDeviceInfo> DevicesOnNetwork { get; private set; }

		/// <summary>
		/// Gets a value indicating whether we think that there are routing problems on the network
		/// </summary>
		public bool HaveRoutingProblems
		{
			get
			{
				return m_haveRoutingProblems;
			}
			private set
			{
				// The event fires only on a real change.
				if (m_haveRoutingProblems != value)
				{
					m_haveRoutingProblems = value;

					OnHaveRoutingProblemsChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Raised when <see cref="HaveRoutingProblems"/> has changed value
		/// </summary>
		public event EventHandler HaveRoutingProblemsChanged;

		/// <summary>
		/// Raises the <see cref="HaveRoutingProblemsChanged"/> event
		/// </summary>
		/// <param name="args">Details of the event to raise</param>
		void OnHaveRoutingProblemsChanged(EventArgs args)
		{
			HaveRoutingProblemsChanged?.Invoke(this, args);
		}

		/// <summary>
		/// Gets the value indicating whether subnet discovery is being used
		/// </summary>
		/// <remarks>
		/// If so, then an ethernet discovery session uses a UDP broadcast to the broadcast address 172.16.255.255
		/// </remarks>
		public bool UseSubnetDiscovery { get; }

		/// <summary>
		/// Gets the name of the devices that we cannot identify (yet)
		/// </summary>
		public static string UnknownDeviceName { get { return "<Unknown>"; } }

		/// <summary>
		/// Gets the IP address for the given device
		/// </summary>
		/// <param name="key">Details of the device that I want the IP Address for</param>
		/// <returns>The associated IP address of the device</returns>
		public IPAddress GetIPAddress(IDeviceInfo key)
		{
			IPAddress result = null;

			DeviceInfo deviceInfo = key as DeviceInfo;
			if (deviceInfo != null)
			{
				IDevicePresenceContext context;
				if (this.TryGetContext(deviceInfo, out context))
				{
					result = context.Details.IPAddress;
				}
			}
			else
			{
				AuxiliaryDeviceInfo auxiliaryDeviceInfo = key as AuxiliaryDeviceInfo;
				IAuxiliaryDevicePresenceContext context;
				if ((auxiliaryDeviceInfo != null) && this.TryGetContext(auxiliaryDeviceInfo, out context))
				{
					result = context.Details.IPAddress;
				}
			}

			return result;
		}

		/// <summary>
		/// Adds the given address to start discovery agains
		/// </summary>
		/// <param name="address">The address of discover agains</param>
		public void AddRemoteAddress(IPAddress address)
		{
			// In subnet mode the handlers query the broadcast address, so extra addresses are
			// ignored.
			if (!UseSubnetDiscovery)
			{
				lock (m_additionalRemoteAddressesLock)
				{
					if (!m_additionalRemoteAddresses.Contains(address))
					{
						m_additionalRemoteAddresses.Add(address);

						// Only adding rechecks routing. Removal passes false, so
						// HaveRoutingProblems keeps its value until the next add or Start.
						UpdateHandlersRemoteAddresses(true);
					}
				}
			}
		}

		/// <summary>
		/// Removes the given address to stop discovery agains
		/// </summary>
		/// <param name="address">The address to discover agains</param>
		public void RemoveRemoteAddress(IPAddress address)
		{
			if (!UseSubnetDiscovery)
			{
				lock (m_additionalRemoteAddressesLock)
				{
					if (m_additionalRemoteAddresses.Remove(address))
					{
						UpdateHandlersRemoteAddresses(false);
					}
				}
			}
		}

		/// <summary>
		/// Updates the remote addresses for each of the UDP handlers
		/// </summary>
		/// <param name="checkForRoutingIssues">True if we need the routing issues checked, false if only the UDP broadcast addresses have updated</param>
		private void UpdateHandlersRemoteAddresses(bool checkForRoutingIssues)
		{
			if (!UseSubnetDiscovery)
			{
				// Each handler queries only the addresses known for its byte order. Additional
				// addresses go to both sets because their byte order is unknown.
				HashSet<IPAddress> littleEndianRemoteAddresses = new HashSet<IPAddress>();
				HashSet<IPAddress> bigEndianRemoteAddresses = new HashSet<IPAddress>();
				foreach (KeyValuePair<IDeviceInfo, IDevicePresenceContext> context in m_devicePresenceContexts)
				{
					DeviceInfo deviceInfo = context.Key as DeviceInfo;
					if (deviceInfo != null)
					{
						if (deviceInfo.IsLittleEndian)
						{
							littleEndianRemoteAddresses.Add(context.Value.Details.IPAddress);
						}
						else
						{
							bigEndianRemoteAddresses.Add(context.Value.Details.IPAddress);
						}
					}

					foreach (EthernetDeviceContextInfo ancillaryContext in context.Value.Details.Ancillaries.Values)
					{
						if (ancillaryContext.IsLittleEndian)
						{
							littleEndianRemoteAddresses.Add(ancillaryContext.Address);
						}
						else
						{
							bigEndianRemoteAddresses.Add(ancillaryContext.Address);
						}
					}
				}

				foreach (KeyValuePair<AuxiliaryDeviceInfo, AuxiliaryDevicePresenceContext> context in m_auxiliaryDevicePresenceContexts)
				{
					if (context.Key.IsLittleEndian)
					{
						littleEndianRemoteAddresses.Add(context.Value.Details.IPAddress);
					}
					else
					{
						bigEndianRemoteAddresses.Add(context.Value.Details.IPAddress);
					}
				}

				lock (m_additionalRemoteAddressesLock)
				{
					foreach (IPAddress remoteAddress in m_additionalRemoteAddresses)
					{
						littleEndianRemoteAddresses.Add(remoteAddress);
						bigEndianRemoteAddresses.Add(remoteAddress);
					}
				}

				if (checkForRoutingIssues)
				{
					CheckForRoutingProblems(littleEndianRemoteAddresses.Union(bigEndianRemoteAddresses).Distinct());
				}

				if (m_bigEndianHandler != null)
				{
					m_bigEndianHandler.RemoteAddresses = bigEndianRemoteAddresses;
				}

				if (m_legacyPortHandler != null)
				{
					// The legacy-port handler shares the big-endian address set.
					m_legacyPortHandler.RemoteAddresses = bigEndianRemoteAddresses;
				}

				if (m_littleEndianHandler != null)
				{
					m_littleEndianHandler.RemoteAddresses = littleEndianRemoteAddresses;
				}
			}
		}

		/// <summary>
		/// Removes the given device backing it down in the list of known devices
		/// </summary>
		/// <param name="key">The device to remove</param>
		/// <param name="address">Its general IP address</param>
		public void Remove(IDeviceInfo key, IPAddress address)
		{
			if (!UseSubnetDiscovery)
			{
				RemoveRemoteAddress(address);
			}
			m_devicesOnNetwork.Remove(key);
			m_devicePresenceContexts.Remove(key);
			m_bigEndianDiscoveredDevices.Remove(key);
			m_legacyDiscoveredDevices.Remove(key);
			m_littleEndianDiscoveredDevices.Remove(key);

			UpdateHandlersRemoteAddresses(false);

			Log.Add(Severity.Debug, s_source, "Removed Device: {0}", key);
		}

		/// <summary>
		/// This will cause any details we hold about devices which aren't in the given list to be removed
		/// </summary>
		/// <param name="keysToKeep">The keys of the devices to keep</param>
		public void CleanUp(List<DeviceInfo> keysToKeep)
		{
			// ToList takes a snapshot, because removing from the dictionary while enumerating its
			// Keys would throw. Auxiliary contexts are not touched.
			foreach (IDeviceInfo key in m_devicePresenceContexts.Keys.Except(keysToKeep).ToList())
			{
				m_devicePresenceContexts.Remove(key);
			}

			UpdateHandlersRemoteAddresses(false);
		}

		/// <summary>
		/// Start the discovery process
		/// </summary>
		public void Start()
		{
			Log.Add(Severity.Info, s_source, "Starting Discovery");

			// Unsubscribing before Dispose keeps a late cycle from an old handler from reaching
			// the per-handler sets cleared below.
			if (m_bigEndianHandler != null)
			{
				m_bigEndianHandler.DiscoveryCycleCompleted -= m_bigEndianHandler_DiscoveryCycleCompleted;
				m_bigEndianHandler.Dispose();
			}

			if (m_legacyPortHandler != null)
			{
				m_legacyPortHandler.DiscoveryCycleCompleted -= m_legacyPortHandler_DiscoveryCycleCompleted;
				m_legacyPortHandler.Dispose();
			}

			if (m_littleEndianHandler != null)
			{
				m_littleEndianHandler.DiscoveryCycleCompleted -= m_littleEndianHandler_DiscoveryCycleCompleted;
				m_littleEndianHandler.Dispose();
			}

			// Presence contexts are kept, so known devices are queried again once the handlers get
			// their addresses at the end of Start.
			m_devicesOnNetwork.Clear();

			m_legacyDiscoveredDevices.Clear();
			m_bigEndianDiscoveredDevices.Clear();
			m_littleEndianDiscoveredDevices.Clear();

			// Outside subnet mode the handlers start with no addresses and receive them from
			// UpdateHandlersRemoteAddresses below.
			IPAddress[] remoteAddresses = this.UseSubnetDiscovery ? s_piBroadcastRemoteAddresses : Array.Empty<IPAddress>();
			// An empty array leaves HaveRoutingProblems false. The later update rechecks it with
			// the real addresses, but only outside subnet mode.
			CheckForRoutingProblems(remoteAddresses);

			m_bigEndianHandler = new ChpDiscoverySocketHandler(
				remoteAddresses,
				false,
				false);
			m_bigEndianHandler.DiscoveryCycleCompleted += m_bigEndianHandler_DiscoveryCycleCompleted;

			// The legacy handler differs by the second flag and the little-endian handler by the
			// third.
			m_legacyPortHandler = new ChpDiscoverySocketHandler(
				remoteAddresses,
				true,
				false);
			m_legacyPortHandler.DiscoveryCycleCompleted += m_legacyPortHandler_DiscoveryCycleCompleted;

			m_littleEndianHandler = new ChpDiscoverySocketHandler(
				remoteAddresses,
				false,
				true);
			m_littleEndianHandler.DiscoveryCycleCompleted += m_littleEndianHandler_DiscoveryCycleCompleted;

			UpdateHandlersRemoteAddresses(true);

			Log.Add(Severity.Info, s_source, "Finished Starting Discovery");
		}

		void m_legacyPortHandler_DiscoveryCycleCompleted(object sender, DiscoveryEventArgs e)
		{
			ProcessDiscoveredDevices(e.Responses, m_legacyDiscoveredDevices, false);
		}

		void m_bigEndianHandler_DiscoveryCycleCompleted(object sender, DiscoveryEventArgs e)
		{
			ProcessDiscoveredDevices(e.Responses, m_bigEndianDiscoveredDevices, false);
		}

		void m_littleEndianHandler_DiscoveryCycleCompleted(object sender, DiscoveryEventArgs e)
		{
			ProcessDiscoveredDevices(e.Responses, m_littleEndianDiscoveredDevices, true);
		}

		/// <summary>
		/// Processes discovered devices
		/// </summary>
		/// <param name="responses">Details of the responses</param>
		/// <param name="discoveredDevices">The set of devices which are discovered on each call of this method</param>
		/// <param name="isLittleEndian">true
		/// if little endian, false otherwise</param>
		void ProcessDiscoveredDevices(IEnumerable<EthernetDiscoveryDetails> responses, HashSet<IDeviceInfo> discoveredDevices, bool isLittleEndian)
		{
			// Each handler raises its cycle event here, and none of the collections below is
			// locked. VerifyAccess throws unless the call arrives on the dispatcher thread that
			// created this object.
			Dispatcher.VerifyAccess();

			// This starts as every device this handler saw last cycle. Each response strikes its
			// own device off, so whatever is left after the loop has stopped answering.
			HashSet<IDeviceInfo> devicesToRemove = new HashSet<IDeviceInfo>(discoveredDevices);
			Dictionary<IDeviceInfo, DevicePresenceDetails> deviceDetails = new Dictionary<IDeviceInfo, DevicePresenceDetails>();
			Dictionary<AncillaryDeviceKey, AncillaryDevicePresenceDetails> ancilliaryDetails = new Dictionary<AncillaryDeviceKey, AncillaryDevicePresenceDetails>(AncillaryDeviceInfoEqualityComparer.Instance);
			Dictionary<AuxiliaryDeviceInfo, AncillaryDevicePresenceDetails> auxiliaryDetails = new Dictionary<AuxiliaryDeviceInfo, AncillaryDevicePresenceDetails>(AuxiliaryDeviceInfoEqualityComparer.Instance);
			foreach (var response in responses)
			{
				ChpProtocolInfoRecord chpRecord = response.Message.Records.OfType<ChpProtocolInfoRecord>().FirstOrDefault();
				if (chpRecord != null)
				{
					bool hasRealName;
					bool isKeepAlive;
					// Placeholder names still keep the device alive, but they carry no real name.
					// "NO DEVICE NAME" is ignored for this cycle, so a device that only sends it
					// drops out through devicesToRemove.
					switch (chpRecord.DeviceName)
					{
						case "INVALID APPLICATION":
						case "INVALID CODE VERSION":
						case "NO CODE LOADED":
						case "HW Update":
							hasRealName = false;
							isKeepAlive = true;
							break;
						case "NO DEVICE NAME":
							hasRealName = false;
							isKeepAlive = false;
							break;
						default:
							hasRealName = true;
							isKeepAlive = true;
							break;
					}

					if (isKeepAlive)
					{
						if (hasRealName)
						{
							// With a real name but an invalid metafile name, the response is
							// skipped. The device is not struck off, so it leaves the list if it
							// was shown before.
							if (chpRecord.IsValidMetafileName)
							{
								string variant = response.Message.Records.OfType<ChpProtocolVariantInfoRecord>().FirstOrDefault()?.Variant;
								// The key takes the metafile name the compatibility cache maps to.
								// It can differ from the raw name stored in the details on the
								// next line.
								DeviceInfo info = new DeviceInfo(m_compatibilityCache.ObtainCompatibleMetafileName(chpRecord.MetafileName), variant, chpRecord.SerialNumber, isLittleEndian);
								deviceDetails[info] = new DevicePresenceDetails(response.RemoteAddress, chpRecord.KeepAlivePort, chpRecord.DeviceName, chpRecord.MetafileName, chpRecord.MetafileVersion, response.LocalAddress);
								devicesToRemove.Remove(info);
							}
						}
						else if (response.LocalAddress != IPAddress.None)
						{
							// This recovers a known device that now answers without a real name.
							// It must match on serial number, the DeviceNameMayDiscoverAsEmpty
							// flag, remote address and keep-alive port. The result is the index of
							// the first matching entry, or negative if none.
							int found = m_devicePresenceContexts.Find(pair => ((pair.Key as DeviceInfo)?.SerialNumber == chpRecord.SerialNumber) && (pair.Value.Details.DeviceNameMayDiscoverAsEmpty) && pair.Value.Details.IPAddress.Equals(response.RemoteAddress) && (pair.Value.Details.ConnectivityEndPoint.Port == chpRecord.KeepAlivePort));
							if (found >= 0)
							{
								// ElementAt uses the same index as Find, which holds because the
								// dictionary is not changed in between.
								KeyValuePair<IDeviceInfo, IDevicePresenceContext> entry = m_devicePresenceContexts.ElementAt(found);
								// The stored name and metafile are kept in place of the
								// placeholder, and only the addresses and port are refreshed.
								deviceDetails[entry.Key] = new DevicePresenceDetails(response.RemoteAddress, chpRecord.KeepAlivePort, entry.Value.Details.DeviceName, entry.Value.Details.MetafileName, entry.Value.Details.MetafileVersion, response.LocalAddress);
								devicesToRemove.Remove(entry.Key);
							}
							else
							{
								// Otherwise the device is listed as "<Unknown>" with an empty
								// variant and metafile version 0.
								DeviceInfo deviceInfo = new DeviceInfo(UnknownDeviceName, string.Empty, chpRecord.SerialNumber, isLittleEndian);
								deviceDetails[deviceInfo] = new DevicePresenceDetails(response.RemoteAddress, chpRecord.KeepAlivePort, UnknownDeviceName, UnknownDeviceName, 0, response.LocalAddress);
								devicesToRemove.Remove(deviceInfo);
							}
						}
					}
				}

				AncillaryDeviceRecord ancillaryRecord = response.Message.Records.OfType<AncillaryDeviceRecord>().FirstOrDefault();
				if (ancillaryRecord != null)
				{
					AncillaryDeviceKey ancillaryInfo = new AncillaryDeviceKey(ancillaryRecord.ChpDeviceName, ancillaryRecord.Name, ancillaryRecord.ChpSerialNumber);
					bool isAuxiliary = false;
					ExtendedDeviceInfoRecord extendedDeviceInfo = response.Message.Records.OfType<ExtendedDeviceInfoRecord>().FirstOrDefault();
					// Only an extended record that declares AuxiliaryDevice makes this a separate
					// listed device. Its ancillary entry below is still filed with isAuxiliary
					// set.
					if ((extendedDeviceInfo != null) && (extendedDeviceInfo.Functionality == DeviceFunctionalities.AuxiliaryDevice))
					{
						isAuxiliary = true;
						// An empty device type falls back to the ancillary name.
						string deviceType = string.IsNullOrEmpty(extendedDeviceInfo.DeviceType) ? ancillaryRecord.Name : extendedDeviceInfo.DeviceType;
						int? serialNumber = response.Message.Records.OfType<SerialNumberRecord>().FirstOrDefault()?.SerialNumber;
						AuxiliaryDeviceInfo auxiliaryDeviceInfo = new AuxiliaryDeviceInfo(
							deviceType,
							isLittleEndian,
							serialNumber,
							ancillaryRecord.Name);
						// Details keyed by the auxiliary device can always connect and never
						// support the default reset, whatever the records say.
						auxiliaryDetails[auxiliaryDeviceInfo] = new AncillaryDevicePresenceDetails(response, ancillaryRecord, true, isLittleEndian, isAuxiliary, false);
						devicesToRemove.Remove(auxiliaryDeviceInfo);
					}
					else
					{
						devicesToRemove.Remove(ancillaryInfo);
					}

					ToolsetECUResetRecord resetRecord = response.Message.Records.OfType<ToolsetECUResetRecord>().FirstOrDefault();
					bool supportsDefaultResetRequest = resetRecord != null;
					// Zero means no command port. If a reset record is present, its port decides.
					// For example, a reset record with port 0 gives canConnect false even when the
					// ancillary record has a non-zero port.
					bool canConnect = supportsDefaultResetRequest ? (resetRecord.CommandPort != 0) : (ancillaryRecord.CommandPort != 0);
					ancilliaryDetails[ancillaryInfo] = new AncillaryDevicePresenceDetails(response, ancillaryRecord, canConnect, isLittleEndian, isAuxiliary, supportsDefaultResetRequest);
				}
				else
				{
					// Device claims to be an auxiliary device but does not offer the ancillary record (this really should be a combined record!),
					// but may offer the additional information record anyway...
					ExtendedDeviceInfoRecord extendedDeviceInfo = response.Message.Records.OfType<ExtendedDeviceInfoRecord>().FirstOrDefault();
					if ((extendedDeviceInfo != null) && (extendedDeviceInfo.Functionality == DeviceFunctionalities.AuxiliaryDevice))
					{
						// Log that this device should have provided an ancillary record...
						Log.Add(Severity.Warning, s_source, "Device '{0}' claims to be an auxiliary device but does not provide an ancillary record", extendedDeviceInfo.DeviceType);
					}
				}
			}

			HashSet<IBaseDevicePresenceContext> changedContexts = new HashSet<IBaseDevicePresenceContext>();

			foreach (var pair in deviceDetails)
			{
				IDeviceInfo device = pair.Key;
				DevicePresenceDetails presenceDetails = pair.Value;
				IDevicePresenceContext context;
				if (!m_devicePresenceContexts.TryGetValue(device, out context))
				{
					context = new DevicePresenceContext();
					m_devicePresenceContexts.Add(device, context);

					Log.Add(Severity.Debug, s_source, "Discovered new device: {0}", device);
				}

				// Details are replaced on every cycle, so every responding device raises a change
				// each cycle.
				context.Details = presenceDetails;
				changedContexts.Add(context);

				// DevicesOnNetwork is shared by the three handlers, so a device answering on more
				// than one of them is listed once.
				if (!discoveredDevices.Contains(device))
				{
					discoveredDevices.Add(device);

					if (!m_devicesOnNetwork.Contains(device))
					{
						m_devicesOnNetwork.Add(device);
					}
				}
			}

			foreach (var pair in ancilliaryDetails)
			{
				AncillaryDeviceKey ancillaryInfo = pair.Key;
				AncillaryDevicePresenceDetails ancillaryDetails = pair.Value;
				// Plain ancillaries are tracked in this handler's set so they can be struck off
				// later. They never enter DevicesOnNetwork and are only reachable through their
				// parent's context.
				if (!ancillaryDetails.IsAuxiliary && !discoveredDevices.Contains(ancillaryInfo))
				{
					Log.Add(Severity.Debug, s_source, "Discovered new ancillary device: {0}", ancillaryInfo);

					discoveredDevices.Add(ancillaryInfo);
				}

				DeviceInfo associatedDeviceInfo = null;
				// With no CHP device name, associatedDeviceInfo stays null and matches no context,
				// so the ancillary is removed from every parent.
				if (!string.IsNullOrEmpty(ancillaryInfo.ChpDeviceName))
				{
					associatedDeviceInfo = new DeviceInfo(ancillaryInfo.ChpDeviceName, null, ancillaryInfo.SerialNumber, isLittleEndian);
				}

				// All contexts are visited so that an ancillary that moved is removed from its old
				// parent and added to its new one in the same pass.
				foreach (var context in m_devicePresenceContexts)
				{
					if (context.Key.Equals(associatedDeviceInfo))
					{
						if (context.Value.AddAncillaryDevice(ancillaryInfo, ancillaryDetails))
						{
							changedContexts.Add(context.Value);

							Log.Add(Severity.Debug, s_source, "Adding discovered {1} device: {0} to {2}", ancillaryInfo, ancillaryDetails.IsAuxiliary ? "auxiliary" : "ancillary", context.Key);
						}
					}
					else
					{
						if (context.Value.RemoveAncillaryDevice(ancillaryInfo))
						{
							changedContexts.Add(context.Value);

							Log.Add(Severity.Debug, s_source, "Removed discovered {1} device: {0} from {2}", ancillaryInfo, ancillaryDetails.IsAuxiliary ? "auxiliary" : "ancillary", context.Key);
						}
					}
				}
			}

			foreach (var pair in auxiliaryDetails)
			{
				AuxiliaryDeviceInfo auxiliaryDeviceInfo = pair.Key;
				AncillaryDevicePresenceDetails auxiliaryDeviceDetails = pair.Value;
				AuxiliaryDevicePresenceContext context;
				if (!m_auxiliaryDevicePresenceContexts.TryGetValue(auxiliaryDeviceInfo, out context))
				{
					context = new AuxiliaryDevicePresenceContext();
					m_auxiliaryDevicePresenceContexts.Add(auxiliaryDeviceInfo, context);

					Log.Add(Severity.Debug, s_source, "Discovered new auxiliary device: {0}", auxiliaryDeviceInfo);
				}

				context.Details = auxiliaryDeviceDetails;
				changedContexts.Add(context);

				if (!discoveredDevices.Contains(auxiliaryDeviceInfo))
				{
					discoveredDevices.Add(auxiliaryDeviceInfo);

					if (!m_devicesOnNetwork.Contains(auxiliaryDeviceInfo))
					{
						m_devicesOnNetwork.Add(auxiliaryDeviceInfo);
					}
				}
			}

			// Removals run after additions. A device struck off here leaves the list and this
			// handler's set, but its presence context is kept.
			foreach (var deviceToRemove in devicesToRemove)
			{
				int index = m_devicesOnNetwork.Find(d => (d.Equals(deviceToRemove)));
				if (index > -1)
				{
					m_devicesOnNetwork.RemoveAt(index);
				}
				discoveredDevices.Remove(deviceToRemove);
			}

			// Change events are raised last, once per context, after all collections have been
			// updated.
			foreach (var context in changedContexts)
			{
				context.RaiseChange();
			}
		}

		/// <summary>
		/// Checks to see whether this computer belongs to more than one IP subnet
		/// </summary>
		/// <param name="remoteAddresses">The IP addresses of devices which are discoverable</param>
		void CheckForRoutingProblems(IEnumerable<IPAddress> remoteAddresses)
		{
			bool haveRoutingProblems = false;

			NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			foreach (IPAddress remoteAddress in remoteAddresses)
			{
				int numberOfRoutes = 0;
				byte[] remoteBytes = remoteAddress.GetAddressBytes();
				foreach (NetworkInterface networkInterface in networkInterfaces)
				{
					foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
					{
						if ((address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) &&
							(address.Address != IPAddress.Any))
						{
							byte[] networkBytes = address.Address.GetAddressBytes();
							// When Windows reports no IPv4 mask, a guessed mask is used.
							byte[] maskBytes = address.IPv4Mask?.GetAddressBytes() ?? address.Address.GuessSubnetMask().GetAddressBytes();

							// An all-zero mask would make every remote match, so such entries, and
							// masks whose length differs from the address, are skipped.
							if ((maskBytes.Length == networkBytes.Length) && !maskBytes.SequenceEqual(new byte[4]))
							{
								bool match = true;
								for (int i = 0; i < networkBytes.Length; ++i)
								{
									// Local and remote bytes are compared under the local mask.
									// With mask bytes 255,255,255,0, addresses that differ only in
									// the last byte count as a route.
									match &= (((networkBytes[i] & maskBytes[i]) == (remoteBytes[i] & maskBytes[i])));
								}

								if (match)
								{
									++numberOfRoutes;
								}
							}
						}
					}
				}

				// Exactly one matching local address is expected. None means unreachable, and more
				// than one means several interfaces share the subnet; both set the flag. An empty
				// address list leaves it false.
				if (numberOfRoutes != 1)
				{
					haveRoutingProblems = true;
				}
			}

			HaveRoutingProblems = haveRoutingProblems;
		}

		#region Saving and loading

		/// <summary>Called by the serialiser to populate the data.</summary>
		/// <param name="info">All of the objects that need to be serialised.</param>
		/// <param name="context">The context in which the data will be serialised.</param>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			int count = 0;
			// Device contexts are written first and auxiliary contexts after, with one counter, so
			// keys run from 0 to count-1 without gaps.
			foreach (var device in m_devicePresenceContexts)
			{
				string deviceKey = string.Format(System.Globalization.CultureInfo.InvariantCulture, s_deviceKeySerializationKeyFormat, count);
				string detailsKey = string.Format(System.Globalization.CultureInfo.InvariantCulture, s_detailsKeySerializationKeyFormat, count);
				info.AddValue(deviceKey, device.Key);
				info.AddValue(detailsKey, device.Value.Details);
				++count;
			}

			foreach (var auxiliaryDevice in m_auxiliaryDevicePresenceContexts)
			{
				string deviceKey = string.Format(System.Globalization.CultureInfo.InvariantCulture, s_deviceKeySerializationKeyFormat, count);
				string detailsKey = string.Format(System.Globalization.CultureInfo.InvariantCulture, s_detailsKeySerializationKeyFormat, count);
				info.AddValue(deviceKey, auxiliaryDevice.Key);
				info.AddValue(detailsKey, auxiliaryDevice.Value.Details);
				++count;
			}

			info.AddValue(s_countSerializationKey, count);
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~EthernetDiscovery()
		{
			Dispose(false);
		}

		/// <summary>
		/// Only the handlers are released. The finalizer path has nothing of its own to free.
		/// </summary>
		void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_bigEndianHandler != null)
				{
					m_bigEndianHandler.Dispose();
					m_bigEndianHandler = null;
				}

				if (m_legacyPortHandler != null)
				{
					m_legacyPortHandler.Dispose();
					m_legacyPortHandler = null;
				}

				if (m_littleEndianHandler != null)
				{
					m_littleEndianHandler.Dispose();
					m_littleEndianHandler = null;
				}
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the device presence context for the given key
		/// </summary>
		/// <param name="key">The key of the underlying device</param>
		/// <returns>The named context</returns>
		public IDevicePresenceContext GetContext(DeviceInfo key)
		{
			IDevicePresenceContext result;
			// An unknown key gets an empty context. A later discovery then fills this same context
			// instead of adding a new one.
			if (!m_devicePresenceContexts.TryGetValue(key, out result))
			{
				result = new DevicePresenceContext();
				m_devicePresenceContexts.Add(key, result);

				Log.Add(Severity.Debug, s_source, "Context requested for un-discovered device: {0}", key);
			}

			return result;
		}

		/// <summary>
		/// Adds the given legacy device context to the discovery
		/// </summary>
		/// <param name="legacyContexts">The device context</param>
		public void AddLegacyDeviceContexts(IEnumerable<KeyValuePair<DeviceInfo, ILegacyDevicePresenceContext>> legacyContexts)
		{
			foreach (KeyValuePair<DeviceInfo, ILegacyDevicePresenceContext> deviceContext in legacyContexts)
			{
				ILegacyDevicePresenceDetails legacyDetails = deviceContext.Value.Details;
				DevicePresenceDetails details = new DevicePresenceDetails(
					legacyDetails.IPAddress,
					legacyDetails.ConnectivityEndPoint.Port,
					legacyDetails.DeviceName,
					legacyDetails.MetafileName,
					legacyDetails.MetafileVersion,
					legacyDetails.LocalIPAddress)
				{
					DeviceNameMayDiscoverAsEmpty = legacyDetails.DeviceNameMayDiscoverAsEmpty
				};
				foreach (KeyValuePair<string, ILegacyMetadataDeviceContextDeviceInfo> ancillaryContext in legacyDetails.Ancillaries)
				{
					EthernetDeviceContextInfo deviceContextInfo = new EthernetDeviceContextInfo(ancillaryContext.Value.Name,
						ancillaryContext.Value.Address,
						ancillaryContext.Value.OSPort,
						ancillaryContext.Value.IsLittleEndian);
					details.Ancillaries.Add(ancillaryContext.Key, deviceContextInfo);
				}

				DevicePresenceContext devicePresenceContext = new DevicePresenceContext(details);

				m_devicePresenceContexts.Add(deviceContext.Key, devicePresenceContext);
			}
		}

		/// <summary>
		/// Gets the auxiliary device presence context for the given key
		/// </summary>
		/// <param name="key">The key of the underlying device</param>
		/// <returns>The named context</returns>
		public IAuxiliaryDevicePresenceContext GetContext(AuxiliaryDeviceInfo key)
		{
			AuxiliaryDevicePresenceContext result;
			if (!m_auxiliaryDevicePresenceContexts.TryGetValue(key, out result))
			{
				result = new AuxiliaryDevicePresenceContext();
				m_auxiliaryDevicePresenceContexts.Add(key, result);

				Log.Add(Severity.Debug, s_source, "Context requested for un-discovered auxiliary device: {0}", key);
			}

			return result;
		}

		/// <summary>
		/// Adds the given legacy device context to the discovery
		/// </summary>
		/// <param name="legacyContexts">The device context</param>
		public void AddLegacyAuxiliaryDeviceContexts(IEnumerable<KeyValuePair<AuxiliaryDeviceInfo, ILegacyAuxiliaryDevicePresenceContext>> legacyContexts)
		{
			foreach (KeyValuePair<AuxiliaryDeviceInfo, ILegacyAuxiliaryDevicePresenceContext> deviceContext in legacyContexts)
			{
				ILegacyAncillaryDevicePresenceDetails legacyDetails = deviceContext.Value.Details;
				// A discovery response is rebuilt with no message, so saved auxiliary details go
				// through the same constructor as live ones.
				EthernetDiscoveryDetails discoveryDetails = new EthernetDiscoveryDetails(
					legacyDetails.LocalIPAddress,
					legacyDetails.IPAddress,
					null);
				AncillaryDeviceRecord record = new AncillaryDeviceRecord
				{
					Name = legacyDetails.Name,
					CommandPort = legacyDetails.OSPort,
					KeepAlivePort = legacyDetails.ConnectivityEndPoint.Port,
					ChpDeviceName = legacyDetails.AssociatedDeviceName,
					ChpSerialNumber = legacyDetails.AssociatedDeviceSerialNumber
				};

				AuxiliaryDevicePresenceContext devicePresenceContext = new AuxiliaryDevicePresenceContext(
					new AncillaryDevicePresenceDetails(discoveryDetails, record, legacyDetails.ConnectToDevice, legacyDetails.IsLittleEndian, legacyDetails.IsAuxiliary, false));

				m_auxiliaryDevicePresenceContexts.Add(deviceContext.Key, devicePresenceContext);
			}
		}

		/// <summary>
		/// Attempts to get a context for the given device
		/// </summary>
		/// <param name="key">The device</param>
		/// <param name="context">The resultant context; if it exists</param>
		/// <returns>True if it exists, false otherwise</returns>
		internal bool TryGetContext(DeviceInfo key, out IDevicePresenceContext context)
		{
			return m_devicePresenceContexts.TryGetValue(key, out context);
		}

		/// <summary>
		/// Gets device info for the given address
		/// </summary>
		/// <param name="address">the address to look up</param>
		/// <returns>The device; or null</returns>
		public DeviceInfo GetDeviceInfo(IPAddress address)
		{
			// This returns the first context with this address, or null if there is none or the
			// key is not a DeviceInfo.
			return this.m_devicePresenceContexts.Where(c => c.Value.Details.IPAddress.Equals(address)).Select(c => c.Key).FirstOrDefault() as DeviceInfo;
		}

		/// <summary>
		/// Attempts to get a presence context for the given device
		/// </summary>
		/// <param name="key">The device</param>
		/// <param name="context">The resultant context; if it exists</param>
		/// <returns>True if it exists, false otherwise</returns>
		internal bool TryGetContext(AuxiliaryDeviceInfo key, out IAuxiliaryDevicePresenceContext context)
		{
			AuxiliaryDevicePresenceContext result;
			if (m_auxiliaryDevicePresenceContexts.TryGetValue(key, out result))
			{
				context = result;
			}
			else
			{
				context = null;
			}

			return context != null;
		}
		#endregion

		/// <summary>Serialisation key for the number of devices</summary>
		private const string s_countSerializationKey = "Count";
		
		/// <summary>Serialisation key format for a device key</summary>
		private const string s_deviceKeySerializationKeyFormat = "DeviceKey_{0}";
		
		/// <summary>Serialisation key format for a details key</summary>
		private const string s_detailsKeySerializationKeyFormat = "DetailsKey_{0}";
		private static readonly IPAddress[] s_piBroadcastRemoteAddresses = new[] { new IPAddress(new byte[] { 172, 16, 255, 255 }) };

		private readonly List<IPAddress> m_additionalRemoteAddresses = new List<IPAddress>();
		/// <summary>
		/// This lock guards only the additional address list. The other collections rely on the
		/// dispatcher thread.
		/// </summary>
		private object m_additionalRemoteAddressesLock = new object();

		private const string s_source = "Ethernet Discovery";
		private readonly ObservableCollection<IDeviceInfo> m_devicesOnNetwork = new ObservableCollection<IDeviceInfo>();

		private readonly HashSet<IDeviceInfo> m_legacyDiscoveredDevices = new HashSet<IDeviceInfo>();
		private readonly HashSet<IDeviceInfo> m_bigEndianDiscoveredDevices = new HashSet<IDeviceInfo>();
		private readonly HashSet<IDeviceInfo> m_littleEndianDiscoveredDevices = new HashSet<IDeviceInfo>();

		private readonly Dictionary<IDeviceInfo, IDevicePresenceContext> m_devicePresenceContexts = new Dictionary<IDeviceInfo, IDevicePresenceContext>();
		/// <summary>
		/// Auxiliary keys use a custom comparer, while the IDeviceInfo-keyed collections use
		/// default equality.
		/// </summary>
		private readonly Dictionary<AuxiliaryDeviceInfo, AuxiliaryDevicePresenceContext> m_auxiliaryDevicePresenceContexts = new Dictionary<AuxiliaryDeviceInfo, AuxiliaryDevicePresenceContext>(AuxiliaryDeviceInfoEqualityComparer.Instance);

		private DiscoverySocketHandler m_legacyPortHandler;
		private DiscoverySocketHandler m_bigEndianHandler;
		private DiscoverySocketHandler m_littleEndianHandler;

		private bool m_haveRoutingProblems;
		private readonly IFirmwareCompatibilityCache m_compatibilityCache;

	}
}
