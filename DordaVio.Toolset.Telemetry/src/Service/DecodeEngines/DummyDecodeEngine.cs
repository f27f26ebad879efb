using System.Drawing;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Decode engine for dummy data from devices supporting this feature.
    /// </summary>
    public sealed class DummyDecodeEngine : RadioDecodeEngine
    {
        #region Fields

        /// <summary>
        /// The device.
        /// </summary>
        private readonly IDevice m_device;

        #endregion Fields

        /// <summary>
        /// Dummy engines are never offered for remote use.
        /// </summary>
        public override bool IsRemoteCompatible
        {
            get { return false; }
        }

        internal DummyDecodeEngine(IDevice device, DummyRadio radio,
            PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService) : 
            base(radio, pcPrivateDataSetCache, CreateConnectionStatusBitField(), channelDatabase, offloadOptions, telemetryOptions, telemetryService)
        {
            // Set fields
            m_device = device;
            SerialNumber = device.SerialNumber;
            // A discovery device takes priority over a remote one when choosing the connection
            // message.
            UpdateConnectionMessage(device.IsDiscoveryDevice ?
                Resources.ToolsetConnection : m_device.IsRemote ?
                    Resources.RemoteToolsetConnection :
                        Resources.TelemetryConnection);

            // Check for connection
            if (device.IsConnected)
            {
                // This only runs when the dummy device is not already receiving telemetry. Decode
                // information is then set with key 0 so that the channels start without any
                // packets.
                OnConnected();

                // Check for telemetry from the dummy device
                if (!device.IsReceivingTelemetry)
                {
                    // Check for a packet rate override
                    ushort rateChangeStreamServicePacketRateIndex = 0;

                    // Force an anti-stale packet to start the channels
                    SetDecodeInformation(new TelemetryDecodeInformation(rateChangeStreamServicePacketRateIndex, device.SetupIdentifier, device.DeviceName, device.SerialNumber, System.DateTime.Now));

                    // Cause everything to decode.
                    CreateDummyOuting();
                }
            }

            // The status is always reported as decoding, because this engine has no error stream
            // to track.
            OverrideDecodeStatusAsDecodingData();
        }

        public override void Shutdown()
        {
            // Nothing to do
        }

        private static BitField CreateConnectionStatusBitField()
        {
            var bitField = new BitField();
            bitField.Name = Resources.ConnectionStatus;
            bitField.Abbr = Resources.ConnectionStatus;
            // Only the low three bits carry the connection status.
            bitField.Mask = 0x7;
            bitField.Default = new BitFieldEntry(Resources.ConnectionDisabled, System.Drawing.Color.LightGray);
            bitField.Entries.Add(
                new BitFieldEntry()
                {
                    Text = Resources.Listening,
                    Color = System.Drawing.Color.LimeGreen,
                    Value = (ushort)EthernetListeningStatus.Listening
                });
            return bitField;
        }

        internal void Update()
        {
            // Check if we are connected
            if (m_device.IsConnected != IsConnected)
            {
                // The connection handlers only run when the device state differs from the engine
                // state, so repeated calls do not raise events again.
                if (m_device.IsConnected)
                {
                    OnConnected();
                }
                else
                {
                    OnDisconnected();
                }
            }

            // Update the name
            Source.Name = m_device.GetShortId(null);
        }

        /// <summary>
        /// Unless we're dealing with PC TBXs, there currently isn't a way
        /// to track error status from the other two streams, so we always assume decoding data.
        /// 
        /// HINT: to verify this works try this sequence:
        ///   * Look for connection message in Telemetry Receiver
        ///   * Power device off
        ///   * Look for "connection lost" message
        ///   * Power device on
        ///   * Look for "connection established" message
        /// </summary>
        private enum EthernetListeningStatus : ushort
        {
            /// <summary>
            /// Device reported "listening"
            /// </summary>
            Listening = 0x0000
        }
    }
}
