/*
 * Groups a named signal encoding with its value entries and the names of the signals that use it;
 * both lists start empty and are filled through the exposed references.
 */
using System.Collections.Generic;

namespace DordaVio.Lin
{
    public sealed class LdfSignalEncoding
    {
        // ----- protected interface -----

        internal LdfSignalEncoding(string name)
        {
            Name = name;
            Values = new List<LdfSignalEncodingValue>();
            Signals = new List<string>();
        }

        // ----- public interface -----

        public string Name
        {
            get;
            private set;
        }

        public List<LdfSignalEncodingValue> Values
        {
            get;
            private set;
        }

        public List<string> Signals
        {
            get;
            private set;
        }
    }
}
