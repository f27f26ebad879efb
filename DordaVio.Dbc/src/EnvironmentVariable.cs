using System.Collections.Generic;

namespace DordaVio.Dbc
{
    /// <summary>
    /// DBC environment variable class
    /// </summary>
    public class EnvironmentVariable : DbcElement
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dbcFile">DbcFile this DbcElement belongs to</param>
        /// <param name="name">Unique name for the DbcElement</param>
        public EnvironmentVariable(DbcFile dbcFile, string name)
            : base(dbcFile, ElementType.EnvironmentVariable, name)
        {
            // Both collections are created empty and have private setters, so they are never null
            // and callers add to them in place.
            AccessNodes = new List<string>();
            // Keyed by the numeric value, so each value can carry at most one description.
            ValueDescriptions = new Dictionary<double, string>();
        }

        /// <summary>
        /// Type of the environment variable
        /// </summary>
        public EnvironmentVariableType EnvironmentVariableType { get; set; }

        /// <summary>
        /// Minimum value
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// Maximum value
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// Unit string
        /// </summary>
        public string UnitString { get; set; }

        /// <summary>
        /// Initial value
        /// </summary>
        public string InitialValue { get; set; }

        /// <summary>
        /// Access type
        /// </summary>
        public string AccessType { get; set; }

        /// <summary>
        /// Access nodes
        /// </summary>
        public List<string> AccessNodes { get; private set; }

        /// <summary>
        /// Value descriptions
        /// </summary>
        public Dictionary<double, string> ValueDescriptions { get; private set; }
    }
}
