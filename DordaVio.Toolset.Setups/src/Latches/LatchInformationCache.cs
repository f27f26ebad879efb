/*
 * A cache of latch information keyed by LatchKey, built on InformationCacheDictionary; only this
 * assembly can construct it.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Latches
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    public class LatchInformationCache : InformationCacheDictionary<LatchKey, LatchInformation>
    {
        internal LatchInformationCache() { }
    }
}
