using DordaVio.Toolset.Setups.ViewModels.IntelliSense;
using QWhale.Syntax;
using System;

using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.Setups.ViewModels.Nodes;

using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions;


#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal static class ISyntaxNodeExtensions
    {
        /// <summary>
        /// Determines whether the specified node is operator.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>
        ///   <c>true</c> if the specified node is operator; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean IsOperator(this ISyntaxNode node)
        {
            // The cast assumes the integer node type values of the parser match the NodeType enum.
            return ((NodeType)node.NodeType).IsOperator();
        }


        /// <summary>
        /// Determines whether the specified node is function.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>
        ///   <c>true</c> if the specified node is function; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFunction(this ISyntaxNode node)
        {
            return ((NodeType)node.NodeType).IsFunction();
        }


        /// <summary>
        /// Finds the child of type.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="nodeType">Type of the node.</param>
        /// <returns></returns>
        public static ISyntaxNode FindChildOfType(this ISyntaxNode parent, NodeType nodeType)
        {
            // FindNode is tried first; only on a miss is every child searched depth-first,
            // stopping at the first match, so the result is the first hit in child order.
            var node = parent.FindNode((Int32) nodeType);
            if (node == null)
            {
                foreach (var child in parent.Childs)
                {
                    node = child.FindChildOfType( nodeType);
                    if( node != null )
                    {
                        break;
                    }
                }
            }
            return node;
        }


        /// <summary>
        /// Finds the parent.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <param name="isMatch">The is match.</param>
        /// <returns></returns>
        public static ISyntaxNode FindParent(this ISyntaxNode child, Func<ISyntaxNode, Boolean> isMatch)
        {
            // Starts at the parent, so the node passed in is never tested against isMatch itself.
            for (var parent = child.Parent; parent != null; parent = parent.Parent)
            {
                if (isMatch(parent))
                    return parent;
            }
            return null;
        }

        /// <summary>
        /// The function finds the nodes defining the channel reference rooted from the current node. Each node that 
        /// is found is set. 
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="channelStartNode">The channel start node.</param>
        /// <param name="channelNameNode">The channel name node.</param>
        /// <param name="channelEndNode">The channel end node.</param>
        /// <returns>The root node, if the function finds the channel reference, null otherwise.</returns>
        public static ISyntaxNode FindChannelNodes(this ISyntaxNode node, ref ISyntaxNode channelStartNode, ref ISyntaxNode channelNameNode, ref ISyntaxNode channelEndNode)
        {
            ISyntaxNode rootNode = null;
            channelStartNode = null;
            channelNameNode = null;
            channelEndNode = null;


            // Only the three channel node types set a root; any other node returns null with all
            // three outputs cleared.
            switch ((NodeType)node.NodeType)
            {
                case NodeType.ChannelStart:
                    channelStartNode = node;
                    rootNode = node.Parent;
                    break;

                case NodeType.ChannelName:
                    channelNameNode = node;
                    rootNode = node.Parent;
                    break;

                case NodeType.ChannelEnd:
                    channelEndNode = node;
                    rootNode = node.Parent;
                    break;
            }

            // The parts not under the cursor are taken as the first child of each type under the
            // same parent, so any of them may stay null in an incomplete reference.
            if (rootNode != null)
            {
                if (channelStartNode == null)
                {
                    channelStartNode = rootNode.Childs.FirstOrDefault(child => child.NodeType == (Int32)NodeType.ChannelStart);
                }
                if (channelNameNode == null)
                {
                    channelNameNode = rootNode.Childs.FirstOrDefault(child => child.NodeType == (Int32)NodeType.ChannelName);
                }
                if (channelEndNode == null)
                {
                    channelEndNode = rootNode.Childs.FirstOrDefault(child => child.NodeType == (Int32)NodeType.ChannelEnd);
                }
            }

            return rootNode;
        }

        public static ISyntaxNode FindLookupTableNodes(this ISyntaxNode node, ref ISyntaxNode lutNameNode)
        {
            lutNameNode = null;
            if (node.NodeType == (Int32) NodeType.SpecialFunctionReference)
            {
                lutNameNode = node;
            }
            var rootNode = node;
            // Walks up until it meets a node that is a Function or is named "lut"; if neither
            // appears up to the root, the result is null.
            while (rootNode != null && (rootNode.NodeType != (Int32) NodeType.Function && rootNode.Name != "lut"))
            {
                rootNode = rootNode.Parent;
            }

            // When the cursor was not on the table reference itself, the first reference found
            // anywhere below the found root is used.
            if (rootNode != null && lutNameNode == null)
            {
                lutNameNode = rootNode.FindChildOfType(NodeType.SpecialFunctionReference);
            }
            return rootNode;
        }


    }

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal static class NodeTypeExtensions
    {
        /// <summary>
        /// Determines whether the specified node type is operator.
        /// </summary>
        /// <param name="nodeType">Type of the node.</param>
        /// <returns>
        ///   <c>true</c> if the specified node type is operator; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean IsOperator(this NodeType nodeType)
        {
            var isOperator = false;
            switch (nodeType)
            {
                case NodeType.LogicalInclusiveOrExpression:
                case NodeType.LogicalExclusiveOrExpression:
                case NodeType.LogicalAndExpression:
                case NodeType.BitInclusiveOrExpression:
                case NodeType.BitExclusiveOrExpression:
                case NodeType.BitAndExpression:
                case NodeType.CompareExpression:
                case NodeType.EqualEexpression:
                case NodeType.ShiftExpression:
                case NodeType.AdditiveExpression:
                case NodeType.MultiplicativeExpression:
                case NodeType.SignExpression:
                case NodeType.LogicalNotExpression:
                case NodeType.BitNotExpression:

                    isOperator = true;
                    break;
            }
            return isOperator;
        }


        /// <summary>
        /// Determines whether the specified node type is function.
        /// </summary>
        /// <param name="nodeType">Type of the node.</param>
        /// <returns>
        ///   <c>true</c> if the specified node type is function; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean IsFunction(this NodeType nodeType)
        {
            var isFunction = false;
            switch (nodeType)
            {
                case NodeType.Function:
                case NodeType.SpecialFunction:
                case NodeType.ChooseFunction:
                    isFunction = true;
                    break;
            }
            return isFunction;
        }

    }
}
