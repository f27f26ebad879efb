/*
 * Names a channel as a ResourceKey, built either from a name or from a binary reader, and its
 * static constructor registers the channel display name for the type once.
 */
using System;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents the key of a <see cref="Channel"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class ChannelKey : ResourceKey
    {
        static ChannelKey()
        {
            RegisterTypeDisplayName(typeof(ChannelKey), ChannelResources.ChannelTypeName);
        }

        #region Methods
        #region Constructors and the destructor

        public ChannelKey(string name) : base(name)
        {
        }

        public ChannelKey(System.IO.BinaryReader reader)
            : base(reader)
        {
        }
        #endregion
        #endregion
    }
}
