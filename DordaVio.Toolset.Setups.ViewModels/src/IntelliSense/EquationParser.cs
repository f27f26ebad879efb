/*
 * Lexes and parses a small equation language for a code editor: it colours tokens, builds a syntax
 * tree with attached errors, and steers code completion. Notification resolves the scheme's named
 * styles and lexer states, then InitLexer registers handlers per state and character. Those
 * handlers switch State to read bracketed channel names, '@' registers and the raw reference
 * inside constant(...) and lut(...). ReparseText resets and runs a recursive-descent parse that
 * pulls tokens through MoveNext, which skips whitespace, and adds nodes and errors under whichever
 * node SyntaxTree currently has pushed; m_previousTokenPosition, updated by every MoveNext, gives
 * each node its end point. The CODE_ANALYSIS symbol keeps the SuppressMessage attributes below,
 * which are conditional on it.
 */
#define CODE_ANALYSIS

using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using QWhale.Common;
using QWhale.Syntax;
using QWhale.Syntax.CodeCompletion;
using QWhale.Syntax.Lexer;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions;


namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    /// <summary>
    /// Acts as both lexer and parser on top of SyntaxParser, and registers itself as its own
    /// INotifier in the constructor so scheme notifications reach Notification.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal class EquationParser : SyntaxParser, INotifier
    {
        /// <summary>
        /// Owns the Setup through the Setup property and lists the channels checked in
        /// ParseChannelReference; the same instance is handed to the completion repository, so both
        /// work from one provider.
        /// </summary>
        AvailableResourceNamesProvider m_availableResources = new AvailableResourceNamesProvider();
        /// <summary>
        /// Null until the first CreateRepository call, then reused for every later call.
        /// </summary>
        EquationCodeCompletionRepository m_codeCompletionRepository;

        /// <summary>
        /// Style handles resolved by name in Notification; GetLexerStyle reads their Index, so
        /// Notification must have run before any token is coloured.
        /// </summary>
        ILexStyle m_punctuationStyle;
        ILexStyle m_operatorsStyle;
        ILexStyle m_mathFunctionsStyle;
        ILexStyle m_specialFunctionsStyle;
        ILexStyle m_identifierStyle;
        ILexStyle m_channelNameStyle;
        ILexStyle m_specialFunctionReferenceStyle;
        ILexStyle m_numberStyle;
        ILexStyle m_registerNameStyle;

        /// <summary>
        /// Lexer states resolved by name in Notification; their Index values are the keys InitLexer
        /// registers handlers under and the values handlers assign to State to switch reading
        /// modes.
        /// </summary>
        ILexState m_normalState;
        ILexState m_channelNameState;
        ILexState m_specialFunctionStartState;
        ILexState m_specialFunctionReferenceState;
        ILexState m_registerNameState;

        /// <summary>
        /// Typing one of these with context completion opens the full list in CodeCompletion; the
        /// same array is given to the base as CodeCompletionChars.
        /// </summary>
        static readonly char[] s_codeCompletionStartChars = new char[] {'(', '[', ','};
        static readonly char[] s_codeCompletionStopChars = new char[] { ')', ']'};
        /// <summary>
        /// Used twice: the lexer tests each growing prefix of a bracketed name against it, and
        /// ParseChannelReference tests the whole name.
        /// </summary>
        static readonly Regex s_channelNameRegex = new Regex(Channel.NameValidationPattern);

        /// <summary>
        /// Lexer position captured by MoveNext just before it reads the next token, i.e. where the
        /// token just consumed ended; nodes and the root use it as Range.EndPoint, and Reset clears
        /// it to Point.Empty.
        /// </summary>
        Point m_previousTokenPosition = Point.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="EquationParser"/> class.
        /// </summary>
        public EquationParser()
        {
            // Registration comes before the XmlScheme assignment below, so that Notification can
            // pick up the styles and states that scheme defines.
            AddNotifier(this);
            CodeCompletionChars = s_codeCompletionStartChars;
            CodeCompletionStopChars = s_codeCompletionStopChars;
            // Context is the starting state; ParseUnknown and the parser's recovery Reset calls
            // also return the lexer to it.
            DefaultState = (int)EquationSyntaxState.Context;
            // MoveNext additionally loops past any WhiteSpace token, so the parser never has to
            // handle one.
            Options = SyntaxOptions.SkipEmptyLines | SyntaxOptions.SkipWhitespace;

            // The scheme text is an embedded resource of this assembly; if the name does not
            // resolve, GetManifestResourceStream yields null and the StreamReader constructor
            // throws ArgumentNullException.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions.XmlScheme.xml"))
            using (StreamReader sreader = new StreamReader(manifestResourceStream))
            {
                XmlScheme = sreader.ReadToEnd();
            }
        }

        /// <summary>
        /// Gets the setup.
        /// </summary>
        /// <value>The setup.</value>
        public Setup Setup
        {
            // The Setup is kept only in the shared resource provider; no separate copy exists
            // here.
            get { return m_availableResources.Setup; }
            set { m_availableResources.Setup = value; }
        }

        /// <summary>
        /// Gets or sets the output channel.
        /// </summary>
        /// <value>The output channel.</value>
        public string OutputChannel { get; set; }

        /// <summary>
        /// Creates a code completion repository.
        /// </summary>
        /// <returns>A code completion repository.</returns>
        public override ICodeCompletionRepository CreateRepository()
        {
            // Built on first use with the SyntaxTree present at that moment; every later call
            // returns the cached instance.
            if (m_codeCompletionRepository == null)
            {
                m_codeCompletionRepository = new EquationCodeCompletionRepository(SyntaxTree, m_availableResources);
            }

            return m_codeCompletionRepository;
        }

        /// <summary>
        /// CodeCompletion
        /// </summary>
        /// <param name="text">Cуществующие в редакторе коды</param>
        /// <param name="textData">Данные о цветах</param>
        /// <param name="position">Позиция курсора</param>
        /// <param name="e">Аргумент кодового дополнения</param>
        public override void CodeCompletion(string text, short[] textData, Point position, CodeCompletionArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // Context-triggered completion opens the full list only after '(', '[' or ',': the
            // request is upgraded to All and passed to the base. Any other key still gets a
            // provider but nothing is shown; other completion types go to the base unchanged.
            if (e.CompletionType == CodeCompletionType.Context)
            {
                if (s_codeCompletionStartChars.Contains(e.KeyChar))
                {
                    e.CompletionType = CodeCompletionType.All;
                    base.CodeCompletion(text, textData, position, e);
                }
                else
                {
                    // CreateListMembers supplies the provider, and NeedShow false keeps its list
                    // hidden.
                    e.Provider = CreateListMembers();
                    e.NeedShow = false;
                }
            }
            else
            {
                base.CodeCompletion(text, textData, position, e);
            }
        }

        #region INotifier Members

        /// <summary>
        /// Уведомление парсера.
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="e">Аргументы</param>
        public void Notification(object sender, EventArgs e)
        {
            // Each lookup uses the name given in the scheme resource; renaming a style or state
            // there needs the same change here.
            m_punctuationStyle = Scheme.Styles.FindLexStyle("punctuation");
            m_operatorsStyle = Scheme.Styles.FindLexStyle("operators");
            m_mathFunctionsStyle = Scheme.Styles.FindLexStyle("math_functions");
            m_specialFunctionsStyle = Scheme.Styles.FindLexStyle("special_functions");
            m_identifierStyle = Scheme.Styles.FindLexStyle("identifier");
            m_channelNameStyle = Scheme.Styles.FindLexStyle("channel_name");
            m_specialFunctionReferenceStyle = Scheme.Styles.FindLexStyle("special_function_reference");
            m_numberStyle = Scheme.Styles.FindLexStyle("number");
            m_registerNameStyle = Scheme.Styles.FindLexStyle("register_name");

            m_normalState = Scheme.States.FindLexState("normal");
            m_channelNameState = Scheme.States.FindLexState("channel_name");
            m_specialFunctionStartState = Scheme.States.FindLexState("special_function_start");
            m_specialFunctionReferenceState = Scheme.States.FindLexState("special_function_reference");
            m_registerNameState = Scheme.States.FindLexState("register_name");

            // The lexer is rebuilt only after every style and state is resolved, because InitLexer
            // registers handlers under the state indexes.
            InitLexer();
        }

        #endregion

        #region Methods

        #region Lexer

        protected override void InitLexer()
        {
            base.InitLexer();

            // LexIdentifier looks up the Functions table for every identifier, so a missing table
            // stops lexer setup here with an exception.
            if (EquationDefinitions.Functions == null)
            {
                throw new InvalidOperationException("Failed to load available functions");
            }
            if (EquationDefinitions.Operators == null)
            {
                throw new InvalidOperationException("Failed to load available operators");
            }

            // Handlers are registered only when the scheme supplied a 'normal' state.
            if (m_normalState != null )
            {
                // The overload without a character is used once per state: LexWhiteSpace here, and
                // LexChannelName, LexRegisterName, LexSpecialFunctionStart and
                // LexSpecialFunctionReference for the other states.
                RegisterLexerProc(m_normalState.Index, LexWhiteSpace);

                RegisterLexerProc(m_normalState.Index, '(', LexPunctuationOpenBracket);
                RegisterLexerProc(m_normalState.Index, ')', LexPunctuationCloseBracket);
                RegisterLexerProc(m_normalState.Index, ',', LexPunctuationComma);

                // Multi-character operators are handled by the handler of their first character:
                // '!', '&', '^', '|', '>' and '<' look one character ahead, and a lone '=' becomes
                // an error.
                RegisterLexerProc(m_normalState.Index, '+', LexPlus);
                RegisterLexerProc(m_normalState.Index, '-', LexMinus);
                RegisterLexerProc(m_normalState.Index, '*', LexStar);
                RegisterLexerProc(m_normalState.Index, '/', LexSlash);
                RegisterLexerProc(m_normalState.Index, '!', LexBang);
                RegisterLexerProc(m_normalState.Index, '=', LexEqual);
                RegisterLexerProc(m_normalState.Index, '~', LexTilde);
                RegisterLexerProc(m_normalState.Index, '&', LexAnd);
                RegisterLexerProc(m_normalState.Index, '^', LexExclusiveOr);
                RegisterLexerProc(m_normalState.Index, '|', LexInclusiveOr);
                RegisterLexerProc(m_normalState.Index, '>', LexGreaterThen);
                RegisterLexerProc(m_normalState.Index, '<', LexLessThen);
                RegisterLexerProc(m_normalState.Index, ';', LexSemiColon);

                // These characters have no meaning in an equation; each becomes a one-character
                // UnknownSymbol that the parser reports.
                RegisterLexerProc(m_normalState.Index, new char[] { '#', '$', '%', '?', ':' }, LexUnknownSymbol);

                // Identifiers start with a letter or underscore; a leading digit starts a number
                // instead.
                RegisterLexerProc(m_normalState.Index, 'a', 'z', LexIdentifier);
                RegisterLexerProc(m_normalState.Index, 'A', 'Z', LexIdentifier);
                RegisterLexerProc(m_normalState.Index, '_', LexIdentifier);

                RegisterLexerProc(m_normalState.Index, '0', '9', LexNumber);

                // '[' enters the channel-name state; ']' is registered in both states, so a ']'
                // reached after LexChannelName has dropped back to normal still lexes as
                // ChannelEnd.
                RegisterLexerProc(m_normalState.Index, '[', LexChannelStart);
                RegisterLexerProc(m_channelNameState.Index, LexChannelName);
                RegisterLexerProc(m_channelNameState.Index, ']', LexChannelEnd);
                RegisterLexerProc(m_normalState.Index, ']', LexChannelEnd);

                // '@' enters the register-name state, whose handler reads the name and returns to
                // normal.
                RegisterLexerProc(m_normalState.Index, '@', LexRegisterStart);
                RegisterLexerProc(m_registerNameState.Index, LexRegisterName);

                // After 'constant' or 'lut', LexSpecialFunctionStart looks for '('; inside the
                // parentheses LexSpecialFunctionReference reads the reference as raw text up to
                // ')' or ','.
                RegisterLexerProc(m_specialFunctionStartState.Index, LexSpecialFunctionStart);
                RegisterLexerProc(m_specialFunctionReferenceState.Index, LexSpecialFunctionReference);
                // LexSpecialFunctionEnd does not consume its ')' or ',', so that character is
                // lexed again in the normal state as punctuation, which ParseConstant and ParseLut
                // then expect to see.
                RegisterLexerProc(m_specialFunctionReferenceState.Index, new char[] { ')', ',' }, LexSpecialFunctionEnd); 
            }
        }

        protected override int GetLexerStyle(int token)
        {
            // Tokens outside every branch below, such as WhiteSpace, SemiColon,
            // SpecialFunctionStart and SpecialFunctionEnd, keep the base style.
            int result = base.GetLexerStyle(token);
            EquationToken eqToken = (EquationToken)token;

            // Both range tests rely on enum order: an operator token placed outside
            // OperatorsBegin..OperatorBitExclusiveOr, or punctuation outside
            // PunctuationBegin..PunctuationCloseBracket, would lose its style. '+' is lexed as
            // OperatorsBegin itself and '(' as PunctuationBegin.
            if (EquationToken.OperatorsBegin <= eqToken && eqToken <= EquationToken.OperatorBitExclusiveOr)
            {
                result = m_operatorsStyle.Index;
            }
            else if (EquationToken.PunctuationBegin <= eqToken && eqToken <= EquationToken.PunctuationCloseBracket)
            {
                result = m_punctuationStyle.Index;
            }
            else if (eqToken == EquationToken.ChannelName || eqToken == EquationToken.ChannelStart || eqToken == EquationToken.ChannelEnd)
            {
                result = m_channelNameStyle.Index;
            }
            else if (eqToken == EquationToken.RegisterStart || eqToken == EquationToken.Register)
            {
                result = m_registerNameStyle.Index;
            }
            else if (eqToken == EquationToken.SpecialFunctionConstant || eqToken == EquationToken.SpecialFunctionLut)
            {
                result = m_specialFunctionsStyle.Index;
            }
            else if (eqToken == EquationToken.UnknownFunction || eqToken == EquationToken.UnknownSymbol)
            {
                // Unknown identifiers and stray symbols share the plain identifier style.
                result = m_identifierStyle.Index;
            }
            else if (eqToken == EquationToken.SpecialFunctionReference)
            {
                result = m_specialFunctionReferenceStyle.Index;
            }
            else if (eqToken == EquationToken.Function || eqToken == EquationToken.FunctionChoose)
            {
                result = m_mathFunctionsStyle.Index;
            }
            else if (eqToken == EquationToken.DecimalNumber || eqToken == EquationToken.HexNumber)
            {
                result = m_numberStyle.Index;
            }

            return result;
        }

        /// <summary>
        /// Consumes a run of whitespace; the resulting WhiteSpace token is dropped by MoveNext
        /// before the parser sees it.
        /// </summary>
        int LexWhiteSpace()
        {
            LexSpace();
            State = m_normalState.Index;
            return (int)EquationToken.WhiteSpace;
        }

        int LexPlus()
        {
            // '+' has no token of its own and is returned as OperatorsBegin;
            // ParseAdditiveExpression tests that value for addition.
            return (int)LexChar('+', EquationToken.OperatorsBegin);
        }

        int LexMinus()
        {
            return (int)LexChar('-', EquationToken.OperatorMinus);
        }

        int LexStar()
        {
            return (int)LexChar('*', EquationToken.OperatorStar);
        }

        int LexSlash()
        {
            return (int)LexChar('/', EquationToken.OperatorSlash);
        }

        int LexBang()
        {
            // A lone '!' is logical not; '!=' is not-equal.
            return (int)LexCharOptionalNext('!', '=', EquationToken.OperatorLogicalNot, EquationToken.OperatorNotEqual);
        }

        int LexEqual()
        {
            // A single '=' is not an operator here: it yields UnknownSymbol with an error asking
            // for '=='. For 'a = b' the error sits on the '='.
            EquationToken token = LexCharOptionalNext('=', '=', EquationToken.UnknownSymbol, EquationToken.OperatorEqual);
            if (token == EquationToken.UnknownSymbol)
            {
                AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, "=="));
            }
            return (int)token;
        }

        int LexTilde()
        {
            return (int)LexChar('~', EquationToken.OperatorTilde);
        }

        int LexAnd()
        {
            // A single '&', '^' or '|' is the bitwise operator and a doubled one the logical
            // operator; '&&&' therefore lexes as logical and followed by bitwise and.
            return (int)LexCharOptionalNext('&', '&', EquationToken.OperatorBitAnd, EquationToken.OperatorLogicalAnd);
        }

        int LexExclusiveOr()
        {
            return (int)LexCharOptionalNext('^', '^', EquationToken.OperatorBitExclusiveOr, EquationToken.OperatorLogicalExclusiveOr);
        }

        int LexInclusiveOr()
        {
            return (int)LexCharOptionalNext('|', '|', EquationToken.OperatorBitInclusiveOr, EquationToken.OperatorLogicalInclusiveOr);
        }

        int LexGreaterThen()
        {
            // '=' is tested before '>', so '>=' is greater-or-equal, '>>' is shift right, and
            // '>>=' lexes as '>>' followed by a lone '='.
            return (int)LexCharOptionalMultiChoiceNext('>', '=', '>', EquationToken.OperatorGreaterThen, EquationToken.OperatorGreaterThenOrEqual, EquationToken.OperatorShiftRight);
        }

        int LexLessThen()
        {
            // Same scheme for '<': '<=', '<<' or a plain '<'.
            return (int)LexCharOptionalMultiChoiceNext('<', '=', '<', EquationToken.OperatorLessThen, EquationToken.OperatorLessThenOrEqual, EquationToken.OperatorShiftLeft);
        }

        int LexSemiColon()
        {
            return (int)LexChar(';', EquationToken.SemiColon);
        }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        int LexIdentifier()
        {
            EquationToken token = EquationToken.UnknownFunction;

            LexIdent();

            // Keywords and function names match case-insensitively: 'LUT', 'Lut' and 'lut' all
            // become SpecialFunctionLut.
            string identifier = TokenString.ToLowerInvariant();
            if (identifier == "constant")
            {
                token = EquationToken.SpecialFunctionConstant;
                // Only constant and lut switch into the special-function start state, so their
                // bracketed argument is lexed as a raw reference rather than as an expression.
                State = m_specialFunctionStartState.Index;
            }
            else if (identifier == "lut")
            {
                token = EquationToken.SpecialFunctionLut;
                State = m_specialFunctionStartState.Index;
            }
            else if (identifier == "choose")
            {
                // choose is recognised by name; ParseChoose later fixes its argument count at
                // three.
                token = EquationToken.FunctionChoose;
            }
            else if (EquationDefinitions.Functions.ContainsKey(identifier))
            {
                token = EquationToken.Function;
            }
            else
            {
                token = EquationToken.UnknownFunction;
            }
            return (int)token;
        }

        int LexRegisterStart()
        {
            EquationToken token = LexChar('@', EquationToken.RegisterStart);
            // The state switches after the '@' is consumed, so the name itself is read by
            // LexRegisterName.
            State = m_registerNameState.Index;

            return (int)token;
        }

        int LexRegisterName()
        {
            if (GetChar() == 'a')
            {
                char ch = GetChar();
                if (ch < '0' || ch > '6')
                {
                    AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, "0-6"));
                }
            }
            else
            {
                AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, "a0-6"));
            }
            State = m_normalState.Index;
            return (int)EquationToken.Register;
        }

        int LexNumber()
        {
            int result;

            // A leading '0' followed by 'x' or 'X' selects hexadecimal; '0', '07' or '0.5' stay
            // decimal.
            if (CurChar() == '0')
            {
                int nextPos = currentPos + 1;
                if(nextPos < source.Length && (source[nextPos] == 'x' || source[nextPos] == 'X'))
                {
                    result = LexHexNumber();
                }
                else
                {
                    result = LexDecimalNumber();
                }
            }
            else
            {
                result = LexDecimalNumber();
            }

            return result;
        }

        int LexDecimalNumber()
        {
            // Integer part first; the fraction and exponent are optional and each is consumed only
            // when a digit really follows, so '1.' lexes as '1' and leaves the '.'.
            LexNum();

            if (CurChar() == '.')
            {
                int nextPos = currentPos + 1;
                if (nextPos < source.Length && '0' <= source[nextPos] && source[nextPos] <= '9')
                {
                    GetChar();
                    LexNum();
                }
            }

            // Exponent: 'e' or 'E', an optional sign, then at least one digit. '1.5e-3' is one
            // token, while in '2e+' only '2' is taken and 'e' is left for the identifier handler,
            // because no digit follows the sign.
            if (currentPos < source.Length)
            {
                char ch = source[currentPos];
                if (ch == 'e' || ch == 'E')
                {
                    int nextPos = currentPos + 1;

                    if (nextPos < source.Length && (source[nextPos] == '+' || source[nextPos] == '-'))
                    {
                        nextPos++;
                    }

                    if (nextPos < source.Length && source[nextPos] >= '0' && source[nextPos] <= '9')
                    {
                        // Jumps past the 'e' and any sign straight to the first exponent digit
                        // before reading the digits.
                        currentPos = nextPos;
                        LexNum();
                    }
                }
            }

            return (int)EquationToken.DecimalNumber;
        }

        int LexHexNumber()
        {
            // The "0x" or "0X" prefix is consumed first, then the hex digits are matched one by
            // one.
            currentPos += 2;
            // The prefix alone is still a HexNumber: '0xg' lexes as '0x' followed by the
            // identifier 'g'.
            while (currentPos < source.Length)
            {
                char c = source[currentPos];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                {
                    break;
                }

                currentPos++;
            }

            return (int)EquationToken.HexNumber;
        }

        int LexChannelStart()
        {
            EquationToken token = LexChar('[', EquationToken.ChannelStart);
            State = m_channelNameState.Index;
            return (int)token;
        }

        int LexChannelName()
        {
            // Only when a ']' appears somewhere in the remaining source is a name read; otherwise
            // the state drops back to normal and a ChannelName token is returned without consuming
            // anything.
            int i = source.Substring(currentPos).IndexOf(']');
            if (i != -1)
            {
                string token = string.Empty;
                // The name grows one character at a time and its trimmed text is matched against
                // the channel-name pattern; at the first mismatch the loop stops before that
                // character and the state returns to normal, so the rest is lexed as ordinary
                // tokens.
                while (CurChar() != ']' && currentPos < source.Length)
                {
                    token += CurChar().ToString();
                    string trimmed = token.Trim();
                    if(!string.IsNullOrEmpty(trimmed) && !s_channelNameRegex.IsMatch(trimmed))
                    {
                        State = m_normalState.Index;
                        break;
                    }
                    GetChar();
                }
            }
            else
            {
                State = m_normalState.Index;
            }

            return (int)EquationToken.ChannelName;
        }

        int LexChannelEnd()
        {
            // Ends a channel reference from either state and returns lexing to normal.
            EquationToken token = LexChar(']', EquationToken.ChannelEnd);
            State = m_normalState.Index;
            return (int)token;
        }

        /// <summary>
        /// Runs in the state entered after 'constant' or 'lut'. It steps back one character, skips
        /// spaces and then wants '(': with '(' it returns SpecialFunctionStart and enters the
        /// reference state; otherwise it returns UnknownFunction and lexing goes back to normal.
        /// </summary>
        int LexSpecialFunctionStart()
        {
            EquationToken token = EquationToken.UnknownFunction;

            currentPos--;
            LexSpace();
            if (CurChar() == '(')
            {
                GetChar();
                token = EquationToken.SpecialFunctionStart;
                State = m_specialFunctionReferenceState.Index;
            }
            else
            {
                State = m_normalState.Index;
            }

            return (int)token;
        }

        int LexSpecialFunctionEnd()
        {
            // The handler is registered only for ')' and ',', and this check guards that pairing;
            // the character is left unread so the normal state lexes it again.
            if (CurChar() != ')' && CurChar() != ',')
            {
                throw new InvalidOperationException();
            }

            State = m_normalState.Index;
            return (int)EquationToken.SpecialFunctionEnd;
        }

        int LexSpecialFunctionReference()
        {
            // Everything up to ')' or ',' is taken verbatim as the reference, spaces and brackets
            // included; parentheses are not counted, so the first ')' ends it.
            while (CurChar() != ')' && CurChar() != ',' && currentPos < source.Length)
            {
                GetChar();
            }

            return (int)EquationToken.SpecialFunctionReference;
        }

        int LexPunctuationOpenBracket()
        {
            // '(' is returned as PunctuationBegin itself; ParsePrimaryExpression, ParseFunction
            // and IsFirstOfPrimaryExpression test that value for an opening bracket.
            return (int)LexChar('(', EquationToken.PunctuationBegin);
        }

        int LexPunctuationCloseBracket()
        {
            return (int)LexChar(')', EquationToken.PunctuationCloseBracket);
        }

        int LexPunctuationComma()
        {
            return (int)LexChar(',', EquationToken.PunctuationComma);
        }

        int LexUnknownSymbol()
        {
            GetChar();
            return (int)EquationToken.UnknownSymbol;
        }

        /// <summary>
        /// Consumes exactly the expected character; a mismatch means the handler was registered for
        /// a different character, and it throws.
        /// </summary>
        EquationToken LexChar(char ch, EquationToken equationToken)
        {
            if (GetChar() != ch)
            {
                throw new InvalidOperationException();
            }

            return equationToken;
        }

        EquationToken LexCharOptionalNext(char ch, char next, EquationToken firstToken, EquationToken secondToken)
        {
            EquationToken result = firstToken;

            if (GetChar() != ch)
            {
                throw new InvalidOperationException();
            }

            // One character of lookahead: the second character is consumed only when it matches.
            if (CurChar() == next)
            {
                GetChar();
                result = secondToken;
            }

            return result;
        }

        EquationToken LexCharOptionalMultiChoiceNext(char ch, char firstNext, char secondNext, EquationToken firstToken, EquationToken secondToken, EquationToken thirdToken)
        {
            EquationToken result = firstToken;

            if (GetChar() != ch)
            {
                throw new InvalidOperationException();
            }

            if (CurChar() == firstNext)
            {
                GetChar();
                result = secondToken;
            }
            else if (CurChar() == secondNext)
            {
                GetChar();
                result = thirdToken;
            }

            return result;
        }

        /// <summary>
        /// Read-and-advance primitive used by all handlers here; callers compare the returned
        /// character with the one they expect.
        /// </summary>
        char GetChar()
        {
            char ch = CurChar();
            currentPos++;

            return ch;
        }

        #endregion

        #region Syntax parser

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public override void Reset()
        {
            // m_previousTokenPosition is private to this class, so it is cleared here alongside
            // the base reset before each full parse.
            base.Reset();
            m_previousTokenPosition = Point.Empty;
        }

        /// <summary>
        /// Переразбирает текст.
        /// </summary>
        public override void ReparseText()
        {
            // Every reparse starts from scratch: state is reset, ParseEquation fills SyntaxTree,
            // and only then does the base reparse run.
            Reset();
            ParseEquation();
            base.ReparseText();
        }

        /// <summary>
        /// Переразбирает блок.
        /// </summary>
        /// <param name="position">Позиция блока</param>
        /// <returns>Если <code>true</code>, то блок переразбирается, иначе <code>false</code></returns>
        public override bool ReparseBlock(Point position)
        {
            // Parsing is not incremental: any block request reparses the whole text and always
            // reports success.
            ReparseText();
            return true;
        }

        void ParseEquation()
        {
            // The root node starts at the lexer position before the first token; its end point is
            // set once all expressions are parsed.
            ISyntaxNode root = SyntaxTree.Root;

            root.Position = CurrentPosition;
            root.NodeType = (int)NodeType.Equation;

            // Reads the first token; Eof here means the text held only whitespace or nothing,
            // which is reported as a missing expression.
            MoveNext();

            if (!Eof)
            {
                // The text is a sequence of ';'-separated expressions. For '[a] + 1 ; [b] x' this
                // yields two Expression nodes with an Equation node for ';' between them, plus an
                // unknown-identifier error for 'x', which MoveToLastOfPrimaryExpression skips.
                MoveToFirstOfPrimaryExpression();

                while (!Eof)
                {
                    ParseExpression();
                    MoveToLastOfPrimaryExpression();                    
                    MoveToFirstOfPrimaryExpression();

                    if (!Eof && !IsFirstOfPrimaryExpression(EquationToken))
                    {
                        AddError(IntelliSenseResources.Error_EndOfExpressionOrOperatorExpected);
                    }
                }
            }
            else
            {
                AddError(IntelliSenseResources.Error_ExpectedExpression);
            }

            root.Range.EndPoint = m_previousTokenPosition;
        }

        bool ParseExpression()
        {
            // Each expression, top-level or bracketed, gets its own Expression node; the operator
            // ladder adds children to it while it is pushed, and try/finally keeps the push and
            // pop paired even if parsing throws.
            ISyntaxNode equation = new SyntaxNode(TokenPosition, string.Empty, (int)NodeType.Expression);
            AddNode(equation);
            SyntaxTree.Push(equation);

            bool result;
            try
            {
                result = ParseLogicalInclusiveOrExpression();
            }
            finally
            {
                SyntaxTree.Pop();
            }

            equation.Range.EndPoint = m_previousTokenPosition;
            return result;
        }

        /// <summary>
        /// Top of the precedence ladder: || binds loosest, then ^^, &amp;&amp;, |, ^, &amp;, == and
        /// !=, comparisons, shifts, + and -, and * and / bind tightest. Every level parses the
        /// tighter level first, and if its own operator follows, adds an operator node after the
        /// left operand and parses the right operand inside it by recursing into the same level.
        /// </summary>
        bool ParseLogicalInclusiveOrExpression()
        {
            bool result = ParseLogicalExclusiveOrExpression();
            // result is false only when a unary or bracketed operand was missing; then no further
            // operator is taken at this level.
            if (result && EquationToken == EquationToken.OperatorLogicalInclusiveOr)
            {
                // CheckLeftOperand saves the lexer state that CheckRightOperand later restores or
                // drops, so the two calls must stay paired around the operator node.
                CheckLeftOperand();
                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.LogicalInclusiveOrExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                // Steps past the operator before looking for a right operand.
                MoveNext();

                try
                {
                    // If nothing here can start a primary expression, the operator node stays
                    // empty and CheckRightOperand reports it, as for '1 ||' at the end of the
                    // text.
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseLogicalInclusiveOrExpression();
                    }
                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }

        bool ParseLogicalExclusiveOrExpression()
        {
            bool result = ParseLogicalAndExpression();
            // '^^' is the logical exclusive or from LexExclusiveOr; a single '^' is handled
            // further down as bitwise.
            if (result && EquationToken == EquationToken.OperatorLogicalExclusiveOr)
            {
                CheckLeftOperand();
                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.LogicalExclusiveOrExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseLogicalExclusiveOrExpression();
                    }
                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }

        bool ParseLogicalAndExpression()
        {
            bool result = ParseBitInclusiveOrExpression();

            // '&&' binds tighter than '^^' and '||' but looser than every bitwise operator.
            if (result && EquationToken == EquationToken.OperatorLogicalAnd)
            {
                CheckLeftOperand();
                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.LogicalAndExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseLogicalAndExpression();
                    }
                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }

        bool ParseBitInclusiveOrExpression()
        {
            bool result = ParseBitExclusiveOrExpression();

            // A single '|' is bitwise inclusive or and binds tighter than all logical operators.
            if (result && EquationToken == EquationToken.OperatorBitInclusiveOr)
            {
                CheckLeftOperand();

                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.BitInclusiveOrExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseBitInclusiveOrExpression();
                    }
                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }

        bool ParseBitExclusiveOrExpression()
        {
            bool result = ParseBitAndExpression();

            // A single '^' sits between '|' and '&' in precedence.
            if (result && EquationToken == EquationToken.OperatorBitExclusiveOr)
            {
                CheckLeftOperand();

                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.BitExclusiveOrExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseBitExclusiveOrExpression();
                    }
                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }

        bool ParseBitAndExpression()
        {
            bool result = ParseEqualExpression();

            // A single '&' is the tightest bitwise binary operator, just above equality.
            if (result && EquationToken == EquationToken.OperatorBitAnd)
            {
                CheckLeftOperand();

                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.BitAndExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseBitAndExpression();
                    }
                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }

        bool ParseEqualExpression()
        {
            bool result = ParseCompareExpression();

            // '==' and '!=' share one level and one node type; the node text records which was
            // written.
            if (result && (EquationToken == EquationToken.OperatorEqual || EquationToken == EquationToken.OperatorNotEqual))
            {
                CheckLeftOperand();
                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.EqualEexpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseEqualExpression();
                    }

                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }

        bool ParseCompareExpression()
        {
            bool result = ParseShiftExpression();

            // All four comparisons share one level, so 'a < b < c' is accepted and nests to the
            // right as <{b, <{c}} after a.
            if (result && (EquationToken == EquationToken.OperatorGreaterThen ||
                           EquationToken == EquationToken.OperatorLessThen ||
                           EquationToken == EquationToken.OperatorGreaterThenOrEqual ||
                           EquationToken == EquationToken.OperatorLessThenOrEqual ))
            {
                CheckLeftOperand();
                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.CompareExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseCompareExpression();
                    }

                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }
            return result;
        }

        bool ParseShiftExpression()
        {
            bool result = ParseAdditiveExpression();

            // '<<' and '>>' share one level, above addition in looseness.
            if (result && (EquationToken == EquationToken.OperatorShiftRight ||
                           EquationToken == EquationToken.OperatorShiftLeft))
            {
                CheckLeftOperand();

                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.ShiftExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseShiftExpression();
                    }
                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }

        bool ParseAdditiveExpression()
        {
            bool result = ParseMultiplicativeExpression();
            // '+' arrives as OperatorsBegin. Same-level chains nest to the right: '1 - 2 - 3'
            // builds Expression{1, -{2, -{3}}}.
            if (result && (EquationToken == EquationToken.OperatorsBegin || EquationToken == EquationToken.OperatorMinus))
            {
                // The left operand is the preceding child of the current node, not a child of the
                // operator node, so '2 * 3 + 4' builds Expression{2, *{3}, +{4}}.
                CheckLeftOperand();
                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.AdditiveExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseAdditiveExpression();
                    }
                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }


        bool ParseMultiplicativeExpression()
        {
            bool result = ParsePrimaryExpression();

            // '*' and '/' are the tightest binary operators; their operands come straight from
            // ParsePrimaryExpression.
            if (result && (EquationToken == EquationToken.OperatorStar ||
                           EquationToken == EquationToken.OperatorSlash))
            {
                CheckLeftOperand();

                ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.MultiplicativeExpression);
                AddNode(node);
                SyntaxTree.Push(node);

                MoveNext();

                try
                {
                    if (IsFirstOfPrimaryExpression(EquationToken))
                    {
                        result = ParseMultiplicativeExpression();
                    }

                    CheckRightOperand();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;
            }

            return result;
        }

        bool ParsePrimaryExpression()
        {
            bool result = true;

            // The cases must match IsFirstOfPrimaryExpression exactly: callers check that list
            // first, and any token missing here reaches the throwing default.
            switch (EquationToken)
            {
                case EquationToken.ChannelStart:
                    ParseChannel();
                    break;

                case EquationToken.SpecialFunctionConstant:
                    ParseConstant();
                    break;

                case EquationToken.SpecialFunctionLut:
                    ParseLut();
                    break;

                case EquationToken.Function:
                    ParseFunction();
                    break;

                case EquationToken.FunctionChoose:
                    ParseChoose();
                    break;

                case EquationToken.OperatorLogicalNot :
                    result = ParsePrimaryExpression(NodeType.LogicalNotExpression);
                    break;

                case EquationToken.OperatorTilde:
                    result = ParsePrimaryExpression(NodeType.BitNotExpression);
                    break;

                case EquationToken.OperatorMinus:
                    result = ParsePrimaryExpression(NodeType.SignExpression);
                    break;

                case EquationToken.PunctuationBegin:
                    result = ParseBrackets();
                    break;

                case EquationToken.DecimalNumber:
                case EquationToken.HexNumber:
                    // A number is a leaf: its token becomes the node and is consumed.
                    AppendNode(NodeType.Number);
                    break;

                case EquationToken.RegisterStart:
                    ParseRegister();
                    break;
                
                default:
                    throw new InvalidOperationException();
            }

            return result;
        }

        /// <summary>
        /// Shared by '!', '~' and unary '-'. The operand is a full || expression, not a single
        /// primary, so '-1 + 2' builds Sign{1, +{2}}: the sign covers the whole sum in the tree.
        /// </summary>
        bool ParsePrimaryExpression(NodeType nodeType)
        {
            // There is no CheckLeftOperand for a unary operator, so the state is saved here for
            // the CheckRightOperand below.
            SaveState();
            ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)nodeType);
            AddNode(node);
            SyntaxTree.Push(node);

            MoveNext();

            // Stays false when no operand follows, which stops every enclosing level from taking
            // further operators.
            bool result = false;
            try
            {
                if (IsFirstOfPrimaryExpression(EquationToken))
                {
                    result = ParseLogicalInclusiveOrExpression();
                }
                CheckRightOperand();
            }
            finally
            {
                SyntaxTree.Pop();
            }

            node.Range.EndPoint = m_previousTokenPosition;
            return result;
        }

        void ParseChannel()
        {
            // The wrapper node groups '[', name and ']' so the whole reference has one range.
            ISyntaxNode node = new SyntaxNode(TokenPosition, string.Empty, (int)NodeType.ChannelReference);
            AddNode(node);
            SyntaxTree.Push(node);

            try
            {
                ParseChannelReference();
            }
            finally
            {
                SyntaxTree.Pop();
            }

            node.Range.EndPoint = m_previousTokenPosition;
        }

        void ParseChannelReference()
        {
            // Consumes '[' before the name is examined.
            AppendNode(NodeType.ChannelStart);

            if (EquationToken == EquationToken.ChannelName)
            {
                // Checks run in order and only the first failure is reported: name present,
                // matching the channel-name pattern, not the equation's own OutputChannel, and
                // among the available channels.
                string name = TokenString;
                if (string.IsNullOrEmpty(name))
                {
                    AddError(IntelliSenseResources.Error_NoChannelNameSet);
                }
                else if (!s_channelNameRegex.IsMatch(name))
                {
                    AddError(IntelliSenseResources.Error_ChannelNameIncorrectlyFormed);
                }
                else if (name == OutputChannel)
                {
                    AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ChannelIsOutputFormatString, OutputChannel));
                }
                else
                {
                    // Names compare exactly, case included, against every channel the resource
                    // provider lists.
                    if (!m_availableResources.Channels.Select(c => c.Name).Contains(name))
                    {
                        AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ChannelNotDefinedFormatString, name));
                    }
                }

                // The name node is added even when a check failed.
                AppendNode(NodeType.ChannelName);

                if (EquationToken == EquationToken.ChannelEnd)
                {
                    AppendNode(NodeType.ChannelEnd);
                }
                else
                {
                    AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, ']'));
                    // Without ']', Reset is called at the lexer's position in the Context state
                    // before reading on, so lexing does not continue in the channel-name state.
                    Reset(CurrentPosition.Y, CurrentPosition.X, (int)EquationSyntaxState.Context);
                    MoveNext();
                }
            }
            else
            {
                // Reached when ']' follows '[' directly, as in '[]', since the channel state then
                // lexes ']' as ChannelEnd rather than a name.
                AddError(IntelliSenseResources.Error_ExpectedChannelName);
                if (EquationToken == EquationToken.ChannelEnd)
                {
                    AppendNode(NodeType.ChannelEnd);
                }
                else
                {
                    // Same recovery as for a missing ']': Reset in Context at the lexer position,
                    // then read on.
                    Reset(CurrentPosition.Y, CurrentPosition.X, (int)EquationSyntaxState.Context);
                    MoveNext();
                }
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        void ParseFunction()
        {
            // Definitions are looked up in lower case, so the node text is the lowercased name
            // whatever case was typed.
            string functionName = TokenString.ToLowerInvariant();

            ISyntaxNode node = new SyntaxNode(TokenPosition, functionName, (int)NodeType.Function);
            // -1 marks the function name; parameter index attributes then run 0, 1, ... on the
            // opening bracket, parameters and separators, and return to -1 on the closing bracket.
            SetParameterIndex(node, -1);

            AddNode(node);
            SyntaxTree.Push(node);

            try
            {
                MoveNext();
                // The expected argument count comes from the function table; a null parameter list
                // means zero arguments, so only 'f()' is accepted.
                int parameters = EquationDefinitions.Functions[functionName].Parameters == null ? 0 : EquationDefinitions.Functions[functionName].Parameters.Count;
                // A function whose name is also listed as a register must be followed by ';' once
                // its call parsed; the ';' is only checked here and is consumed later by
                // MoveToLastOfPrimaryExpression.
                if (ParseFunction(parameters) && EquationDefinitions.Registers.Contains(functionName) && EquationToken != EquationToken.SemiColon)
                {
                    AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, ';'));
                }
            }
            finally
            {
                SyntaxTree.Pop();
            }

            node.Range.EndPoint = m_previousTokenPosition;
        }

        /// <summary>
        /// Parses '(' arguments ')' for a known argument count; a missing '(' is an error and
        /// returns false without reading arguments.
        /// </summary>
        bool ParseFunction(int parameters)
        {
            bool result = true;

            if (EquationToken == EquationToken.PunctuationBegin)
            {
                // AppendNode consumes '(' first, so the parameter list node starts at the first
                // argument token.
                ISyntaxNode bracketNode = AppendNode(NodeType.FunctionStart);
                SetParameterIndex(bracketNode, 0);

                ISyntaxNode parametersNode = new SyntaxNode(TokenPosition, string.Empty, (int)NodeType.FunctionParameterList);

                AddNode(parametersNode);

                SyntaxTree.Push(parametersNode);

                try
                {
                    result = ParseFunctionParameterList(parameters);
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                parametersNode.Range.EndPoint = m_previousTokenPosition;

                // A failed parameter list suppresses the missing ')' error, because its result is
                // passed as addError, so one mistake yields one message.
                result = ParseCloseBracket(result);
            }
            else
            {
                AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, '('));
                result = false;
            }

            return result;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        void ParseConstant()
        {
            // constant takes a single raw reference, 'constant(ref)': ParseSpecialFunction reads
            // the '(' and the reference, and the ')' is the re-lexed punctuation handled by
            // ParseCloseBracket.
            string constanFunctionName = TokenString.ToLowerInvariant();

            ISyntaxNode node = new SyntaxNode(TokenPosition, constanFunctionName, (int)NodeType.SpecialFunction);
            SetParameterIndex(node, -1);
            AddNode(node);
            SyntaxTree.Push(node);

            try
            {
                MoveNext();

                if (ParseSpecialFunction())
                {
                    // ParseSpecialFunction leaves the parameter list's end point unset; it is
                    // looked up from the special function node and closed here.
                    ISyntaxNode rightExpression = SyntaxTree.Current.FindNode((int)NodeType.FunctionParameterList);
                    if (rightExpression != null)
                    {
                        rightExpression.Range.EndPoint = m_previousTokenPosition;

                        ParseCloseBracket(true);
                    }
                }
            }
            finally
            {
                SyntaxTree.Pop();
            }

            node.Range.EndPoint = m_previousTokenPosition;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        void ParseLut()
        {
            // lut takes a raw reference followed by one or more comma-separated expressions, e.g.
            // 'lut(ref, 1, 2)'.
            string constanFunctionName = TokenString.ToLowerInvariant();

            ISyntaxNode node = new SyntaxNode(TokenPosition, constanFunctionName, (int)NodeType.SpecialFunction);
            SetParameterIndex(node, -1);
            AddNode(node);
            SyntaxTree.Push(node);

            try
            {
                MoveNext();

                if (ParseSpecialFunction())
                {
                    ISyntaxNode rightExpression = SyntaxTree.Current.FindNode((int)NodeType.FunctionParameterList);
                    if (rightExpression != null)
                    {
                        // This ',' is the punctuation re-lexed after LexSpecialFunctionEnd;
                        // without it only the missing ',' is reported.
                        if (EquationToken == EquationToken.PunctuationComma)
                        {
                            // The existing parameter list is pushed again so the separator and
                            // further parameters become its children, after the reference
                            // parameter.
                            SyntaxTree.Push(rightExpression);

                            bool result = false;
                            try
                            {
                                ISyntaxNode parameterSeparator = AppendNode(NodeType.FunctionParameterSeparator);

                                // Every parameter and separator after the reference carries index
                                // 1, the reference being index 0.
                                SetParameterIndex(parameterSeparator, 1);

                                result = ParseLutParameters();
                            }
                            finally
                            {
                                SyntaxTree.Pop();
                            }

                            rightExpression.Range.EndPoint = m_previousTokenPosition;

                            // ParseLutParameters' result decides whether a missing ')' is
                            // reported.
                            ParseCloseBracket(result);
                        }
                        else
                        {
                            AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, ','));
                        }
                    }
                }
            }
            finally
            {
                SyntaxTree.Pop();
            }

            node.Range.EndPoint = m_previousTokenPosition;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        void ParseRegister()
        {
            // The node starts at '@', but its text is the register name read after it.
            Point pos = TokenPosition;
            MoveNext();

            string registerName = TokenString.ToLowerInvariant();
            // Register names are looked up in lower case in the register list.
            if (EquationDefinitions.Registers.Contains(registerName))
            {
                ISyntaxNode node = new SyntaxNode(pos, registerName, (int)NodeType.Register);
                SetParameterIndex(node, -1);

                AddNode(node);

                SyntaxTree.Push(node);

                try
                {
                    // SyntaxTree.Current stays on the register node while its name token is
                    // consumed.
                    MoveNext();
                }
                finally
                {
                    SyntaxTree.Pop();
                }
            }
            else
            {
                // An unlisted name is reported and skipped, and no node is added.
                AddError(IntelliSenseResources.Error_ExpectedRegisterName);
                MoveNext();
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        void ParseChoose()
        {
            string functionName = TokenString.ToLowerInvariant();

            ISyntaxNode node = new SyntaxNode(TokenPosition, functionName, (int)NodeType.ChooseFunction);
            SetParameterIndex(node, -1);
            AddNode(node);
            SyntaxTree.Push(node);

            try
            {
                MoveNext();

                // choose ignores the function table and always expects exactly three arguments,
                // with no ';' rule.
                ParseFunction(3);
            }
            finally
            {
                SyntaxTree.Pop();
            }

            node.Range.EndPoint = m_previousTokenPosition;
        }

        /// <summary>
        /// The inner expression gets its own Expression node next to the '(' node. A missing ')' is
        /// reported but the inner result is still returned, while a missing expression returns
        /// false; '()' reports an expected expression and leaves ')' for the caller.
        /// </summary>
        bool ParseBrackets()
        {
            bool result = false;
            AppendNode(NodeType.OpenBracket);
            if (IsFirstOfPrimaryExpression(EquationToken))
            {
                result = ParseExpression();
                if (EquationToken == EquationToken.PunctuationCloseBracket)
                {
                    AppendNode(NodeType.CloseBracket);
                }
                else
                {
                    AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, ')'));
                }
            }
            else
            {
                AddError(IntelliSenseResources.Error_ExpectedExpression);
            }

            return result;
        }

        /// <summary>
        /// Parses the argument of constant or lut, whose '(' was already lexed as
        /// SpecialFunctionStart and whose text as SpecialFunctionReference. The result is parameter
        /// list{parameter 0{reference}}.
        /// </summary>
        bool ParseSpecialFunction()
        {
            bool result = true;

            if (EquationToken == EquationToken.SpecialFunctionStart)
            {
                ISyntaxNode bracketNode = AppendNode(NodeType.FunctionStart);
                SetParameterIndex(bracketNode, 0);
                
                ISyntaxNode parametersNode = new SyntaxNode(TokenPosition, string.Empty, (int)NodeType.FunctionParameterList);
                SetParameterIndex(parametersNode, 0);

                AddNode(parametersNode);

                SyntaxTree.Push(parametersNode);

                try
                {
                    ISyntaxNode callFunctionNode = new SyntaxNode(TokenPosition, string.Empty, (int)NodeType.FunctionParameter);
                    SetParameterIndex(callFunctionNode, 0);
                    AddNode(callFunctionNode);

                    SyntaxTree.Push(callFunctionNode);

                    try
                    {
                        // Without a reference, Reset in Context at the lexer position and one
                        // token read precede the error, and the reference node below is built from
                        // whatever token is current.
                        if (EquationToken != EquationToken.SpecialFunctionReference)
                        {
                            Reset(CurrentPosition.Y, CurrentPosition.X, (int)EquationSyntaxState.Context);
                            MoveNext();

                            AddError(IntelliSenseResources.Error_ExpectedReference);
                            result = false;
                        }
                        
                        AppendNode(NodeType.SpecialFunctionReference);

                        // SpecialFunctionEnd reads no character, so moving past it lands on the
                        // ')' or ',' lexed as punctuation.
                        if (EquationToken == EquationToken.SpecialFunctionEnd)
                        {
                            MoveNext();
                        }
                        else
                        {
                            Reset(CurrentPosition.Y, CurrentPosition.X, (int)EquationSyntaxState.Context);
                            MoveNext();
                        }
                    }
                    finally
                    {
                        SyntaxTree.Pop();
                    }

                    callFunctionNode.Range.EndPoint = m_previousTokenPosition;
                }
                finally
                {
                    SyntaxTree.Pop();
                }
            }
            else
            {
                // Unlike the other recovery resets, this one is given the start of the current
                // token rather than the lexer's position.
                Reset(TokenPosition.Y, TokenPosition.X, (int)EquationSyntaxState.Context);
                MoveNext();

                AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, '('));
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Reads exactly 'parameters' arguments separated by commas. For f(1, 2) with two
        /// parameters: parameter 0{1}, separator with index 1, parameter 1{2}. A missing comma
        /// before the count is reached adds a ',' error and ends the loop; a count of zero reads
        /// nothing and returns true.
        /// </summary>
        bool ParseFunctionParameterList(int parameters)
        {
            bool result = true;
            int count = parameters;
            int index = 0;
            while (count > 0)
            {
                ISyntaxNode node = new SyntaxNode(TokenPosition, string.Empty, (int)NodeType.FunctionParameter);
                SetParameterIndex(node, index);
                AddNode(node);

                SyntaxTree.Push(node);

                try
                {
                    ParseFunctionParameter();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                // EndPosition is used so that a parameter at the end of the text ends at
                // TokenPosition.
                node.Range.EndPoint = EndPosition;

                count--;
                if (count > 0)
                {
                    if (EquationToken == EquationToken.PunctuationComma)
                    {
                        // An empty parameter before a comma is reported but does not change the
                        // result; only the last parameter's check is returned.
                        CheckParameter(node);

                        ISyntaxNode parameterSeparator = AppendNode(NodeType.FunctionParameterSeparator);
                        SetParameterIndex(parameterSeparator, index + 1);
                    }
                    else
                    {
                        AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, ','));
                        break;                        
                    }
                }
                else
                {
                    result = CheckParameter(node);
                }

                index++;
            }

            return result;
        }

        void ParseFunctionParameter()
        {
            // Skips and reports tokens until one can start an expression, then parses exactly one
            // expression. It stops at ',', ')' or the end without consuming them, so the caller
            // sees the separator or bracket.
            while (!Eof && EquationToken != EquationToken.PunctuationComma && EquationToken != EquationToken.PunctuationCloseBracket)
            {
                if (IsFirstOfPrimaryExpression(EquationToken))
                {
                    ParseExpression();
                    break;
                }
                ParseUnknown();
            }
        }

        /// <summary>
        /// The count is open: parameters are read until the token after one is not a comma. For
        /// 'lut(r, 1, 2)' the list gains param{1}, separator, param{2}, and the result tells
        /// whether the last parameter had content.
        /// </summary>
        bool ParseLutParameters()
        {
            bool result = true;

            ISyntaxNode node;

            while (true)
            {
                node = new SyntaxNode(TokenPosition, string.Empty, (int)NodeType.FunctionParameter);
                SetParameterIndex(node, 1);
                
                AddNode(node);

                SyntaxTree.Push(node);

                try
                {
                    ParseFunctionParameter();
                }
                finally
                {
                    SyntaxTree.Pop();
                }

                node.Range.EndPoint = m_previousTokenPosition;

                if (EquationToken != EquationToken.PunctuationComma)
                {
                    break;
                }

                CheckParameter(node);
                
                ISyntaxNode parameterSeparator = AppendNode(NodeType.FunctionParameterSeparator);
                
                SetParameterIndex(parameterSeparator, 1);
            }

            result = CheckParameter(node);
            return result;
        }

        /// <summary>
        /// Consumes a function's ')' when present. Without it, addError decides: true reports the
        /// missing ')' and returns false, false stays silent and returns true.
        /// </summary>
        bool ParseCloseBracket(bool addError)
        {
            bool result = true;
            if (EquationToken == EquationToken.PunctuationCloseBracket)
            {
                ISyntaxNode bracketNode = AppendNode(NodeType.FunctionEnd);
                SetParameterIndex(bracketNode, -1);
            }
            else if (addError)
            {
                AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_ExpectedFormatString, ')'));

                result = false;
            }

            return result;
        }
        
        /// <summary>
        /// Used wherever a token cannot be parsed: it becomes an UnknownIdentifier or UnknownSymbol
        /// node. Pushing that node during AddError attaches the error to it rather than to the
        /// parent, and State is set to Context before reading on so the next token is lexed from
        /// the default state.
        /// </summary>
        void ParseUnknown()
        {
            ISyntaxNode node;

            if (EquationToken == EquationToken.UnknownFunction)
            {
                node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.UnknownIdentifier);
            }
            else
            {
                node = new SyntaxNode(TokenPosition, TokenString, (int)NodeType.UnknownSymbol);
            }

            AddNode(node);
            SyntaxTree.Push(node);

            if (EquationToken == EquationToken.UnknownFunction)
            {
                AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_UnknownIdentifierFormatString, TokenString));
            }
            else
            {
                AddError(string.Format(CultureInfo.CurrentCulture, IntelliSenseResources.Error_UnexpectedSymbolFormatString, TokenString));
            }

            SyntaxTree.Pop();

            State = (int)EquationSyntaxState.Context;

            MoveNext();
        }

        #region Helper Methods

        EquationToken EquationToken
        {
            get { return (EquationToken)Token; }
        }

        /// <summary>
        /// At Eof this is TokenPosition, otherwise where the last consumed token ended; only
        /// ParseFunctionParameterList uses it.
        /// </summary>
        Point EndPosition
        {
            get
            {
                Point result;
                if (Eof)
                {
                    result = TokenPosition;
                }
                else
                {
                    result = m_previousTokenPosition;
                }
                return result;
            }
        }

        EquationToken MoveNext()
        {
            // Recorded before reading on, this is where the token just consumed ended; the
            // WhiteSpace tokens skipped afterwards therefore never extend an end point.
            m_previousTokenPosition = CurrentPosition;

            EquationToken result;

            do
            {
                result = (EquationToken)NextToken();
            }
            while (result == EquationToken.WhiteSpace);

            return result;
        }

        /// <summary>
        /// Saves the lexer state first for CheckRightOperand, then reports an error if the current
        /// node has no child yet to act as left operand.
        /// </summary>
        void CheckLeftOperand()
        {
            SaveState();

            if (!SyntaxTree.Current.HasChildren)
            {
                AddError(IntelliSenseResources.Error_LeftOperandExpected);
            }
        }

        /// <summary>
        /// The current node is the operator node. If it is empty there was no right operand: the
        /// saved state is restored, an error added and one token skipped; otherwise
        /// RestoreState(false) ends the save.
        /// </summary>
        void CheckRightOperand()
        {
            if (!SyntaxTree.Current.HasChildren)
            {
                RestoreState();
                AddError(IntelliSenseResources.Error_RightOperandExpected);
                MoveNext();
            }
            else
            {
                RestoreState(false);
            }
        }

        /// <summary>
        /// A parameter node with no children was empty, like the first argument of 'f(, 2)'.
        /// </summary>
        bool CheckParameter(ISyntaxNode parameterNode)
        {
            bool result = true;
            if (!parameterNode.HasChildren)
            {
                AddError(IntelliSenseResources.Error_ExpectedParameter);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// The token kinds that can begin a primary expression; ParsePrimaryExpression handles
        /// exactly these. Unknown identifiers are absent, so they are reported and skipped rather
        /// than parsed.
        /// </summary>
        static bool IsFirstOfPrimaryExpression(EquationToken token)
        {
            bool result = false;
            switch (token)
            {
                case EquationToken.PunctuationBegin:
                case EquationToken.ChannelStart:
                case EquationToken.OperatorMinus:
                case EquationToken.OperatorLogicalNot :
                case EquationToken.OperatorTilde:
                case EquationToken.SpecialFunctionConstant:
                case EquationToken.SpecialFunctionLut:
                case EquationToken.Function:
                case EquationToken.FunctionChoose:
                case EquationToken.DecimalNumber:
                case EquationToken.HexNumber:
                case EquationToken.RegisterStart:
                    result = true;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Skips and reports tokens until an expression can start or the text ends.
        /// </summary>
        void MoveToFirstOfPrimaryExpression()
        {
            while (!IsFirstOfPrimaryExpression(EquationToken) && !Eof)
            {
                ParseUnknown();
            }
        }

        /// <summary>
        /// After an expression, reports every token up to the next ';'. The ';' becomes an Equation
        /// node, and an error follows if no expression starts after it.
        /// </summary>
        void MoveToLastOfPrimaryExpression()
        {
            while (EquationToken != EquationToken.SemiColon && !Eof)
            {
                ParseUnknown();
            }

            if (EquationToken == EquationToken.SemiColon)
            {
                AppendNode(NodeType.Equation);
                if (!IsFirstOfPrimaryExpression(EquationToken))
                {
                    AddError(IntelliSenseResources.Error_ExpectedExpression);
                }
            }
        }

        /// <summary>
        /// Turns the current token into a leaf under the current node, consumes it, and ends the
        /// node where that token ended.
        /// </summary>
        ISyntaxNode AppendNode(NodeType type)
        {
            ISyntaxNode node = new SyntaxNode(TokenPosition, TokenString, (int)type);
            AddNode(node);
            
            MoveNext();
            
            node.Range.EndPoint = m_previousTokenPosition;
            return node;
        }

        /// <summary>
        /// The attribute is anchored at TokenPosition at the moment of the call; after AppendNode
        /// that is the token following the node.
        /// </summary>
        void SetParameterIndex(ISyntaxNode node, int parameterIndex)
        {
            node.AddAttribute(new SyntaxAttribute(TokenPosition,
                                                  "ParameterIndex",
                                                  parameterIndex));
        }

        /// <summary>
        /// Every node goes under SyntaxTree.Current, so the node pushed at the time decides where a
        /// child lands.
        /// </summary>
        void AddNode(ISyntaxNode node)
        {
            SyntaxTree.Current.AddChild(node);
        }

        /// <summary>
        /// Errors span from the start of the current token to the lexer's position and carry the
        /// token text as their name.
        /// </summary>
        void AddError(string description)
        {
            AddError(TokenPosition, CurrentPosition, TokenString, description);
        }

        void AddError(Point startPosition, Point endPosition, string name, string description)
        {
            // The error belongs to the current node, not the root; a node must be pushed first to
            // attach an error to it, as ParseUnknown does.
            ISyntaxError error = SyntaxTree.Current.AddError();
            error.Range.StartPoint = startPosition;
            error.Range.EndPoint = endPosition;
            error.Name = name;
            error.Description = description;
        }

        #endregion

        #endregion

        #endregion
    }
}
