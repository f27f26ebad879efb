using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Windows.Markup;
using System.Windows.Media;

using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.Communication.DataSets.Messages;
using Qualefen.Chp.Communication.Discovery;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.FirmwareUpdate;

using DordaVio.Diagnostics;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.Ethernet.Properties;
using DordaVio.Toolset.Ethernet.States;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Ethernet
{
  /// <summary>
  /// Auxiliary Ethernet device
  /// </summary>
  [Serializable]
  public sealed class AuxiliaryEthernetDevice : IAuxiliaryDevice, IFirmwareUpdateableDevice, IDisposable, IAuxiliaryConnectableDevice, IEthernetDevice, INotifyPropertyChanged, ISerializable, IDeserializationCallback
  {
    private static readonly PropertyChangedEventArgs s_deviceNameChangedEventArgs = new PropertyChangedEventArgs("DeviceName");
    private static readonly PropertyChangedEventArgs s_idPropertyChangedEventArgs = new PropertyChangedEventArgs("Id");
    private static readonly PropertyChangedEventArgs s_groupingOffloadNameChangedEventArgs = new PropertyChangedEventArgs("GroupingOffloadName");
    private static readonly PropertyChangedEventArgs s_categoryChangedEventArgs = new PropertyChangedEventArgs("Category");
    private static readonly PropertyChangedEventArgs s_componentsPropertyChangedArgs = new PropertyChangedEventArgs("Components");
    private static readonly PropertyChangedEventArgs s_imagePropertyChangedArgs = new PropertyChangedEventArgs("Image");
    private static readonly PropertyChangedEventArgs s_associatedDeviceNamePropertyChangedEventArgs = new PropertyChangedEventArgs("AssociatedDeviceName");
    private static readonly PropertyChangedEventArgs s_associatedDeviceSerialNumberPropertyChangedEventArgs = new PropertyChangedEventArgs("AssociatedDeviceSerialNumber");
    private static readonly PropertyChangedEventArgs s_networkAddressChangedEventArgs = new PropertyChangedEventArgs("NetworkAddress");
    private static readonly PropertyChangedEventArgs s_supportsRenamePropertyChangedEventArgs = new PropertyChangedEventArgs("SupportsRename");
    private static readonly PropertyChangedEventArgs s_supportsNetworkAddressChangePropertyChangedEventArgs = new PropertyChangedEventArgs("SupportsNetworkAddressChange");
    private static readonly PropertyChangedEventArgs s_supportsAssociationPropertyChangedEventArgs = new PropertyChangedEventArgs("SupportsAssociation");
    private static readonly PropertyChangedEventArgs s_supportsFirmwareUpdatesPropertyChangedEventArgs = new PropertyChangedEventArgs("SupportsFirmwareUpdates");
    private static readonly PropertyChangedEventArgs s_canUpdateFirmwarePropertyChangedEventArgs = new PropertyChangedEventArgs("CanUpdateFirmware");
    private static readonly PropertyChangedEventArgs s_isSerialNumberValidPropertyChangedEventArgs = new PropertyChangedEventArgs("IsSerialNumberValid");
    private static readonly PropertyChangedEventArgs s_serialNumberPropertyChangedEventArgs = new PropertyChangedEventArgs("SerialNumber");
    private static readonly PropertyChangedEventArgs s_statePropertyChangedEventArgs = new PropertyChangedEventArgs("State");
    private static readonly PropertyChangedEventArgs s_connectedMachineNameChanged = new PropertyChangedEventArgs("ConnectedMachineName");
    private static readonly PropertyChangedEventArgs s_isConnectedToADifferentPortChanged = new PropertyChangedEventArgs("IsConnectedToADifferentPort");
    private static readonly PropertyChangedEventArgs s_isConnectedChanged = new PropertyChangedEventArgs("IsConnected");
    private static readonly PropertyChangedEventArgs s_lastConnectedChanged = new PropertyChangedEventArgs("LastConnected");

    #region Fields

    private const string s_source = "AuxiliaryEthernetDevice";
    private const string s_deviceImageXaml = "DeviceImage.xaml";

    private const string s_versionSerializationKey = "Version";
    private const string s_keySerializationKey = "Key";
    private const string s_idSerializationKey = "Id";
    private const string s_categorySerializationKey = "Category";
    private const string s_associatedDeviceNameSerializationKey = "AssociatedDeviceName";
    private const string s_associatedDeviceSerialNumberSerializationKey = "AssociatedSerialNumber";
    private const string s_networkAddressSerializationKey = "NetworkAddress";
    private const string s_componentCountSerializationKey = "ComponentCount";
    private const string s_componentSerializationKeyTemplate = "Component {0}";
    private const string s_lastConnectedSerializationKey = "LastConnected";
    private const string s_supportsAssociationSerializationKey = "SupportsAssociation";
    private const string s_supportsRenameSerializationKey = "SupportsRename";
    private const string s_groupingOffloadNameSerializationKey = "GroupingOffloadName";
    private const int s_persistenceVersion = 1;

    private readonly Queue<IEthernetDeviceOperation> m_pendingOperations = new Queue<IEthernetDeviceOperation>();

    private AuxiliaryEthernetDeviceCodeLoader m_codeLoader = null;
    private OSUtilitySocketHandler m_utilitySocketHandler = null;
    private DataSetRetriever m_dataSetRetriever = null;

    private AuxiliaryDeviceKey m_key = null;

    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_deviceNameChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_idChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_groupingOffloadNameChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_categoryChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_componentsChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_imageChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_associatedDeviceNameChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_associatedDeviceSerialNumberChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_networkAddressChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_supportsRenameChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_supportsNetworkAddressChangeChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_supportsAssociationChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_supportsFirmwareUpdatesChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_isSerialNumberValidChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_serialNumberChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList m_isConnectedChanged = new CrossAppDomainEventInvocationList();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_canUpdateFirmwareChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_connectedMachineNameChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_isConnectedToADifferentPortChanged = new CrossAppDomainEventInvocationList<EventArgs>();
    private readonly CrossAppDomainEventInvocationList<System.EventArgs> m_stateChanged = new CrossAppDomainEventInvocationList<EventArgs>();

    private string m_id = null;
    private ReadOnlyCollection<IDeviceComponent> m_components = null;
    private ImageSource m_image = null;
    private string m_associatedDeviceName = null;
    private int m_associatedDeviceSerialNumber = 0;
    private IPAddress m_remoteIPAddress = null;
    private IPEndPoint m_endPoint = null;
    private IPAddress m_localIPAddress = null;
    private bool m_supportsRename = false;
    private bool m_supportsNetworkAddressChange = false;
    private bool m_supportsAssociation = false;
    private bool m_supportsFirmwareUpdates = false;
    private bool m_canUpdateFirmware = false;
    private bool m_isSerialNumberValid = false;
    private int m_serialNumber = 0;
    private string m_connectedMachineName = null;
    // Special-case indicator for where device has been specifically connected to a different port or where the Toolset is connected to a different port on the device
    private bool m_isConnectedToADifferentPort = false;

    private DeviceStateType m_deviceState = DeviceStateType.Disconnected;
    private DateTime m_lastConnectedUtc = DateTime.MinValue;

    private IDeviceCategoryCache m_deviceCategoryCache = null;
    private string m_category = null;
    private string m_groupingOffloadName = null;
    #endregion

    #region Construction

    /// <summary>
    /// Constructor
    /// </summary>
    internal AuxiliaryEthernetDevice(AuxiliaryDeviceKey key, AncillaryDevicePresenceDetails details, IDeviceCategoryCache deviceCategoryCache)
    {
      // Validate the arguments.
      if (key == null) { throw new ArgumentNullException(nameof(key)); }

      Key = key;
      if (details != null)
      {
        Id = string.Empty;
        AssociatedDeviceName = details.AssociatedDeviceName;
        AssociatedDeviceSerialNumber = details.AssociatedDeviceSerialNumber;
        NetworkAddress = details.IPAddress;
      }
      m_deviceCategoryCache = deviceCategoryCache;
      Initialize();
    }

    /// <summary>
    /// Deserialization constructor.
    /// </summary>
    /// <param name="info">
    /// The serialized information.
    /// </param>
    internal AuxiliaryEthernetDevice(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
      // Validate the arguments.
      if (info == null) { throw new ArgumentNullException(nameof(info)); }

      var deserializationContext = (EthernetServiceDeserializationContext)context.Context;
      m_deviceCategoryCache = deserializationContext.Service.DeviceCategoryCache;
      if (info.GetInt32(s_versionSerializationKey) > s_persistenceVersion)
      {
        throw new SerializationException(Properties.Resources.Exception_DeviceDiscoveryPersistenceTooNew);
      }

      Key = (AuxiliaryDeviceKey)info.GetValue(s_keySerializationKey, typeof(AuxiliaryDeviceKey));
      Id = info.GetString(s_idSerializationKey);
      Category = info.GetString(s_categorySerializationKey);
      AssociatedDeviceName = info.GetString(s_associatedDeviceNameSerializationKey);
      AssociatedDeviceSerialNumber = info.GetInt32(s_associatedDeviceSerialNumberSerializationKey);
      NetworkAddress = (IPAddress)info.GetValue(s_networkAddressSerializationKey, typeof(IPAddress));
      m_lastConnectedUtc = info.GetDateTime(s_lastConnectedSerializationKey);
      SupportsAssociation = info.GetBoolean(s_supportsAssociationSerializationKey);

      var components = new List<IDeviceComponent>();
      // Ethernet device components
      int componentCount = info.GetInt32(s_componentCountSerializationKey);
      for (int index = 0; index < componentCount; index++)
      {
        components.Add((EthernetDeviceComponent)info.GetValue(string.Format(CultureInfo.InvariantCulture, s_componentSerializationKeyTemplate, index), typeof(EthernetDeviceComponent)));
      }
      m_components = components.AsReadOnly();
      SerialNumber = Key.SerialNumber.GetValueOrDefault();
      IsSerialNumberValid = Key.SerialNumber != null;
      if (!SupportsAssociation)
      {
        GroupingOffloadName = info.GetString(s_groupingOffloadNameSerializationKey);
        SupportsRename = info.GetBoolean(s_supportsRenameSerializationKey);
      }
    }

    void IDeserializationCallback.OnDeserialization(object sender) => Initialize();

    /// <summary>The common initialize used by constructors</summary>
    private void Initialize()
    {
      // If cache is available hook changed event.
      if (m_deviceCategoryCache != null)
      { m_deviceCategoryCache.CacheUpdated += m_deviceCategoryCache_CacheUpdated; }

      // Update state
      UpdateState();
    }

    /// <summary>
    /// Performs custom serialisation of instance data.
    /// </summary>
    /// <param name="info">
    /// The serialization data.
    /// </param>
    public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
      // Validate the arguments.
      if (info == null) { throw new ArgumentNullException(nameof(info)); }

      info.AddValue(s_versionSerializationKey, s_persistenceVersion);
      info.AddValue(s_keySerializationKey, Key);
      info.AddValue(s_idSerializationKey, Id);
      info.AddValue(s_categorySerializationKey, Category);
      info.AddValue(s_associatedDeviceNameSerializationKey, AssociatedDeviceName);
      info.AddValue(s_associatedDeviceSerialNumberSerializationKey, AssociatedDeviceSerialNumber);
      info.AddValue(s_networkAddressSerializationKey, NetworkAddress);
      info.AddValue(s_lastConnectedSerializationKey, m_lastConnectedUtc);
      info.AddValue(s_supportsAssociationSerializationKey, SupportsAssociation);

      // Ethernet device components
      info.AddValue(s_componentCountSerializationKey, Components.Count);
      int index = 0;
      foreach (EthernetDeviceComponent component in Components.OfType<EthernetDeviceComponent>())
      {
        info.AddValue(string.Format(CultureInfo.InvariantCulture, s_componentSerializationKeyTemplate, index), component);
        index++;
      }

      if (!SupportsAssociation)
      {
        info.AddValue(s_groupingOffloadNameSerializationKey, GroupingOffloadName);
        info.AddValue(s_supportsRenameSerializationKey, SupportsRename);
      }
    }

    /// <summary>
    /// Tidy up resources
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Tidy up resources
    /// </summary>
    /// <param name="disposing">
    /// If disposing
    /// </param>
    private void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (m_deviceCategoryCache != null)
        {
          m_deviceCategoryCache.CacheUpdated -= m_deviceCategoryCache_CacheUpdated;
          m_deviceCategoryCache = null;
        }

        if (m_utilitySocketHandler != null)
        {
          m_utilitySocketHandler.Dispose();
          m_utilitySocketHandler = null;
        }
        if (m_dataSetRetriever != null)
        {
          m_dataSetRetriever.RetrievedDataSet -= m_dataSetRetriever_RetrievedDataSet;
          m_dataSetRetriever.Dispose();
          m_dataSetRetriever = null;
        }
        if (m_codeLoader != null)
        {
          m_codeLoader.Dispose();
          m_codeLoader = null;
        }
      }
    }
    #endregion

    #region Public Member Variables

    ///<summary>Gets the key that uniquely identifies this device.</summary>
    public AuxiliaryDeviceKey Key
    {
      get
      {
        return m_key;
      }
      private set
      {
        m_key = value;
        OnKeyChanged();
      }
    }

    AuxiliaryDeviceInfo IAuxiliaryConnectableDevice.Info => m_key.ToDeviceInfo();

    private void OnKeyChanged() => OnDeviceNameChanged(EventArgs.Empty);

    /// <summary>Gets the name of the device.</summary>
    public string DeviceName
    {
      get
      {
        return Key.DeviceName;
      }
    }

    /// <summary>Gets issued when the device name changes.</summary>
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

    /// <summary>
    /// Raises the <see cref="DeviceNameChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnDeviceNameChanged(EventArgs args)
    {
      m_deviceNameChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_deviceNameChangedEventArgs);
    }

    /// <summary>Gets whether the device communicates in little endian byte order.</summary>
    public bool IsLittleEndian
    {
      get
      {
        return Key.IsLittleEndian;
      }
    }

    /// <summary>
    /// Gets a textual identifier that uniquely identifies this device.
    /// </summary>
    /// <value>
    /// The textual identifier that uniquely identifies this device.
    /// </value>
    public string Id
    {
      get
      {
        return m_id;
      }
      private set
      {
        if (m_id != value)
        {
          m_id = value;
          OnIdChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>Gets issued when the identifier changes.</summary>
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

    /// <summary>
    /// Raises the <see cref="IdChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnIdChanged(EventArgs args)
    {
      m_idChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_idPropertyChangedEventArgs);
    }

    public string GroupingOffloadName
    {
      get { return m_groupingOffloadName; }
      set
      {
        if (m_groupingOffloadName != value)
        {
          m_groupingOffloadName = value;
          OnGroupingOffloadNameChanged(EventArgs.Empty);
        }
      }
    }

    public event EventHandler<EventArgs> GroupingOffloadNameChanged
    {
      add { m_groupingOffloadNameChanged.AddHandler(value); }
      remove { m_groupingOffloadNameChanged.RemoveHandler(value); }
    }

    private void OnGroupingOffloadNameChanged(EventArgs args)
    {
      m_groupingOffloadNameChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_groupingOffloadNameChangedEventArgs);
    }

    public string Category
    {
      get { return m_category; }
      set
      {
        if (m_category != value)
        {
          m_category = value;
          OnCategoryChanged(EventArgs.Empty);
        }
      }
    }

    public event EventHandler<EventArgs> CategoryChanged
    {
      add { m_categoryChanged.AddHandler(value); }
      remove { m_categoryChanged.RemoveHandler(value); }
    }

    private void OnCategoryChanged(EventArgs args)
    {
      m_categoryChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_categoryChangedEventArgs);
    }

    /// <summary>
    /// Gets the components of the device.
    /// </summary>
    /// <value>
    /// The components of the device.
    /// </value>
    public ReadOnlyCollection<IDeviceComponent> Components
    {
      get { return m_components ?? new List<IDeviceComponent>().AsReadOnly(); }
    }

    /// <summary>
    /// Occurs when the number of components changes.
    /// </summary>
    public event EventHandler<EventArgs> ComponentsChanged
    {
      add { m_componentsChanged.AddHandler(value); }
      remove { m_componentsChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="ComponentsChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnComponentsChanged(EventArgs args)
    {
      m_componentsChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_componentsPropertyChangedArgs);
    }

    /// <summary>
    /// Gets the image of the device.
    /// </summary>
    /// <value>
    /// The image of the device.
    /// </value>
    public ImageSource Image
    {
      get { return m_image; }
      private set
      {
        if (value != m_image)
        {
          m_image = value;
          OnImageChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Occurs when the image changes.
    /// </summary>
    public event EventHandler<EventArgs> ImageChanged
    {
      add { m_imageChanged.AddHandler(value); }
      remove { m_imageChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="ImageChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnImageChanged(EventArgs args)
    {
      m_imageChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_imagePropertyChangedArgs);
    }

    /// <summary>
    /// Gets the name of the device with which this is curently associated.
    /// </summary>
    /// <value>
    /// The name of the device with which this is curently associated.
    /// </value>
    public string AssociatedDeviceName
    {
      get { return m_associatedDeviceName; }
      private set
      {
        if (m_associatedDeviceName != value)
        {
          m_associatedDeviceName = value;
          OnAssociatedDeviceNameChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Occurs when the associated device name changes.
    /// </summary>
    public event EventHandler<EventArgs> AssociatedDeviceNameChanged
    {
      add { m_associatedDeviceNameChanged.AddHandler(value); }
      remove { m_associatedDeviceNameChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="AssociatedDeviceNameChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnAssociatedDeviceNameChanged(EventArgs args)
    {
      m_associatedDeviceNameChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_associatedDeviceNamePropertyChangedEventArgs);
    }

    /// <summary>
    /// Gets the serial number of the device with which this is curently associated.
    /// </summary>
    /// <value>
    /// The serial number of the device with which this is curently associated.
    /// </value>
    public int AssociatedDeviceSerialNumber
    {
      get { return m_associatedDeviceSerialNumber; }
      private set
      {
        if (m_associatedDeviceSerialNumber != value)
        {
          m_associatedDeviceSerialNumber = value;
          OnAssociatedDeviceSerialNumberChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Occurs when the associated device serial number changes.
    /// </summary>
    public event EventHandler<EventArgs> AssociatedDeviceSerialNumberChanged
    {
      add { m_associatedDeviceSerialNumberChanged.AddHandler(value); }
      remove { m_associatedDeviceSerialNumberChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="AssociatedDeviceSerialNumberChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnAssociatedDeviceSerialNumberChanged(EventArgs args)
    {
      m_associatedDeviceSerialNumberChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_associatedDeviceSerialNumberPropertyChangedEventArgs);
    }

    /// <summary>
    /// Gets the network address of the device.
    /// </summary>
    public IPAddress NetworkAddress
    {
      get
      {
        return m_remoteIPAddress;
      }
      set
      {
        if (m_remoteIPAddress != value)
        {
          m_remoteIPAddress = value;
          OnNetworkAddressChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>Gets issued when the network address changes.</summary>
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

    /// <summary>
    /// Raises the <see cref="NetworkAddressChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnNetworkAddressChanged(EventArgs args)
    {
      m_networkAddressChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_networkAddressChangedEventArgs);
    }

    /// <summary>
    /// Gets whether this device can be renamed.
    /// </summary>
    /// <value>
    /// Indicates whether the device supports having its name changed.
    /// </value>
    public bool SupportsRename
    {
      get { return m_supportsRename; }
      private set
      {
        if (m_supportsRename != value)
        {
          m_supportsRename = value;
          OnSupportsRenameChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Occurs when the value of whether rename is supported changes.
    /// </summary>
    public event EventHandler<EventArgs> SupportsRenameChanged
    {
      add { m_supportsRenameChanged.AddHandler(value); }
      remove { m_supportsRenameChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="SupportsRenameChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnSupportsRenameChanged(EventArgs args)
    {
      m_supportsRenameChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_supportsRenamePropertyChangedEventArgs);
    }

    /// <summary>
    /// Gets whether this device can be change its network address.
    /// </summary>
    /// <value>
    /// Indicates whether the device supports having its network address changed.
    /// </value>
    public bool SupportsNetworkAddressChange
    {
      get { return m_supportsNetworkAddressChange; }
      private set
      {
        if (m_supportsNetworkAddressChange != value)
        {
          m_supportsNetworkAddressChange = value;
          OnSupportsNetworkAddressChangeChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Occurs when the value of whether network address change is supported changes.
    /// </summary>
    public event EventHandler<EventArgs> SupportsNetworkAddressChangeChanged
    {
      add { m_supportsNetworkAddressChangeChanged.AddHandler(value); }
      remove { m_supportsNetworkAddressChangeChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="SupportsNetworkAddressChangeChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnSupportsNetworkAddressChangeChanged(EventArgs args)
    {
      m_supportsNetworkAddressChangeChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_supportsNetworkAddressChangePropertyChangedEventArgs);
    }

    /// <summary>
    /// Gets whether this device can be associated.
    /// </summary>
    /// <value>
    /// Indicates whether the device supports association.
    /// </value>
    public bool SupportsAssociation
    {
      get { return m_supportsAssociation; }
      private set
      {
        if (m_supportsAssociation != value)
        {
          m_supportsAssociation = value;
          OnSupportsAssociationChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Occurs when the value of whether association is supported changes.
    /// </summary>
    public event EventHandler<EventArgs> SupportsAssociationChanged
    {
      add { m_supportsAssociationChanged.AddHandler(value); }
      remove { m_supportsAssociationChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="SupportsAssociationChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnSupportsAssociationChanged(EventArgs args)
    {
      UpdateCanUpdateFirmware();

      m_supportsAssociationChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_supportsAssociationPropertyChangedEventArgs);
    }

    /// <summary>
    /// Gets whether this device can be have its firmware updated.
    /// </summary>
    /// <value>
    /// Indicates whether this device can be have its firmware updated.
    /// </value>
    public bool SupportsFirmwareUpdates
    {
      get { return m_supportsFirmwareUpdates; }
      private set
      {
        if (m_supportsFirmwareUpdates != value)
        {
          m_supportsFirmwareUpdates = value;
          OnSupportsFirmwareUpdatesChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Occurs when the value of whether firmware can be updated changes.
    /// </summary>
    public event EventHandler<EventArgs> SupportsFirmwareUpdatesChanged
    {
      add { m_supportsFirmwareUpdatesChanged.AddHandler(value); }
      remove { m_supportsFirmwareUpdatesChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="SupportsFirmwareUpdatesChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnSupportsFirmwareUpdatesChanged(EventArgs args)
    {
      m_supportsFirmwareUpdatesChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_supportsFirmwareUpdatesPropertyChangedEventArgs);

      CanUpdateFirmware = SupportsFirmwareUpdates;
    }

    /// <summary>
    /// Gets whether the serial number is valid.
    /// </summary>
    public bool IsSerialNumberValid
    {
      get { return m_isSerialNumberValid; }
      private set
      {
        if (m_isSerialNumberValid != value)
        {
          m_isSerialNumberValid = value;
          OnIsSerialNumberValidChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Occurs when the serial number validity changes.
    /// </summary>
    public event EventHandler<EventArgs> IsSerialNumberValidChanged
    {
      add { m_isSerialNumberValidChanged.AddHandler(value); }
      remove { m_isSerialNumberValidChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="IsSerialNumberValidChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnIsSerialNumberValidChanged(EventArgs args)
    {
      m_isSerialNumberValidChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_isSerialNumberValidPropertyChangedEventArgs);
    }

    /// <summary>
    /// Gets the serial number.
    /// </summary>
    public int SerialNumber
    {
      get { return m_serialNumber; }
      private set
      {
        if (m_serialNumber != value)
        {
          m_serialNumber = value;
          OnSerialNumberChanged(EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Occurs when the serial number changes.
    /// </summary>
    public event EventHandler<EventArgs> SerialNumberChanged
    {
      add { m_serialNumberChanged.AddHandler(value); }
      remove { m_serialNumberChanged.RemoveHandler(value); }
    }

    /// <summary>
    /// Raises the <see cref="SerialNumberChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnSerialNumberChanged(EventArgs args)
    {
      m_serialNumberChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_serialNumberPropertyChangedEventArgs);
    }

    public DeviceStateType State
    {
      get { return m_deviceState; }
      set
      {
        if (m_deviceState != value)
        {
          m_deviceState = value;

          OnStateChanged(EventArgs.Empty);
        }
      }
    }

    public event EventHandler<EventArgs> StateChanged
    {
      add { m_stateChanged.AddHandler(value); }
      remove { m_stateChanged.RemoveHandler(value); }
    }

    private void OnStateChanged(EventArgs args)
    {
      m_stateChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_statePropertyChangedEventArgs);
    }

    /// <summary>
    /// Gets whether this device is connected.
    /// </summary>
    public bool IsConnected => m_utilitySocketHandler != null;

    /// <summary>Gets issued when whether the device is connected changes.</summary>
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

    /// <summary>
    /// Raises the <see cref="IsConnectedChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    private void OnIsConnectedChanged(EventArgs args)
    {
      UpdateState();

      m_isConnectedChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_isConnectedChanged);
    }

    /// <summary>
    /// Indicates whether this device is expecting that it might be reset or disconnected
    /// </summary>
    internal bool IsExpectingReset { get; private set; }

    public bool CanUpdateFirmware
    {
      get { return m_canUpdateFirmware; }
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
      add { m_canUpdateFirmwareChanged.AddHandler(value); }
      remove { m_canUpdateFirmwareChanged.RemoveHandler(value); }
    }

    private void OnCanUpdateFirmwareChanged(EventArgs args)
    {
      m_canUpdateFirmwareChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_canUpdateFirmwarePropertyChangedEventArgs);
    }

    public string ConnectedMachineName
    {
      get { return m_connectedMachineName; }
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
      add { m_connectedMachineNameChanged.AddHandler(value); }
      remove { m_connectedMachineNameChanged.RemoveHandler(value); }
    }

    private void OnConnectedMachineNameChanged(EventArgs args)
    {
      m_connectedMachineNameChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_connectedMachineNameChanged);
    }

    public bool IsConnectedToADifferentPort
    {
      get { return m_isConnectedToADifferentPort; }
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
      add { m_isConnectedToADifferentPortChanged.AddHandler(value); }
      remove { m_isConnectedToADifferentPortChanged.RemoveHandler(value); }
    }

    private void OnIsConnectedToADifferentPortChanged(EventArgs args)
    {
      m_isConnectedToADifferentPortChanged.RaiseEvent(this, args);
      OnPropertyChanged(s_isConnectedToADifferentPortChanged);
    }

    public DateTime? LastConnected
    {
      get
      {
        return m_lastConnectedUtc == DateTime.MinValue ? default(DateTime?) : TimeZoneInfo.ConvertTimeFromUtc(m_lastConnectedUtc, TimeZoneInfo.Local);
      }
    }
    #endregion

    #region Public Methods

    /// <summary>Begins the rename of the device.</summary>
    public void BeginRename(RenameDeviceOperation renameOperation)
    {
      // Validate the arguments.
      if (renameOperation == null) { throw new ArgumentNullException(nameof(renameOperation)); }

      if (SupportsRename)
      {
        if (!(renameOperation is EthernetRenameDeviceOperation ethernetRenameOperation))
        {
          throw new ArgumentException("Incorrect operation type", nameof(renameOperation));
        }

        QueueOperation(ethernetRenameOperation);
      }
      else
      {
        if (!(renameOperation is ToolsetOnlyRenameDeviceOperation toolsetOnlyRenameOperation))
        {
          throw new ArgumentException("Incorrect operation type", nameof(renameOperation));
        }

        Id = toolsetOnlyRenameOperation.Name;
        toolsetOnlyRenameOperation.UpdateStep(RenameDeviceStep.Completed);
      }
    }

    /// <summary>Begins the network address change of the device.</summary>
    /// <remarks><paramref name="updateNetworkAddressOperation"/> MUST be <see cref="EthernetUpdateNetworkAddressOperation"/>.</remarks>
    public void BeginNetworkAddressChange(UpdateNetworkAddressOperation updateNetworkAddressOperation)
    {
      // Validate the arguments.
      if (updateNetworkAddressOperation == null) { throw new ArgumentNullException(nameof(updateNetworkAddressOperation)); }

      if (!SupportsNetworkAddressChange)
      {
        throw new NotSupportedException();
      }

      if (!(updateNetworkAddressOperation is EthernetUpdateNetworkAddressOperation ethernetUpdateNetworkAddressOperation))
      {
        throw new ArgumentException("Incorrect operation type", nameof(updateNetworkAddressOperation));
      }

      QueueOperation(ethernetUpdateNetworkAddressOperation);
    }

    /// <summary>Begins the association of the device.</summary>
    /// <remarks><paramref name="associateOperation"/> MUST be <see cref="EthernetAssociateDeviceOperation"/>.</remarks>
    public void BeginAssociation(AssociateDeviceOperation associateOperation)
    {
      // Validate the arguments.
      if (associateOperation == null) { throw new ArgumentNullException(nameof(associateOperation)); }

      if (!SupportsAssociation)
      {
        throw new NotSupportedException();
      }

      if (!(associateOperation is EthernetAssociateDeviceOperation ethernetAssociateOperation))
      {
        throw new ArgumentException("Incorrect operation type", nameof(associateOperation));
      }

      QueueOperation(ethernetAssociateOperation);
    }

    /// <summary>
    /// Resets the device
    /// </summary>
    /// <param name="resetOperation">
    /// The reset operation
    /// </param>
    /// <exception cref="System.ArgumentException">
    /// Thrown when the <paramref name="resetOperation"/> parameter is not of type <see cref="EthernetResetDeviceOperation"/>
    /// </exception>
    /// <exception cref="System.ArgumentNullException">
    /// Thrown when the <paramref name="resetOperation"/> parameter is null
    /// </exception>
    public void ResetDevice(ResetDeviceOperation resetOperation)
    {
      // Validate the arguments.
      if (resetOperation == null) { throw new ArgumentNullException(nameof(resetOperation)); }

      if (!(resetOperation is EthernetResetDeviceOperation ethernetResetOperation))
      {
        throw new ArgumentException("Incorrect operation type", nameof(resetOperation));
      }

      QueueOperation(ethernetResetOperation);
    }

    /// <summary>
    /// Queues an operation
    /// </summary>
    /// <param name="operation">
    /// The operation
    /// </param>
    /// <exception cref="System.NotSupportedException">
    /// Thrown when <paramref name="operation"/> cannot be queued because of the device state
    /// </exception>
    private void QueueOperation(IEthernetDeviceOperation operation)
    {
      // If updating firmware, can't queue the operation.
      if (m_codeLoader != null)
      {
        throw new NotSupportedException("Unable to queue operations while firmware updates are taking place");
      }

      bool needsStart = !m_pendingOperations.Any();
      m_pendingOperations.Enqueue(operation);
      if (needsStart)
      {
        State = DeviceStateType.Busy;
        StartOperation(operation);
      }
    }

    /// <summary>
    /// Starts the specified operation
    /// </summary>
    /// <param name="operation">
    /// The operation
    /// </param>
    private void StartOperation(IEthernetDeviceOperation operation)
    {
      if (IsConnected && m_endPoint != null)
      {
        operation.Start(m_utilitySocketHandler, Id, m_endPoint, OnCompletedOperation);
      }
      else
      {
        CancelPendingOperations();
      }
    }

    /// <summary>
    /// Cancel pending operations
    /// </summary>
    private void CancelPendingOperations()
    {
      foreach (IEthernetDeviceOperation pendingOperation in m_pendingOperations)
      {
        pendingOperation.Cancel();
      }
      m_pendingOperations.Clear();
      UpdateState();
    }

    /// <summary>
    /// Called when an operation has completed
    /// </summary>
    /// <param name="shouldContinue">
    /// Whether queued operations should continue
    /// </param>
    private void OnCompletedOperation(bool shouldContinue)
    {
      m_pendingOperations.Dequeue();
      if (m_pendingOperations.Any())
      {
        if (shouldContinue)
        {
          StartOperation(m_pendingOperations.Peek());
        }
        else
        {
          CancelPendingOperations();
        }
      }
      else
      {
        UpdateState();
      }
    }

    /// <summary>
    /// Determines whether the device is compatible with the firmware package.
    /// </summary>
    /// <param name="codePackageProperties">
    /// The firmware package properties.
    /// </param>
    /// <returns>
    /// Flag indicating compatibility.
    /// </returns>
    public bool IsFirmwarePackageCompatible(ICodePackageProperties codePackageProperties)
    {
      // Validate the arguments.
      if (codePackageProperties == null) { throw new ArgumentNullException(nameof(codePackageProperties)); }

      return codePackageProperties.AuxiliaryDevices.Contains(DeviceName);
    }

    /// <summary>
    /// Starts updating the firmware on the target device.
    /// </summary>
    /// <param name="updateFirmwareOperation">
    /// The operation.
    /// </param>
    public void BeginFirmwareUpdate(UpdateFirmwareOperation updateFirmwareOperation)
    {
      // Validate the arguments.
      if (updateFirmwareOperation == null) { throw new ArgumentNullException(nameof(updateFirmwareOperation)); }

      if (!SupportsFirmwareUpdates)
      {
        throw new NotSupportedException();
      }

      if (!(updateFirmwareOperation is UpdateEthernetFirmwareOperation ethernetFirmwareUpdateOperation))
      {
        throw new ArgumentException("Incorrect operation type", nameof(updateFirmwareOperation));
      }

      if (m_codeLoader != null)
      {
        throw new NotSupportedException("Firmware updates are already in progress");
      }

      IsExpectingReset = true;
      m_codeLoader = new AuxiliaryEthernetDeviceCodeLoader(this, ethernetFirmwareUpdateOperation, m_endPoint, m_localIPAddress, () => OnFirmwareUpdateComplete(), Key.IsLittleEndian);
      UpdateState();
    }

    /// <summary>
    /// Notification from the firmware update process that it has completed
    /// </summary>
    private void OnFirmwareUpdateComplete()
    {
      IsExpectingReset = false;
      m_codeLoader.Dispose();
      m_codeLoader = null;

      UpdateState();
    }
    #endregion

    #region IDevice

    /// <summary>
    /// Connects the device.
    /// </summary>
    /// <param name="localIpAddress">
    /// The local ip address.
    /// </param>
    /// <param name="details">
    /// The details.
    /// </param>
    /// <param name="components">
    /// The device components.
    /// </param>
    /// <exception cref="System.ArgumentNullException">
    /// Thrown when the <paramref name="components"/> parameter is null
    /// </exception>
    /// <exception cref="System.ArgumentNullException">
    /// Thrown when the <paramref name="details"/> parameter is null
    /// </exception>
    /// <exception cref="System.ArgumentNullException">
    /// Thrown when the <paramref name="localIpAddress"/> parameter is null
    /// </exception>
    void IAuxiliaryConnectableDevice.Connect(IPAddress localIpAddress, ConnectedAuxiliaryDeviceDetails details, IEnumerable<DeviceComponent> components)
    {
      // Validate the arguments.
      if (localIpAddress == null) { throw new ArgumentNullException(nameof(localIpAddress)); }
      if (details == null) { throw new ArgumentNullException(nameof(details)); }
      if (components == null) { throw new ArgumentNullException(nameof(components)); }

      Log.Add(Severity.Debug, nameof(AuxiliaryEthernetDevice), "{0} - Connecting auxiliary device ({1})", Key, details.Name);

      if (m_components == null || components.Count() != m_components.Count() || components.Any(c => !m_components.Contains(ConvertToEthernetDeviceComponent(c))))
      {
        m_components = ConvertToEthernetDeviceComponents(components);
        OnComponentsChanged(EventArgs.Empty);
      }

      m_localIPAddress = localIpAddress;
      NetworkAddress = details.DeviceAddress;
      if (details.OSPort != 0) { m_endPoint = new IPEndPoint(NetworkAddress, details.OSPort); }
      if (Key.CanUpdateId) { Key.Id = details.Name; }

      if (details.SupportsRename)
      {
        Id = details.Name;
      }
      // Only update if not set.
      else if (string.IsNullOrEmpty(Id))
      {
        Id = details.IsSerialNumberValid ? string.Format(CultureInfo.CurrentCulture, Resources.DeviceIdFormat, details.Name, details.SerialNumber) : details.Name;
      }
      AssociatedDeviceName = details.AssociatedDeviceName;
      AssociatedDeviceSerialNumber = details.AssociatedDeviceSerialNumber;

      SupportsRename = details.SupportsRename;
      SupportsNetworkAddressChange = details.SupportsNetworkAddressChange;
      SupportsFirmwareUpdates = details.SupportsFirmwareUpdates;
      SupportsAssociation = details.SupportsAssociation;

      IsSerialNumberValid = details.IsSerialNumberValid;
      SerialNumber = details.SerialNumber;

      ConnectedMachineName = details.ConnectedMachineName;
      IsConnectedToADifferentPort = details.IsConnectedToADifferentPort;

      m_lastConnectedUtc = DateTime.UtcNow;
      OnPropertyChanged(s_lastConnectedChanged);

      // If not already connected to by a process, attempt to become connected.
      if (string.IsNullOrEmpty(details.ConnectedMachineName) && !details.IsConnectedToADifferentPort && m_utilitySocketHandler == null && m_endPoint != null)
      {
        m_utilitySocketHandler = new OSUtilitySocketHandler(Key.ToString(), Key.IsLittleEndian);
        m_utilitySocketHandler.Start(new IPEndPoint(IPAddress.Any, 0), false);
      }
      // If alternate data set port and not already connected.
      if (details.AlternateDataSetPort != 0 && m_dataSetRetriever == null)
      {
        m_dataSetRetriever = new DataSetRetriever(Key.ToString(), new IPEndPoint(NetworkAddress, details.AlternateDataSetPort), Key.IsLittleEndian);
        m_dataSetRetriever.RetrievedDataSet += m_dataSetRetriever_RetrievedDataSet;
        m_dataSetRetriever.Retrieve(s_deviceImageXaml);
      }

      // Update state.
      OnIsConnectedChanged(EventArgs.Empty);
    }

    /// <summary>
    /// Disconnects the device.
    /// </summary>
    void IAuxiliaryConnectableDevice.Disconnect()
    {
      if (m_utilitySocketHandler != null)
      {
        m_lastConnectedUtc = DateTime.UtcNow;
        OnPropertyChanged(s_lastConnectedChanged);

        m_utilitySocketHandler.Dispose();
        m_utilitySocketHandler = null;
      }

      if (m_dataSetRetriever != null)
      {
        m_dataSetRetriever.RetrievedDataSet -= m_dataSetRetriever_RetrievedDataSet;
        m_dataSetRetriever.Dispose();
        m_dataSetRetriever = null;
      }

      m_endPoint = null;
      m_localIPAddress = null;

      Log.Add(Severity.Debug, nameof(AuxiliaryEthernetDevice), "{0} - Disconnected auxiliary device", Key);

      // Update state.
      OnIsConnectedChanged(EventArgs.Empty);
    }

    /// <summary>
    /// Handle receipt of device image results.
    /// </summary>
    private void m_dataSetRetriever_RetrievedDataSet(object sender, RetrievedDataSetMessageEventArgs e)
    {
      // No error?
      if (e.Response.ErrorCode == OSError.NoError)
      {
        // Valid data?
        byte[] data = e.Response.GetData();
        if (data != null && data.Length > 0)
        {
          // Read bitmap stream.
          try
          {
            using (MemoryStream stream = new MemoryStream(data))
            {
              if (AllowedTypesXamlReader.Load(stream, typeof(ImageSource).Assembly, type => type.Namespace == typeof(ImageSource).Namespace) is ImageSource image)
              {
                Image = image;
              }
            }
          }
          catch (XamlParseException ex)
          {
            // Data that is not XAML of System.Windows.Media types leaves the image as it was.
            Log.Add(Severity.Error, nameof(AuxiliaryEthernetDevice), "{0} - Unable to read the device image ({1})", Key, ex.Message);
          }
        }
      }

      // Always update state.
      UpdateState();
    }

    /// <summary>
    /// Handle device category cache updated notifications.
    /// </summary>
    private void m_deviceCategoryCache_CacheUpdated(object sender, EventArgs e)
    {
      // If no device category is set and available and we have a valid cache.
      if (string.IsNullOrEmpty(Category) && (m_deviceCategoryCache != null))
      { Category = m_deviceCategoryCache.ObtainDefaultDeviceCategory(DeviceName); }
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Updates the device state
    /// </summary>
    private void UpdateState()
    {
      if (IsConnected)
      {
        if (m_codeLoader != null)
        {
          State = DeviceStateType.UpdatingFirmware;
        }
        else
        {
          State = DeviceStateType.Idle;
        }
      }
      else if (IsConnectedToADifferentPort || !string.IsNullOrEmpty(ConnectedMachineName))
      {
        State = DeviceStateType.Unavailable;
      }
      else
      {
        State = DeviceStateType.Disconnected;
      }

      // Always update CanUpdateFirmware.
      UpdateCanUpdateFirmware();
    }

    /// <summary>
    /// Updates the device can update firmware state
    /// </summary>
    private void UpdateCanUpdateFirmware() { CanUpdateFirmware = State == DeviceStateType.Idle && SupportsFirmwareUpdates; }

    #endregion

    #region INotifyPropertyChanged Members

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Called when a property value changes.
    /// </summary>
    /// <param name="args">
    /// The event arguments.
    /// </param>
    private void OnPropertyChanged(PropertyChangedEventArgs args)
    {
      if (PropertyChanged != null) { PropertyChanged(this, args); }
    }
    #endregion

    #region Utility Methods

    /// <summary>
    /// Converts to an Ethernet device component.
    /// </summary>
    /// <param name="component">
    /// The device component.
    /// </param>
    /// <returns>
    /// An Ethernet component.
    /// </returns>
    private static IDeviceComponent ConvertToEthernetDeviceComponent(DeviceComponent component)
    {
      return new EthernetDeviceComponent(component.Name, component.VersionDescription, component.Version);
    }

    /// <summary>
    /// Converts to Ethernet device components.
    /// </summary>
    /// <param name="components">
    /// The device components.
    /// </param>
    /// <returns>
    /// The Ethernet components.
    /// </returns>
    private static ReadOnlyCollection<IDeviceComponent> ConvertToEthernetDeviceComponents(IEnumerable<DeviceComponent> components) { return components.Select(c => new EthernetDeviceComponent(c.Name, c.VersionDescription, c.Version)).Cast<IDeviceComponent>().ToList().AsReadOnly(); }
    #endregion
  }
}
