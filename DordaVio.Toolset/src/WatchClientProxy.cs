using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Hands a watch client to a watch service in another application domain: the service holds this object by
    /// reference and each value it sends is passed on to the client.
    /// </summary>
    public sealed class WatchClientProxy : MarshalByRefObject, IWatchClient
    {
        private readonly IWatchClient m_client;

        public WatchClientProxy(IWatchClient client)
        {
            m_client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public string ChannelName => m_client.ChannelName;

        public void UpdateValue(double value)
        {
            m_client.UpdateValue(value);
        }
    }
}
