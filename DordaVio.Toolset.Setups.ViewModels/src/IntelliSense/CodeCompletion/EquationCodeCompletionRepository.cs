/*
 * Supplies code completion for an equation editor that works on a QWhale syntax tree.
 * GetMemberType classifies the node at the caret as a channel, constant, lookup-table or
 * expression Member and sets the text range to replace. FillMembers then fills the list with
 * resource names or with every function and operator. GetMethodType finds the nearest enclosing
 * channel, register, operator or function and builds a Method with the current parameter index and
 * count. FillMember looks up that Method's EquationFunction to show its parameter help.
 * FillMembers expects the Member made by GetMemberType and FillMember expects the Method made by
 * GetMethodType, because each casts its member argument to that type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DordaVio.Toolset.Setups.Constants;
using DordaVio.Toolset.Setups.LookupTables;
using QWhale.Common;
using QWhale.Syntax;
using QWhale.Syntax.CodeCompletion;
using System.Windows.Forms;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions;
using System.Linq;
using DordaVio;

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion
{
    #region EquationCodeCompletionRepository class

    /// <summary>
    /// Repository class for code completion of equations. 
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    class EquationCodeCompletionRepository : CodeCompletionRepository
    {
        /// <summary>
        /// Shared by all instances and created on the first FillMembers call; it holds one 1x1
        /// bitmap, so the ImageIndex 0 that every EquationListMember uses points at an image.
        /// </summary>
        static ImageList s_emptyBitmapImageList;
        /// <summary>
        /// Supplies the channel, constant and lookup-table names that FillMembers lists for the
        /// matching member types.
        /// </summary>
        AvailableResourceNamesProvider m_availableResources;

        public EquationCodeCompletionRepository(ISyntaxTree syntaxTree, AvailableResourceNamesProvider availableResourceNamesProvider) : base(false, syntaxTree)
        {
            m_availableResources = availableResourceNamesProvider;
        }

        /// <summary>
        /// Throws on a null node, and always sets the scope to Line. Channel and function tokens
        /// are handled by the helpers below, and every other case falls back to expression
        /// completion.
        /// </summary>
        public override object GetMemberType(string text, ISyntaxNode node, ref string name, ref Point startPoint, ref Point endPoint, out CodeCompletionScope scope)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            scope = CodeCompletionScope.Line;
            Member member = null;
            var nodeType = (NodeType)node.NodeType;
            var nodeCreated = false;
            switch (nodeType)
            {
                case NodeType.ChannelStart:
                    // Only the column is compared. If the point sits at the end of the start
                    // token, it is just inside the channel, so the channel name is completed; any
                    // other position is treated as an expression.
                    if (startPoint.X == node.Range.EndPoint.X)
                    {
                        member = CreateChannelMember(node, ref name, ref startPoint, ref endPoint);
                    }
                    else
                    {
                        nodeCreated = true;
                    }
                    break;
                case NodeType.ChannelName:
                    member = CreateChannelMember(node, ref name, ref startPoint, ref endPoint);
                    break;
                case NodeType.ChannelEnd:
                    // This mirrors the start case: a point at the start of the end token is still
                    // inside the channel.
                    if (startPoint.X == node.Range.StartPoint.X)
                    {
                        member = CreateChannelMember(node, ref name, ref startPoint, ref endPoint);
                    }
                    else
                    {
                        nodeCreated = true;
                    }
                    break;
                // CreateFunctionMember throws InvalidOperationException if no function node
                // encloses one of these tokens.
                case NodeType.FunctionStart:
                case NodeType.FunctionParameterSeparator:
                case NodeType.SpecialFunctionReference:
                    member = CreateFunctionMember(node, ref name, ref startPoint, ref endPoint);
                    break;
                case NodeType.UnknownIdentifier:
                    member = CreateUnknowIdentifier(node, ref name, ref startPoint);
                    break;
                default:
                    nodeCreated = true;
                    break;
            }
            // Reached from the default case and from channel tokens where the point lies outside
            // the brackets.
            if (nodeCreated)
            {
                member = CreateExpressionMember(node, ref name, ref startPoint);
            }
            return member;
        }

        /// <summary>
        /// Moves to the ChannelName node when there is one. It asks FillMembers to append "]" only
        /// when the parent has no ChannelEnd, and clears name to an empty string.
        /// </summary>
        static Member CreateChannelMember(ISyntaxNode node, ref string name, ref Point startPoint, ref Point endPoint)
        {
            ISyntaxNode channelNode;
            if (node.NodeType != (int)NodeType.ChannelName)
            {
                channelNode = node.Parent.FindNode((int)NodeType.ChannelName);
                if (channelNode != null)
                {
                    node = channelNode;
                }
            }
            var channelEnd = node.Parent.FindNode((int)NodeType.ChannelEnd);
            var addEndSymbol = (channelEnd == null);
            name = string.Empty;
            if (node.NodeType == (int)NodeType.ChannelName)
            {
                // An existing channel name is replaced as a whole.
                startPoint = node.Range.StartPoint;
                endPoint = node.Range.EndPoint;
            }
            else if (channelEnd != null)
            {
                // With no name typed but a closing token present, the range runs from the point to
                // that token, so text between them is replaced.
                endPoint = channelEnd.Position;
            }
            else
            {
                // No name and no closing token gives an empty range, so the choice is inserted at
                // the point.
                endPoint = startPoint;
            }
            return new Member(MemberType.Channel, addEndSymbol);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        static Member CreateFunctionMember(ISyntaxNode node, ref string name, ref Point startPoint, ref Point endPoint)
        {
            Member member = null;
            var funcNode = FindFunctionNode(node);
            if (funcNode == null)
            {
                throw new InvalidOperationException();
            }
            name = string.Empty;
            if (funcNode.NodeType == (int)NodeType.SpecialFunction)
            {
                // <Constant(a)  or <LUT('abc'{node}
                var memberType = MemberType.Unknown;
                var addEndSymbol = true;
                // Lower-casing lets any spelling match the lower-case constant and lut names.
                var funcName = funcNode.Name.ToLowerInvariant();
                var nodeType = (NodeType)node.NodeType;
                if (funcName == EquationDefinitions.ConstantFunctionName)
                {
                    memberType = MemberType.Constant;
                    // If the call is already closed, no ")" is appended.
                    var endParamSep = funcNode.FindNode((int)NodeType.FunctionEnd);
                    if (endParamSep != null)
                    {
                        addEndSymbol = false;
                    }
                }
                else if (funcName == EquationDefinitions.LutFunctionName)
                {
                    memberType = MemberType.Lut;
                    // <LUT('abc',5{node}
                    var parameterSeparator = funcNode.FindNode((int)NodeType.FunctionParameterList);
                    if (parameterSeparator == null)
                    {
                        throw new InvalidOperationException();
                    }
                    var childNodes = parameterSeparator.Childs;
                    // On a separator, the code shifts to the neighbouring parameter. For example,
                    // in LUT('abc',5 with the point at the start of the comma at index 1, it moves
                    // to index 0, the table name; past the comma, it moves to index 2.
                    if (nodeType == NodeType.FunctionParameterSeparator)
                    {
                        if (startPoint.X == node.Range.StartPoint.X)
                        {
                            if (node.Index > 0)
                            {
                                node = childNodes[node.Index - 1];
                                nodeType = (NodeType)node.NodeType;
                            }
                        }
                        else
                        {
                            if (node.Index < childNodes.Length - 1)
                            {
                                node = childNodes[node.Index + 1];
                                nodeType = (NodeType)node.NodeType;
                            }
                        }
                    }
                    // A "," is appended only when completing the first parameter and no separator
                    // follows it yet. For example, LUT('ab has one child, so the comma is added;
                    // in LUT('ab',3, childNodes[1] is a separator, so it is not.
                    if (node.Index != 0 ||
                        (childNodes.Length > 1 && childNodes[1].NodeType == (int)NodeType.FunctionParameterSeparator))
                    {
                        addEndSymbol = false;
                    }
                }
                else
                {
                    throw new InvalidOperationException();
                }
                // The replacement range is the range of the node after any shift to a neighbour.
                startPoint = node.Range.StartPoint;
                endPoint = node.Range.EndPoint;
                member = new Member(memberType, addEndSymbol);
            }
            else
            {
                member = CreateUnknowIdentifier(node, ref name, ref startPoint);
            }
            return member;
        }

        /// <summary>
        /// The node's full name becomes the filter text. For a special function reference, the
        /// point is left where the caller put it.
        /// </summary>
        static Member CreateUnknowIdentifier(ISyntaxNode node, ref string name, ref Point point)
        {
            name = node.Name;
            if (node.NodeType != (int)NodeType.SpecialFunctionReference)
            {
                point = node.Range.StartPoint;
            }
            return new Member(MemberType.Expression);
        }

        /// <summary>
        /// For identifiers and function nodes, the name is cut to the part before the point. For
        /// example, a node "sqrt" at column 4 with the point at column 6 gives "sq", and the point
        /// moves back to column 4. The point's column must lie between the node start and the name
        /// end, or Substring throws ArgumentOutOfRangeException.
        /// </summary>
        static Member CreateExpressionMember(ISyntaxNode node, ref string name, ref Point point)
        {
            var nodeType = (NodeType)node.NodeType;
            switch (nodeType)
            {
                case NodeType.UnknownIdentifier:
                case NodeType.Function:
                case NodeType.SpecialFunction:
                    name = node.Name.Substring(0, point.X - node.Position.X);
                    point = node.Position;
                    break;
                default:
                    name = string.Empty;
                    break;
            }
            return new Member(MemberType.Expression);
        }

        /// <summary>
        /// Builds the parameter-hint target. Channels report parameter 0 of 1, and registers report
        /// no current parameter and a count of 0.
        /// </summary>
        public override object GetMethodType(string text, ISyntaxNode node, ref string name, ref Point startPoint, ref Point endPoint, out int paramIndex, out int paramCount, out CodeCompletionScope scope)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            scope = CodeCompletionScope.Line;
            Method method = null;
            var nodeType = (NodeType)node.NodeType;
            switch (nodeType)
            {
                case NodeType.ChannelStart:
                case NodeType.ChannelEnd:
                case NodeType.ChannelName:
                    method = CreateChannelMethod(node, ref startPoint, ref endPoint);
                    paramIndex = 0;
                    paramCount = 1;
                    break;
                case NodeType.Register:
                    method = CreateRegisterMethod(node, ref startPoint, ref endPoint);
                    paramIndex = -1;
                    paramCount = 0;
                    break;
                default:
                    // The operator is tried first. FindOperatorNode gives up at the first
                    // function, so the nearer of an enclosing operator or function wins.
                    method = CreateOperatorMethod(node, ref startPoint, ref endPoint);
                    if (method == null)
                    {
                        method = CreateFunctionMethod(node, ref startPoint, ref endPoint);
                    }
                    paramIndex = GetParameterIndex(node);
                    // Returns 0 when neither an operator nor a function was found.
                    paramCount = GetParameterCount(method);
                    break;
            }
            return method;
        }

        /// <summary>
        /// Walks up through the parents to the nearest special, ordinary or choose function node.
        /// It returns null at the root if there is none.
        /// </summary>
        static ISyntaxNode FindFunctionNode(ISyntaxNode node)
        {
            var functionNode = node;
            while (functionNode != null)
            {
                var nodeType = (NodeType)functionNode.NodeType;
                if (nodeType == NodeType.SpecialFunction ||
                    nodeType == NodeType.Function ||
                    nodeType == NodeType.ChooseFunction)
                {
                    break;
                }
                functionNode = functionNode.Parent;
            }
            return functionNode;
        }

        /// <summary>
        /// Both points start at the parent channel's start. startPoint then moves one column right,
        /// past the opening bracket. The method is named "[", and FillMember looks it up in
        /// Functions under that name.
        /// </summary>
        static Method CreateChannelMethod(ISyntaxNode node, ref Point startPoint, ref Point endPoint)
        {
            var channelNode = node.Parent;
            startPoint = channelNode.Range.StartPoint;
            endPoint = channelNode.Range.StartPoint;
            startPoint.X += 1;
            return new Method(MethodType.Channel, "[");
        }

        /// <summary>
        /// The register name is prefixed with "@". FillMember looks this name up in
        /// RegisterOperators, and the range is empty at the node start.
        /// </summary>
        static Method CreateRegisterMethod(ISyntaxNode node, ref Point startPoint, ref Point endPoint)
        {
            var functionNode = node;
            startPoint = functionNode.Range.StartPoint;
            endPoint = functionNode.Range.StartPoint;
            return new Method(MethodType.Register, "@" + functionNode.Name);
        }

        /// <summary>
        /// Returns the ParameterIndex attribute of the nearest node that has one, starting at node
        /// itself. The root, which has no parent, is never checked, and -1 means none was found.
        /// The attribute value must be a boxed int for the cast to succeed.
        /// </summary>
        static int GetParameterIndex(ISyntaxNode node)
        {
            int paramIndex = -1;
            var childNode = node;
            while (childNode.Parent != null)
            {
                if (childNode.HasAttributes)
                {
                    var paramIndexAttr = childNode.FindAttribute("ParameterIndex");
                    if (paramIndexAttr != null)
                    {
                        paramIndex = (int)paramIndexAttr.Value;
                        break;
                    }
                }
                childNode = childNode.Parent;
            }
            return paramIndex;
        }

        /// <summary>
        /// Channel and constant take one parameter and LUT takes two. Ordinary functions use their
        /// definition, and operators, registers and a null method give 0.
        /// </summary>
        static int GetParameterCount(Method method)
        {
            int paramCount = 0;
            if (method != null)
            {
                switch (method.Type)
                {
                    case MethodType.Channel:
                    case MethodType.Constant:
                        paramCount = 1;
                        break;
                    case MethodType.Lut:
                        paramCount = 2;
                        break;
                    case MethodType.Function:
                        // The dictionary indexer throws KeyNotFoundException for an unknown name.
                        // The lookup is case-sensitive against the lower-cased name that
                        // CreateFunctionMethod stores.
                        EquationFunction function = EquationDefinitions.Functions[method.Name];
                        if (function.Parameters == null)
                        {
                            break;
                        }
                        paramCount = function.Parameters.Count;
                        break;
                    case MethodType.Operator:
                        paramCount = 0;
                        break;
                    default:
                        break;
                }
            }
            return paramCount;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        static Method CreateFunctionMethod(ISyntaxNode node, ref Point startPoint, ref Point endPoint)
        {
            Method method = null;
            var funcNode = FindFunctionNode(node);
            if (funcNode != null)
            {
                var parameterSeparator = funcNode.FindNode((int)NodeType.FunctionStart);
                if (parameterSeparator != null)
                {
                    // A closed call is highlighted from its start to its end. An open call starts
                    // at its FunctionStart token and keeps the caller's endPoint. Without a
                    // FunctionStart, both points are left unchanged.
                    if (funcNode.ChildList[funcNode.ChildCount - 1].NodeType == (int)NodeType.FunctionEnd)
                    {
                        startPoint = funcNode.Position;
                        endPoint = funcNode.Range.EndPoint;
                    }
                    else
                    {
                        startPoint = parameterSeparator.Position;
                    }
                }
                var funcName = funcNode.Name.ToLowerInvariant();
                if (funcNode.NodeType == (int)NodeType.SpecialFunction)
                {
                    if (funcName == EquationDefinitions.ConstantFunctionName)
                    {
                        method = new Method(MethodType.Constant, funcName);
                    }
                    else if (funcName == EquationDefinitions.LutFunctionName)
                    {
                        method = new Method(MethodType.Lut, funcName);
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
                else
                {
                    method = new Method(MethodType.Function, funcName);
                }
            }
            return method;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        static Method CreateOperatorMethod(ISyntaxNode node, ref Point startPoint, ref Point endPoint)
        {
            Method method = null;
            var opNode = FindOperatorNode(node);
            if (opNode != null)
            {
                startPoint = opNode.Position;
                endPoint = opNode.Range.EndPoint;
                var opName = opNode.Name.ToLowerInvariant();
                method = new Method(MethodType.Operator, opName);
            }
            return method;
        }

        /// <summary>
        /// Stops at the first operator on the way up, but returns null once a function is reached,
        /// so operators outside the current function call are ignored.
        /// </summary>
        static ISyntaxNode FindOperatorNode(ISyntaxNode node)
        {
            var operatorNode = node;
            while (operatorNode != null)
            {
                if (operatorNode.IsOperator())
                {
                    break;
                }
                if (operatorNode.IsFunction())
                {
                    operatorNode = null;
                    break;
                }
                operatorNode = operatorNode.Parent;
            }
            return operatorNode;
        }

        /// <summary>
        /// Clears the list and then adds at most one entry. Register and Operator methods are
        /// looked up in their own tables, and Channel, Constant, Lut and Function methods in
        /// Functions. An unknown name leaves the list empty.
        /// </summary>
        public override void FillMember(IListMembers members, object member, string name, CodeCompletionScope scope)
        {
            if (members == null)
            {
                throw new ArgumentNullException("members");
            }
            members.Clear();
            var method = (Method)member;
            EquationFunction function = null;
            switch (method.Type)
            {
                case MethodType.Register:
                    EquationDefinitions.RegisterOperators.TryGetValue(method.Name, out function);
                    break;
                case MethodType.Operator:
                    EquationDefinitions.Operators.TryGetValue(method.Name, out function);
                    break;
                default:
                    EquationDefinitions.Functions.TryGetValue(method.Name, out function);
                    break;
            }
            if (function != null)
            {
                AddFunctionToList(members, function);
            }
        }

        static void AddFunctionToList(IListMembers list, EquationFunction function)
        {
            // The description joins the syntax and the text. For example, syntax "f(a, b)" and
            // description "D" give "f(a, b). D".
            var listMember = new EquationListMember()
            {
                Name = function.Name,
                Description = function.Syntax + ". " + function.Description,
                OpenBracket = function.OpenBracket,
                CloseBracket = function.CloseBracket,
            };
            var parameterNames = new List<string>();
            // Each parameter's name is used both as its Name and as the Text that GetParamText
            // prints. An empty parameter collection leaves the member's Parameters unset.
            if (function.Parameters != null && function.Parameters.Any())
            {
                var paramList = new ParameterMembers();
                foreach (var p in function.Parameters)
                {
                    paramList.Add(new ParameterMember() { Name = p.Name, Text = p.Name, Description = p.Description });
                    parameterNames.Add(p.Name);
                }
                listMember.Parameters = paramList;
            }
            list.Add(listMember);
        }

        /// <summary>
        /// The image list is created once and reused. The list contents depend on the Member's
        /// type, and an Expression member lists all functions followed by all operators.
        /// </summary>
        public override void FillMembers(ISyntaxNode node, Point point, IListMembers members, object member, string name, CodeCompletionScope scope, ref int selectedIndex)
        {
            if (members == null)
            {
                throw new ArgumentNullException("members");
            }
            if (s_emptyBitmapImageList == null)
            {
                s_emptyBitmapImageList = new ImageList();
                s_emptyBitmapImageList.Images.Add(new Bitmap(1, 1));
            }
            members.Images = s_emptyBitmapImageList;
            var cMember = member as Member;
            var memberType = cMember.Type;
            switch (memberType)
            {
                case MemberType.Channel:
                    // "]" closes a channel, ")" closes a constant call, and "," moves on to the
                    // LUT index. Each is added only when CreateChannelMember or
                    // CreateFunctionMember found it missing.
                    AddResourcesToList(members, MemberType.Channel, m_availableResources.Channels, cMember.AddEndSymbol ? "]" : string.Empty);
                    break;
                case MemberType.Constant:
                    AddResourcesToList(members, MemberType.Constant, m_availableResources.Constants, cMember.AddEndSymbol ? ")" : string.Empty);
                    break;
                case MemberType.Lut:
                    AddResourcesToList(members, MemberType.Lut, m_availableResources.LookupTables, cMember.AddEndSymbol ? "," : string.Empty);
                    break;
                case MemberType.Expression:
                    AddFunctionsToList(members, EquationDefinitions.Functions.Values);
                    AddFunctionsToList(members, EquationDefinitions.Operators.Values);
                    break;
            }
        }

        /// <summary>
        /// Hides descriptions for name lists. A null resources argument adds nothing, but the flag
        /// is still set.
        /// </summary>
        static void AddResourcesToList(IListMembers list, MemberType memberType, IEnumerable<ResourceKey> resources, string endOfMember)
        {
            list.ShowDescriptions = false;
            if (resources != null)
            {
                bool addEndSymbol = !string.IsNullOrEmpty(endOfMember);
                foreach (var key in resources)
                {
                    // The end symbol goes only into the inserted Name, while DisplayText stays
                    // bare. For example, "Speed" with "]" inserts "Speed]" but shows "Speed".
                    // Empty brackets make GetParamText return an empty string for these entries.
                    var member = new EquationListMember
                    {
                        MemberType = (int)memberType,
                        Name = addEndSymbol ? key.Name + endOfMember : key.Name,
                        DisplayText = key.Name,
                        Attributes = MemberAttribute.Static,
                        OpenBracket = string.Empty,
                        CloseBracket = string.Empty,
                    };
                    list.Add(member);
                }
            }
        }

        /// <summary>
        /// Adds one entry per definition, in the dictionary's enumeration order.
        /// </summary>
        static void AddFunctionsToList(IListMembers list, IEnumerable<EquationFunction> functions)
        {
            foreach (var function in functions)
            {
                AddFunctionToList(list, function);
            }
        }
    }

    #endregion
}
