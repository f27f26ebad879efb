/*
 * Treats two ConnectedDeviceDetails as the same device when their metafile version, OS port and
 * setup identifier match, ignoring every other property. The constructor is private, so the shared
 * Instance is the only object. GetHashCode mixes exactly the fields Equals compares, so equal
 * objects hash alike in hash-based collections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Ethernet.Connectivity
{
    public sealed class ConnectedDeviceDetailsEqualityComparer : IEqualityComparer<ConnectedDeviceDetails>
    {
        #region Construction

        private ConnectedDeviceDetailsEqualityComparer ()
        { }

        #endregion

        #region Public Members

        [SuppressMessage ("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly ConnectedDeviceDetailsEqualityComparer Instance = new ConnectedDeviceDetailsEqualityComparer ();

        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first ConnectedDeviceDetails to compare.</param>
        /// <param name="y">The second ConnectedDeviceDetails to compare.</param>
        public bool Equals (ConnectedDeviceDetails x, ConnectedDeviceDetails y)
        {
            // Two nulls are equal, while a null paired with a non-null is not, because result
            // stays false.
            bool result = false;

            if (x == null && y == null)
            {
                result = true;
            }
            else if (x != null && y != null)
            {
                result = x.MetafileVersion == y.MetafileVersion &&
                         x.OSPort == y.OSPort &&
                         x.SetupIdentifier == y.SetupIdentifier;
            }

            return result;
        }

        public int GetHashCode (ConnectedDeviceDetails obj)
        {
            // Unlike Equals, which accepts null, hashing a null object throws.
            if (null == obj)
            {
                throw new ArgumentNullException ("obj");
            }

            int v = obj.MetafileVersion;

            // The three hashes are combined with XOR. For example, MetafileVersion 3 and OSPort 5
            // give 3 ^ 5 = 6 before the Guid hash is mixed in. Swapping those two values gives the
            // same hash, but Equals still tells the objects apart.
            return v.GetHashCode () ^
                   obj.OSPort.GetHashCode () ^
                   obj.SetupIdentifier.GetHashCode ();
        }

        #endregion
    }
}
