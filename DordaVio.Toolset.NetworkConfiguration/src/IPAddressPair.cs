namespace DordaVio.Toolset.NetworkConfiguration
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Net.Sockets;
    using System.Net;

    /// <summary>
    /// This public class maintains a pair of IP Addresses; the IPAddress and the SubnetMask
    /// It maintains them as IP addresses, instead of unsigned integers for a reason.
    /// An IP Address is NOT just a number, it has representations as does a Subnet mask
    /// Unlike if just using integers, it makes turning data around into IP addresses
    /// accurate and easy.
    /// </summary>
    public class IPAddressPair : ICloneable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IPAddressPair"/> class.
        /// Takes both an IP Address and a subnet mask
        /// </summary>
        /// <param name="inputIPAddress">An IP Address object, must be an IPv4 <see cref="System.Net.IPAddress"/>.</param>
        /// <param name="inputSubnetMask">An IP Subnet mask, also an instance of the <see cref="System.Net.IPAddress"/> class.</param>
        /// <exception cref="ArgumentException">More than likely you are trying to use an IPv6 address.</exception>
        public IPAddressPair(IPAddress inputIPAddress, IPAddress inputSubnetMask)
        {
            this.IPAddress = inputIPAddress;
            this.SubnetMask = inputSubnetMask;

            // Its really simple to pass IPv6 addresses here.  Dont do that.
            if (this.IPAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Cannot use a non-IPv4 address", "inputIPAddress");
            }

            // A null mask is allowed here; Equals, GetHashCode, Clone and the cached
            // checks below accept it.
            if (this.SubnetMask != null && this.SubnetMask.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Cannot use a non-IPv4 address", "inputSubnetMask");
            }

            // Generate these values ONLY ONCE, so increasing efficiency.
            this.MatchesPiAddress = this.SetCachedMatchesPiAddress();
            this.ContainsPiSubnet = IntersectsPiSubnet(this.IPAddress, this.SubnetMask);
        }

        /// <summary>
        /// Carry out a deep-comparison of two IPAddressPair instances to determine whether or not they are the
        /// same in value.
        /// </summary>
        /// <param name="obj">The object to check if it is equal to this instance.</param>
        /// <returns>True if the objects are the same in all values, false otherwise.</returns>
        public override bool Equals(object obj)
        {
            IPAddressPair otherIPObj = obj as IPAddressPair;
            bool isEqual = (otherIPObj != null)
                && otherIPObj.IPAddress.Equals(this.IPAddress)
                && object.Equals(otherIPObj.SubnetMask, this.SubnetMask);

            return isEqual;
        }

        /// <summary>
        /// Gets a value indicating whether this instance of IPAdressPair is in the default network address range, eg 172.16.29.255, subnet = 255.255.0.0.
        /// </summary>
        public bool MatchesPiAddress { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the IP Address pair intersects the default (172.16.0.0 -> 172.16.255.254) /16 subnet.
        /// </summary>
        public bool ContainsPiSubnet { get; private set; }

        /// <summary>
        /// Gets the IP Address this adapter contains.
        /// </summary>
        public IPAddress IPAddress { get; private set; }

        /// <summary>
        /// Gets the subnet mask of this adapter.
        /// </summary>
        public IPAddress SubnetMask { get; private set; }

        /// <summary>
        /// Returns the XOR of the two IPAddress' GetHashCode() results.
        /// </summary>
        /// <returns>The two hash codes XOR'ed together.</returns>
        public override int GetHashCode()
        {
            // ^ is the XOR operator in C#.
            int summedHashCode = this.IPAddress.GetHashCode() ^ (this.SubnetMask == null ? 0 : this.SubnetMask.GetHashCode());
            return summedHashCode;
        }

        /// <summary>
        /// Clones the IPAddressPair by deep-copying the constituent data. C# has alias types where a "reference"
        /// is declared and even basic types are actually in the object hierarchy; deep-copying clones the data.
        /// </summary>
        /// <returns>A full deep copy of the IPAddressPair instance.</returns>
        public object Clone()
        {
            IPAddressPair clone = (IPAddressPair)this.MemberwiseClone();
            // New IPAddress objects are built from the bytes so the clone shares no instances with
            // the original.
            clone.IPAddress = new IPAddress(this.IPAddress.GetAddressBytes());
            clone.SubnetMask = this.SubnetMask == null ? null : new IPAddress(this.SubnetMask.GetAddressBytes());
            return clone;
        }

        /// <summary>
        /// If these addresses intersect the default address (PCIP) range.
        /// </summary>
        /// <param name="subnetAddress">The subnet IP address.</param>
        /// <param name="subnetMask">The subnet mask.</param>
        /// <returns>True if this IP Address intersects the default subnet, false otherwise.</returns>
        private static bool IntersectsPiSubnet(IPAddress subnetAddress, IPAddress subnetMask)
        {
            bool intersectsPi = false;

            // If the subnetAddress is not an IPv4 address, or is the "any" address, it does not intersect the default subnet.
            if (subnetMask != null && subnetAddress.AddressFamily == AddressFamily.InterNetwork && !subnetAddress.Equals(IPAddress.Any))
            {
                // The normal condition to test for an address being within the PCIP subnet are:
                // AddressContainsSubnet.AND(SubnetMask.CommonBits(NETWORK_ADDRESS, SUBNET_MASK)).EQUALS.CommonBits(AddressIPv4, SUBNET_MASK)
                byte[] pcipSubnetAddressBin;
                byte[] addressBin;
                byte[] wantedSubnetMaskBin = DefaultIPAddresses.PiSubnetMask.GetAddressBytes();
                // The test mask is assumed to be IPv4 (4 bytes); the loop below indexes exactly
                // four entries.
                byte[] testSubnetMaskBin = subnetMask.GetAddressBytes();
                addressBin = subnetAddress.GetAddressBytes();
                pcipSubnetAddressBin = DefaultIPAddresses.PiPCIPAddress.GetAddressBytes();

                intersectsPi = true;
                for (int i = 0; i < 4; i++)
                {
                    byte commonSubnetBits = (byte)(testSubnetMaskBin[i] & wantedSubnetMaskBin[i]);
                    byte commonAddrBits = (byte)(addressBin[i] & commonSubnetBits);
                    byte commonPcipBits = (byte)(pcipSubnetAddressBin[i] & commonSubnetBits);
                    if (commonPcipBits != commonAddrBits)
                    {
                        intersectsPi = false;
                        break;
                    }
                }
            }

            return intersectsPi;
        }

        /// <summary>
        /// Calculates whether an IP address and subnet pair matches the default addressing scheme.
        /// </summary>
        /// <returns>True if this address equals the default address space.</returns>
        private bool SetCachedMatchesPiAddress()
        {
            bool addressMatches;

            byte[] ipAddressBytes = this.IPAddress.GetAddressBytes();
            byte[] piBytes = DefaultIPAddresses.PiPCIPAddress.GetAddressBytes();

            addressMatches = (ipAddressBytes[0] == piBytes[0])
                && (ipAddressBytes[1] == piBytes[1])
                && DefaultIPAddresses.PiSubnetMask.Equals(this.SubnetMask);

            return addressMatches;
        }
    }
}
