/*
 * A StoreDataSetMessage variant that only changes the command token and the description. The
 * internal reader constructor passes the reader straight to the base constructor.
 */
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
  public class StoreProtectedDynamicDataSetMessage : StoreDataSetMessage
  {
    public const string CommandToken = "PROT DYN STORE";

    public StoreProtectedDynamicDataSetMessage()
    {
    }

    internal StoreProtectedDynamicDataSetMessage(ByteReader reader)
      : base(reader)
    {
    }

    protected override string GetCommandToken()
    {
      return CommandToken;
    }

    internal override string Description
    {
      get
      {
        // Built with the current culture from DataSetName, e.g. "Store protected dynamic dataset
        // (Config)".
        return string.Format(CultureInfo.CurrentCulture,
                             "Store protected dynamic dataset ({0})",
                             DataSetName);
      }
    }
  }
}
