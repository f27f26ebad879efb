/*
 * Checks a metadata key against toolset versions, giving the minimum version needed.
 */
using System;

namespace DordaVio.Toolset.Metadata
{
    public interface IMetadataCompatibility
    {
        bool IsCompatible(MetadataKey key, out Version minimumVersion);
        Version GetMinimumToolsetVersion(MetadataKey key);
    }
}
