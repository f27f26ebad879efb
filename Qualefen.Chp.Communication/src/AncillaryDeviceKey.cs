namespace Qualefen.Chp.Communication
{
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Uniquely identifies an ancillary device in an HDSN system.
    /// </summary>
    public sealed class AncillaryDeviceKey : IDeviceInfo, IEquatable<IDeviceInfo>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AncillaryDeviceKey"/> class.
        /// </summary>
        /// <param name="chpDeviceName">The CHP device name.</param>
        /// <param name="deviceName">The device name.</param>
        /// <param name="serialNumber">The serial number.</param>
        public AncillaryDeviceKey(string chpDeviceName, string deviceName, int serialNumber)
        {
            // An empty name is rejected as well as null, both with ArgumentNullException.
            // ChpDeviceName may be null or empty.
            if (string.IsNullOrEmpty(deviceName))
            {
                throw new ArgumentNullException("deviceName");
            }

            this.ChpDeviceName = chpDeviceName;
            this.DeviceName = deviceName;
            this.SerialNumber = serialNumber;
        }


        /// <summary>
        /// Gets CHP device name of the ancillary device.
        /// </summary>
        public string ChpDeviceName { get; private set; }

        /// <summary>
        /// Gets the firmware name of the ancillary device.
        /// </summary>
        public string DeviceName { get; private set; }

        /// <summary>
        /// Gets the serial number of the ancillary device.
        /// </summary>
        public int SerialNumber { get; private set; }



        /// <summary>
        /// Determines the equality of this object versus a peer.
        /// </summary>
        /// <param name="other">Other peer.</param>
        /// <returns><c>True</c> if the peer is the same.</returns>
        public bool Equals(IDeviceInfo other)
        {
            // Any other IDeviceInfo type, or null, is never equal. A null and an empty
            // ChpDeviceName compare unequal here even though they hash alike, which still keeps
            // hashing consistent.
            var peer = other as AncillaryDeviceKey;

            return peer != null
                && this.SerialNumber == peer.SerialNumber
                && this.ChpDeviceName == peer.ChpDeviceName
                && this.DeviceName == peer.DeviceName;
        }

        /// <summary>
        /// Determines the equality of this object versus a peer.
        /// </summary>
        /// <param name="obj">Other peer.</param>
        /// <returns><c>True</c> if the peer is the same.</returns>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as IDeviceInfo);
        }

        /// <summary>
        /// Gets hashing code of this object.
        /// </summary>
        /// <returns>Hashing code.</returns>
        public override int GetHashCode()
        {   // collected from peer properties declaration order
            // Uses the same three fields as Equals. A null ChpDeviceName hashes as empty, and
            // DeviceName is never null after the constructor.
            return (this.ChpDeviceName ?? string.Empty).GetHashCode()
                ^ this.DeviceName.GetHashCode()
                ^ this.SerialNumber.GetHashCode();
        }

        /// <summary>
        /// Outputs a human readable representation of this object.
        /// </summary>
        /// <returns>Human readable string.</returns>
        public override string ToString()
        {
            // Example: "Chp1", "Sensor", 42 gives "Chp1:Sensor, SerialNumber: 42". With no CHP
            // name it gives "Sensor, SerialNumber: 42".
            if (!string.IsNullOrEmpty(this.ChpDeviceName))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}:{1}, SerialNumber: {2}", this.ChpDeviceName, this.DeviceName, this.SerialNumber);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}, SerialNumber: {1}", this.DeviceName, this.SerialNumber);
        }
    }
}
