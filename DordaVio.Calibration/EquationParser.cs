namespace DordaVio.Calibration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Parses the equation of a math channel into a <see cref="MathNode"/> tree.
    /// </summary>
    /// <remarks>
    /// The language (as the equation editor offers it):
    /// <list type="bullet">
    /// <item>numbers <c>12</c>, <c>1.5e-3</c>, <c>0x1F</c>; channels <c>[name]</c>; variables by bare name (or in brackets);</item>
    /// <item><c>constant(name)</c>; <c>lut(name, x)</c> or <c>lut(name, x, y)</c>; <c>choose(condition, then, else)</c>; <c>abs(x)</c>, <c>sqrt(x)</c>;</item>
    /// <item>registers <c>a0</c> to <c>a6</c>: <c>a3(x);</c> stores a value, <c>@a3</c> reads it; statements are separated by <c>;</c>;</item>
    /// <item>unary <c>- ! ~</c>, then binary operators from tightest: <c>* /</c>, <c>+ -</c>, <c>&lt;&lt; &gt;&gt;</c>,
    /// <c>&lt; &lt;= &gt; &gt;=</c>, <c>== !=</c>, <c>&amp;</c>, <c>^</c>, <c>|</c>, <c>&amp;&amp;</c>, <c>^^</c>, <c>||</c>
    /// (each level groups left to right).</item>
    /// </list>
    /// </remarks>
    public class EquationParser
    {
        private const int s_registerCount = 7;

        private static readonly string[][] s_levels =
        {
            new[] { "||" }, new[] { "^^" }, new[] { "&&" }, new[] { "|" }, new[] { "^" }, new[] { "&" },
            new[] { "==", "!=" }, new[] { "<", "<=", ">", ">=" }, new[] { "<<", ">>" }, new[] { "+", "-" }, new[] { "*", "/" },
        };

        private static readonly Dictionary<string, MathOperator> s_operators = new Dictionary<string, MathOperator>
        {
            { "||", MathOperator.Or }, { "^^", MathOperator.Xor }, { "&&", MathOperator.And },
            { "|", MathOperator.BitwiseOr }, { "^", MathOperator.BitwiseXor }, { "&", MathOperator.BitwiseAnd },
            { "==", MathOperator.Equal }, { "!=", MathOperator.NotEqual },
            { "<", MathOperator.LessThan }, { "<=", MathOperator.LessThanOrEqual },
            { ">", MathOperator.GreaterThan }, { ">=", MathOperator.GreaterThanOrEqual },
            { "<<", MathOperator.LeftShift }, { ">>", MathOperator.RightShift },
            { "+", MathOperator.Plus }, { "-", MathOperator.Subtract },
            { "*", MathOperator.Multiply }, { "/", MathOperator.Divide },
        };

        private static readonly Dictionary<string, MathOperator> s_unaryOperators = new Dictionary<string, MathOperator>
        {
            { "-", MathOperator.Negate }, { "!", MathOperator.Not }, { "~", MathOperator.BitwiseNot },
        };

        private static readonly Dictionary<string, MathOperator> s_functions = new Dictionary<string, MathOperator>
        {
            { "abs", MathOperator.Abs }, { "sqrt", MathOperator.Sqrt },
        };

        private static readonly string[] s_symbols =
        {
            "||", "^^", "&&", "==", "!=", "<=", ">=", "<<", ">>",
            "|", "^", "&", "<", ">", "+", "-", "*", "/", "!", "~", "(", ")", ",", ";",
        };

        private readonly ITokenResolver m_resolver;
        private readonly List<string> m_channels = new List<string>();
        private readonly List<string> m_constants = new List<string>();
        private readonly List<LookupTableReference> m_lookupTables = new List<LookupTableReference>();

        private string m_text;
        private int m_pos;
        private TokenKind m_kind;
        private string m_token;
        private int m_start;

        public EquationParser(ITokenResolver resolver)
        {
            m_resolver = resolver;
        }

        private enum TokenKind
        {
            End,
            Number,
            Identifier,
            Channel,
            Register,
            Symbol,
        }

        /// <summary>
        /// Gets or sets the equation text that <see cref="Parse"/> reads.
        /// </summary>
        public string Equation { get; set; }

        /// <summary>
        /// Gets the tree of the last parse; null when it failed.
        /// </summary>
        public MathNode Result { get; private set; }

        /// <summary>
        /// Gets the channels the last parse read (variables excluded), each once.
        /// </summary>
        public IEnumerable<string> Channels
        {
            get { return m_channels; }
        }

        /// <summary>
        /// Gets the named constants the last parse read, each once.
        /// </summary>
        public IEnumerable<string> Constants
        {
            get { return m_constants; }
        }

        /// <summary>
        /// Gets the lookup tables the last parse read, each name and dimension count once.
        /// </summary>
        public IEnumerable<LookupTableReference> LookupTables
        {
            get { return m_lookupTables; }
        }

        /// <summary>
        /// Parses <see cref="Equation"/> into <see cref="Result"/>.
        /// </summary>
        /// <exception cref="ParseException">The equation is not valid; the resources found before the fault stay listed.</exception>
        public void Parse()
        {
            Result = null;
            m_channels.Clear();
            m_constants.Clear();
            m_lookupTables.Clear();
            m_text = Equation ?? string.Empty;
            m_pos = 0;
            Next();

            var statements = new List<MathNode> { ParseStatement() };
            while (Accept(";"))
                statements.Add(ParseStatement());
            if (m_kind != TokenKind.End)
                throw Error("Expected an operator or the end of the equation");

            if (statements.Count == 1)
            {
                Result = statements[0];
            }
            else
            {
                var sequence = new NaryNode(MathOperator.Sequence, statements.Count);
                sequence.MathNodeList.AddRange(statements);
                Result = sequence;
            }
        }

        private MathNode ParseStatement()
        {
            int register;
            if (m_kind == TokenKind.Identifier && TryGetRegister(m_token, out register) && NextCharIs('('))
            {
                // A store: the value is popped into the register, so it must end its statement.
                Next();
                Expect("(");
                var value = ParseExpression();
                Expect(")");
                if (!IsSymbol(";"))
                    throw Error("Expected ';'");
                return new UnaryNode { Child = value, MathOperator = MathOperator.Source1PriorityRegisterPop1 + 2 * register };
            }
            return ParseExpression();
        }

        private MathNode ParseExpression()
        {
            return ParseBinary(0);
        }

        private MathNode ParseBinary(int level)
        {
            if (level == s_levels.Length)
                return ParseUnary();

            var left = ParseBinary(level + 1);
            while (m_kind == TokenKind.Symbol && s_levels[level].Contains(m_token))
            {
                var op = s_operators[m_token];
                Next();
                left = new BinaryNode(left, ParseBinary(level + 1), op);
            }
            return left;
        }

        private MathNode ParseUnary()
        {
            MathOperator op;
            if (m_kind == TokenKind.Symbol && s_unaryOperators.TryGetValue(m_token, out op))
            {
                Next();
                return new UnaryNode { Child = ParseUnary(), MathOperator = op };
            }
            return ParsePrimary();
        }

        private MathNode ParsePrimary()
        {
            MathNode node;
            switch (m_kind)
            {
                case TokenKind.Number:
                    node = new ConstNode(ParseNumber(m_token));
                    Next();
                    return node;

                case TokenKind.Channel:
                    node = ResolveChannelOrVariable(m_token, m_start);
                    Next();
                    return node;

                case TokenKind.Register:
                    int register;
                    if (!TryGetRegister(m_token, out register))
                        throw new ParseException("Expected a register name (a0 to a6)", m_start + 1);
                    Next();
                    return new RegisterNode { MathOperator = MathOperator.Source1PriorityRegisterPush1 + 2 * register };

                case TokenKind.Identifier:
                    return ParseIdentifier();

                default:
                    if (Accept("("))
                    {
                        node = ParseExpression();
                        Expect(")");
                        return node;
                    }
                    throw Error("Expected an expression");
            }
        }

        private MathNode ParseIdentifier()
        {
            string name = m_token;
            string key = name.ToLowerInvariant();
            int start = m_start;
            Next();

            MathNode node;
            MathOperator op;
            switch (key)
            {
                case "constant":
                    string constant = ReadReference();
                    if (!m_resolver.ResolveConstant(constant, out node))
                        throw new ParseException(string.Format(CultureInfo.CurrentCulture, "Unknown constant '{0}'", constant), start);
                    AddOnce(m_constants, constant);
                    Expect(")");
                    return node;

                case "lut":
                    string table = ReadReference();
                    var indices = new List<MathNode>();
                    Expect(",");
                    do
                        indices.Add(ParseExpression());
                    while (Accept(","));
                    Expect(")");
                    if (!m_resolver.ResolveLookupTable(table, indices.Count, out node))
                        throw new ParseException(string.Format(CultureInfo.CurrentCulture, "Unknown lookup table '{0}'", table), start);
                    ((LutNode)node).MathNodeList.AddRange(indices);
                    if (!m_lookupTables.Any(t => t.Name == table && t.Dimensions == indices.Count))
                        m_lookupTables.Add(new LookupTableReference(table, indices.Count));
                    return node;

                case "choose":
                    return ParseCall(MathOperator.If, 3);

                default:
                    if (s_functions.TryGetValue(key, out op))
                        return ParseCall(op, 1);
                    if (m_resolver.ResolveVariable(name, out node))
                        return node;
                    throw new ParseException(string.Format(CultureInfo.CurrentCulture, "Unknown identifier '{0}'", name), start);
            }
        }

        private MathNode ParseCall(MathOperator op, int count)
        {
            var node = new NaryNode(op, count);
            Expect("(");
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                    Expect(",");
                node.MathNodeList.Add(ParseExpression());
            }
            Expect(")");
            return node;
        }

        private MathNode ResolveChannelOrVariable(string name, int start)
        {
            MathNode node;
            if (m_resolver.ResolveVariable(name, out node))
                return node;
            if (!m_resolver.ResolveChannel(name, out node))
                throw new ParseException(string.Format(CultureInfo.CurrentCulture, "Unknown channel '{0}'", name), start);
            AddOnce(m_channels, name);
            return node;
        }

        /// <summary>
        /// Reads the name that opens <c>constant(</c> and <c>lut(</c>: the raw text up to the next
        /// ',' or ')', trimmed, so it may hold blanks.
        /// </summary>
        private string ReadReference()
        {
            if (!IsSymbol("("))
                throw Error("Expected '('");
            int end = m_pos;
            while (end < m_text.Length && m_text[end] != ',' && m_text[end] != ')')
                end++;
            string reference = m_text.Substring(m_pos, end - m_pos).Trim();
            if (reference.Length == 0)
                throw new ParseException("Expected a name", end);
            m_pos = end;
            Next();
            return reference;
        }

        private void Next()
        {
            while (m_pos < m_text.Length && char.IsWhiteSpace(m_text[m_pos]))
                m_pos++;
            m_start = m_pos;
            if (m_pos == m_text.Length)
            {
                m_kind = TokenKind.End;
                m_token = string.Empty;
                return;
            }

            char c = m_text[m_pos];
            if (char.IsDigit(c))
            {
                m_kind = TokenKind.Number;
                if (c == '0' && m_pos + 1 < m_text.Length && char.ToLowerInvariant(m_text[m_pos + 1]) == 'x')
                {
                    m_pos += 2;
                    SkipWhile(Uri.IsHexDigit);
                }
                else
                {
                    SkipWhile(char.IsDigit);
                    if (CharAt(m_pos) == '.' && char.IsDigit(CharAt(m_pos + 1)))
                    {
                        m_pos++;
                        SkipWhile(char.IsDigit);
                    }
                    if (char.ToLowerInvariant(CharAt(m_pos)) == 'e')
                    {
                        int exponent = m_pos + 1;
                        if (CharAt(exponent) == '+' || CharAt(exponent) == '-')
                            exponent++;
                        if (char.IsDigit(CharAt(exponent)))
                        {
                            m_pos = exponent;
                            SkipWhile(char.IsDigit);
                        }
                    }
                }
            }
            else if (IsIdentifierStart(c))
            {
                m_kind = TokenKind.Identifier;
                SkipWhile(IsIdentifierPart);
            }
            else if (c == '[')
            {
                int close = m_text.IndexOf(']', m_pos);
                if (close < 0)
                    throw new ParseException("Expected ']'", m_text.Length);
                m_kind = TokenKind.Channel;
                m_token = m_text.Substring(m_pos + 1, close - m_pos - 1).Trim();
                if (m_token.Length == 0)
                    throw new ParseException("Expected a channel name", m_pos + 1);
                m_pos = close + 1;
                return;
            }
            else if (c == '@')
            {
                m_kind = TokenKind.Register;
                m_pos++;
                SkipWhile(IsIdentifierPart);
                m_token = m_text.Substring(m_start + 1, m_pos - m_start - 1);
                return;
            }
            else
            {
                string symbol = s_symbols.FirstOrDefault(s => string.CompareOrdinal(m_text, m_pos, s, 0, s.Length) == 0);
                if (symbol == null)
                    throw new ParseException(string.Format(CultureInfo.CurrentCulture, "Unexpected symbol '{0}'", c), m_pos);
                m_kind = TokenKind.Symbol;
                m_pos += symbol.Length;
            }
            m_token = m_text.Substring(m_start, m_pos - m_start);
        }

        private double ParseNumber(string text)
        {
            if (text.Length > 2 && char.ToLowerInvariant(text[1]) == 'x')
                return ulong.Parse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            if (text.Length == 2 && char.ToLowerInvariant(text[1]) == 'x')
                throw Error("Expected hexadecimal digits");
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private bool IsSymbol(string symbol)
        {
            return m_kind == TokenKind.Symbol && m_token == symbol;
        }

        private bool Accept(string symbol)
        {
            if (!IsSymbol(symbol))
                return false;
            Next();
            return true;
        }

        private void Expect(string symbol)
        {
            if (!Accept(symbol))
                throw Error(string.Format(CultureInfo.CurrentCulture, "Expected '{0}'", symbol));
        }

        private ParseException Error(string message)
        {
            return new ParseException(message, m_start);
        }

        private bool NextCharIs(char c)
        {
            int pos = m_pos;
            while (pos < m_text.Length && char.IsWhiteSpace(m_text[pos]))
                pos++;
            return CharAt(pos) == c;
        }

        private char CharAt(int pos)
        {
            return pos < m_text.Length ? m_text[pos] : '\0';
        }

        private void SkipWhile(Func<char, bool> predicate)
        {
            while (m_pos < m_text.Length && predicate(m_text[m_pos]))
                m_pos++;
        }

        private static bool IsIdentifierStart(char c)
        {
            return char.IsLetter(c) || c == '_';
        }

        private static bool IsIdentifierPart(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        private static bool TryGetRegister(string name, out int register)
        {
            register = -1;
            if (name.Length == 2 && char.ToLowerInvariant(name[0]) == 'a')
                register = name[1] - '0';
            return register >= 0 && register < s_registerCount;
        }

        private static void AddOnce(List<string> names, string name)
        {
            if (!names.Contains(name))
                names.Add(name);
        }
    }

    /// <summary>
    /// A lookup table an equation reads, with the number of indices it gives it.
    /// </summary>
    public sealed class LookupTableReference
    {
        public LookupTableReference(string name, int dimensions)
        {
            Name = name;
            Dimensions = dimensions;
        }

        public string Name { get; private set; }

        public int Dimensions { get; private set; }
    }
}
