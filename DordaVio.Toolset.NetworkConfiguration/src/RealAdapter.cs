namespace DordaVio.Toolset.NetworkConfiguration
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Net;
    using System.Net.Sockets;
    using System.Xml;

    /// <summary>
    /// This public class represents a real network adapter, that is, a recognised
    /// network device (not a vpn net switch).
    /// </summary>
    public class RealAdapter : AdapterBase
    {
        /// <summary>
        /// A list containing the backed up IP address pairs of this adapter.
        /// </summary>
        private Collection<IPAddressPair> m_backupIPAddressPairs = new Collection<IPAddressPair>();

        /// <summary>
        /// Whether the dhcp is enabled on this adapter.
        /// </summary>
        private bool m_backupDhcpEnabled;

        /// <summary>
        /// Gets a value indicating whether the configuration has changed.
        /// </summary>
        public bool IsConfigurationChanged { get; private set; }

        /// <summary>
        /// Gets a value indicating whether a backup exists for this adapter.
        /// </summary>
        public bool BackupExists { get; private set; }

        /// <summary>
        /// This method lets the ShadowAdapter set the backup value.
        /// </summary>
        /// <param name="backupExists">It true then there exists a backup for this adapter.</param>
        internal void InternalSetBackupExists(bool backupExists)
        {
            this.BackupExists = backupExists;
        }

        /// <summary>
        /// This method is called by the ShadowAdapter class so that it can set the value from one adapter to the other.
        /// </summary>
        internal void OverwriteBackup()
        {
            // An existing backup is never overwritten, so repeated calls keep the first snapshot.
            if (!this.BackupExists)
            {
                this.BackupExists = true;
                this.m_backupDhcpEnabled = this.DhcpEnabled;
                this.m_backupIPAddressPairs.Clear();
                foreach (IPAddressPair adapterPair in this.IPAddressPairs)
                {
                    // The pair objects are shared with the live list, not cloned.
                    this.m_backupIPAddressPairs.Add(adapterPair);
                }
            }
        }

        /// <summary>
        /// This method lets the ShadowAdapter object overwrite this adapter, only if a backup of the host adapter has been made.
        /// </summary>
        internal void RevertToBackup()
        {
            if (this.BackupExists)
            {
                this.DhcpEnabled = this.m_backupDhcpEnabled;
                this.IPAddressPairs.Clear();
                foreach (IPAddressPair pair in this.m_backupIPAddressPairs)
                {
                    this.IPAddressPairs.Add(pair);
                }

                // A revert counts as a change so that WriteXmlFragment emits the restored
                // settings.
                this.IsConfigurationChanged = true;
            }
        }

        /// <summary>
        /// This method reads the backup Xml fragment that was given to it.
        /// </summary>
        /// <param name="reader">The reader containing the Xml fragment to parse for the Backup.</param>
        internal void ReadBackupXmlFragment(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Adapter")
                {
                    this.m_backupDhcpEnabled = Convert.ToBoolean(reader.GetAttribute("DhcpEnabled"), CultureInfo.InvariantCulture);
                    this.BackupExists = true;
                    this.m_backupIPAddressPairs.Clear();
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Adapter")
                {
                    break;
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "IPAddressPair")
                {
                    // IPAddress.Parse throws on a missing or malformed attribute.
                    IPAddressPair addressPair = new IPAddressPair(IPAddress.Parse(reader.GetAttribute("IPAddress")), IPAddress.Parse(reader.GetAttribute("SubnetMask")));
                    this.m_backupIPAddressPairs.Add(addressPair);
                }
            }
        }

        /// <summary>
        /// This method is called to write an Xml Fragment contigaining this adapter data.
        /// </summary>
        /// <param name="writer">The XmlWriter that the xml fragment will be written to.</param>
        /// <param name="useBackup">It true then the backup data is written out.</param>
        internal void WriteXmlFragment(XmlWriter writer, bool useBackup)
        {
            if (this.ID != null)
            {
                bool dhcpEnabled;
                Collection<IPAddressPair> ipAddressPairList;
                bool adapterShouldSave = false;
                // With useBackup set, an adapter is written only if a backup exists; without it,
                // only if its configuration changed.
                if (useBackup == true && this.BackupExists == true)
                {
                    adapterShouldSave = true;
                }

                if (useBackup == false && this.IsConfigurationChanged == true)
                {
                    adapterShouldSave = true;
                }

                if (adapterShouldSave == true)
                {
                    if (useBackup)
                    {
                        dhcpEnabled = this.m_backupDhcpEnabled;
                        ipAddressPairList = this.m_backupIPAddressPairs;
                    }
                    else
                    {
                        dhcpEnabled = this.DhcpEnabled;
                        ipAddressPairList = this.IPAddressPairs;
                    }

                    writer.WriteStartElement("Adapter");

                    string networkIDString;

                    // According to this page: http://msdn.microsoft.com/en-us/library/ms724801%28v=vs.85%29.aspx
                    // Windows Vista, Windows 2008 and later versions have commands that use the InterfaceIndex to select an interface, whereas previous versions 
                    // use the InterfaceName to select the interface.  Since the InterfaceIndex is the only value guaranteed to be unique, Windows Vista/Windows 2008
                    // platforms needs the ID for this adapter, whereas previous platforms use the connection name.
                    if (Platform.IsVistaOrLater == true)
                    {
                        // This value becomes the "name=" field of the netsh command in App.
                        networkIDString = this.SystemInterfaceIndex.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        networkIDString = this.ConnectionName;
                    }

                    writer.WriteAttributeString("AdapterIdentifier", networkIDString);
                    writer.WriteAttributeString("DhcpEnabled", Convert.ToString(dhcpEnabled, CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("ID", Convert.ToString(this.ID, CultureInfo.InvariantCulture));

                    foreach (IPAddressPair ipPair in ipAddressPairList)
                    {
                        writer.WriteStartElement("IPAddressPair");
                        writer.WriteAttributeString("IPAddress", ipPair.IPAddress.ToString());
                        writer.WriteAttributeString("SubnetMask", ipPair.SubnetMask.ToString());
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// This method marks this adapter to be set to DHCP.
        /// </summary>
        internal void SetToDhcp()
        {
            this.DhcpEnabled = true;
            this.IPAddressPairs.Clear();
            this.IsConfigurationChanged = true;
        }

        /// <summary>
        /// This method sets an adapters IP address, using the adapters ID to create a default network address.
        /// </summary>
        internal void SetToPiDefaults()
        {
            this.DhcpEnabled = false;
            this.IPAddressPairs.Clear();
            System.Net.IPAddress piAddress = this.GeneratePiAddress();
            IPAddressPair addressPair = new IPAddressPair(piAddress, DefaultIPAddresses.PiSubnetMask);
            this.IPAddressPairs.Add(addressPair);

            this.IsConfigurationChanged = true;
        }

        /// <summary>
        /// This method calculates the IP Address to use with the adapters ID.
        /// </summary>
        /// <returns>An IP Address to use for the default network address of this adapter.</returns>
        private System.Net.IPAddress GeneratePiAddress()
        {
            byte[] ipAsBytes = DefaultIPAddresses.PiPCIPAddress.GetAddressBytes();

            // Take the hashcode of the strings, so that we can get a more "random" IP (sort of)
            ipAsBytes[3] = (byte)(Math.Abs(this.ID.GetHashCode() % 254) + 1);

            IPAddress newIPAddress = new IPAddress(ipAsBytes);

            return newIPAddress;
        }
    }
}
