namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Setups.Functions;
    using System;
    using System.Linq;
    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// Helper functions for setting unidimensional lookup table functions.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class UnidimensionalLookupTableFunctionExtensions
    {
        /// <summary>
        /// Converts the unidimensional lookup table to a 2D table.
        /// </summary>
        /// <param name="function">The unidimensional lookup table function.</param>
        /// <returns>The 2D table.</returns>
        public static Table Format( this UnidimensionalLookupTableFunction function )
        {
            if( function == null )
            {
                throw new ArgumentNullException( "function" );
            }

            // Both queries are lazy and read the entries again when enumerated, so changes to the
            // entries before the table is built are picked up.
            var outputValues = from entry in function.Entries select entry.OutputValue;
            // Inputs come from each entry's site and outputs from its output value; the two stay
            // paired by entry order.
            var inputValues = from entry in function.Entries select entry.Site;
            
            return new Table( inputValues, outputValues );
        }
    }
}
