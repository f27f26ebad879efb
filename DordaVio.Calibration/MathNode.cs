namespace DordaVio.Calibration
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// A node of the tree a math channel's calculation compiles to. Trees are XML serializable
    /// (every node kind is listed here), which is how callers copy them.
    /// </summary>
    [XmlInclude(typeof(ConstNode))]
    [XmlInclude(typeof(ChannelNode))]
    [XmlInclude(typeof(RegisterNode))]
    [XmlInclude(typeof(UnaryNode))]
    [XmlInclude(typeof(BinaryNode))]
    [XmlInclude(typeof(NaryNode))]
    [XmlInclude(typeof(LutNode))]
    public abstract class MathNode
    {
        /// <summary>
        /// Gets or sets the name of the resource the node reads (channel, constant, lookup table).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the operation of the node.
        /// </summary>
        public MathOperator MathOperator { get; set; }

        /// <summary>
        /// Adds this node and all nodes below it to <paramref name="nodes"/>, parents first.
        /// </summary>
        public void Flatten(ref List<MathNode> nodes)
        {
            if (nodes == null)
                nodes = new List<MathNode>();
            nodes.Add(this);
            var list = nodes;
            VisitChildren(child =>
            {
                child.Flatten(ref list);
                return child;
            });
        }

        /// <summary>
        /// Visits the tree children first; each node is replaced by what <paramref name="visit"/>
        /// returns for it. Nodes that <paramref name="visit"/> returns are not visited again.
        /// </summary>
        /// <returns>What <paramref name="visit"/> returns for this node.</returns>
        public MathNode Traverse(Func<MathNode, MathNode> visit)
        {
            VisitChildren(child => child.Traverse(visit));
            return visit(this);
        }

        /// <summary>
        /// Returns a tree giving this node's value converted by <c>value * gain + offset</c>.
        /// </summary>
        public MathNode ApplyConversion(double gain, double offset)
        {
            if (gain == 1.0 && offset == 0.0)
                return this;
            return new BinaryNode(new BinaryNode(this, new ConstNode(gain), MathOperator.Multiply), new ConstNode(offset), MathOperator.Plus);
        }

        /// <summary>
        /// Replaces each child, in operand order, by what <paramref name="visit"/> returns for it.
        /// </summary>
        internal virtual void VisitChildren(Func<MathNode, MathNode> visit)
        {
        }
    }

    /// <summary>
    /// The operands of a <see cref="NaryNode"/> or a <see cref="LutNode"/>.
    /// </summary>
    public class MathNodeList : List<MathNode>
    {
        public MathNodeList()
        {
        }

        public MathNodeList(int capacity)
            : base(capacity)
        {
        }
    }
}
