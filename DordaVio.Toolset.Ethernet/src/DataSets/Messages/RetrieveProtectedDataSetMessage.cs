/*
 * A RetrieveDataSetMessage variant that only changes the command token and the description. The
 * reader constructor passes the reader straight to the base constructor.
 */
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
  public class RetrieveProtectedDataSetMessage : RetrieveDataSetMessage
  {
    public const string CommandToken = "PROT RETRIEVE";

    public RetrieveProtectedDataSetMessage()
    {
    }

    internal RetrieveProtectedDataSetMessage(ByteReader reader)
      : base(reader)
    {
    }

    protected override string GetCommandToken()
    {
      return CommandToken;
    }

    /// <summary>
    /// Built with the current culture from DataSetName, e.g. "Retrieve protected dataset (Config)".
    /// </summary>
    internal override string Description
    {
      get
      {
        return string.Format(CultureInfo.CurrentCulture,
                             "Retrieve protected dataset ({0})",
                             DataSetName);
      }
    }
  }
}
