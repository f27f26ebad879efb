/*
 * Drives a send that can be aborted with a message, and is informed of connection and setup
 * identifier changes.
 */
using System;

namespace DordaVio.Toolset.Ethernet.Send
{
   internal interface ISendManager : IDisposable
   {
      void Send();
      void Abort(string errorMessage);
      void OnConnectionStateChanged(string ancillaryName, bool isConnected);
      void OnSetupIdentifierChanged(Guid guid);
   }
}
