/*
 * A StoreDataSetMessage variant that only changes the command token and the description. The
 * internal reader constructor passes the reader straight to the base.
 */
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
  public class StoreProtectedDataSetMessage : StoreDataSetMessage
  {
    public const string CommandToken = "PROT STORE";

    public StoreProtectedDataSetMessage()
    {
    }

    internal StoreProtectedDataSetMessage(ByteReader reader)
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
        // Built with the current culture from DataSetName, e.g. "Store protected dataset
        // (Config)".
        return string.Format(CultureInfo.CurrentCulture,
                             "Store protected dataset ({0})",
                             DataSetName);
      }
    }
  }
}
