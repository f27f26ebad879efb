using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Describes a telltale: the channel it shows, with the channel's quantity or user unit.
    /// </summary>
    [Serializable]
    public sealed class TelltaleInformation
    {
        public TelltaleInformation(string channelName, Quantity quantity, string userUnit)
        {
            if (string.IsNullOrEmpty(channelName))
                throw new ArgumentNullException(nameof(channelName));

            ChannelName = channelName;
            Quantity = quantity;
            UserUnit = userUnit ?? string.Empty;
        }

        public string ChannelName { get; }

        public Quantity Quantity { get; }

        public string UserUnit { get; }
    }
}
