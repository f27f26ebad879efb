/*
 * Decides when two AncillaryDevicePresenceDetails describe the same device. It compares the
 * connectivity end point, the local IP address and the name, and hashes those same three values. A
 * single shared instance is exposed through Instance because the constructor is private. If the
 * fields compared in Equals change, GetHashCode must change the same way, or equal objects could
 * hash differently in dictionaries and sets.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Ethernet.Discovery
{
    /// <summary>
    /// Equality comparer implementation for object type <see cref="AncillaryDevicePresenceDetails"/>
    /// </summary>
    internal class AncillaryDevicePresenceDetailsEqualityComparer : IEqualityComparer<AncillaryDevicePresenceDetails>
    {
        /// <summary>
        /// Private, so the static Instance is the only way to obtain a comparer.
        /// </summary>
        private AncillaryDevicePresenceDetailsEqualityComparer()
        { 
        }

        #region IEqualityComparer<AncillaryDevicePresenceDetails> Members
        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first object of type AncillaryDevicePresenceDetails to compare.</param>
        /// <param name="y">The second object of type AncillaryDevicePresenceDetails to compare.</param>
        /// <returns>true if the specified objects are equal; otherwise, false.</returns>
        public bool Equals(AncillaryDevicePresenceDetails x, AncillaryDevicePresenceDetails y)
        {
            // Starts as false, so any null argument, including both being null, leaves the result
            // false.
            bool rc = false;
            if (x != null && y != null)
            {
                // All three fields must match. ConnectivityEndPoint and LocalIPAddress must be
                // non-null on x, because Equals is called on them directly.
                rc = x.ConnectivityEndPoint.Equals(y.ConnectivityEndPoint) && x.LocalIPAddress.Equals(y.LocalIPAddress) && x.Name == y.Name;
            }
            return rc;
        }

        /// <summary>
        /// Returns a hash code for the specified object.
        /// </summary>
        /// <param name="obj">The <see cref="AncillaryDevicePresenceDetails"/> for which a hash code is to be returned.</param>
        /// <returns>A hash code for the specified object.</returns>
        /// <exception cref="System.ArgumentNullException">The type of <paramref name="obj"/> is a reference type and <paramref name="obj"/> is null.</exception>
        public int GetHashCode(AncillaryDevicePresenceDetails obj)
        {
            // Rejects a null object explicitly, where Equals would just return false.
            if (obj == null)
            {
                throw new System.ArgumentNullException("obj");
            }
            // XOR of the same three fields used in Equals, so objects that compare equal get the
            // same hash. Each of the three must be non-null, because GetHashCode is called on it.
            return (obj.ConnectivityEndPoint.GetHashCode()
                    ^ obj.Name.GetHashCode()
                    ^ obj.LocalIPAddress.GetHashCode());
        }
        #endregion

        /// <summary>
        /// One shared comparer with no state, used wherever this equality is needed.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly AncillaryDevicePresenceDetailsEqualityComparer Instance = new AncillaryDevicePresenceDetailsEqualityComparer();
    }
}
