using System.Collections.Generic;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Use internally by the watch client service layer. When used ensure methods 
    /// that take collections avoid going via this interface since they are unlikely to be marshalable.
    /// </summary>
    interface IWatchServiceInternal
    {
        /// <summary>
        /// Use by the client service layer only.
        /// </summary>
        void Subscribe(IClientWatchService service, IEnumerable<string> channelNames);

        /// <summary>
        /// Use by the client service layer only.
        /// </summary>
        void Unsubscribe(IClientWatchService service, IEnumerable<string> channelNames);
    }
}
