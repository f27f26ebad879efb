/*
 * Keys code-file content by the item's runtime type name, so a Version item is stored under
 * "Version". A second item of the same type throws, and so does a null item.
 */
using System;
using System.Collections.ObjectModel;

namespace Qualefen.Chp.CodePackage {
    public class CodeFileContentCollection : KeyedCollection<string, ICodeFileContent>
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
