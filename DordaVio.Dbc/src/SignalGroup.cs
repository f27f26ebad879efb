using System.Collections.Generic;

namespace DordaVio.Dbc
{
    /// <summary>
    /// DBC signal group class
    /// </summary>
    public class SignalGroup
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name</param>
        public SignalGroup(string name)
        {
            Name = name;
            // Holds signal names rather than Signal objects; created empty and filled in place.
            Signals = new List<string>();
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Repetitions
        /// </summary>
        public uint Repetitions { get; set; }

        /// <summary>
        /// Signals in this group
        /// </summary>
        public List<string> Signals { get; private set; }
    }
}
