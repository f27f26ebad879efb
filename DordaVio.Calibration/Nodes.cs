namespace DordaVio.Calibration
{
    using System;

    /// <summary>
    /// A constant: a literal value, or a named constant of the setup (then <see cref="HasValue"/> is false).
    /// </summary>
    public class ConstNode : MathNode
    {
        public ConstNode()
        {
            MathOperator = MathOperator.Constant;
        }

        public ConstNode(double value)
            : this()
        {
            Value = value;
        }

        public double Value { get; set; }

        /// <summary>
        /// Gets whether the value is a literal, hardwired in the tree (the node names no constant).
        /// </summary>
        public bool HasValue
        {
            get { return string.IsNullOrEmpty(Name); }
        }
    }

    /// <summary>
    /// Reads the channel named <see cref="MathNode.Name"/>.
    /// </summary>
    public class ChannelNode : MathNode
    {
        public ChannelNode()
        {
            MathOperator = MathOperator.Channel;
        }

        public TypeCode DataType { get; set; }
    }

    /// <summary>
    /// Reads a register (its <see cref="MathNode.MathOperator"/> says which).
    /// </summary>
    public class RegisterNode : MathNode
    {
    }

    public class UnaryNode : MathNode
    {
        public MathNode Child { get; set; }

        internal override void VisitChildren(Func<MathNode, MathNode> visit)
        {
            Child = visit(Child);
        }
    }

    public class BinaryNode : MathNode
    {
        public BinaryNode()
        {
        }

        public BinaryNode(MathNode left, MathNode right, MathOperator op)
        {
            Left = left;
            Right = right;
            MathOperator = op;
        }

        public MathNode Left { get; set; }

        public MathNode Right { get; set; }

        internal override void VisitChildren(Func<MathNode, MathNode> visit)
        {
            Left = visit(Left);
            Right = visit(Right);
        }
    }

    /// <summary>
    /// An operation on any number of operands, held in <see cref="MathNodeList"/>.
    /// </summary>
    public class NaryNode : MathNode
    {
        public NaryNode()
        {
            MathNodeList = new MathNodeList();
        }

        /// <param name="op">The operation.</param>
        /// <param name="count">The number of operands it takes.</param>
        public NaryNode(MathOperator op, int count)
        {
            MathOperator = op;
            MathNodeList = new MathNodeList(count);
        }

        public MathNodeList MathNodeList { get; private set; }

        internal override void VisitChildren(Func<MathNode, MathNode> visit)
        {
            for (int i = 0; i < MathNodeList.Count; i++)
                MathNodeList[i] = visit(MathNodeList[i]);
        }
    }

    /// <summary>
    /// Looks up <see cref="Lut"/>: the operands in <see cref="NaryNode.MathNodeList"/> give the
    /// position on each index, in the order of <see cref="DordaVio.Calibration.Lut.Indices"/>.
    /// </summary>
    public class LutNode : NaryNode
    {
        public LutNode()
        {
            MathOperator = MathOperator.LookupTable;
        }

        public Lut Lut { get; set; }
    }
}
