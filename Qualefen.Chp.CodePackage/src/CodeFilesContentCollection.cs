/*
 * A plain ordered list of CodeFile items, unkeyed, so it can hold many files.
 */
using System.Collections.ObjectModel;

namespace Qualefen.Chp.CodePackage
{
  public class CodeFilesContentCollection : Collection<CodeFile>
  {
  }
}
