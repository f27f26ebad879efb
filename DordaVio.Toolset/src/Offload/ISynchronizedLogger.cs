using System.Net;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// Supports tracking of recorders synchronized with this logger
    /// </summary>
    public interface ISynchronizedLogger
    {
        /// <summary>
        /// Obtains the name of the logger
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Obtains the serial number of the recorder
        /// </summary>
        int SerialNumber { get; }

        /// <summary>
        /// Obtains the IP address of the recorder
        /// </summary>
        IPAddress Address { get; }
    }
}
