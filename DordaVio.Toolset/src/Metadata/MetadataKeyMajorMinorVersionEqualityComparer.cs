using System;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// Provides a equality comparison algorithm which compares metadata names and assembly major and minor versions.
    /// Needed for the Train metadata update mechanism
    /// </summary>
    public class MetadataKeyMajorMinorVersionEqualityComparer : IEqualityComparer<MetadataKey>, IComparer<MetadataKey>
    {
        /// <summary>
        /// Shared stateless instance.
        /// </summary>
        public static readonly MetadataKeyMajorMinorVersionEqualityComparer Instance = new MetadataKeyMajorMinorVersionEqualityComparer();

        public bool  Equals(MetadataKey x, MetadataKey y)
        {
            // Unlike the auto coding comparer, two null keys compare unequal here.
            bool result = false;

            if (x != null && y != null)
            {
                // Build and revision are ignored, so 2.3.1 and 2.3.9 of the same metafile are
                // equal.
                result = x.MetafileName == y.MetafileName &&
                         x.AssemblyVersion.Major == y.AssemblyVersion.Major &&
                         x.AssemblyVersion.Minor == y.AssemblyVersion.Minor ;
            }

            return result;
        }

        /// <summary>
        /// Uses only the fields compared in Equals, so equal keys hash alike.
        /// </summary>
        public int GetHashCode(MetadataKey obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));
           
            // Perform an exclusive OR on metadata name, major and minor version.
            return obj.MetafileName.GetHashCode() ^ obj.AssemblyVersion.Major.GetHashCode() ^ obj.AssemblyVersion.Minor.GetHashCode();
        }

        /// <summary>
        /// Implemented only to satisfy IComparer; any call throws.
        /// </summary>
        public int Compare(MetadataKey x, MetadataKey y)
        {
            throw new NotSupportedException("Ordering of metadata keys is not supported.");
        }
    }
}
