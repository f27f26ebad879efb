using System;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.ShiftLights
{
    /// <summary>
    /// Contains information about a shift light.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ShiftLightInformation
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ShiftLightInformation"/> class.
        /// </summary>
        /// <param name="channel">The channel on which the shift light pattern may be found.</param>
        /// <param name="flashAutomatically">Determines whether device logic should automatically flash the shift lights (if desired).</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        public ShiftLightInformation( ChannelKey channel, bool flashAutomatically )
        {
            // Stored as given with no null check, so Channel may be null.
            Channel = channel;
            // When false, a trigger on the shift light channel is expected whenever the lights
            // should be on. The obsolete constructor always passes true.
            FlashAutomatically = flashAutomatically;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShiftLightInformation"/> class.
        /// </summary>
        /// <param name="channel">The channel on which the shift light pattern may be found.</param>
        [Obsolete( "Use new constructor specifying whether to flash automatically", true )]
        [SuppressMessage( "Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode" )]
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        public ShiftLightInformation( ChannelKey channel )
            : this( channel, true )
        { }
        #endregion

        #region Properties

        /// <summary>
        /// Gets a key that may be used to locate the channel on which the shift light configuration may be found.
        /// </summary>
        /// <value>The channel.</value>
        [SuppressMessage( "Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode" )]
        public ChannelKey Channel { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the controller should automatically drive the shift lights if desired by the end user.
        /// </summary>
        /// <value><c>true</c> if the controller should automatically drive the shift lights if desired by the end user; otherwise, <c>false</c>, in which case a trigger is expected on the shift light channel whenever the shift lights should be on.</value>
        public bool FlashAutomatically { get; private set; }
        #endregion
    }
}
