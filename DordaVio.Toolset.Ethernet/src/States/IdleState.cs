/*
 * Handles the device's resting state. On entry it logs the setup identifier. It then reads the
 * connected-PC telemetry request port from the cached PC-private dataset for that setup and stores
 * it on the device. Finally it asks the offload service to refresh when refresh was requested and
 * a cached dataset exists. A disconnect of the primary connection (empty ancillary name) raises
 * the disconnected event, and every other connection change is ignored. The port is always
 * written, falling back to 0 when there is no setup, no cached dataset, an invalid dataset or a
 * read error.
 */
using System;
using System.Linq;
using DordaVio.Diagnostics;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Telemetry;


namespace DordaVio.Toolset.Ethernet.States
{
    internal class IdleState : DeviceState
    {
        /// <summary>
        /// When true, Initialize calls the offload refresh, but only if the setup's PC-private
        /// dataset is already cached.
        /// </summary>
        readonly bool m_refreshOutings;

        const string s_source = "IdleState";


        public IdleState(EthernetDevice device, bool refreshOutings)
            : base(device)
        {
            m_refreshOutings = refreshOutings;
        }


        public override void Initialize()
        {
            Log.Add(Severity.Verbose,
                    s_source,
                    "'{0}' Setup GUID: {1}",
                    Device.Key,
                    Device.SetupIdentifier);

            // Runs before the refresh check, so the device's port is set whichever way the refresh
            // test goes.
            DetermineConnectedPCTelemetryRequestPort();

            // All three must hold: refresh was requested, a setup exists, and its PC-private
            // dataset is already in the cache.
            if (m_refreshOutings &&
                Device.SetupIdentifier != Guid.Empty &&
                ParentService.PCPrivateDataSetCache.Contains(Device.SetupIdentifier))
            {
                ((EthernetDevice)Device).OffloadService.Refresh(false);
            }
        }


        public override DeviceStateType StateType
        {
            get { return DeviceStateType.Idle; }
        }


        protected override void OnConnectionStateChanged(string ancillaryName, bool isConnected)
        {
            // Only the device's own connection matters: an empty ancillary name with isConnected
            // false means the primary link dropped.
            if (string.IsNullOrEmpty(ancillaryName) == true && isConnected == false)
            {
                OnDisconnected(EventArgs.Empty);
            }
        }


        void DetermineConnectedPCTelemetryRequestPort()
        {
            // Stays 0 unless a valid dataset is read, so a missing setup, a missing cache entry or
            // a swallowed IOException all leave the device with port 0.
            UInt16 connectedPCTelemetryRequestPort = 0;

            if (Device.SetupIdentifier != Guid.Empty)
            {                
                if (ParentService.PCPrivateDataSetCache.TryOpenDataSetRead(Device.SetupIdentifier,
                                                                       out var pcPrivateStream))
                {
                    try
                    {
                        using (var pcPrivateStore = DataSetStoreOperations.GetPCPrivateDataSetStore(pcPrivateStream))
                        {
                            var dataSet = new TelemetryChannelsDataSet(pcPrivateStore);

                            if (dataSet.IsValid == true)
                            {
                                connectedPCTelemetryRequestPort = dataSet.ConnectedPCTelemetryRequestPort;
                            }
                        }
                    }
                    catch (System.IO.FileFormatException)
                    {
                        // A malformed dataset is removed from the cache so later reads don't meet
                        // it again; the stream is disposed and nulled first so the finally block
                        // skips a second dispose.
                        pcPrivateStream.Dispose();
                        pcPrivateStream = null;
                        ParentService.PCPrivateDataSetCache.Remove(Device.SetupIdentifier);
                    }
                    catch (System.IO.IOException)
                    {
                        // Do nothing.
                    }
                    finally
                    {
                        if (pcPrivateStream != null)
                        {
                            pcPrivateStream.Dispose();
                        }
                    }
                }
            }

            ((EthernetDevice)Device).ConnectedPCTelemetryRequestPort = connectedPCTelemetryRequestPort;
        }
    }
}
