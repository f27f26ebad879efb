using System;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// The module that produces instances of <see cref="StreamsNode"/>
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class StreamsModule : DeviceModule
    {
        /// <summary>
        /// Creates a new <see cref="StreamsModule"/>
        /// </summary>
        public StreamsModule() { }

        /// <summary>
        /// Creates a <see cref="StreamsNode"/>
        /// </summary>
        /// <returns>a new <see cref="StreamsNode"/></returns>
        public override SetupNode Create()
        {
            // The new node takes this module's favorite flag, so nodes created from a favorite
            // module start out as favorites.
            return new StreamsNode(this.IsFavorite);
        }
    }
}
