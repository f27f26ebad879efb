/*
 * Compares discovery presence records by value: the endpoint, local IP address, device name,
 * metafile version and metafile name must all match. Because the constructor is private, callers
 * use the single shared Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Ethernet.Discovery
{
    internal class DevicePresenceDetailsEqualityComparer : IEqualityComparer<DevicePresenceDetails>
    {
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly DevicePresenceDetailsEqualityComparer Instance = new DevicePresenceDetailsEqualityComparer();

        #region Constructors and destructors
        private DevicePresenceDetailsEqualityComparer()
        {
        }
        #endregion

        #region Equality comparison
        public bool Equals(DevicePresenceDetails x, DevicePresenceDetails y)
        {
            bool isEqual = false;

            // A null on either side yields false rather than an exception.
            if (x != null && y != null)
            {
                isEqual = x.ConnectivityEndPoint.Equals(y.ConnectivityEndPoint) &&
                          x.LocalIPAddress.Equals(y.LocalIPAddress) && x.DeviceName == y.DeviceName &&
                          x.MetafileVersion == y.MetafileVersion && x.MetafileName == y.MetafileName;
            }

            return isEqual;
        }

        public int GetHashCode(DevicePresenceDetails obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            // XORs the hashes of the same five fields that Equals checks, so records that compare
            // equal also hash equal; a null argument throws.
            return obj.ConnectivityEndPoint.GetHashCode() ^ obj.DeviceName.GetHashCode() ^
                   obj.LocalIPAddress.GetHashCode() ^ obj.MetafileVersion.GetHashCode() ^
                   obj.MetafileName.GetHashCode();
        }
        #endregion
    }
}
