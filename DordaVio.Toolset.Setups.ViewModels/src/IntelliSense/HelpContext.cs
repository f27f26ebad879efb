/*
 * Base for help contexts tied to an EquationFunction. Create resolves the method's type and name
 * to a function. Channel and Lut methods first try their specific context, and FunctionHelpContext
 * is used when that yields null or the type has no specific context.
 */
using DordaVio.Toolset.Setups.ViewModels.Nodes;

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    using System;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion;
    using DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions;
    using QWhale.Syntax;
    using ViewModels;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class HelpContext
    {
        internal static HelpContext Create(MathChannelViewModel mathChannel, HelpContext current, ISyntaxNode node, Method method)
        {
            HelpContext helpContext = null;

            EquationFunction function;
            // When no function matches, null is returned, whatever the method type.
            if (EquationDefinitions.TryFindFunction(method.Type, method.Name,
                    out function))
            {
                switch (method.Type)
                {
                    case MethodType.Channel:
                        helpContext = ChannelHelpContext.Create(mathChannel, current, node, function);
                        break;
                    case MethodType.Lut:
                        helpContext = LookupTableHelpContext.Create(mathChannel, current, node, function);
                        break;
                    case MethodType.Constant:
                    case MethodType.Function:
                    case MethodType.Operator:
                    case MethodType.Register:
                        break;
                    // An unknown MethodType throws instead of falling back to a function context.
                    default:
                        throw new UnexpectedEnumValueException("method.Type", (Int32)method.Type, typeof(MethodType));
                }

                // The Channel and Lut cases yield null when no name node is found, so they also
                // fall back here.
                if (helpContext == null)
                    helpContext = FunctionHelpContext.Create(current, function);
            }

            return helpContext;
        }

        protected HelpContext(EquationFunction function)
        {
            Function = function;
        }

        public EquationFunction Function { get; private set; }
    }
}
