/*
 * Holds a code file name with a minimum and a maximum Version. All three are set once by the
 * constructor and are read-only afterwards.
 */
using System;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
  public class Prerequisite
  {
    public Prerequisite(string codeFileName, Version minVersion, Version maxVersion)
    {
      CodeFileName = codeFileName;
      MinVersion = minVersion;
      MaxVersion = maxVersion;
    }

    public string CodeFileName { get; private set; }
    public Version MinVersion { get; private set; }
    public Version MaxVersion { get; private set; }
  }
}
