#pragma warning disable SA1101 // Prefix local calls with this
using System;
using System.Collections.Generic;

namespace Qualefen.Chp.Communication.Discovery
{
    /// <summary>
    /// Provides an equality comparer for the <see cref="AncillaryDevicePresenceDetails"/> class.
    /// </summary>
    public class AncillaryDevicePresenceDetailsEqualityComparer : IEqualityComparer<AncillaryDevicePresenceDetails>
    {
        /// <summary>
        /// Gets an instance of this equality comparer.
        /// </summary>
        public static readonly AncillaryDevicePresenceDetailsEqualityComparer Instance = new AncillaryDevicePresenceDetailsEqualityComparer();

        /// <summary>
        /// Private so Instance is the only way to obtain the comparer.
        /// </summary>
        private AncillaryDevicePresenceDetailsEqualityComparer()
        {
            // Because this is a singleton.
        }

        /// <inheritdoc />
        public bool Equals(AncillaryDevicePresenceDetails x, AncillaryDevicePresenceDetails y)
        {
            // Calls the static three-argument overload, discarding the local-address flag.
            return Equals(x, y, out var _);
        }

        /// <summary>
        /// Checks whether two ancillary device presence details objects are equal.
        /// </summary>
        /// <param name="x">Left hand side details to compare.</param>
        /// <param name="y">Right hand side details to compare.</param>
        /// <param name="onlyLocalAddressDiffers">Only 
        /// <see cref="AncillaryDevicePresenceDetails.LocalIPAddress"/> differs.</param>
        /// <returns>True if both objects are considered equal, false otherwise.</returns>
        public static bool Equals(AncillaryDevicePresenceDetails x, AncillaryDevicePresenceDetails y, out bool onlyLocalAddressDiffers)
        {
            var isEqual = false;
            onlyLocalAddressDiffers = false;
            if (x != null && y != null)
            {
                // Only the endpoint, name and local address are compared; OSPort, the flags and
                // the associated device fields are ignored. Two nulls are not equal.
                if (x.ConnectivityEndPoint.Equals(y.ConnectivityEndPoint) && x.Name == y.Name)
                {
                    if (x.LocalIPAddress.Equals(y.LocalIPAddress))
                    {
                        isEqual = true;
                    }
                    else
                    {
                        // Set only when endpoint and name match, so the caller can tell a moved
                        // local interface from a different device.
                        onlyLocalAddressDiffers = true;
                    }
                }
            }
            return isEqual;
        }

        /// <inheritdoc />
        public int GetHashCode(AncillaryDevicePresenceDetails obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            // Hashes the same three fields Equals compares, so equal objects hash the same.
            return obj.ConnectivityEndPoint.GetHashCode() ^ obj.Name.GetHashCode() ^ obj.LocalIPAddress.GetHashCode();
        }
    }
}
