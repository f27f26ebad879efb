/*
 * Describes a networked device as the toolset sees it: its name, serial number, id, address, byte
 * order, connection and state. Each changeable value is paired with its own change event so
 * observers can refresh. Changing the address and resetting are requested by passing in operation
 * objects. A separate internal interface lets a caller announce an expected reset and be told when
 * one is detected.
 */
using Qualefen.Chp.Communication;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace DordaVio.Toolset.Ethernet
{
   public interface IEthernetDevice
   {
      string DeviceName { get; }
      event EventHandler<EventArgs> DeviceNameChanged;

      int SerialNumber { get; }

      string Id { get; }
      event EventHandler<EventArgs> IdChanged;

      IPAddress NetworkAddress { get; }
      event EventHandler<EventArgs> NetworkAddressChanged;

      bool IsLittleEndian { get; }

      string ConnectedMachineName { get; }
      event EventHandler<EventArgs> ConnectedMachineNameChanged;

      bool IsConnectedToADifferentPort { get; }
      event EventHandler<EventArgs> IsConnectedToADifferentPortChanged;

      DeviceStateType State { get; }
      event EventHandler<EventArgs> StateChanged;

      bool IsConnected { get; }
      event EventHandler IsConnectedChanged;

      bool SupportsAssociation { get; }

      bool SupportsNetworkAddressChange { get; }
      event EventHandler<EventArgs> SupportsNetworkAddressChangeChanged;

      void BeginNetworkAddressChange(UpdateNetworkAddressOperation updateNetworkAddressOperation);

      bool SupportsRename { get; }

      void ResetDevice(ResetDeviceOperation resetOperation);
   }

   internal interface IResettableDevice
   {
      void ExpectReset();

      event EventHandler<EventArgs> ResetDetected;
   }
}
