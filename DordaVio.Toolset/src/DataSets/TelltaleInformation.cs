namespace DordaVio.Toolset.DataSets
{
    /// <summary>
    /// One telltale of a setup: the channel the device computes it in, with that channel's
    /// quantity and unit.
    /// </summary>
    public sealed class TelltaleInformation
    {
        public TelltaleInformation(string telltaleChannelName, Quantity telltaleChannelQuantity, string userUnit)
        {
            TelltaleChannelName = telltaleChannelName;
            TelltaleChannelQuantity = telltaleChannelQuantity;
            UserUnit = userUnit ?? string.Empty;
        }

        public string TelltaleChannelName { get; private set; }

        public Quantity TelltaleChannelQuantity { get; private set; }

        public string UserUnit { get; private set; }
    }
}
