using System;
using System.Collections.ObjectModel;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// A collection of <see cref="VariantSettings"/> objects belonging to a
    /// single experiment variant.
    /// </summary>
    public class VariantSettingsCollection : KeyedCollection<string, VariantSettings>
    {
        /// <inheritdoc />
        protected override string GetKeyForItem(VariantSettings item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            // The key is the runtime type's simple name, so two settings of the same type cannot
            // share one collection, and same-named types from different namespaces collide.
            return item.GetType().Name;
        }
    }
}
