/*
 * Keys each manifest content item by the simple name of its runtime type, so the manifest holds at
 * most one item per type name; a second one throws ArgumentException.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.Collections.ObjectModel;

    public class CodePackageContentCollection : KeyedCollection<String, ICodePackageContent>
    {
        protected override string GetKeyForItem(ICodePackageContent item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            return item.GetType().Name;
        }
    }
}
