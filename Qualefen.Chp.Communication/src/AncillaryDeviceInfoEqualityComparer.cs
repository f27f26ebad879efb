namespace Qualefen.Chp.Communication
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A class to compare two <see cref="AncillaryDeviceKey"/> instances for equivalence.
    /// </summary>
    public sealed class AncillaryDeviceInfoEqualityComparer : IEqualityComparer<AncillaryDeviceKey>
    {
        #region Constructors

        /// <summary>
        /// One shared instance; the private constructor keeps callers on Instance, and the comparer
        /// holds no state of its own.
        /// </summary>
        static readonly AncillaryDeviceInfoEqualityComparer s_instance = new AncillaryDeviceInfoEqualityComparer();

        private AncillaryDeviceInfoEqualityComparer()
        {
        }

        public static AncillaryDeviceInfoEqualityComparer Instance
        {
            get
            {
                return s_instance;
            }
        }

        #endregion
        #region Members

        public bool Equals(AncillaryDeviceKey x, AncillaryDeviceKey y)
        {
            // Equality goes through the key's IDeviceInfo equality; two nulls are equal, a null
            // never equals a non-null.
            return ((x != null) ? x.Equals(y) : y == null);
        }

        public int GetHashCode(AncillaryDeviceKey obj)
        {
            // Null has no hash here, so null keys cannot go into hashed collections built on this
            // comparer.
            if (obj == null)
                throw new ArgumentNullException("obj");

            return obj.GetHashCode();
        }
        #endregion
    }
}
