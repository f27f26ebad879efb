/*
 * A help context for a lookup table name under the cursor. It carries the name and the matching
 * lookup table input of the math channel, and it is reused while both stay the same.
 */
using System;
using System.Linq;
using DordaVio.Toolset.Setups.ViewModels.Nodes;
using QWhale.Syntax;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions;

#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LookupTableHelpContext : HelpContext
    {
        internal static HelpContext Create(MathChannelViewModel mathChannel, HelpContext current, ISyntaxNode node, EquationFunction function)
        {
            HelpContext helpContext = null;

            ISyntaxNode lutNameNode = null;
            node.FindLookupTableNodes(ref lutNameNode);
            // A context is made only when the node itself is the lookup table name node and its
            // name is non-empty. Otherwise Create returns null rather than the current context.
            if (lutNameNode != null && node == lutNameNode && !String.IsNullOrEmpty(lutNameNode.Name))
            {
                var lutHelpContext = current as LookupTableHelpContext;
                // With no math channel the table is null. Otherwise the first input whose table
                // has this name is used, or null if none matches.
                var lut = mathChannel?.LookupTableInputs.FirstOrDefault(input => input.Input.LookupTable.Name == lutNameNode.Name);
                // The current context is kept only for the same name and the same table instance.
                if (lutHelpContext == null || lutHelpContext.Name != lutNameNode.Name || lutHelpContext.LookupTable != lut)
                    helpContext = new LookupTableHelpContext(lutNameNode.Name, lut, function);
                else
                    helpContext = lutHelpContext;
            }

            return helpContext;
        }

        private LookupTableHelpContext(String name, LookupTableMathInputDataViewModel lookupTable, EquationFunction function)
            : base(function)
        {
            Name = name;
            LookupTable = lookupTable;
        }

        public String Name { get; private set; }
        public LookupTableMathInputDataViewModel LookupTable { get; private set; }
    }
}
