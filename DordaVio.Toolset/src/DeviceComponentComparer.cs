using System;
using System.Collections.Generic;

namespace DordaVio.Toolset
{
    public sealed class DeviceComponentComparer : IEqualityComparer<IDeviceComponent>
    {
        public bool Equals(IDeviceComponent x, IDeviceComponent y)
        {
            // Two nulls are equal; a null and a non-null are not.
            if (x == null)
            {
                return y == null;
            }
            if (y == null)
            {
                return false;
            }

            return
                x.Name == y.Name &&
                x.VersionDescription == y.VersionDescription &&
                x.Version == y.Version;
        }

        /// <summary>
        /// The hash uses the same three fields as Equals, so equal components hash alike. A null
        /// field hashes as 0, as Equals accepts it.
        /// </summary>
        public int GetHashCode(IDeviceComponent obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            return (obj.Name?.GetHashCode() ?? 0) ^ (obj.VersionDescription?.GetHashCode() ?? 0) ^ (obj.Version?.GetHashCode() ?? 0);
        }
    }
}
