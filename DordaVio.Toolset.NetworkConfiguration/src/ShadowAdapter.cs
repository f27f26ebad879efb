namespace DordaVio.Toolset.NetworkConfiguration
{
    /// <summary>
    /// This class represents an adapter, however, it is private to this assembly, because it is a 'User'
    /// of a RealAdapter.  What this means is an adapter that wants to overwrite another, or give another adapter
    /// its own settings, it uses this adapter to do it.
    /// </summary>
    internal class ShadowAdapter : AdapterBase
    {
        /// <summary>
        /// Initializes a new instance of ShadowAdapter.  This takes some time because it has to "deep-copy" the IP address pair collection
        /// so that register types get copies and not references.
        /// </summary>
        /// <param name="originalAdapter">The RealAdapter instance we want to duplicate.</param>
        public ShadowAdapter(AdapterBase originalAdapter)
        {
            // OperationalStatus and the other base members are copied by value, while each address
            // pair is cloned.
            this.ConnectionName = originalAdapter.ConnectionName;
            this.DhcpEnabled = originalAdapter.DhcpEnabled;
            this.InterfaceType = originalAdapter.InterfaceType;
            foreach (IPAddressPair pair in originalAdapter.IPAddressPairs)
            {
                this.IPAddressPairs.Add((IPAddressPair)pair.Clone());
            }

            this.ID = originalAdapter.ID;
            this.OperationalStatus = originalAdapter.OperationalStatus;
            this.ProductName = originalAdapter.ProductName;
        }
    }
}
