using System;
using System.Collections.Generic;

namespace Qualefen.Chp.Communication.Connectivity
{
    /// <summary> An implementation of IEqualityComparer which can compare two DeviceComponents, for the firmware discovery functionality This is
    /// needed as DeviceComponent is immutable </summary>
    public sealed class DeviceComponentComparer : IEqualityComparer<DeviceComponent>
    {
        /// <inheritdoc />
        public bool Equals(DeviceComponent x, DeviceComponent y)
        {
            // Two nulls compare equal, and null never equals a non-null component.
            if (x == null)
                return y == null;

            if (y == null)
                return false;

            // Equality uses exactly the three fields that GetHashCode combines. Changing one
            // method without the other breaks Dictionary and HashSet lookups.
            return x.Name == y.Name && x.VersionDescription == y.VersionDescription && x.Version == y.Version;
        }

        /// <inheritdoc />
        public int GetHashCode(DeviceComponent obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            return (obj.Name?.GetHashCode() ?? 0)
                   ^ (obj.VersionDescription?.GetHashCode() ?? 0)
                   ^ (obj.Version?.GetHashCode() ?? 0);
        }
    }
}
