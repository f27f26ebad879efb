using DordaVio;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Metadata;



namespace DordaVio.Toolset.Setups
{
  /// <summary>
  /// Monitors the activity of a setup in relation to the dynamic devices and datasets
  /// </summary>
  public sealed class SetupMonitor : MarshalByRefObject, IDisposable
  {
    private ICommsManager m_commsManager;
    private SetupPackage m_setupPackage;
    private readonly Dictionary<string, SetupSendStatus> m_sendStatus = new Dictionary<string, SetupSendStatus>();
    private readonly Func<MemoryStream, ICollection<byte>, MemoryStream, bool> m_canSend;
    private bool m_deviceDynamicDataSetChecksumsDirty = true;
    private bool m_currentlyObtainingDeviceDynamicDataSetChecksums;
    private List<string> m_dynamicDataSetDifferences = new List<string>();

    /// <summary>
    /// Creates a new instance of the SetupMonitor class, for the specified setup
    /// </summary>
    /// <param name="setupPackage">The setup</param>
    /// <param name="commsManager">The comms manager used for monitoring changes to device comms</param>
    /// <param name="canSend">Delegate used to determine if the device has proper licensing</param>
    /// <param name="openingDuringSend">
    /// Should be true if the device is being opened in the middle of sending another setup.
    /// This prevents the setup opening from sending an unnecessary dynamic dataset checksum request
    /// which can mess up the pending number of responses.
    /// </param>
    /// <exception cref="ArgumentNullException">Occurs when the specified setup is null</exception>
    public SetupMonitor(SetupPackage setupPackage, ICommsManager commsManager, Func<MemoryStream, ICollection<byte>, MemoryStream, bool> canSend, bool openingDuringSend)
    {
      if (setupPackage == null) throw new ArgumentNullException(nameof(setupPackage));
      if (commsManager == null) throw new ArgumentNullException(nameof(commsManager));
      if (canSend == null) throw new ArgumentNullException(nameof(canSend));

      // The delegate must be stored, and m_setupPackage and m_commsManager assigned, before
      // UpdateSendStatus runs, because that call reads all three.
      m_canSend = canSend;

      // Monitor for changes in setup validation and setup file name
      m_setupPackage = setupPackage;
      m_setupPackage.Setup.CanCompileChanged += Setup_CanCompileChanged;
      m_setupPackage.Setup.UniqueIdentifierChanged += Setup_UniqueIdentifierChanged;
      m_setupPackage.Setup.HasUnsavedChangesChanged += Setup_HasUnsavedChangesChanged;
      m_setupPackage.Setup.AncillaryDevicesChanged += Setup_RegisteredAncillaryDevicesChanged;
      // Only datasets present at construction are subscribed. Dispose unsubscribes from the
      // datasets present at that time.
      SubscribeToDynamicDataSets();

      // Monitor for changes in the active comms device
      m_commsManager = commsManager;
      m_commsManager.ActiveDeviceChanged += m_devices_ActiveDeviceChanged;
      m_commsManager.ActiveDeviceChanging += m_devices_ActiveDeviceChanging;
      SubscribeToActiveDevice();

      // Fills the string.Empty entry so that SendStatus and SendStatusMessage have a main status
      // from construction onward.
      UpdateSendStatus();

      // The checksums start dirty, so this sends a request only if the active device is already
      // IdleReady and the setup has dynamic datasets.
      if (!openingDuringSend)
      {
        RequestDeviceDynamicDataSetChecksums(m_commsManager.ActiveDevice);
      }
    }

    /// <summary>
    /// Performs program-defined tasks associated with disposing of resources used by the SetupMonitor instance
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Handlers are removed before the fields are nulled, because the unsubscribe helpers read
        // m_setupPackage and m_commsManager.ActiveDevice.
        UnsubscribeFromDynamicDataSets();

        m_setupPackage.Setup.CanCompileChanged -= Setup_CanCompileChanged;
        m_setupPackage.Setup.UniqueIdentifierChanged -= Setup_UniqueIdentifierChanged;
        m_setupPackage.Setup.HasUnsavedChangesChanged -= Setup_HasUnsavedChangesChanged;
        m_setupPackage.Setup.AncillaryDevicesChanged -= Setup_RegisteredAncillaryDevicesChanged;
        m_setupPackage = null;

        UnsubscribeFromActiveDevice();
        m_commsManager.ActiveDeviceChanged -= m_devices_ActiveDeviceChanged;
        m_commsManager.ActiveDeviceChanging -= m_devices_ActiveDeviceChanging;
        m_commsManager = null;
      }
    }

    /// <summary>
    /// Gets the various send statuses that have occurred as a result of communication
    /// with the device. If the key string.Empty appears in the dictionary,
    /// it represents the send status of the whole setup. If any other keys appear,
    /// these represent the send statuses of each individual ancillary device.
    /// </summary>
    public IDictionary<string, SetupSendStatus> SendStatus
    {
      get { return m_sendStatus; }
    }

    /// <summary>
    /// Occurs when the send status changes
    /// </summary>
    public event EventHandler SendStatusChanged;
    private void OnSendStatusChanged(EventArgs args)
    {
      if (SendStatusChanged != null)
        SendStatusChanged(this, args);
    }

    /// <summary>
    /// Gets a boolean indicating if the setup can be sent to the
    /// ready device. This is true when the device is Ready or IdleReady.
    /// </summary>
    /// <remarks>
    /// This will return true, if the specified auxiliaries are all 
    /// in the appropriate send-ready status such that the setup could
    /// be sent if needed.
    /// </remarks>
    public bool CanSend(IEnumerable<string> targetAuxiliaries)
    {
      bool idleStatus = false;
      bool sendStatus = true;
      bool considerAuxiliaries = true;

      // Not specifying auxiliary devices means to use all the auxiliary devices
      if (targetAuxiliaries == null || !targetAuxiliaries.Any())
      {
        considerAuxiliaries = false;
        targetAuxiliaries = SendStatus.Keys.ToArray();
      }

      // Track whether the main setup, or any of the auxiliaries, can be sent to.
      foreach (string auxName in targetAuxiliaries)
      {
        SetupSendStatus auxStatus;
        if (SendStatus.TryGetValue(auxName, out auxStatus))
        {
          switch (auxStatus)
          {
            case SetupSendStatus.NoActiveDevice:
            case SetupSendStatus.ActiveDeviceIsTelemetryDevice:
            case SetupSendStatus.MetafileNameMismatch:
            case SetupSendStatus.DeviceMetafileVersionTooLow:
            case SetupSendStatus.SetupMetafileVersionTooLow:
            case SetupSendStatus.ValidationErrors:
            case SetupSendStatus.DeviceDisconnected:
            case SetupSendStatus.DeviceInitializingOrBusy:
            case SetupSendStatus.DeviceSending:
            case SetupSendStatus.DeviceCheckingDataSets:
            case SetupSendStatus.DeviceError:
            case SetupSendStatus.DeviceNotSupported:
            case SetupSendStatus.VariantMismatch:
            case SetupSendStatus.VariantMismatchCanOnlyChangeSetupToMatchDevice:
            case SetupSendStatus.VariantMismatchDeviceNotLicensedForVariant:
            case SetupSendStatus.VariantMismatchDeviceDoesNotSupportVariants:
            case SetupSendStatus.LicenseRequiredToSendUnlockedSetup:
            case SetupSendStatus.DeviceOffloading:
            case SetupSendStatus.DeviceFirmwareUpdating:
            case SetupSendStatus.DeviceUnavailable:
              sendStatus = false;
              break;
            case SetupSendStatus.ReadySetupsEqual:
            case SetupSendStatus.ReadySetupsNotEqual:
              idleStatus = true;
              break;
            default:
              throw new UnexpectedEnumValueException("sendStatus", (int)auxStatus, typeof(SetupSendStatus));
          }
        }
        else
        {
          sendStatus = false;
        }

        if (considerAuxiliaries)
        {
          if (!sendStatus)
          {
            // Not all auxiliaries will be sent - since checking specific auxiliaries, the return value
            // is therefore false.
            break;
          }
        }
        else
        {
          if (idleStatus)
          {
            // Early out - since not checking any specific auxiliaries, the return value is therefore true
            break;
          }
        }
      }

      if (!considerAuxiliaries)
      {
        return idleStatus;
      }
      else
      {
        return sendStatus;
      }
    }

    /// <summary>
    /// Gets a string message indicating the send status and recommended user action
    /// related to sending the setup program to the device.
    /// </summary>
    public string SendStatusMessage
    {
      get
      {
        var result = string.Empty;
        IDevice device = m_commsManager.ActiveDevice;

        // The string.Empty key is always present after construction, because UpdateSendStatus sets
        // it on every call.
        var setupStatus = this.SendStatus[string.Empty];
        switch (setupStatus)
        {
          case SetupSendStatus.DeviceDisconnected:
            result = SetupsResources.SetupSendStatus_DeviceDisconnected;
            break;
          case SetupSendStatus.DeviceError:
            result = SetupsResources.SetupSendStatus_DeviceError;
            break;
          case SetupSendStatus.DeviceInitializingOrBusy:
          case SetupSendStatus.DeviceCheckingDataSets:
            result = SetupsResources.SetupSendStatus_DeviceInitializingOrBusy;
            break;
          case SetupSendStatus.DeviceMetafileVersionTooLow:
            var key = MetadataContext.Current.Key;
            if (key.IsAutoCoding)
            {
              result = string.Format(CultureInfo.CurrentCulture, SetupsResources.SetupSendStatus_DeviceMetafileVersionTooLowAutoCoding, key.MetadataVersion.Major, key.AutoCodingKey.ModelVersion.Major, key.AutoCodingKey.ProjectName);
            }
            else
            {
              result = string.Format(CultureInfo.CurrentCulture, SetupsResources.SetupSendStatus_DeviceMetafileVersionTooLow, MetadataContext.Current.Key.MetafileVersion);
            }
            break;
          case SetupSendStatus.DeviceNotSupported:
            result = SetupsResources.SetupSendStatus_DeviceNotSupported;
            break;
          // The device-specific messages stay empty when no device is active.
          case SetupSendStatus.MetafileNameMismatch:
            if (device != null)
            {
              var deviceMetafileName = device.Key;
              var deviceNameToDisplay = deviceMetafileName.IsAutoCoding ? String.Format(CultureInfo.CurrentCulture, SetupsResources.AutocodingDeviceNameFormat, deviceMetafileName.MetadataName, deviceMetafileName.ProjectName) : deviceMetafileName.MetafileName;

              var tmKey = MetadataContext.Current.Key;
              var setupToolTypeNameToDisplay = tmKey.IsAutoCoding ? String.Format(CultureInfo.CurrentCulture, SetupsResources.AutocodingDeviceNameFormat, tmKey.MetadataName, tmKey.AutoCodingKey.ProjectName) : tmKey.MetafileName;
              result = string.Format(CultureInfo.CurrentCulture, SetupsResources.SetupSendStatus_MetafileNameMismatch, setupToolTypeNameToDisplay, deviceNameToDisplay);
            }
            break;
          case SetupSendStatus.NoActiveDevice:
            result = SetupsResources.SetupSendStatus_NoActiveDevice;
            break;
          case SetupSendStatus.ActiveDeviceIsTelemetryDevice:
            result = SetupsResources.SetupSendStatus_ActiveDeviceIsTelemetryDevice;
            break;
          // Sending deliberately has no message.
          case SetupSendStatus.DeviceSending:
            result = string.Empty;
            break;
          case SetupSendStatus.ReadySetupsEqual:
            result = SetupsResources.SetupSendStatus_ReadySetupsEqual;
            break;
          case SetupSendStatus.ReadySetupsNotEqual:
            result = SetupsResources.SetupSendStatus_ReadySetupsNotEqual;
            break;
          case SetupSendStatus.SetupMetafileVersionTooLow:
            if (device != null)
            {
              if (device.Key.IsAutoCoding)
              {
                var deviceSmki = MetadataKey.SplitMetafileVersion(device.MetafileVersion);
                result = string.Format(CultureInfo.CurrentCulture, SetupsResources.SetupSendStatus_SetupMetafileVersionTooLowAutoCoding, deviceSmki.MetadataVersionMajor, deviceSmki.ModelVersionMajor, device.Key.ProjectName);
              }
              else
              {
                result = string.Format(CultureInfo.CurrentCulture, SetupsResources.SetupSendStatus_SetupMetafileVersionTooLow, device.MetafileVersion);
              }
            }
            break;
          case SetupSendStatus.ValidationErrors:
            result = SetupsResources.SetupSendStatus_ValidationErrors;
            break;
          case SetupSendStatus.VariantMismatchDeviceNotLicensedForVariant:
            result = string.Format(CultureInfo.CurrentCulture, SetupsResources.SetupSendStatus_VariantMismatchDeviceNotLicensedForVariant,
                                   VariantPackage.GetFullVariantName(m_setupPackage.DeviceName, m_setupPackage.VariantName, m_setupPackage.VariantVersion),
                                   device.Key.SerialNumber);
            break;
          case SetupSendStatus.VariantMismatch:
            result = string.Format(CultureInfo.CurrentCulture, SetupsResources.SetupSendStatus_VariantMismatch,
                                   VariantPackage.GetFullVariantName(m_setupPackage.DeviceName, m_setupPackage.VariantName, m_setupPackage.VariantVersion),
                                   VariantPackage.GetFullVariantName(m_setupPackage.DeviceName, device.Variant, device.VariantVersion));
            break;
          case SetupSendStatus.VariantMismatchCanOnlyChangeSetupToMatchDevice:
            result = string.Format(CultureInfo.CurrentCulture, SetupsResources.SetupSendStatus_VariantMismatchCanOnlyChangeSetupToMatchDevice,
                                   VariantPackage.GetFullVariantName(m_setupPackage.DeviceName, m_setupPackage.VariantName, m_setupPackage.VariantVersion),
                                   VariantPackage.GetFullVariantName(m_setupPackage.DeviceName, device.Variant, device.VariantVersion));
            break;
          case SetupSendStatus.VariantMismatchDeviceDoesNotSupportVariants:
            result = SetupsResources.SetupSendStatus_VariantMismatchDeviceDoesNotSupportVariants;
            break;

          case SetupSendStatus.LicenseRequiredToSendUnlockedSetup:
            result = string.Format(CultureInfo.CurrentCulture, SetupsResources.SetupSendStatus_LicenseRequiredToSendUnlockedSetup,
                                   m_setupPackage.LicensingStatus);
            break;
          case SetupSendStatus.DeviceOffloading:
            result = SetupsResources.SetupSendStatus_DeviceOffloading;
            break;
          case SetupSendStatus.DeviceFirmwareUpdating:
            result = SetupsResources.SetupSendStatus_DeviceFirmwareUpdating;
            break;
          case SetupSendStatus.DeviceUnavailable:
            result = SetupsResources.SetupSendStatus_DeviceUnavailable;
            break;
          default:
            throw new UnexpectedEnumValueException("sendStatus", (int)setupStatus, typeof(SetupSendStatus));
        }

        // Store the status message to send to the notification system.
        m_setupPackage.Setup.InternalSetSetupStatusMessage(result);

        return result;
      }
    }

    /// <summary>
    /// Gets the list of dataset descriptions that do not match the dynamic dataset checksums of the device.
    /// Call this after opening the device to determine what datasets should be regenerated before
    /// the device can be used again.
    /// </summary>
    public IEnumerable<string> DynamicDataSetDifferences
    {
      get { return m_dynamicDataSetDifferences; }
    }

    /// <summary>
    /// Occurs when the calculated difference in dynamic dataset checksums changes
    /// </summary>
    public event EventHandler DynamicDataSetDifferencesChanged;
    private void OnDynamicDataSetDifferencesChanged(EventArgs args)
    {
      var localCopy = DynamicDataSetDifferencesChanged;
      if (localCopy != null) localCopy(this, args);
    }

    #region Setup events

    /// <summary>
    /// Gets the active device
    /// </summary>
    public IDevice ActiveDevice
    {
      get
      {
        return m_commsManager.ActiveDevice;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the device supports autocoding.
    /// </summary>
    public bool SupportsAutoCoding { get; private set; }

    private void Setup_CanCompileChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void Setup_HasUnsavedChangesChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void Setup_UniqueIdentifierChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void Setup_RegisteredAncillaryDevicesChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void SubscribeToDynamicDataSets()
    {
      foreach (var dataset in m_setupPackage.Setup.DynamicDataSets)
      {
        dataset.ChecksumChanged += dynamicDataSet_ChecksumChanged;
      }
    }

    private void UnsubscribeFromDynamicDataSets()
    {
      foreach (var dataset in m_setupPackage.Setup.DynamicDataSets)
      {
        dataset.ChecksumChanged -= dynamicDataSet_ChecksumChanged;
      }
    }

    private void dynamicDataSet_ChecksumChanged(object sender, EventArgs e)
    {
      // If we aren't already waiting to receive the results of a DD set checksum request from the device
      // then we can compare them immediately. This case would occur only when reloading the setup package
      // from disk with the packaging editor open.
      if (!m_currentlyObtainingDeviceDynamicDataSetChecksums)
      {
        CompareDynamicDataSetChecksums(m_commsManager.ActiveDevice);
      }
    }

    #endregion

    #region Device events

    /// <summary>
    /// Runs while ActiveDevice is still the outgoing device, which is the only point at which its
    /// handlers can be detached.
    /// </summary>
    private void m_devices_ActiveDeviceChanging(object sender, EventArgs e)
    {
      UnsubscribeFromActiveDevice();
      UpdateSendStatus();
    }

    private void UnsubscribeFromActiveDevice()
    {
      IDevice device = m_commsManager.ActiveDevice;
      if (device != null)
      {
        device.StateChanged -= activeDevice_StateChanged;
        device.MetafileVersionChanged -= activeDevice_MetafileVersionChanged;
        device.SetupIdentifierChanged -= activeDevice_SetupIdentifierChanged;
        device.SupportsVariantsChanged -= activeDevice_SupportsVariantsChanged;
        device.VariantChanged -= activeDevice_VariantChanged;
        device.IsVariantChangePendingChanged -= activeDevice_VariantChangePendingChanged;
        device.VariantVersionChanged -= activeDevice_VariantVersionChanged;
        device.DeviceNameChanged -= activeDevice_DeviceNameChanged;
        device.ConnectedAncillaryDevicesChanged -= activeDevice_ConnectedAncillaryDevicesChanged;
        device.DynamicDataSetChecksumsChanged -= activeDevice_DynamicDataSetChecksumsChanged;
      }
    }

    /// <summary>
    /// The new device's checksums are unknown, so they are marked dirty and requested. The request
    /// only goes out if the device is already IdleReady; otherwise the IdleReady transition sends
    /// it.
    /// </summary>
    private void m_devices_ActiveDeviceChanged(object sender, EventArgs e)
    {
      SubscribeToActiveDevice();

      m_deviceDynamicDataSetChecksumsDirty = true;
      UpdateSendStatus();

      RequestDeviceDynamicDataSetChecksums(m_commsManager.ActiveDevice);
    }

    private void SubscribeToActiveDevice()
    {
      IDevice device = m_commsManager.ActiveDevice;
      if (device != null)
      {
        device.StateChanged += activeDevice_StateChanged;
        device.MetafileVersionChanged += activeDevice_MetafileVersionChanged;
        device.SetupIdentifierChanged += activeDevice_SetupIdentifierChanged;
        device.SupportsVariantsChanged += activeDevice_SupportsVariantsChanged;
        device.VariantChanged += activeDevice_VariantChanged;
        device.IsVariantChangePendingChanged += activeDevice_VariantChangePendingChanged;
        device.VariantVersionChanged += activeDevice_VariantVersionChanged;
        device.DeviceNameChanged += activeDevice_DeviceNameChanged;
        device.ConnectedAncillaryDevicesChanged += activeDevice_ConnectedAncillaryDevicesChanged;
        device.DynamicDataSetChecksumsChanged += activeDevice_DynamicDataSetChecksumsChanged;
      }
    }

    private void activeDevice_DeviceNameChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void activeDevice_VariantVersionChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void activeDevice_VariantChangePendingChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void activeDevice_VariantChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void activeDevice_SupportsVariantsChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void activeDevice_StateChanged(object sender, EventArgs e)
    {
      IDevice device = (IDevice)sender;
      // The send status is refreshed before the checksum bookkeeping, for every state.
      UpdateSendStatus();

      switch (device.State)
      {
        // Disconnecting discards the differences and notifies listeners, so stale results are not
        // shown for a device that has gone.
        case DeviceStateType.Disconnected:
          m_currentlyObtainingDeviceDynamicDataSetChecksums = false;
          m_deviceDynamicDataSetChecksumsDirty = true;
          m_dynamicDataSetDifferences.Clear();
          OnDynamicDataSetDifferencesChanged(EventArgs.Empty);
          break;
        // These states may change the device's datasets, so the checksums are marked dirty to be
        // fetched again on the next IdleReady.
        case DeviceStateType.Initializing:
        case DeviceStateType.Busy:
        case DeviceStateType.Sending:
          m_currentlyObtainingDeviceDynamicDataSetChecksums = false;
          m_deviceDynamicDataSetChecksumsDirty = true;
          break;
        case DeviceStateType.Idle:
          // Obtain DD sets checksums
          m_currentlyObtainingDeviceDynamicDataSetChecksums = false;
          if (m_deviceDynamicDataSetChecksumsDirty)
          {
            RequestDeviceDynamicDataSetChecksums(device);
          }
          break;
        // While the device checks datasets, setup checksum changes are not compared, because the
        // device's figures are about to be replaced.
        case DeviceStateType.CheckingDataSets:
          m_currentlyObtainingDeviceDynamicDataSetChecksums = true;
          break;
        case DeviceStateType.SendingUpdates:
        case DeviceStateType.SendingToAuxiliaries:
        case DeviceStateType.Error:
        case DeviceStateType.NotSupported:
        case DeviceStateType.Disposed:
        case DeviceStateType.Offloading:
        case DeviceStateType.UpdatingFirmware:
        case DeviceStateType.Unavailable:
          m_currentlyObtainingDeviceDynamicDataSetChecksums = false;
          break;
        default:
          throw new UnexpectedEnumValueException(nameof(device.State), (int)device.State, typeof(DeviceStateType));
      }
    }

    private void RequestDeviceDynamicDataSetChecksums(IDevice activeDevice)
    {
      // The dirty flag is cleared only when a request is actually sent or when there is nothing to
      // request. A device that is not IdleReady leaves it set, so a later IdleReady retries.
      if (m_deviceDynamicDataSetChecksumsDirty)
      {
        // If the setup package does not have any dd sets, we don't need to do anything here.
        if (!m_setupPackage.Setup.DynamicDataSets.Any())
        {
          m_deviceDynamicDataSetChecksumsDirty = false;
          return;
        }

        // Access the device's dd set checksums
        if (activeDevice != null && activeDevice.State == DeviceStateType.Idle)
        {
          m_deviceDynamicDataSetChecksumsDirty = false;
          m_currentlyObtainingDeviceDynamicDataSetChecksums = true;
          // The names are copied into a list so the device receives a fixed snapshot rather than a
          // deferred query over the setup.
          IEnumerable<string> names = m_setupPackage.Setup.DynamicDataSets.Select(i => i.Name).ToList();
          activeDevice.BeginCheckingDynamicDataSets(names);
        }
      }
    }

    /// <summary>
    /// Rebuilds the difference list from scratch on every call. If the setup has no dynamic
    /// datasets, no device is active, the device reports no checksums, or the device name differs
    /// from the setup package's, the list stays empty, SupportsAutoCoding becomes true and the
    /// event is still raised. Example: setup {A:5, B:7, C:9} against device {A:5, B:0, C:3} gives
    /// [zero-checksum message, description of C] and SupportsAutoCoding false.
    /// </summary>
    private void CompareDynamicDataSetChecksums(IDevice activeDevice)
    {
      //  This flag is used to reveal an error condition where the Dynamic Dataset Checksum is 0 (zero).
      bool identicalOrNonZeroChecksums = true;

      m_dynamicDataSetDifferences.Clear();

      // Make sure we have everything needed to do this.
      if (m_setupPackage.Setup.DynamicDataSets.Any()
          && activeDevice != null
          && activeDevice.DynamicDataSetChecksums.Any()
          && activeDevice.DeviceName == m_setupPackage.DeviceName)
      {
        // Iterate this setup's dynamic datasets, comparing the setup checksums to
        // the checksums reported by the device.
        foreach (var datasetInfo in m_setupPackage.Setup.DynamicDataSets)
        {
          uint deviceChecksum = 0;
          // Datasets that the device does not report are skipped rather than counted as different.
          // A setup checksum of 0 that matches a device checksum of 0 is not a mismatch, so it
          // does not clear the flag.
          if (activeDevice.DynamicDataSetChecksums.TryGetValue(datasetInfo.Name, out deviceChecksum)
                     && datasetInfo.Checksum != deviceChecksum)
          {
            // A zero checksum reported by the device means the DD Set Database was published
            // without the protection code.
            if (deviceChecksum!=0)
            {
              if (!m_dynamicDataSetDifferences.Contains(datasetInfo.Description))
              {
                m_dynamicDataSetDifferences.Add(datasetInfo.Description);
              }
            }
            else
            {
              // The zero-checksum message is added at most once, however many datasets report
              // zero. Descriptions are also kept unique, so two datasets that share a description
              // give one entry.
              if (!m_dynamicDataSetDifferences.Contains(SetupsResources.SetupParametersDatasetChecksumIsZero))
              {
                m_dynamicDataSetDifferences.Add(SetupsResources.SetupParametersDatasetChecksumIsZero);
              }
              identicalOrNonZeroChecksums = false;
            }
          }          
        }
      }
      //This detects the error condition for when the protection code has not been published.
      SupportsAutoCoding = identicalOrNonZeroChecksums;

      OnDynamicDataSetDifferencesChanged(EventArgs.Empty);
    }

    private void activeDevice_MetafileVersionChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void activeDevice_SetupIdentifierChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void activeDevice_ConnectedAncillaryDevicesChanged(object sender, EventArgs e)
    {
      UpdateSendStatus();
    }

    private void activeDevice_DynamicDataSetChecksumsChanged(object sender, EventArgs e)
    {
      // The flag is cleared before comparing, so setup checksum changes that arrive afterwards are
      // compared straight away.
      m_currentlyObtainingDeviceDynamicDataSetChecksums = false;
      CompareDynamicDataSetChecksums((IDevice)sender);
    }

    #endregion

    /// <summary>
    /// Updates the SendStatus value as appropriate for both the setup device, and for each registered auxiliary device.
    /// </summary>
    private void UpdateSendStatus()
    {
      // The order of the checks below is the priority of the statuses, and the first condition
      // that matches wins. Version comparisons are only reached once the device is known to be a
      // discovery device using the same metafile and the setup compiles.
      SetupSendStatus mainStatus;
      var activeDevice = m_commsManager.ActiveDevice;
      bool haveSetAuxStatuses = false;

      if (activeDevice == null)
      {
        mainStatus = SetupSendStatus.NoActiveDevice;
      }
      else if (!activeDevice.IsDiscoveryDevice)
      {
        mainStatus = SetupSendStatus.ActiveDeviceIsTelemetryDevice;
      }
      else if (activeDevice.Key.MetafileName != MetadataContext.Current.Key.MetafileName)
      {
        mainStatus = SetupSendStatus.MetafileNameMismatch;
      }
      else if (!m_setupPackage.Setup.CanCompile)
      {
        mainStatus = SetupSendStatus.ValidationErrors;
      }
      else if (activeDevice.State == DeviceStateType.Disconnected && !m_setupPackage.Setup.AncillaryDevices.Any(ancillary => ancillary.IsAuxiliary))
      {
        // If we're a plain old ASP with no auxiliaries, we need to explicitly check for connectivity
        mainStatus = SetupSendStatus.DeviceDisconnected;
      }
      else if (activeDevice.MetafileVersion < 0)
      {
        mainStatus = SetupSendStatus.DeviceDisconnected;
      }
      else if (activeDevice.MetafileVersion < MetadataContext.Current.Key.MetafileVersion)
      {
        mainStatus = SetupSendStatus.DeviceMetafileVersionTooLow;
      }
      else if (MetadataContext.Current.Key.MetafileVersion < activeDevice.MetafileVersion)
      {
        mainStatus = SetupSendStatus.SetupMetafileVersionTooLow;
      }
      else
      {
        mainStatus = DetermineSendStatusForSetup(activeDevice, ref haveSetAuxStatuses);
      }

      // The main status always lives under string.Empty, so SendStatusMessage can index it without
      // a key check once the constructor has run.
      m_sendStatus[string.Empty] = mainStatus;
      // Auxiliary statuses are only worked out when the device is Disconnected or IdleReady on the
      // unlicensed-check-passed path. In every other outcome, each registered auxiliary is marked
      // DeviceDisconnected. Entries are overwritten but never removed.
      if (!haveSetAuxStatuses)
      {
        // If we're a regular old ASP, just mark any bonehead listing that as our
        // auxiliary with an device disconnected message.
        foreach (var ancillary in m_setupPackage.Setup.AncillaryDevices.Where(ancillary => ancillary.IsAuxiliary))
        {
          m_sendStatus[ancillary.Name] = SetupSendStatus.DeviceDisconnected;
        }
      }

      // Raised on every update, whether or not any status changed.
      OnSendStatusChanged(EventArgs.Empty);
    }

    private SetupSendStatus DetermineSendStatusForSetup(IDevice activeDevice, ref bool haveSetAuxStatuses)
    {
      SetupSendStatus ret;
      using (SetupLockingInformation lockData = SetupPackage.GetLockingInformation(m_setupPackage.FileName, LockType.Setup))
      {
        var setupPackageProtectionCode = m_setupPackage.Setup.ProtectionCode;

        // The licence delegate is consulted only when the setup carries a protection code. A null
        // code skips straight to the device-state mapping.
        if (setupPackageProtectionCode != null && !m_canSend(lockData.LockData, setupPackageProtectionCode, lockData.Data))
        {
          // When the licence check fails, the result is LicenseRequiredToSendUnlockedSetup unless
          // the variant name matches. In that case an identical version falls through to the ready
          // comparison, and a differing version becomes a variant mismatch only if
          // CanChangeVariantVersion allows it.
          ret = SetupSendStatus.LicenseRequiredToSendUnlockedSetup;
          if (activeDevice.Variant == m_setupPackage.VariantName)
          {
            if (activeDevice.VariantVersion == m_setupPackage.VariantVersion) // if variant version is equal then we need to determine the active device state
            {
              ret = DetermineIdleReadyStatus(activeDevice);
            }
            else if (CanChangeVariantVersion(activeDevice))
            {
              ret = SetupSendStatus.VariantMismatch;
              // No token for the setup's variant version on this serial number means the device
              // cannot be moved to the setup's version, so only the setup can change.
              if (CapabilitiesTokenCache.Instance.GetToken(activeDevice.DeviceName, m_setupPackage.VariantVersion, m_setupPackage.VariantName, activeDevice.Key.SerialNumber) == null)
              {
                ret = SetupSendStatus.VariantMismatchCanOnlyChangeSetupToMatchDevice;
              }
            }
          }
        }
        else
        {
          ret = SetupSendStatus.NoActiveDevice;

          switch (activeDevice.State)
          {
            // Ready is grouped with Initializing as not yet sendable. Only IdleReady leads to a
            // ready status.
            case DeviceStateType.SendingUpdates:
            case DeviceStateType.Initializing:
              ret = SetupSendStatus.DeviceInitializingOrBusy;
              break;
            case DeviceStateType.Disconnected:
              ret = SetupSendStatus.DeviceDisconnected;

              // Try to determine the status of each ancillary device. In this instance, only the ancillary
              // devices are ready for send, since the top level ASP isn't even connected.
              foreach (var ancillary in m_setupPackage.Setup.AncillaryDevices.Where(ancillary => ancillary.IsAuxiliary))
              {
                SendStatus[ancillary.Name] = activeDevice.ConnectedAuxiliaryDevices.Contains(ancillary.Name)
                  ? SetupSendStatus.ReadySetupsEqual
                  : SetupSendStatus.DeviceDisconnected;
              }
              haveSetAuxStatuses = true;
              break;
            case DeviceStateType.Error:
              ret = SetupSendStatus.DeviceError;
              break;
            case DeviceStateType.Idle:
              // The status passed in is always replaced before DetermineIdleStatus returns.
              ret = DetermineIdleStatus(activeDevice, ret);

              // Try to determine the status of each ancillary device.
              foreach (var ancillary in m_setupPackage.Setup.AncillaryDevices.Where(ancillary => ancillary.IsAuxiliary))
              {
                SendStatus[ancillary.Name] = activeDevice.ConnectedAuxiliaryDevices.Contains(ancillary.Name)
                  ? SetupSendStatus.ReadySetupsEqual
                  : SetupSendStatus.DeviceDisconnected;
              }
              haveSetAuxStatuses = true;
              break;
            case DeviceStateType.NotSupported:
              ret = SetupSendStatus.DeviceNotSupported;
              break;
            case DeviceStateType.Busy:
            case DeviceStateType.Sending:
            case DeviceStateType.SendingToAuxiliaries:
              ret = SetupSendStatus.DeviceSending;
              break;
            case DeviceStateType.CheckingDataSets:
              ret = SetupSendStatus.DeviceCheckingDataSets;
              break;
            case DeviceStateType.Offloading:
              ret = SetupSendStatus.DeviceOffloading;
              break;
            // Connected is reported as disconnected for sending purposes.
            case DeviceStateType.Disposed:
              ret = SetupSendStatus.DeviceDisconnected;
              break;
            case DeviceStateType.UpdatingFirmware:
              ret = SetupSendStatus.DeviceFirmwareUpdating;
              break;
            case DeviceStateType.Unavailable:
              ret = SetupSendStatus.DeviceUnavailable;
              break;
            default:
              throw new UnexpectedEnumValueException(nameof(activeDevice.State), (int)activeDevice.State, typeof(DeviceStateType));
          }
        }
      }
      return ret;
    }

    private SetupSendStatus DetermineIdleStatus(IDevice activeDevice, SetupSendStatus status)
    {
      bool statusOk = true;

      // Potential variant mismatch
      var deviceVariantName = activeDevice.Variant;
      var setupVariantName = m_setupPackage.VariantName;
      // Variants are checked only when the device or the setup names one. When both names are
      // empty, the result goes straight to the ready comparison.
      if (!string.IsNullOrEmpty(deviceVariantName) || !string.IsNullOrEmpty(setupVariantName))
      {
        if (activeDevice.SupportsVariants)
        {
          var setupVariantVersion = m_setupPackage.VariantVersion;
          var deviceVariantVersion = activeDevice.VariantVersion;

          // Example: device "X" version 2 against setup "X" version 3 stays VariantMismatch.
          // Device "" against setup "Y" with no token gives
          // VariantMismatchDeviceNotLicensedForVariant. Device "X" against setup "" gives
          // VariantMismatchCanOnlyChangeSetupToMatchDevice.
          if (deviceVariantName != setupVariantName || deviceVariantVersion != setupVariantVersion)
          {
            statusOk = false;      // Set to not send
            status = SetupSendStatus.VariantMismatch;

            // Variants are different in some way, we have a mismatch situation
            // variant name is different so we have a mismatch
            if (deviceVariantName != setupVariantName)
            {
              if (string.IsNullOrEmpty(setupVariantName))
              {
                // no variant name in the setup with the variant name in the device, can only change the setup
                {
                  status = SetupSendStatus.VariantMismatchCanOnlyChangeSetupToMatchDevice;
                }
              }
              else
              {
                if (CapabilitiesTokenCache.Instance.GetToken(activeDevice.DeviceName, setupVariantVersion, setupVariantName, activeDevice.Key.SerialNumber) == null)
                {
                  if (string.IsNullOrEmpty(deviceVariantName))
                  {
                    // no variant name in the device with the variant name in the setup, and not licensed - error
                    status = SetupSendStatus.VariantMismatchDeviceNotLicensedForVariant;
                  }
                  else
                  {
                    // variant name in the device with variant name in the setup, and no token so can only change the setup
                    status = SetupSendStatus.VariantMismatchCanOnlyChangeSetupToMatchDevice;
                  }
                }
              }
            }
          }
        }
        else if (!string.IsNullOrEmpty(setupVariantName))
        {
          // The device doesn't support variants, but the setup has one
          status = SetupSendStatus.VariantMismatchDeviceDoesNotSupportVariants;
          statusOk = false;              // Set the setup to not send to the device
        }
      }

      if (statusOk)              // Test was passed, so the setup should be sendable to the device
      {
        // No variant mismatch occurred, so we can determine the actual ready status.
        status = DetermineIdleReadyStatus(activeDevice);
      }

      return status;
    }

    private SetupSendStatus DetermineIdleReadyStatus(IDevice activeDevice)
    {
      SetupSendStatus status;

      // The device is in IdleReady, so we can determine the status of the setup.
      if (m_setupPackage.Setup.HasUnsavedChanges ||
          m_setupPackage.Setup.UniqueIdentifier == Guid.Empty ||
          activeDevice.SetupIdentifier != m_setupPackage.Setup.UniqueIdentifier)
      {
        status = SetupSendStatus.ReadySetupsNotEqual;
      }
      else
      {
        status = SetupSendStatus.ReadySetupsEqual;
      }

      return status;
    }

    private bool CanChangeVariantVersion(IDevice activeDevice)
    {
      bool ret = false;
      // Both the setup's variant version must be known to the cache for this device name, and a
      // token must exist for the device's own version on its serial number. Otherwise the version
      // cannot be changed.
      if (activeDevice.Variant == m_setupPackage.VariantName)
      {
        var setupVariant = CapabilitiesTokenCache.Instance.GetVariants(activeDevice.DeviceName).FirstOrDefault(v => v.VariantName == m_setupPackage.VariantName && v.VariantVersion == m_setupPackage.VariantVersion);
        var deviceVariant = CapabilitiesTokenCache.Instance.GetToken(activeDevice.DeviceName, activeDevice.VariantVersion, activeDevice.Variant, activeDevice.Key.SerialNumber);
        if (setupVariant != null && deviceVariant != null)
        {
          // Cannot change variant version if one is locked and the other is not
          var isSetupLocked = !SetupPackage.IsNullProtectionCode(setupVariant.ReadVerifiedVariantProperties().EncryptedProtectionCode);
          var isDeviceLocked = !SetupPackage.IsNullProtectionCode(deviceVariant.ReadVerifiedVariantProperties().EncryptedProtectionCode);
          // A change is allowed only when both variants are locked or both are unlocked.
          if (isSetupLocked == isDeviceLocked)
          {
            ret = true;
          }
        }
      }

      return ret;
    }
  }
}
