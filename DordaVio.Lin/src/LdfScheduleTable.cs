/*
 * Names a schedule table and keeps its entries in insertion order.
 */
using System.Collections.Generic;

namespace DordaVio.Lin
{
    public sealed class LdfScheduleTable
    {
        // ----- protected interface -----

        internal LdfScheduleTable(string name)
        {
            Name = name;
            // The list starts empty and its reference is fixed, but callers add entries through
            // it.
            Entries = new List<LdfScheduleTableEntry>();
        }

        // ----- public interface -----

        public string Name
        {
            get;
            private set;
        }

        public List<LdfScheduleTableEntry> Entries
        {
            get;
            private set;
        }
    }
}
