using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups.ViewModels.Streams.Units
{
    /// <summary>
    /// Keeps the default mapping of each unit text that the user has set, for the signals of later DBC imports.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class UnitManager
    {
        private readonly Dictionary<string, UnitMapping> m_defaults = new Dictionary<string, UnitMapping>();

        /// <summary>
        /// Gets whether a default mapping is set for the unit text.
        /// </summary>
        public bool ContainsKey(string unitString)
        {
            return unitString != null && m_defaults.ContainsKey(unitString);
        }

        /// <summary>
        /// Gets the default mapping of the unit text, or a new mapping of it to no quantity where none is set.
        /// </summary>
        public UnitMapping Get(string unitString)
        {
            UnitMapping mapping;
            if (unitString != null && m_defaults.TryGetValue(unitString, out mapping))
            {
                return mapping;
            }

            return new UnitMapping(unitString, Quantity.None, Unit.None, 1.0, 0.0);
        }

        /// <summary>
        /// Makes the mapping the default of its unit text.
        /// </summary>
        public void Store(UnitMapping mapping)
        {
            if (mapping == null)
            {
                throw new ArgumentNullException(nameof(mapping));
            }

            m_defaults[mapping.UnitString] = mapping;
        }

        /// <summary>
        /// Drops the default mapping of the unit text.
        /// </summary>
        public void Remove(string unitString)
        {
            if (unitString != null)
            {
                m_defaults.Remove(unitString);
            }
        }
    }
}
