using System;
using DordaVio;

namespace Qualefen.Chp.Communication.Messages
{
    /// <summary>
    /// Describes the contents of a CHP discovery record containing extended
    /// device information from a device supporting discovery.
    /// </summary>
    public class ExtendedDeviceInfoRecord : IChpProtocolRecord
    {
        /// <summary>
        /// The numeric Id of the record according CHP standards.
        /// </summary>
        public const ushort RecordId = 8;

        private const int s_deviceNameLengthBytes = 32;

        /// <summary>
        /// The device type string.
        /// </summary>      
        public string DeviceType { get; set; }

        /// <summary>
        /// Gets or sets the editable fields.
        /// </summary>
        public EditableDeviceProperties Fields { get; set; }

        /// <summary>
        /// Gets or sets the device functionalities (features).
        /// </summary>
        public DeviceFunctionalities Functionality { get; set; }

        /// <inheritdoc />
        public void Serialize(ByteStreamWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // The device type uses the same 32-byte fixed width as the device name in
            // ChpProtocolInfoRecord.
            writer.WriteAsciiString(DeviceType, s_deviceNameLengthBytes);
            // Written as a raw value, so the wire size of these fields follows their type's size;
            // changing either type changes the record length.
            writer.Write(Fields);
            writer.Write(Functionality);
        }

        /// <inheritdoc />
        public void Deserialize(ByteStreamReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            DeviceType = reader.ReadAsciiString(s_deviceNameLengthBytes);
            Fields = reader.Read<EditableDeviceProperties>();
            Functionality = reader.Read<DeviceFunctionalities>();
        }

        /// <inheritdoc />
        public ushort Id
        {
            get { return RecordId; }
        }
    }
}
