namespace DordaVio.Calibration.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using Xunit;

    public class EquationParserTests
    {
        /// <summary>
        /// Knows the channels a, b and c, the constant k, any lookup table, and the variable x.
        /// </summary>
        private sealed class Resolver : ITokenResolver
        {
            public bool ResolveChannel(string name, out MathNode node)
            {
                node = new[] { "a", "b", "c" }.Contains(name) ? new ChannelNode { Name = name, DataType = TypeCode.Single } : null;
                return node != null;
            }

            public bool ResolveConstant(string name, out MathNode node)
            {
                node = name == "k" ? new ConstNode { Name = name, Value = 9 } : null;
                return node != null;
            }

            public bool ResolveLookupTable(string name, int dimensions, out MathNode node)
            {
                var lut = new LutNode { Name = name, Lut = new Lut { Values = new[] { 1.0, 2.0 } } };
                lut.Lut.Indices.Add(new LutIndex { Values = new[] { 0.0, 1.0 }, Sites = 2, InterpolationType = InterpolationType.SampleAndHold });
                node = lut;
                return true;
            }

            public bool ResolveVariable(string name, out MathNode node)
            {
                node = name == "x" ? new ChannelNode { Name = "input" } : null;
                return node != null;
            }
        }

        private static EquationParser Parse(string equation)
        {
            var parser = new EquationParser(new Resolver()) { Equation = equation };
            parser.Parse();
            return parser;
        }

        /// <summary>
        /// Writes a tree in prefix form: operator, then operands in brackets.
        /// </summary>
        private static string Render(MathNode node)
        {
            var constant = node as ConstNode;
            if (constant != null)
                return constant.HasValue ? constant.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "const:" + constant.Name;
            if (node is ChannelNode)
                return "[" + node.Name + "]";
            var children = node is BinaryNode ? new[] { ((BinaryNode)node).Left, ((BinaryNode)node).Right }
                : node is UnaryNode ? new[] { ((UnaryNode)node).Child }
                : node is NaryNode ? ((NaryNode)node).MathNodeList.ToArray()
                : new MathNode[0];
            string name = node is LutNode ? ":" + node.Name : string.Empty;
            return children.Length == 0 ? node.MathOperator.ToString()
                : node.MathOperator + name + "(" + string.Join(", ", children.Select(Render)) + ")";
        }

        [Fact]
        public void ParsesChannelsThroughTheResolver()
        {
            var parser = Parse("[a] + 2 * [b]");

            Assert.Equal("Plus([a], Multiply(2, [b]))", Render(parser.Result));
            Assert.Equal(new[] { "a", "b" }, parser.Channels);
            Assert.Equal(TypeCode.Single, ((ChannelNode)((BinaryNode)parser.Result).Left).DataType);
        }

        [Fact]
        public void AppliesPrecedenceParenthesesAndLeftGrouping()
        {
            Assert.Equal("Subtract(Subtract(Multiply(Plus(1, 2), 3), Divide(4, 2)), 1)", Render(Parse("(1 + 2) * 3 - 4 / 2 - 1").Result));
            Assert.Equal("Or(And(LessThan(Negate(1), Plus(2, 3)), Equal(BitwiseAnd(4, 5), 4)), Not([input]))",
                         Render(Parse("-1 < 2 + 3 && (4 & 0x5) == 4 || !x").Result));
        }

        [Theory]
        [InlineData("[a] + * 2", 6)]
        [InlineData("(1 + 2", 6)]
        [InlineData("[a] 2", 4)]
        [InlineData("[nope] + 1", 0)]
        public void ReportsTheFaultyTokenPosition(string equation, int position)
        {
            var e = Assert.Throws<ParseException>(() => Parse(equation));

            Assert.Equal(position, e.StartPos);
        }

        [Fact]
        public void ParsesConstantsLookupTablesChoiceAndRegisters()
        {
            var parser = Parse("a2(lut(My Table, [c]) + constant( k )); choose(x, @a2, 1)");

            Assert.Equal("Sequence(Source1PriorityRegisterPop3(Plus(LookupTable:My Table([c]), const:k)), If([input], Source1PriorityRegisterPush3, 1))",
                         Render(parser.Result));
            Assert.Equal(new[] { "c" }, parser.Channels);
            Assert.Equal(new[] { "k" }, parser.Constants);
            Assert.Equal("My Table/1", string.Join(",", parser.LookupTables.Select(t => t.Name + "/" + t.Dimensions)));
        }

        [Fact]
        public void RegisterStoreMustEndItsStatement()
        {
            var e = Assert.Throws<ParseException>(() => Parse("a0(1)"));

            Assert.Equal(5, e.StartPos);
        }

        [Fact]
        public void TraverseReplacesNodesBelowFirst()
        {
            var tree = Parse("[a] * [b]").Result.Traverse(node => node is ChannelNode ? node.ApplyConversion(2, 1) : node);

            Assert.Equal("Multiply(Plus(Multiply([a], 2), 1), Plus(Multiply([b], 2), 1))", Render(tree));
        }

        [Fact]
        public void TreesSurviveXmlSerialization()
        {
            var tree = Parse("choose([a], lut(t, 1, 2), -constant(k))").Result;
            var serializer = new XmlSerializer(typeof(MathNode));
            var stream = new MemoryStream();
            serializer.Serialize(stream, tree);
            stream.Position = 0;

            var copy = (MathNode)serializer.Deserialize(stream);

            Assert.Equal(Render(tree), Render(copy));
            Assert.Equal(InterpolationType.SampleAndHold, ((LutNode)((NaryNode)copy).MathNodeList[1]).Lut.Indices[0].InterpolationType);
        }

        [Fact]
        public void PcodeCarriesTheCalculation()
        {
            var tree = Parse("a0([a]); @a0 + lut(t, [b]) + constant(k)").Result;
            var record = new PcodeRecord("m", null, tree);
            var serializer = new XmlSerializer(typeof(PcodeRecord));
            var stream = new MemoryStream();
            serializer.Serialize(stream, record);
            stream.Position = 0;
            var loaded = (PcodeRecord)serializer.Deserialize(stream);
            var dependencies = new StringCollection();

            loaded.GetDependencies(ref dependencies);

            Assert.Equal(new[] { "a", "b" }, dependencies.Cast<string>());
            Assert.True(record.Optimise(new Dictionary<string, PcodeRecord>()));
        }

        [Fact]
        public void OptimisePutsOtherCalculationsInPlaceOfTheirChannels()
        {
            var other = new PcodeRecord("b", null, Parse("[c] * 2").Result);
            var record = new PcodeRecord("m", null, Parse("[a] + [b]").Result);
            var dependencies = new StringCollection();

            Assert.False(record.Optimise(new Dictionary<string, PcodeRecord> { { "b", other } }));
            record.GetDependencies(ref dependencies);

            Assert.Equal(new[] { "a", "c" }, dependencies.Cast<string>());
        }
    }
}
