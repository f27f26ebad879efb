/*
 * Lists cached metadata keys, and the auto-coding keys filtered by one metadata name.
 */
using System.Collections.Generic;

namespace DordaVio.Toolset.Metadata
{
    public interface IEnumerateCachedMetadataKeys
    {
        IEnumerable<MetadataKey> GetCachedMetadataKeys();
        IEnumerable<AutoCodingKey> GetCachedAutoCodingKeysForMetadataName(string metadataName);
    }
}
