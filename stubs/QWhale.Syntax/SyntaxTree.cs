// A stand-in for the syntax tree of the QWhale syntax editor (the editor library is not served by any registry):
// nodes with a type, a name and a text range (columns X, lines Y), attributes and errors; a tree with a stack of open
// nodes that a parser adds children to.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace QWhale.Syntax
{
    /// <summary>A stretch of text from a start point up to (not including) an end point.</summary>
    public class Range
    {
        public Range(Point startPoint, Point endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point StartPoint { get; set; }

        public Point EndPoint { get; set; }

        /// <summary>Compares text positions line first, then column.</summary>
        public static int Compare(Point a, Point b)
        {
            return a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
        }

        /// <summary>Whether the position lies in the range (an empty range holds nothing).</summary>
        public bool Contains(Point position)
        {
            return Compare(StartPoint, position) <= 0 && Compare(position, EndPoint) < 0;
        }
    }

    public interface ISyntaxAttribute
    {
        Point Position { get; }

        string Name { get; }

        object Value { get; }
    }

    /// <summary>A named value attached to a node.</summary>
    public class SyntaxAttribute : ISyntaxAttribute
    {
        public SyntaxAttribute(Point position, string name, object value)
        {
            Position = position;
            Name = name;
            Value = value;
        }

        public Point Position { get; private set; }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public interface ISyntaxError
    {
        Range Range { get; }

        string Name { get; set; }

        string Description { get; set; }
    }

    internal sealed class SyntaxError : ISyntaxError
    {
        private readonly Range m_range = new Range(Point.Empty, Point.Empty);

        public Range Range
        {
            get { return m_range; }
        }

        public string Name { get; set; }

        public string Description { get; set; }
    }

    /// <summary>The children of a node, in text order.</summary>
    public sealed class SyntaxNodes : IEnumerable<ISyntaxNode>
    {
        private readonly List<ISyntaxNode> m_nodes;

        internal SyntaxNodes(List<ISyntaxNode> nodes)
        {
            m_nodes = nodes;
        }

        public int Length
        {
            get { return m_nodes.Count; }
        }

        public ISyntaxNode this[int index]
        {
            get { return m_nodes[index]; }
        }

        public int IndexOf(ISyntaxNode node)
        {
            return m_nodes.IndexOf(node);
        }

        public IEnumerator<ISyntaxNode> GetEnumerator()
        {
            return m_nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public interface ISyntaxNode
    {
        int NodeType { get; set; }

        string Name { get; set; }

        /// <summary>Where the node starts (the start of its range).</summary>
        Point Position { get; set; }

        Range Range { get; }

        /// <summary>The extent of the range: columns in Width, lines in Height.</summary>
        Size Size { get; }

        ISyntaxNode Parent { get; }

        /// <summary>The place of the node among its parent's children.</summary>
        int Index { get; }

        SyntaxNodes Childs { get; }

        IList<ISyntaxNode> ChildList { get; }

        int ChildCount { get; }

        bool HasChildren { get; }

        bool HasAttributes { get; }

        IList<ISyntaxError> Errors { get; }

        void AddChild(ISyntaxNode node);

        /// <summary>The first child (not deeper) of that type, or null.</summary>
        ISyntaxNode FindNode(int nodeType);

        void AddAttribute(ISyntaxAttribute attribute);

        /// <summary>The first attribute of that name, or null.</summary>
        ISyntaxAttribute FindAttribute(string name);

        /// <summary>Adds an error to the node and returns it to be filled in.</summary>
        ISyntaxError AddError();
    }

    public class SyntaxNode : ISyntaxNode
    {
        private readonly List<ISyntaxNode> m_childs = new List<ISyntaxNode>();
        private readonly List<ISyntaxAttribute> m_attributes = new List<ISyntaxAttribute>();
        private readonly List<ISyntaxError> m_errors = new List<ISyntaxError>();
        private readonly Range m_range;

        /// <summary>
        /// Initializes a node at the position; until its end is set, its range spans its name.
        /// </summary>
        public SyntaxNode(Point position, string name, int nodeType)
        {
            m_range = new Range(position, new Point(position.X + (name ?? string.Empty).Length, position.Y));
            Name = name;
            NodeType = nodeType;
        }

        public int NodeType { get; set; }

        public string Name { get; set; }

        public Point Position
        {
            get { return m_range.StartPoint; }
            set { m_range.StartPoint = value; }
        }

        public Range Range
        {
            get { return m_range; }
        }

        public Size Size
        {
            get { return new Size(m_range.EndPoint.X - m_range.StartPoint.X, m_range.EndPoint.Y - m_range.StartPoint.Y); }
        }

        public ISyntaxNode Parent { get; private set; }

        public int Index
        {
            get { return Parent == null ? -1 : Parent.ChildList.IndexOf(this); }
        }

        public SyntaxNodes Childs
        {
            get { return new SyntaxNodes(m_childs); }
        }

        public IList<ISyntaxNode> ChildList
        {
            get { return m_childs; }
        }

        public int ChildCount
        {
            get { return m_childs.Count; }
        }

        public bool HasChildren
        {
            get { return m_childs.Count > 0; }
        }

        public bool HasAttributes
        {
            get { return m_attributes.Count > 0; }
        }

        public IList<ISyntaxError> Errors
        {
            get { return m_errors; }
        }

        public void AddChild(ISyntaxNode node)
        {
            var syntaxNode = node as SyntaxNode;
            if (syntaxNode != null)
            {
                syntaxNode.Parent = this;
            }

            m_childs.Add(node);
        }

        public ISyntaxNode FindNode(int nodeType)
        {
            return m_childs.FirstOrDefault(child => child.NodeType == nodeType);
        }

        public void AddAttribute(ISyntaxAttribute attribute)
        {
            m_attributes.Add(attribute);
        }

        public ISyntaxAttribute FindAttribute(string name)
        {
            return m_attributes.FirstOrDefault(a => a.Name == name);
        }

        public ISyntaxError AddError()
        {
            var error = new SyntaxError();
            m_errors.Add(error);
            return error;
        }

        public override string ToString()
        {
            return NodeType + " '" + Name + "'";
        }
    }

    public interface ISyntaxTree
    {
        ISyntaxNode Root { get; }

        /// <summary>The node that new nodes are added to: the last one pushed, else the root.</summary>
        ISyntaxNode Current { get; }

        void Push(ISyntaxNode node);

        void Pop();

        /// <summary>Starts again with an empty root.</summary>
        void Clear();

        /// <summary>The deepest node whose range holds the position, or null.</summary>
        ISyntaxNode GetNodeAt(Point position);
    }

    public class SyntaxTree : ISyntaxTree
    {
        private readonly Stack<ISyntaxNode> m_stack = new Stack<ISyntaxNode>();

        public SyntaxTree()
        {
            Clear();
        }

        public ISyntaxNode Root { get; private set; }

        public ISyntaxNode Current
        {
            get { return m_stack.Count > 0 ? m_stack.Peek() : Root; }
        }

        public void Push(ISyntaxNode node)
        {
            m_stack.Push(node);
        }

        public void Pop()
        {
            m_stack.Pop();
        }

        public void Clear()
        {
            m_stack.Clear();
            Root = new SyntaxNode(Point.Empty, string.Empty, 0);
        }

        public ISyntaxNode GetNodeAt(Point position)
        {
            if (!Root.Range.Contains(position))
                return null;

            var node = Root;
            while (true)
            {
                var child = node.ChildList.LastOrDefault(c => c.Range.Contains(position));
                if (child == null)
                    return node;
                node = child;
            }
        }

        /// <summary>Every error of the tree, parents before children.</summary>
        public IEnumerable<ISyntaxError> AllErrors()
        {
            var nodes = new Stack<ISyntaxNode>();
            nodes.Push(Root);
            while (nodes.Count > 0)
            {
                var node = nodes.Pop();
                foreach (var error in node.Errors)
                    yield return error;
                for (int i = node.ChildCount - 1; i >= 0; i--)
                    nodes.Push(node.ChildList[i]);
            }
        }
    }
}
