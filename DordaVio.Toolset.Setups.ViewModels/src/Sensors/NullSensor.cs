using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    /// <summary>
    /// Empty <see cref="Sensor"/> for when no <see cref="Sensor"/> can be created.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    internal sealed class NullSensor : Sensor
    {
        /// <inheritdoc/>
        public override Guid GetCategory( )
        {
            // An empty category never matches a real sensor category.
            return Guid.Empty;
        }

        /// <inheritdoc/>
        public override IEnumerable<ChannelKey> GetOutputChannelKeys( )
        {
            // No output channels, so nothing downstream is created for this sensor.
            return Enumerable.Empty<ChannelKey>( );
        }

        /// <inheritdoc/>
        protected override void OnInputRatesChanged( Int32 minimum, Int32 maximum )
        {
        }
    }
}
