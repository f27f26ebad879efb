using System;
using DordaVio.Toolset.Setups.LookupTables;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Represents an implementation of <see cref="ISetupNodeRenderer"/> that is used
    /// to render lookup tables within a single <see cref="LookupTablesNode"/> instance.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LookupTablesNodeRenderer : SetupNodeRenderer
    {
        internal LookupTablesNodeRenderer(ILookupTablesNode node, string hashCode)
            : base(node, hashCode)
        {
            // A locked node renders no tables.
            if (!IsLocked)
            {
                foreach (var lookupTable in node.LookupTables)
                {
                    Children.Add(new LookupTableRenderer(lookupTable));
                }
            }
        }
    }
}
