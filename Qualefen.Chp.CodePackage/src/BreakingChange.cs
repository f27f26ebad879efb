/*
 * Holds one breaking-change entry: a version string, the Version parsed from it, and a message,
 * which BreakingChangeValidator checks.
 */
using System;


namespace Qualefen.Chp.CodePackage
{
  public class BreakingChange : IBreakingChange, ICodePackageContent
  {
    #region Fields

    private string m_versionString;

    #endregion Fields



    #region IBreakingChange Members

    public string VersionString
    {
      get
      {
        return m_versionString;
      }
      set
      {
        m_versionString = value;

        System.Version version;

        // Version changes only when the new string parses, so a null or malformed string leaves
        // the previously parsed Version in place.
        if (System.Version.TryParse(m_versionString, out version))
        {
          Version = version;
        }
      }
    }

    public System.Version Version { get; private set; }

    public string Message { get; set; }

    #endregion IBreakingChange Members
  }
}
