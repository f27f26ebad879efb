/*
 * Plain ordered list of CodeFile entries; unlike the keyed collections, it accepts duplicates.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System.Collections.ObjectModel;

    public class CodeFilesContentCollection : Collection<CodeFile>
    {
    }
}
