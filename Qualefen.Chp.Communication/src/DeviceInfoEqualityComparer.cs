/*
 * A single shared comparer that defers equality and hashing to DeviceInfo itself and adds only
 * null handling.
 */
namespace Qualefen.Chp.Communication
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A class to compare two <see cref="DeviceInfo"/> instances for equivalence.
    /// </summary>
    public class DeviceInfoEqualityComparer : IEqualityComparer<DeviceInfo>
    {
        #region Constructors

        private DeviceInfoEqualityComparer()
        {
        }

        public static readonly DeviceInfoEqualityComparer Instance = new DeviceInfoEqualityComparer();

        #endregion
        #region Members

        public bool Equals(DeviceInfo x, DeviceInfo y)
        {
            // A null x matches only a null y; a non-null x leaves the decision, including a
            // comparison against null, to DeviceInfo.Equals.
            return ((x != null) ? x.Equals(y) : y == null);
        }

        public int GetHashCode(DeviceInfo obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            return obj.GetHashCode();
        }
        #endregion
    }
}
