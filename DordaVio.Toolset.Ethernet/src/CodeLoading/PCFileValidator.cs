/*
 * Checks that a PCFile has a display name, a path and a verb. Each missing value adds its own
 * critical issue, so a file with all three empty yields three issues.
 */
using System.Globalization;
using System.IO;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
  public class PCFileValidator : CodePackageElementValidator
  {
    PCFile m_pcFile;

    public PCFileValidator(PCFile pcFile)
    {
      m_pcFile = pcFile;
    }

    protected override void OnValidate(ValidationContext context)
    {
      if (string.IsNullOrEmpty(m_pcFile.DisplayName))
      {
        // Unlike the path and verb messages, this one is not passed through FormatError.
        AddCriticalIssue(Properties.Resources.DisplayNameIsEmpty);
      }
      if (string.IsNullOrEmpty(m_pcFile.Path))
      {
        AddCriticalIssue(FormatError(Properties.Resources.PathIsEmpty));
      }
      if (string.IsNullOrEmpty(m_pcFile.Verb))
      {
        AddCriticalIssue(FormatError(Properties.Resources.VerbIsEmpty));
      }
    }

    /// <summary>
    /// Prefixes the message with the display name when there is one, e.g. PCFile "Tool": message,
    /// and otherwise with just PCFile:.
    /// </summary>
    private string FormatError(string message)
    {
      string formattedMessage;
      if (!string.IsNullOrEmpty(m_pcFile.DisplayName))
      {
        formattedMessage = string.Format(CultureInfo.CurrentCulture, "PCFile \"{0}\": {1}", m_pcFile.DisplayName, message);
      }
      else
      {
        formattedMessage = string.Format(CultureInfo.CurrentCulture, "PCFile: {0}", message);
      }
      return formattedMessage;
    }
  }
}
