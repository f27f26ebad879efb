/*
 * A RetrieveDataSetMessage variant that only changes the command token and the description. Its
 * reader constructor is public and passes the reader to the base.
 */
using System.Globalization;

namespace DordaVio.Toolset.Ethernet.DataSets.Messages
{
  public class RetrieveProtectedLearntDataSetMessage : RetrieveDataSetMessage
  {
    public const string CommandToken = "PROT NV RETRIEVE";

    public RetrieveProtectedLearntDataSetMessage()
    {
    }

    public RetrieveProtectedLearntDataSetMessage(ByteReader reader)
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
        // Built with the current culture from DataSetName, e.g. "Retrieve protected learnt dataset
        // (Config)".
        return string.Format(CultureInfo.CurrentCulture,
                             "Retrieve protected learnt dataset ({0})",
                             DataSetName);
      }
    }
  }
}
