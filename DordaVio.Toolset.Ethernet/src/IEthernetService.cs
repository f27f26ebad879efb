/*
 * Owns the device collections and the discovery object, and lets callers add a device by IP
 * address or cancel that addition. It also serves as a radio decode engine callback.
 */
using System;
using System.Net;
using DordaVio.Toolset.Telemetry.Service.DecodeEngines;
using Qualefen.Chp.Communication.Discovery;

namespace DordaVio.Toolset.Ethernet
{
   public interface IEthernetService : IDisposable, IRadioDecodeEngineCallback
   {
      EthernetDeviceCollection Devices { get; }

      AuxiliaryEthernetDeviceCollection AuxiliaryDevices { get; }

      EthernetDiscovery Discovery { get; }

      void AddDevice(IPAddress address);

      void CancelAddDevice(IPAddress address);
   }
}
