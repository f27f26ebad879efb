using System;
using System.Data;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Definition of a table
    /// </summary>
    public interface ITable
    {
        /// <summary>
        /// Table content as a DataTable for display or comparison.
        /// </summary>
        DataTable DataTable { get; }
    }
}
