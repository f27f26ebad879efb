using System;

namespace DordaVio.Toolset;

/// <summary>
/// An <see cref="ITimestampedWatchClient"/> that is not connected to a <see cref="Device"/>
/// </summary>
internal class LocalWatchClient : ITimestampedWatchClient
{
    /// <summary>
    /// Name and value both live on the shared ChannelValue, so the value must be created before the
    /// name is stored.
    /// </summary>
    public LocalWatchClient(string channelName)
    {
        ChannelValueInformation = new ChannelValue();
        ChannelName = channelName;
    }

    /// <summary>
    /// Gets the name of the channel whose current value the watch client is monitoring.
    /// </summary>
    public string ChannelName
    {
        get => ChannelValueInformation.Name;
        private set => ChannelValueInformation.Name = value;
    }

    /// <summary>
    /// Updates the value of the watch client
    /// </summary>
    public void UpdateValue(double value)
    {
        // This overload leaves the stored time unchanged.
        ChannelValueInformation.Value = value;
    }

    /// <inheritdoc />
    public void UpdateValue(DateTime time, double value)
    {
        ChannelValueInformation.Value = value;
        ChannelValueInformation.Time = time;
    }

    /// <summary>
    /// Exposes the same instance that the updates mutate, so readers see later values without
    /// copying.
    /// </summary>
    internal ChannelValue ChannelValueInformation { get; }
}
