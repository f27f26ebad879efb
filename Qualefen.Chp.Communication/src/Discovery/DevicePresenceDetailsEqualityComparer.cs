/*
 * Decides whether two presence records describe the same device state, and tells a caller when the
 * local address is the only difference, which DevicePresenceContext uses to re-resolve routing
 * instead of reporting a change at once. Ancillaries and DeviceNameMayDiscoverAsEmpty take no part
 * in the comparison.
 */
using System;
using System.Collections.Generic;

namespace Qualefen.Chp.Communication.Discovery
{
    internal class DevicePresenceDetailsEqualityComparer : IEqualityComparer<DevicePresenceDetails>
    {
        #region Fields

        /// <summary>
        /// Single shared instance; the constructor is private.
        /// </summary>
        public static readonly DevicePresenceDetailsEqualityComparer Instance =
            new DevicePresenceDetailsEqualityComparer();

        #endregion // Fields

        #region Constructors

        private DevicePresenceDetailsEqualityComparer()
        {
        }

        #endregion Constructors

        #region IEqualityComparer<DevicePresenceDetails> Members

        public bool Equals(
            DevicePresenceDetails x,
            DevicePresenceDetails y)
        {
            bool onlyLocalAddressDiffers;
            return Equals(x, y, out onlyLocalAddressDiffers);
        }

        /// <summary>
        /// True only when both are non-null and end point, name, metafile version, metafile name
        /// and local address all match; two nulls compare unequal. The out flag is true only when
        /// everything but the local address matches.
        /// </summary>
        public static bool Equals(
            DevicePresenceDetails x,
            DevicePresenceDetails y,
            out bool onlyLocalAddressDiffers)
        {
            bool equals = false;
            onlyLocalAddressDiffers = false;

            if (x != null &&
                y != null &&
                x.ConnectivityEndPoint.Equals(y.ConnectivityEndPoint) &&
                x.DeviceName == y.DeviceName &&
                x.MetafileVersion == y.MetafileVersion &&
                x.MetafileName == y.MetafileName)
            {
                if (x.LocalIPAddress.Equals(y.LocalIPAddress))
                {
                    equals = true;
                }
                else
                {
                    onlyLocalAddressDiffers = true;
                }
            }

            return equals;
        }

        public int GetHashCode(DevicePresenceDetails obj)
        {
            if (obj == null) { throw new ArgumentNullException("obj"); }

            // Covers the same fields as Equals, local address included, so equal records hash
            // alike.
            return obj.ConnectivityEndPoint.GetHashCode()
                ^ obj.DeviceName.GetHashCode()
                ^ obj.LocalIPAddress.GetHashCode()
                ^ obj.MetafileVersion.GetHashCode()
                ^ obj.MetafileName.GetHashCode();
        }

        #endregion IEqualityComparer<DevicePresenceDetails> Members
    }
}
