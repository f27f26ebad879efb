using System;
using System.Collections.Generic;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Displays
{
    /// <summary>
    /// Contains the requests for a single ancillary device view/control.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class DisplayChannelInformation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DisplayChannelInformation" /> class.
        /// </summary>
        /// <param name="ancillaryDevice">The ancillary device.</param>
        /// <param name="channels">The channels.</param>
        /// <exception cref="ArgumentNullException"><paramref name="ancillaryDevice"/> or <paramref name="channels"/> is null.</exception>
        public DisplayChannelInformation(DisplayKey ancillaryDevice, IEnumerable<ChannelKey> channels)
        {
            // Both arguments are required. The channels sequence is kept by reference, so later
            // changes to the source show through Channels.
            if (ancillaryDevice == null)
            {
                throw new ArgumentNullException("ancillaryDevice");
            }
            if (channels == null)
            {
                throw new ArgumentNullException("channels");
            }

            AncillaryDevice = ancillaryDevice;
            Channels = channels;
        }

        /// <summary>
        /// Gets the key to the ancillary device for this request.
        /// </summary>
        public DisplayKey AncillaryDevice
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the collection of channel keys required to satisfy this request.
        /// </summary>
        public IEnumerable<ChannelKey> Channels
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the computed hash code applicable when all the channels keys are resolvable.
        /// </summary>
        public int GetChannelsHashCode(Setup setup)
        {
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }
            // XOR makes the result independent of channel order. A key listed twice cancels itself
            // out and contributes nothing.
            int hashCode = 0;
            foreach (ChannelKey channelKey in Channels)
            {
                hashCode ^= channelKey.Name.GetHashCode();

                // A channel that does not resolve contributes only its name. The hash therefore
                // changes once it resolves, or when its quantity or data type changes.
                Channel channel = setup.ResolveResource<Channel>(channelKey);
                if (channel != null)
                {
                    hashCode ^= channel.Quantity.GetHashCode();
                    hashCode ^= channel.DataType.GetHashCode();
                }
            }
            return hashCode;
        }
    }
}
