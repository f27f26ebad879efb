/*
 * Declares how CAN packet content is multiplexed: None, Indexor or Multiplexed, numbered 0 to 2,
 * with None as the default.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Streams;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [EnumResourceManagerForLabels(typeof(StreamsResources))]
    public enum CanPacketContentMuxType
    {
        None,

        Indexor,

        Multiplexed,
    }
}
