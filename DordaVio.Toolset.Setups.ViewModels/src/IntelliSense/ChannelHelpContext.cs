/*
 * Builds or reuses the help context for a channel reference at a syntax node. Create finds the
 * channel-name node, looks up the math channel's input with that name, and returns the existing
 * context when both name and input still match; otherwise it returns a new one. It returns null
 * when there is no non-empty channel name.
 */
using DordaVio.Toolset.Setups.ViewModels.Nodes;

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using QWhale.Syntax;
    using Definitions;
    using Metadata;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class ChannelHelpContext : HelpContext
    {
        internal static HelpContext Create(MathChannelViewModel mathChannel, HelpContext current, ISyntaxNode node,
            EquationFunction function)
        {
            var helpContext = (HelpContext) null;

            ISyntaxNode tokenNode = null;
            ISyntaxNode channelNameNode = null;
            ISyntaxNode parenNode = null;
            // FindChannelNodes fills in the three refs; only channelNameNode is used here.
            node.FindChannelNodes(ref tokenNode, ref channelNameNode, ref parenNode);
            if (channelNameNode != null)
            {
                if (!String.IsNullOrEmpty(channelNameNode.Name))
                {

                    ChannelHelpContext channelHelpContext = current as ChannelHelpContext;

                    // A null mathChannel or no matching input leaves this null, so the context can
                    // carry a name without a channel; names are compared case-sensitively.
                    var channelMathInputData =
                        mathChannel?.ChannelInputs.FirstOrDefault(
                            input => input.Input.Channel.Name == channelNameNode.Name);

                    // When name and input are unchanged, the current instance is returned, which
                    // keeps its identity instead of building an equal copy.
                    if (channelHelpContext == null ||
                        channelHelpContext.Name != channelNameNode.Name ||
                        channelHelpContext.Channel != channelMathInputData)
                    {
                        // New context when the previous one was of another kind or pointed at a
                        // different channel.
                        helpContext = new ChannelHelpContext(channelNameNode.Name, channelMathInputData, function);
                    }
                    else
                    {
                        helpContext = channelHelpContext;
                    }
                }
            }

            return helpContext;
        }

        private ChannelHelpContext(String name, ChannelMathInputDataViewModel channel, EquationFunction function)
            : base (function)
        {
            Name = name;
            Channel = channel;
        }

        public String Name { get; private set; }

        public ChannelMathInputDataViewModel Channel { get; private set; }
    }
}
