using System;
using Qualefen.Chp.Communication;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Identifies a device connected through a logger. The identity is the communication layer's
    /// <see cref="AuxiliaryDeviceInfo"/>, which this key holds and answers for.
    /// </summary>
    [Serializable]
    public sealed class AuxiliaryDeviceKey : IBaseDeviceKey, IEquatable<IDeviceInfo>
    {
        private readonly AuxiliaryDeviceInfo m_info;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuxiliaryDeviceKey"/> class.
        /// </summary>
        public AuxiliaryDeviceKey(string deviceName, bool isLittleEndian, int? serialNumber, string id)
            : this(new AuxiliaryDeviceInfo(deviceName, isLittleEndian, serialNumber, id))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuxiliaryDeviceKey"/> class for the given device information.
        /// </summary>
        public AuxiliaryDeviceKey(AuxiliaryDeviceInfo info)
        {
            m_info = info ?? throw new ArgumentNullException(nameof(info));
        }

        /// <summary>
        /// Gets the communication layer's information for this device.
        /// </summary>
        public AuxiliaryDeviceInfo Info => m_info;

        public string DeviceName => m_info.DeviceName;

        public bool IsLittleEndian => m_info.IsLittleEndian;

        public int? SerialNumber => m_info.SerialNumber;

        public string Id
        {
            get { return m_info.Id; }
            set { m_info.Id = value; }
        }

        public bool CanUpdateId => m_info.CanUpdateId;

        public bool Equals(IDeviceInfo other)
        {
            var key = other as AuxiliaryDeviceKey;
            return m_info.Equals(key != null ? key.m_info : other);
        }

        public override bool Equals(object obj) => Equals(obj as IDeviceInfo);

        public override int GetHashCode() => m_info.GetHashCode();

        public override string ToString() => m_info.ToString();
    }
}
