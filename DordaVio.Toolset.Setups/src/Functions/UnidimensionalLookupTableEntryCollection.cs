namespace DordaVio.Toolset.Setups.Functions {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a collection of unidimensional lookup table entries.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class
        UnidimensionalLookupTableEntryCollection : SetupElementCollection<UnidimensionalLookupTableEntry, UnidimensionalLookupTableFunction> {
        internal UnidimensionalLookupTableEntryCollection() {
        }

        /// <summary>
        /// Adds a new entry to the collection.
        /// </summary>
        /// <param name="siteValue">The value of the input whose output must be the outputValue.</param>
        public void Add(Double siteValue) {
            // The new entry's OutputValue is left at its default of 0.0.
            AddItem(new UnidimensionalLookupTableEntry {Site = siteValue});
        }

        /// <summary>
        /// Seeds an identity mapping with two points, (0,0) and (1,1), so a new table starts with a
        /// usable range for interpolation.
        /// </summary>
        internal void SetNullTable() {
            var entries = new List<UnidimensionalLookupTableEntry>();
            entries.Add(new UnidimensionalLookupTableEntry {Site = 0.0, OutputValue = 0.0});
            entries.Add(new UnidimensionalLookupTableEntry {Site = 1.0, OutputValue = 1.0});

            // Both seed entries are added in a single range call rather than one at a time.
            AddItemRange(entries);
        }

        /// <summary>
        /// Inserts a new table entry into the collection.
        /// </summary>
        /// <param name="value">The output value of the new entry.</param>
        /// <param name="index">The position in the collection for the new item.</param>
        public void Insert(Double value, Int32 index) {
            // The new entry's Site is left at its default of 0.0, so it may fall out of order with
            // its neighbours until the caller sets it.
            InsertItem(index, new UnidimensionalLookupTableEntry {OutputValue = value});
        }
    }
}
