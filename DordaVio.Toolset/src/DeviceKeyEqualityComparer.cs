using System.Collections.Generic;

namespace DordaVio.Toolset
{
    /// <summary>
    /// An <see cref="IEqualityComparer{T}"/> that handles <see cref="DeviceKey"/>s
    /// </summary>
    public class DeviceKeyEqualityComparer : IEqualityComparer<DeviceKey>
    {
        /// <summary>
        /// The singleton instance of this comparer
        /// </summary>
        public static readonly DeviceKeyEqualityComparer Instance = new DeviceKeyEqualityComparer();

        /// <summary>
        /// The private constructor keeps Instance as the only comparer.
        /// </summary>
        private DeviceKeyEqualityComparer() { }

        /// <inheritdoc />
        public bool Equals(DeviceKey x, DeviceKey y) => x != null ? x.Equals(y) : y == null;

        /// <inheritdoc />
        public int GetHashCode(DeviceKey obj)
        {
            // Null cannot be hashed, so it is rejected even though Equals accepts it.
            if (obj == null)
                throw new System.ArgumentNullException(nameof(obj));

            return obj.GetHashCode();
        }
    }
}
