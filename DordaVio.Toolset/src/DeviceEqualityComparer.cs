using System;
using System.Collections.Generic;

namespace DordaVio.Toolset
{
    public class DeviceEqualityComparer : IEqualityComparer<IDevice>
    {
        public static readonly DeviceEqualityComparer Instance = new DeviceEqualityComparer();

        private DeviceEqualityComparer()
        {
        }

        /// <summary>
        /// For a pair of devices, discovery and informational, we aim to manage the fact that Device.IsDiscoveryDevice is 
        /// set to false for a discovery device. For a pair of informational devices, we only want to compare a certain
        /// number of fields for purposes of run time de-duplication. For a discovery device, we compare discovery keys
        /// because that is what the Discoverer uses for de-duplication. Simply comparing the result of DeviceKey.ToString()
        /// pays for the conversion of all elements to a string. We do a piece-wise, in-place comparison using an equality
        /// comparer. As a note there might be a bug in this implementation because Device.Key will only have its device set
        /// correctly by the system having done its discovery process. If the system has not walked onto our device, then this
        /// equality comparer will return us false.
        /// </summary>
        public bool Equals(IDevice x, IDevice y)
        {
            bool result = false;
            // A discovery and a non-discovery device never match, even with the same serial number
            // and name.
            if (x != null && y != null)
            {
                if (x.IsDiscoveryDevice == y.IsDiscoveryDevice)
                {
                    if (x.IsDiscoveryDevice)
                    {
                        // Keys are compared piece by piece instead of via ToString, which would
                        // convert every element to a string.
                        result = DeviceKeyEqualityComparer.Instance.Equals(x.Key, y.Key);
                    }
                    else
                    {
                        // Non-discovery devices match on serial number and device name alone;
                        // other fields are ignored.
                        result = x.SerialNumber == y.SerialNumber && x.DeviceName == y.DeviceName;
                    }
                }
            }
            else
            {
                result = x == null && y == null;
            }

            return result;
        }

        public int GetHashCode(IDevice obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            // Hashing follows the same split as Equals, so discovery devices with equal keys land
            // in the same bucket.
            if (obj.IsDiscoveryDevice)
            {
                return DeviceKeyEqualityComparer.Instance.GetHashCode(obj.Key);
            }
            // SerialNumber is XORed in directly, so it is used as an int here. A null DeviceName
            // throws.
            return obj.DeviceName.GetHashCode() ^ obj.SerialNumber;
        }
    }
}
