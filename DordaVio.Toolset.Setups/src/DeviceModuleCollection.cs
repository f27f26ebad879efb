/*
 * Keeps at most one module per class name, keyed by each module's runtime type.
 */
using System;
using System.Collections.ObjectModel;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents a uniqued collection of <see cref="DeviceModule"/>s.
    /// </summary>
    public class DeviceModuleCollection : KeyedCollection<string, DeviceModule>
    {
        #region KeyedCollection<string,DeviceModule> Members

        protected override string GetKeyForItem(DeviceModule item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            // The simple Name is used, so same-named classes from different namespaces collide and
            // throw ArgumentException.
            return item.GetType().Name;
        }

        #endregion
    }
}
