/*
 * A StoreDataSetMessage variant that only changes the command token and the description. The
 * internal reader constructor passes the reader straight to the base constructor.
 */
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
  public class StoreProtectedLearntDataSetMessage : StoreDataSetMessage
  {
    public const string CommandToken = "PROT NV STORE";

    public StoreProtectedLearntDataSetMessage()
    {
    }

    internal StoreProtectedLearntDataSetMessage(ByteReader reader)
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
        // Built with the current culture from DataSetName, e.g. "Store protected learnt dataset
        // (Config)".
        return string.Format(CultureInfo.CurrentCulture,
                             "Store protected learnt dataset ({0})",
                             DataSetName);
      }
    }
  }
}
