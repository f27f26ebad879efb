/*
 * A collection of LatchedItem elements owned by a Latch. Add refuses when the collection is
 * read-only and creates each item inside an undo token; CreateItem gives the base collection new
 * empty items.
 */
using System;

namespace DordaVio.Toolset.Setups.Latches
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LatchedItemCollection : SetupElementCollection<LatchedItem, Latch>
    {
        internal LatchedItemCollection() { }
        public LatchedItem Add()
        {
            if (IsReadOnly)
                throw new NotEditableException();

            LatchedItem result;

            using (GetUndoToken(LatchesResources.AddLatchedItemUndoToken))
            {
                result = new LatchedItem();
                AddItem(result);
            }

            return result;
        }

        protected override LatchedItem CreateItem()
        {
            return new LatchedItem();
        }
    }
}
