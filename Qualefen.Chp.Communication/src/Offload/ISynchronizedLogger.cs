using System.Net;

namespace Qualefen.Chp.Communication.Offload
{
    /// <summary>
    /// A synchronized logger is one that can be automatically or manually synchronized over 
    /// the network, used in offline mode where the stored logger information is compared with
    /// the list of known loggers from all synchronized logger instances.
    /// </summary>
    public interface ISynchronizedLogger
    {
        /// <summary>
        /// The logger's name. This is used to indicate only when an auto synchronized logger
        /// has been created by the system as a placeholder, and no real logger information is available.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The logger serial number. This cannot change, and is used to uniquely identify the logger.
        /// </summary>
        int SerialNumber { get; }

        /// <summary>
        /// The logger IP address. This can change, and is used to locate the online logger. 
        /// </summary>
        IPAddress Address { get; }
    }
}
