/*
 * Runs a device operation over a utility socket to an endpoint, reports a bool result through
 * onCompleted, and can be cancelled.
 */
using System;
using System.Net;
using Qualefen.Chp.Communication;

namespace DordaVio.Toolset.Ethernet
{
   internal interface IEthernetDeviceOperation
   {
      void Start(OSUtilitySocketHandler utilitySocketHandler, string deviceName, IPEndPoint endPoint, Action<bool> onCompleted);

      void Cancel();
   }
}
