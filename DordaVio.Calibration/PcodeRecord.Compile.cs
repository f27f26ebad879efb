namespace DordaVio.Calibration
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Compiling a <see cref="MathNode"/> tree into <see cref="Code"/>, and reading it back.
    /// </summary>
    /// <remarks>
    /// The code is postfix: the operands of a node come before it, so it runs on a stack. Each node
    /// is its kind (a byte), its <see cref="MathOperator"/> (an Int32), its name (a length-prefixed
    /// UTF-8 string, empty for none), then by kind: a constant's value (a double), a channel's
    /// <see cref="TypeCode"/> (an Int32), a lookup table's table (index count; per index the
    /// interpolation, fit, site count and sites; the values), and for n-ary nodes and lookup tables
    /// the operand count (an Int32). Numbers are little-endian.
    /// </remarks>
    public partial class PcodeRecord : IDisposable
    {
        private MathNode m_tree;

        private enum NodeKind : byte
        {
            Constant,
            Channel,
            Register,
            Unary,
            Binary,
            Nary,
            Lut,
        }

        /// <summary>
        /// Initializes a new instance for the named channel; a null <paramref name="code"/> is
        /// compiled from <paramref name="tree"/>.
        /// </summary>
        public PcodeRecord(string name, byte[] code, MathNode tree)
            : this(name, code)
        {
            m_tree = tree;
            if (code == null)
                Code = Compile(tree);
        }

        /// <summary>
        /// Puts the calculations of other channels in place of the reads of those channels, and
        /// compiles the result again.
        /// </summary>
        /// <param name="records">The calculations of other channels, by channel name.</param>
        /// <returns>Whether the calculation uses registers (it keeps values between steps).</returns>
        public bool Optimise(IDictionary<string, PcodeRecord> records)
        {
            PcodeRecord record;
            m_tree = (m_tree ?? Decompile(Code)).Traverse(node =>
                node is ChannelNode && records.TryGetValue(node.Name, out record) && record != this
                    ? Decompile(record.Code)
                    : node);
            Code = Compile(m_tree);

            var nodes = new List<MathNode>();
            m_tree.Flatten(ref nodes);
            return nodes.Any(node => node.MathOperator >= MathOperator.PushY);
        }

        /// <summary>
        /// Adds the channels the calculation reads to <paramref name="dependencies"/>, each once.
        /// </summary>
        public void GetDependencies(ref StringCollection dependencies)
        {
            if (dependencies == null)
                dependencies = new StringCollection();
            var nodes = new List<MathNode>();
            Decompile(Code).Flatten(ref nodes);
            foreach (var channel in nodes.OfType<ChannelNode>())
            {
                if (!dependencies.Contains(channel.Name))
                    dependencies.Add(channel.Name);
            }
        }

        /// <summary>
        /// Releases the tree the record was built from.
        /// </summary>
        public void Dispose()
        {
            m_tree = null;
        }

        private static byte[] Compile(MathNode tree)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                    Write(writer, tree);
                return stream.ToArray();
            }
        }

        private static void Write(BinaryWriter writer, MathNode node)
        {
            node.VisitChildren(child =>
            {
                Write(writer, child);
                return child;
            });

            var kind = node is ConstNode ? NodeKind.Constant
                : node is ChannelNode ? NodeKind.Channel
                : node is RegisterNode ? NodeKind.Register
                : node is UnaryNode ? NodeKind.Unary
                : node is BinaryNode ? NodeKind.Binary
                : node is LutNode ? NodeKind.Lut
                : NodeKind.Nary;
            writer.Write((byte)kind);
            writer.Write((int)node.MathOperator);
            writer.Write(node.Name ?? string.Empty);

            switch (kind)
            {
                case NodeKind.Constant:
                    writer.Write(((ConstNode)node).Value);
                    break;
                case NodeKind.Channel:
                    writer.Write((int)((ChannelNode)node).DataType);
                    break;
                case NodeKind.Lut:
                    var lut = ((LutNode)node).Lut;
                    writer.Write(lut.Indices.Count);
                    foreach (var index in lut.Indices)
                    {
                        writer.Write((byte)index.InterpolationType);
                        writer.Write((byte)index.FitType);
                        writer.Write(index.Sites);
                        WriteValues(writer, index.Values);
                    }
                    WriteValues(writer, lut.Values);
                    writer.Write(((NaryNode)node).MathNodeList.Count);
                    break;
                case NodeKind.Nary:
                    writer.Write(((NaryNode)node).MathNodeList.Count);
                    break;
            }
        }

        private static void WriteValues(BinaryWriter writer, double[] values)
        {
            writer.Write(values.Length);
            foreach (double value in values)
                writer.Write(value);
        }

        private static MathNode Decompile(byte[] code)
        {
            var stack = new Stack<MathNode>();
            using (var reader = new BinaryReader(new MemoryStream(code), Encoding.UTF8))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    var kind = (NodeKind)reader.ReadByte();
                    var op = (MathOperator)reader.ReadInt32();
                    string name = reader.ReadString();
                    MathNode node;
                    switch (kind)
                    {
                        case NodeKind.Constant:
                            node = new ConstNode(reader.ReadDouble());
                            break;
                        case NodeKind.Channel:
                            node = new ChannelNode { DataType = (TypeCode)reader.ReadInt32() };
                            break;
                        case NodeKind.Register:
                            node = new RegisterNode();
                            break;
                        case NodeKind.Unary:
                            node = new UnaryNode { Child = stack.Pop() };
                            break;
                        case NodeKind.Binary:
                            var right = stack.Pop();
                            node = new BinaryNode(stack.Pop(), right, op);
                            break;
                        default:
                            var nary = kind == NodeKind.Lut ? new LutNode { Lut = ReadLut(reader) } : new NaryNode();
                            int count = reader.ReadInt32();
                            nary.MathNodeList.AddRange(Enumerable.Range(0, count).Select(i => stack.Pop()).Reverse().ToList());
                            node = nary;
                            break;
                    }
                    node.MathOperator = op;
                    node.Name = name.Length == 0 ? null : name;
                    stack.Push(node);
                }
            }
            return stack.Pop();
        }

        private static Lut ReadLut(BinaryReader reader)
        {
            var lut = new Lut();
            int indices = reader.ReadInt32();
            for (int i = 0; i < indices; i++)
            {
                lut.Indices.Add(new LutIndex
                {
                    InterpolationType = (InterpolationType)reader.ReadByte(),
                    FitType = (FitType)reader.ReadByte(),
                    Sites = reader.ReadInt32(),
                    Values = ReadValues(reader),
                });
            }
            lut.Values = ReadValues(reader);
            return lut;
        }

        private static double[] ReadValues(BinaryReader reader)
        {
            var values = new double[reader.ReadInt32()];
            for (int i = 0; i < values.Length; i++)
                values[i] = reader.ReadDouble();
            return values;
        }
    }
}
