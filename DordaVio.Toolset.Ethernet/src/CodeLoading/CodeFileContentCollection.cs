/*
 * Keys each code file content item by the simple name of its runtime type, so only one item per
 * type name fits; adding a second throws ArgumentException.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.Collections.ObjectModel;

    public class CodeFileContentCollection : KeyedCollection<String, ICodeFileContent>
    {
        protected override string GetKeyForItem(ICodeFileContent item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            return item.GetType().Name;
        }
    }
}
