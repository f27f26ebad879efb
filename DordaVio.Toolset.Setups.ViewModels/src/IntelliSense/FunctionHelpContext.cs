/*
 * A help context tied to one equation function. Create hands back the current context when it is
 * already a function context for a function of the same name. Otherwise it builds a new one, so
 * callers keep one object while the name stays the same.
 */
using System;
using QWhale.Syntax;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions;

#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class FunctionHelpContext : HelpContext
    {
        internal static HelpContext Create(HelpContext current, EquationFunction function)
        {
            HelpContext helpContext;

            if (!(current is FunctionHelpContext) || current.Function.Name != function.Name)
                helpContext = new FunctionHelpContext(function);
            else
                helpContext = current;

            return helpContext;
        }

        private FunctionHelpContext(EquationFunction function)
            : base(function)
        {
        }
    }
}
