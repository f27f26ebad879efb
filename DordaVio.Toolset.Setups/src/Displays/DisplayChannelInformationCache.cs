using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Displays
{
    /// <summary>
    /// Provides a <see cref="Dictionary{TKey,TValue}"/> of <see cref="DisplayChannelInformation"/> objects that provides
    /// round trip persistence.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class DisplayChannelInformationCache : InformationCacheDictionary<DisplayKey, DisplayChannelInformation>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DisplayChannelInformationCache"/> class.
        /// </summary>
        public DisplayChannelInformationCache()
        {
        }

        /// <inheritdoc/>
        protected override void OnPrepareForCompilation()
        {
            // If the cache is still editable when compilation is prepared, its entries are
            // dropped. A read-only cache keeps its contents.
            base.OnPrepareForCompilation();
            if (!IsReadOnly)
            {
                Clear();
            }
        }
    }
}
