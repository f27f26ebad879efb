/*
 * Holds the LedColorChannel items of a LedConfiguration and allows adding one only while the
 * collection is not read-only.
 */
using System;

namespace DordaVio.Toolset.Setups.Leds
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    sealed class LedColorChannelCollection : SetupElementCollection<LedColorChannel, LedConfiguration>
    {
        internal LedColorChannelCollection() : base(false)
        {
        }

        public new void Add(LedColorChannel channel)
        {
            if (IsReadOnly)
                throw new NotEditableException();

            AddItem(channel);
        }
    }
}
