using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Buttons
{
  /// <summary>
  /// Provides a cache of <see cref="PushButton"/> information, linked by each
  /// button's <see cref="ResourceKey"/>.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
  public class PushButtonInformationCache :
    InformationCacheDictionary<PushButtonKey, PushButtonInformation>
  {
    /// <summary>
    /// Internal, so only this assembly can create a cache.
    /// </summary>
    internal PushButtonInformationCache()
    {}
  }
}
