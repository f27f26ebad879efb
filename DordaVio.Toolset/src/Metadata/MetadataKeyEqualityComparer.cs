/*
 * Compares metadata keys by ordinal metafile name and by version, through the single shared
 * Instance. A null key never compares equal to anything, not even to another null.
 */
using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Metadata
{
	public class MetadataKeyEqualityComparer : IEqualityComparer<MetadataKey>
	{
		private MetadataKeyEqualityComparer()
		{
		}

		public bool Equals(MetadataKey x, MetadataKey y)
		{
			bool result;
			if (x == null)
			{
				result = false;
			}
			else if (y == null)
			{
				result = false;
			}
			else
			{
				result = (x.MetafileName.Equals(y.MetafileName, StringComparison.Ordinal) && x.MetafileVersion.Equals(y.MetafileVersion) && x.AssemblyVersion.Equals(y.AssemblyVersion));
			}
			return result;
		}

		public int GetHashCode(MetadataKey obj)
		{
			if (obj == null)
			{
				throw new ArgumentNullException("obj");
			}
			// Equal keys share both name and assembly version, so they always produce the same
			// hash.
			return obj.MetafileName.GetHashCode() ^ obj.AssemblyVersion.GetHashCode();
		}

		public static readonly MetadataKeyEqualityComparer Instance = new MetadataKeyEqualityComparer();
	}
}
