using System.Collections.Generic;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Compares <see cref="AuxiliaryDeviceKey"/>s by the keys' own equality (that of the device
    /// information they stand for).
    /// </summary>
    public class AuxiliaryDeviceKeyEqualityComparer : IEqualityComparer<AuxiliaryDeviceKey>
    {
        public static readonly AuxiliaryDeviceKeyEqualityComparer Instance = new AuxiliaryDeviceKeyEqualityComparer();

        private AuxiliaryDeviceKeyEqualityComparer() { }

        public bool Equals(AuxiliaryDeviceKey x, AuxiliaryDeviceKey y) => x != null ? x.Equals(y) : y == null;

        public int GetHashCode(AuxiliaryDeviceKey obj)
        {
            // Null cannot be hashed, so it is rejected even though Equals accepts it.
            if (obj == null)
                throw new System.ArgumentNullException(nameof(obj));

            return obj.GetHashCode();
        }
    }
}
