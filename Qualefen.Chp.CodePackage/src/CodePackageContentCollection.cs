/*
 * Keys package content by runtime type name, so adding a second item of one concrete type throws
 * ArgumentException, and a null item throws ArgumentNullException.
 */
using System;
using System.Collections.ObjectModel;

namespace Qualefen.Chp.CodePackage
{
  public class CodePackageContentCollection : KeyedCollection<string, ICodePackageContent>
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
