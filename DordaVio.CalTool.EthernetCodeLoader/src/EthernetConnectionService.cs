/*
 * Watches network discovery for ethernet devices. When a discovered device first matches the
 * configured CHP address, it builds an EthernetDevice and a main socket connection for it, then
 * opens the firmware update window with the cached code packages. The caches are stored in a
 * per-user application-data folder that is created when the type is first used. Initialise must
 * run after construction to start discovery. Closing the update window stops handling of new
 * devices and raises OnDisconnect, while Dispose tears down presence entries, connections,
 * devices, discovery and caches in that order.
 */
using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.Communication.Discovery;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using Qualefen.Chp.FirmwareUpdate;
using DordaVio.CalTool.EthernetCodeLoader.CodePackage;
using DordaVio.CalTool.EthernetCodeLoader.Device;
using DordaVio.CalTool.EthernetCodeLoader.Properties;
using DordaVio.CalTool.EthernetCodeLoader.ViewModels;
using CodePackageCache = DordaVio.CalTool.EthernetCodeLoader.CodePackage.CodePackageCache;

namespace DordaVio.CalTool.EthernetCodeLoader
{
  /// <summary>
  /// Discovers and connects to ethernet devices
  /// </summary>
  internal class EthernetConnectionService : IDisposable
  {
    private readonly string m_ecuDeviceName;
    /// <summary>
    /// Both addresses are pinged in Initialise, but only the CHP address decides which discovered
    /// device gets a connection and an update window.
    /// </summary>
    private readonly IPAddress m_ecuDeviceIpAddress;
    private readonly string m_chpDeviceName;
    private readonly IPAddress m_chpDeviceIPAddress;

    /// <summary>
    /// Event fires when the code loader is done loading code and the user has
    /// disconnected CalTool from the ECU
    /// </summary>
    public event EventHandler OnDisconnect;

    #region Private fields

    /// <summary>
    /// Created in the constructor rather than Initialise, and handed to the update window when the
    /// matching device appears.
    /// </summary>
    private CodePackageCache m_codePackageCache;

    /// <summary>
    /// Created in Initialise before discovery, which receives it, and shared with every socket
    /// handler built here.
    /// </summary>
    private FirmwareCompatibilityCache m_firmwareCompatibilityCache;

    private EthernetDiscovery m_discovery;

    /// <summary>
    /// Set once the first matching device is handled and never cleared, so later additions at the
    /// same address are ignored.
    /// </summary>
    private bool m_deviceFound;

    /// <summary>
    /// Lets DetailsChanged find the device from the context that raised it, and lets removal unhook
    /// that handler again. Add throws on a duplicate context, so an entry must be removed before it
    /// is re-added.
    /// </summary>
    private readonly Dictionary<IDevicePresenceContext, EthernetDevice> m_presenceMap = 
      new Dictionary<IDevicePresenceContext, EthernetDevice>();

    /// <summary>
    /// One handler per remote endpoint; several devices can share it, and new devices join an
    /// existing handler whose DeviceEndPoint matches.
    /// </summary>
    private readonly List<ConnectedSocketHandler> m_deviceConnections = new List<ConnectedSocketHandler>();

    private readonly List<EthernetDevice> m_devices = new List<EthernetDevice>();

    private const string s_codePackages = "CodePackages.bin";

    private static string s_companyName = "Qualefen";
    
    private static string s_components = "Components.bin";

    private static string s_compatibility = "Compatibility.bin";

    /// <summary>
    /// Static initializers run in textual order, so s_companyName is already set when
    /// CreateHiddenStore combines it; moving this line above it would pass null to Path.Combine.
    /// </summary>
    private static string s_hiddenStore = CreateHiddenStore();

    #endregion

    #region Ctor

    public EthernetConnectionService(string ecuDeviceName, IPAddress ecuDeviceIpAddress,
      string chpDeviceName, IPAddress chpDeviceAddress)
    {
      m_ecuDeviceName = ecuDeviceName;
      m_ecuDeviceIpAddress = ecuDeviceIpAddress;
      m_chpDeviceName = chpDeviceName;
      m_chpDeviceIPAddress = chpDeviceAddress;

      m_codePackageCache = new CodePackageCache(Path.Combine(s_hiddenStore, s_codePackages));
    }
    #endregion

    #region IDisposable
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Values are copied first because the removal below deletes entries from m_presenceMap
        // while walking this list. With detach true, no handler is disposed there, so the loop
        // that follows disposes all of them.
        RemoveDeviceConnections(m_presenceMap.Values.ToList(), true);

        foreach (var deviceConnection in m_deviceConnections)
        {
          deviceConnection.Dispose();
        }

        m_deviceConnections.Clear();

        foreach (var device in m_devices)
        {
          device.Dispose();
        }

        m_devices.Clear();

        if (m_discovery != null)
        {
          ((INotifyCollectionChanged)m_discovery.DevicesOnNetwork).CollectionChanged -= m_discovery_DevicesOnNetwork_CollectionChanged;
          // The CollectionChanged handler is unhooked first so discovery cannot call back into a
          // half-disposed service.
          m_discovery.Dispose();
          m_discovery = null;
        }

        if (m_firmwareCompatibilityCache != null)
        {
          m_firmwareCompatibilityCache.Dispose();
          m_firmwareCompatibilityCache = null;
        }

        if (m_codePackageCache != null)
        {
          m_codePackageCache.Dispose();
          m_codePackageCache = null; 
        }
      }
    }

    #endregion

    #region Properties

    public EthernetDiscovery Discovery
    {
      get { return m_discovery; }
    }

    #endregion
    #region Methods

    internal void Initialise()
    {
      // The cache must exist before EthernetDiscovery, which takes it in its constructor.
      m_firmwareCompatibilityCache = new FirmwareCompatibilityCache(Path.Combine(s_hiddenStore, s_compatibility));

      m_discovery = new EthernetDiscovery(m_firmwareCompatibilityCache, false);

      // Ping the addresses so the ECU will be discovered
      //    even if CalTool was booted after it (slow or no EYES/CEMD)
      m_discovery.AddRemoteAddress(m_chpDeviceIPAddress);
      m_discovery.AddRemoteAddress(m_ecuDeviceIpAddress);

      ((INotifyCollectionChanged)m_discovery.DevicesOnNetwork).CollectionChanged += m_discovery_DevicesOnNetwork_CollectionChanged;

      // The handler is attached before Start so devices found once discovery begins raise it.
      m_discovery.Start();
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Only additions are handled; removals and resets carry no NewItems and are ignored. Only
    /// items that are DeviceInfo with a non-null context can lead to a connection.
    /// </summary>
    private void m_discovery_DevicesOnNetwork_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.NewItems != null)
      {
        var deviceInfoList = e.NewItems.Cast<IDeviceInfo>();

        foreach (var deviceInfo in deviceInfoList)
        {
          var ipAddress = m_discovery.GetIPAddress(deviceInfo);
          IDevicePresenceContext context = null;

          var discoveryDeviceInfo = deviceInfo as DeviceInfo;

          if (discoveryDeviceInfo != null)
          {
            context = m_discovery.GetContext(discoveryDeviceInfo);

            // For example, if the ECU and then the CHP address both appear, the ECU item is
            // skipped and the CHP item is handled; a second CHP entry is skipped because
            // m_deviceFound is true.
            if (!m_deviceFound && (ipAddress.Equals(m_chpDeviceIPAddress)))
            {
              if (context != null)
              {
                var componentCache = new FirmwareComponentCache(
                  Path.Combine(s_hiddenStore, s_components));

                var device = new EthernetDevice(discoveryDeviceInfo, m_discovery, componentCache, this);

                m_devices.Add(device);

                m_presenceMap.Add(context, device);

                context.DetailsChanged += devicePresenceContext_DetailsChanged;

                // Main connection to the device's current endpoint, with a literal true last
                // argument where the other connection builders pass
                // Settings.Default.UseDebugConnectionTimeout.
                var deviceConnection = new ConnectedSocketHandler(
                  context.Details.ConnectivityEndPoint, ConnectionType.Main,
                  m_firmwareCompatibilityCache, null,
                  discoveryDeviceInfo.IsLittleEndian,
                  false, false, true);

                deviceConnection.Add(device);

                deviceConnection.Initialize(ipAddress);

                m_deviceConnections.Add(deviceConnection);

                // Set only inside the context check, so an addition whose context was null leaves
                // the next matching addition free to be handled.
                m_deviceFound = true;

                var manager = new UpdateDeviceManager();

                manager.OnClosed += manager_OnClosed;

                manager.ShowUpdateFirmwareWindow(device, m_codePackageCache);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Detaches from the window and from discovery so no further device gets a window. Discovery
    /// itself keeps running until Dispose, and the window's event args are forwarded to
    /// OnDisconnect.
    /// </summary>
    private void manager_OnClosed(object sender, EventArgs e)
    {
      ((UpdateDeviceManager)sender).OnClosed -= manager_OnClosed;
      ((INotifyCollectionChanged)m_discovery.DevicesOnNetwork).CollectionChanged -= m_discovery_DevicesOnNetwork_CollectionChanged;
      OnDisconnect?.Invoke(this, e);
    }

    /// <summary>
    /// Finds the first connection holding the device. If the device's endpoint moved, its
    /// connections and presence entry are rebuilt; otherwise only ancillary connections are
    /// refreshed. Removal must come before the add, because AddDeviceConnections adds the context
    /// to m_presenceMap again.
    /// </summary>
    private void devicePresenceContext_DetailsChanged(object sender, EventArgs e)
    {
      var context = (IDevicePresenceContext)sender;
      EthernetDevice device;

      if (m_presenceMap.TryGetValue(context, out device))
      {
        foreach (var deviceConnection in m_deviceConnections)
        {
          if (deviceConnection.ContainsDevice(device))
          {
            if (!(context.Details).ConnectivityEndPoint.Equals(deviceConnection.DeviceEndPoint))
            {
              var deviceList = new List<EthernetDevice>() {device};
              RemoveDeviceConnections(deviceList, true);
              AddDeviceConnections(deviceList);
            }
            else
            {
              AddAncillaryDeviceConnections(device, context);
            }

            break;
          }
        }
      }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Handles only devices flagged IsDiscoveryDevice. Each one joins an existing handler with the
    /// same endpoint, or else gets a new main handler, and then its ancillary devices are attached.
    /// </summary>
    private void AddDeviceConnections(IEnumerable<EthernetDevice> devices)
    {
      foreach (var discoveryDevice in devices)
      {
        if (discoveryDevice.IsDiscoveryDevice)
        {
          var deviceInfo = discoveryDevice.DeviceInfo;
          var context = m_discovery.GetContext(deviceInfo);
          var presenceDetails = context.Details;

          m_presenceMap.Add(context, discoveryDevice);

          context.DetailsChanged += devicePresenceContext_DetailsChanged;

          var socketFound = false;

          foreach (var deviceConnection in m_deviceConnections)
          {
            if (presenceDetails.ConnectivityEndPoint.Equals(deviceConnection.DeviceEndPoint))
            {
              deviceConnection.Add(discoveryDevice);
              socketFound = true;
              break;
            }
          }

          if (!socketFound)
          {
            var remoteIpAddress = presenceDetails.LocalIPAddress;

            // IPAddress.None marks a missing address, and no connection is opened for it.
            if (!remoteIpAddress.Equals(IPAddress.None))
            {
              var deviceConnection = new ConnectedSocketHandler(
                presenceDetails.ConnectivityEndPoint, ConnectionType.Main,
                m_firmwareCompatibilityCache, null,
                discoveryDevice.IsLittleEndian,
                false, false, Settings.Default.UseDebugConnectionTimeout);

              m_deviceConnections.Add(deviceConnection);
              deviceConnection.Add(discoveryDevice);
              deviceConnection.Initialize(remoteIpAddress);
            }
          }

          AddAncillaryDeviceConnections(discoveryDevice, context);
        }
      }
    }

    /// <summary>
    /// Supplies the context unhooking and per-handler removal used by the generic overload.
    /// </summary>
    private void RemoveDeviceConnections(IEnumerable<EthernetDevice> devices, bool detach)
    {
      RemoveDeviceConnections(devices, m_presenceMap, context =>
      {
        context.DetailsChanged -= devicePresenceContext_DetailsChanged;
      }, (deviceConnection, device) =>
      {
        deviceConnection.Remove(device,detach);
      }, detach);
    }

    /// <summary>
    /// For each ancillary entry, the device joins a handler with the same endpoint. Otherwise a new
    /// ancillary handler is opened, unless the entry is auxiliary or has no address. The default
    /// connection timeout is requested when ConnectToDevice is false.
    /// </summary>
    private void AddAncillaryDeviceConnections(EthernetDevice device, IDevicePresenceContext context)
    {
      foreach (var ancillaryDevicePresenceDetails in context.AncillaryDevices)
      {
        var ancillaryDeviceFound = false;

        foreach (var deviceConnection in m_deviceConnections)
        {
          if (ancillaryDevicePresenceDetails.ConnectivityEndPoint.Equals(deviceConnection.DeviceEndPoint))
          {
            deviceConnection.Add(device);
            ancillaryDeviceFound = true;
            break;
          }
        }

        if (!ancillaryDeviceFound && !ancillaryDevicePresenceDetails.IsAuxiliary)
        {
          var remoteIpAddress = ancillaryDevicePresenceDetails.LocalIPAddress;

          if (!remoteIpAddress.Equals(IPAddress.None))
          {
            var useDefaultConnectionTimeout =
              !ancillaryDevicePresenceDetails.ConnectToDevice;

            var deviceConnection = new ConnectedSocketHandler(
              ancillaryDevicePresenceDetails.ConnectivityEndPoint, ConnectionType.Ancillary,
              m_firmwareCompatibilityCache, ancillaryDevicePresenceDetails.Name,
              ancillaryDevicePresenceDetails.IsLittleEndian,
              useDefaultConnectionTimeout, false, Settings.Default.UseDebugConnectionTimeout);

            m_deviceConnections.Add(deviceConnection);

            deviceConnection.Add(device);

            deviceConnection.Initialize(remoteIpAddress);
          }
        }
      }
    }

    /// <summary>
    /// Removes each device from every handler. When detach is false, handlers left with no devices
    /// are collected, and they are disposed and dropped only after the loops, because
    /// m_deviceConnections cannot change while it is enumerated. The context is found by reference;
    /// the casts to object are needed because TDevice has no constraint allowing ==. Only the first
    /// context mapped to the device is removed, after the lookup loop ends.
    /// </summary>
    private void RemoveDeviceConnections<TDevice, TContext>(IEnumerable<TDevice> devices, 
      Dictionary<TContext, TDevice> presenceMap, Action<TContext> unhookChangedEvent, 
      Action<ConnectedSocketHandler, TDevice> removeDevice, bool detach)
      where TContext : class
    {
      var deadConnections = new List<ConnectedSocketHandler>();

      foreach (var cedDevice in devices)
      {
        foreach (var deviceConnection in m_deviceConnections)
        {
          removeDevice(deviceConnection, cedDevice);

          if (!detach && deviceConnection.HasNoDevices)
          {
            deadConnections.Add(deviceConnection);
          }
        }

        TContext disposedContext = null;

        foreach (var kvp in presenceMap)
        {
          if ((object)kvp.Value == (object)cedDevice)
          {
            disposedContext = kvp.Key;
            break;
          }
        }

        if (disposedContext != null)
        {
          unhookChangedEvent(disposedContext);
          presenceMap.Remove(disposedContext);
        }
      }

      foreach (var deadConnection in deadConnections)
      {
        deadConnection.Dispose();
        m_deviceConnections.Remove(deadConnection);
      }
    }

    /// <summary>
    /// Builds the application-data folder joined with the company and tool names. CreateDirectory
    /// does nothing if the folder already exists.
    /// </summary>
    private static string CreateHiddenStore()
    {
      var storeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        s_companyName,
        "CalTool");

      Directory.CreateDirectory(storeFolder);

      return storeFolder;
    }

    #endregion
  }
}
