using System;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents an interface for a <see cref="Channel" /> rate information cache.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IChannelRateInformationCache
    {
        /// <summary>
        /// Gets the specified <see cref="Channel" />'s rate or <see cref="Channel.DefaultAcquisitionRate" />.
        /// </summary>
        /// <typeparam name="TChannel">The type of <see cref="Channel" />.</typeparam>
        /// <typeparam name="TParent">The parent type. This is usually a <see cref="System.Type" />
        /// that descends from <see cref="SetupElement" />.</typeparam>
        /// <param name="parent">The parent element that associates the property.</param>
        /// <param name="channelProperty">The <see cref="Channel" /> property referenced by
        /// <typeparamref name="TParent" />.</param>
        /// <returns>The specified <see cref="Channel" />'s rate,
        /// <see cref="DordaVio.Toolset.Setups.Channels.Channel.DefaultAcquisitionRate" />, if no rate is cached
        /// or <paramref name="channelProperty" />'s value is <c>null</c>, or <see cref="ChannelKey.NoRate" />
        /// if the <see cref="Channel" /> is not part of the setup.</returns>
        Int32 GetChannelRateOrDefault<TChannel, TParent>(TParent parent, SmartProperty<TChannel, TParent> channelProperty)
            where TChannel : Channel
            where TParent : SetupElement;

        /// <summary>
        /// Gets the rate of the specified <see cref="Channel" />.
        /// </summary>
        /// <param name="channel">The <see cref="Channel" />. May not be <c>null</c>.</param>
        /// <returns>The rate of <paramref name="channel" />, or
        /// <see cref="ChannelKey.NoRate" /> if not found.</returns>
        Int32 GetChannelRate(Channel channel);

        /// <summary>
        /// Tries to get the rate of the specified <see cref="Channel" />.
        /// </summary>
        /// <param name="channel">The <see cref="Channel" />. May not be <c>null</c>.</param>
        /// <param name="channelRate">Contains the rate of <paramref name="channel" /> or
        /// <see cref="ChannelKey.NoRate" /> if <paramref name="channel" /> is not found.</param>
        /// <returns><c>true</c> if the rate was found; otherwise <c>false</c>.</returns>
        Boolean TryGetChannelRate(Channel channel, out Int32 channelRate);

        /// <summary>
        /// Gets the specified <see cref="Channel" />'s rate or <see cref="Channel.DefaultAcquisitionRate" />.
        /// </summary>
        /// <param name="channel">The <see cref="Channel" />.</param>
        /// <returns>The specified <see cref="Channel" />'s rate,
        /// <see cref="DordaVio.Toolset.Setups.Channels.Channel.DefaultAcquisitionRate" />, if no rate is cached,
        /// or <see cref="ChannelKey.NoRate" /> if the <see cref="Channel" /> is not part of the setup.</returns>
        Int32 GetChannelRateOrDefault(Channel channel);

        /// <summary>
        /// Gets the rate of the specified <see cref="Channel" />.
        /// </summary>
        /// <param name="key">The <see cref="ChannelKey" /> of the rate to get.</param>
        /// <returns>The rate of <paramref name="key" />, or <see cref="ChannelKey.NoRate" /> if not
        /// found or applicable.</returns>
        Int32 GetChannelRate(ChannelKey key);

        /// <summary>
        /// Tries to get the rate of the specified <see cref="Channel" />.
        /// </summary>
        /// <param name="key">The <see cref="ChannelKey" /> of the rate to get.</param>
        /// <param name="channelRate">Contains the rate of <paramref name="key" /> or
        /// <see cref="ChannelKey.NoRate" /> if <paramref name="key" /> is not found or not applicable.</param>
        /// <returns><c>true</c> if the rate was found; otherwise <c>false</c>.</returns>
        Boolean TryGetChannelRate(ChannelKey key, out Int32 channelRate);
    }
}
