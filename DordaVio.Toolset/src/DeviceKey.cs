using System;
using System.Runtime.Serialization;
using Qualefen.Chp.Communication;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Identifies a logger by its metafile name and serial number. It is the communication
    /// layer's <see cref="DeviceInfo"/> (same fields, same equality), seen as a Toolset key.
    /// </summary>
    [Serializable]
    public class DeviceKey : DeviceInfo, IBaseDeviceKey
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceKey"/> class.
        /// </summary>
        public DeviceKey(string metafileName, string discoveredVariant, int serialNumber, bool isLittleEndian)
            : base(metafileName, discoveredVariant, serialNumber, isLittleEndian)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceKey"/> class from serialized data.
        /// </summary>
        protected DeviceKey(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
