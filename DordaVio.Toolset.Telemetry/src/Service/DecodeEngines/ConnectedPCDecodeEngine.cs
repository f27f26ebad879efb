using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DordaVio.DataAccess;
using DordaVio.Diagnostics;
using DordaVio.Sockets;
using DordaVio.Toolset.DataSets;
using DordaVio.Toolset.Offload;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Decode engine for connected PC data from devices
    /// supporting this feature.
    /// </summary>
    public sealed class ConnectedPCDecodeEngine : UdpEthernetDecodeEngine
    {
        #region Fields

        /// <summary>
        /// The device.
        /// </summary>
        private readonly IDevice m_device;
        /// <summary>
        /// This value is sent as is in the request to the device.
        /// </summary>
        private readonly uint m_timeoutMs;
        private ushort m_localRadioPort;
        private byte[] m_request;
        private string m_logSource;

        #endregion Fields

        #region Constants

        /// <summary>
        /// These are protocol codes shared with the device, so their values must not change.
        /// </summary>
        private const uint s_acknowledgement = 0x00000005;
        private const uint s_noError = 0x00000000;
        private const uint s_requestConnectedPCTelemetry = 0x00000002;
        /// <summary>
        /// This byte is sent as the requested-tables field of the request.
        /// </summary>
        private const byte s_requestedTables = 0xFF;

        #endregion Constants

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectedPCDecodeEngine"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="radio">The radio.</param>
        /// <param name="pcPrivateDataSetCache">The PC Private Data Set Cache.</param>
        /// <param name="channelDatabase">The channel database.</param>
        /// <param name="offloadOptions">The <see cref="OffloadOptions"/>.</param>
        /// <param name="telemetryOptions">The telemetry options.</param>
        /// <param name="telemetryService">The telemetry service.</param>
        /// <param name="timeoutMs">The timeout in milliseconds</param>
        internal ConnectedPCDecodeEngine(IDevice device, UdpEthernetRadio radio, PCPrivateDataSetCache pcPrivateDataSetCache, IChannelDatabase channelDatabase, OffloadOptions offloadOptions, TelemetryOptions telemetryOptions, TelemetryService telemetryService, uint timeoutMs) :
            base(radio, pcPrivateDataSetCache, channelDatabase, offloadOptions, telemetryOptions, telemetryService)
        {
            m_device = device;
            SerialNumber = device.SerialNumber;
            m_timeoutMs = timeoutMs;
            // This must run after m_device is set, because Update reads it.
            Update();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the request end point.
        /// </summary>
        /// <value>The request end point.</value>
        internal IPEndPoint RequestEndPoint { get; private set; }

        #endregion Properties

        #region RadioDecodeEngine Implementation

        /// <summary>
        /// Configure failure decode information.
        /// </summary>
        /// <param name="key">The decode key.</param>
        protected override void OnDecodeInformationNotFound(ushort key)
        {
            // Do we have a set-up identifier?
            if (m_device.SetupIdentifier != Guid.Empty)
            {
                // Create the information
                var info = new TelemetryDecodeInformation(
                    key,
                    m_device.SetupIdentifier,
                    m_device.DeviceName,
                    m_device.SerialNumber,
                    DateTime.Now
                );
                
                // Set the information
                SetDecodeInformation(info);

                // Persist the information
                TelemetryDecodeCache.Persist(info);
            }
            else
            {
                // Call the base implementation
                base.OnDecodeInformationNotFound(key);
            }
        }

        /// <summary>
        /// Formats the connection message.
        /// </summary>
        /// <returns>The connection message.</returns>
        protected override string FormatConnectionMessage()
        {
            return Resources.ToolsetConnection;
        }

        #endregion RadioDecodeEngine Implementation

        #region Connected PC Data

        /// <summary>
        /// Gets the message bytes to use to request connected PC data.
        /// </summary>
        /// <returns>The message bytes, or null if we can not request it right now (e.g. we are not connected yet).</returns>
        internal byte[] GetConnectedPCRequest()
        {
            // Check if the local end point changed
            if (LocalEndPoint != null && (LocalEndPoint.Port)!= m_localRadioPort)
            {
                // The request holds the local port, so it is only rebuilt when the port changes
                // and the cached bytes are reused otherwise.
                m_localRadioPort = (ushort)LocalEndPoint.Port;
                using (var stream = new MemoryStream())
                {
                    // Get access to the stream as a writer
                    var writer = new ByteWriter(stream, m_device.IsLittleEndian);

                    // Create our request
                    writer.Write(s_requestConnectedPCTelemetry);
                    // The field order and sizes are four bytes of command, four bytes of timeout,
                    // two bytes of port and one byte of tables, written in the device's byte
                    // order.
                    writer.Write(m_timeoutMs);
                    writer.Write(m_localRadioPort);
                    writer.Write(s_requestedTables);
                    m_request = stream.ToArray();
                }
            }

            // This returns null until there is a local end point.
            if (LocalEndPoint == null)
            {
                return null;
            }

            return m_request;
        }

        /// <summary>
        /// Processes the response to a connected PC data request, if it is present.
        /// </summary>
        /// <param name="buffer">The buffer received on the connected PC data command and control socket.</param>
        /// <param name="bytesRead">The bytes in the buffer.</param>
        internal void ProcessConnectedPCResponse(byte[] buffer, int bytesRead)
        {
            // Read the response
            using (var stream = new MemoryStream(buffer, 0, bytesRead))
            {
                // Get access to the stream as a reader
                var reader = new ByteReader(stream, m_device.IsLittleEndian);

                // A short or badly formed response is logged and not passed on.
                try
                {
                    uint response = reader.Read<uint>();
                    if (response == s_acknowledgement)
                    {
                        // Get the type
                        uint commandType = reader.Read<uint>();

                        // Sanity check
                        if (commandType == s_requestConnectedPCTelemetry)
                        {
                            // Get the result
                            uint result = reader.Read<uint>();

                            if (result != s_noError)
                            {
                                Log.Add(Severity.Error, m_logSource, "Device reported an error when requesting connected PC telemetry: {0}", result);
                            }
                        }
                        else
                        {
                            // The value logged here is the unexpected command type, not an error
                            // code.
                            Log.Add(Severity.Error, m_logSource, "Device reported an error when requesting connected PC telemetry: {0}", commandType);
                        }
                    }
                    else
                    {
                        Log.Add(Severity.Error, m_logSource, "Unexpected response when requesting connected PC telemetry: {0}", response);
                    }
                }
                catch (InvalidDataException)
                {
                    Log.Add(Severity.Error, m_logSource, "Invalid response when requesting connected PC telemetry");
                }
            }
        }

        /// <summary>
        /// Updates this instance.
        /// </summary>
        internal void Update()
        {
            // Update the source
            var source = (UdpEthernetRadio)Source;
            source.Name = m_device.GetShortId(null);
            source.Location = m_device.NetworkAddress.ToString();
            m_logSource = m_device.Id + " Connected PC Telemetry";
            // The IPEndPoint constructor checks the device's port against the valid port range.
            RequestEndPoint = new IPEndPoint(Address, m_device.ConnectedPCTelemetryRequestPort);
        }

        #endregion Connected PC Data
    }
}
