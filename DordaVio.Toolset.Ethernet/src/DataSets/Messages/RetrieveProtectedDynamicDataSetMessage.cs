/*
 * A RetrieveDataSetMessage variant that only changes the command token and the description. Unlike
 * the plain protected variant, its reader constructor is public.
 */
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
  public class RetrieveProtectedDynamicDataSetMessage : RetrieveDataSetMessage
  {
    public const string CommandToken = "PROT DYN RETRIEVE";

    public RetrieveProtectedDynamicDataSetMessage()
    {
    }

    public RetrieveProtectedDynamicDataSetMessage(ByteReader reader)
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
        // Built with the current culture from DataSetName, e.g. "Retrieve protected dynamic
        // dataset (Config)".
        return string.Format(CultureInfo.CurrentCulture,
                             "Retrieve protected dynamic dataset ({0})",
                             DataSetName);
      }
    }
  }
}
