namespace Qualefen.Chp.Communication
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A class to compare two <see cref="AuxiliaryDeviceInfo"/> instances for equivalence.
    /// </summary>
    public sealed class AuxiliaryDeviceInfoEqualityComparer : IEqualityComparer<AuxiliaryDeviceInfo>
    {
        #region Constructors

        private AuxiliaryDeviceInfoEqualityComparer()
        {
        }

        /// <summary>
        /// Only instance; the private constructor blocks creating others.
        /// </summary>
        public static readonly AuxiliaryDeviceInfoEqualityComparer Instance = new AuxiliaryDeviceInfoEqualityComparer();

        #endregion
        #region Members

        public bool Equals(AuxiliaryDeviceInfo x, AuxiliaryDeviceInfo y)
        {
            // Equality goes through the IDeviceInfo overload; null equals only null.
            return ((x != null) ? x.Equals(y) : y == null);
        }

        public int GetHashCode(AuxiliaryDeviceInfo obj)
        {
            // Null is rejected rather than hashed, matching the documented contract of the
            // interface.
            if (obj == null)
                throw new ArgumentNullException("obj");

            return obj.GetHashCode();
        }
        #endregion
    }
}
