// A stand-in for the syntax parser base of the QWhale syntax editor (the editor library is not served by any
// registry). A parser is a lexer and a tree builder in one:
// - its scheme (XmlScheme) names the styles and states; once loaded, the notifiers are told (the derived parser then
//   looks its styles and states up and registers its lexer procedures, InitLexer);
// - a lexer procedure is registered per state, for one character, a set or a range of characters, or for every other
//   character of the state (the state procedure); it moves currentPos (in the line held by source) past the token and
//   returns the token; it may change State. A procedure registered for characters starts at the token's first
//   character; the state procedure starts with that character already consumed. A procedure that reads nothing and
//   leaves the state as it was has the character taken as its token, so lexing always moves on;
// - NextToken lexes the text line by line (Strings) and gives -1 at the end (Eof);
// - a derived parser builds SyntaxTree from the tokens in ReparseText and then calls the base, which tells TextReparsed;
// - code completion asks the repository (CreateRepository) about the node at the position and fills a member list.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using QWhale.Common;
using QWhale.Syntax.Lexer;

namespace QWhale.Syntax
{
    [Flags]
    public enum SyntaxOptions
    {
        None = 0,

        /// <summary>Lines without text give no tokens.</summary>
        SkipEmptyLines = 1,

        /// <summary>Blanks are left to the lexer procedures, whose tokens for them the parser skips.</summary>
        SkipWhitespace = 2,
    }

    /// <summary>Lexes one token; see <see cref="SyntaxParser"/>.</summary>
    public delegate int LexerProc();

    public class SyntaxParser : IDisposable
    {
        private readonly List<INotifier> m_notifiers = new List<INotifier>();
        private readonly Dictionary<int, StateProcs> m_procs = new Dictionary<int, StateProcs>();
        private readonly Stack<LexerPosition> m_savedStates = new Stack<LexerPosition>();
        private readonly SyntaxTree m_syntaxTree = new SyntaxTree();
        private readonly LexScheme m_scheme = new LexScheme();
        private IList<string> m_strings = new List<string>();
        private ICodeCompletionRepository m_repository;
        private string m_xmlScheme;
        private int m_line;
        private int m_tokenStart;
        private int m_tokenLine;
        private bool m_eof;

        /// <summary>The position in <see cref="source"/> that lexing has reached.</summary>
        protected int currentPos;

        /// <summary>The text of the line being lexed.</summary>
        protected string source = string.Empty;

        public SyntaxParser()
        {
            CodeCompletionChars = new char[0];
            CodeCompletionStopChars = new char[0];
            Token = -1;
        }

        public event EventHandler TextReparsed;

        /// <summary>Characters that, typed, may open a completion list.</summary>
        public char[] CodeCompletionChars { get; set; }

        /// <summary>Characters that, typed, close a completion list.</summary>
        public char[] CodeCompletionStopChars { get; set; }

        /// <summary>The state lexing starts in.</summary>
        public int DefaultState { get; set; }

        public SyntaxOptions Options { get; set; }

        public ILexScheme Scheme
        {
            get { return m_scheme; }
        }

        /// <summary>The scheme as XML; setting it loads the scheme and tells the notifiers.</summary>
        public string XmlScheme
        {
            get
            {
                return m_xmlScheme;
            }

            set
            {
                m_xmlScheme = value;
                m_scheme.LoadFromXml(value);
                foreach (var notifier in m_notifiers.ToList())
                {
                    notifier.Notification(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>The lines of text to parse.</summary>
        public IList<string> Strings
        {
            get { return m_strings; }
            set { m_strings = value ?? new List<string>(); }
        }

        public ISyntaxTree SyntaxTree
        {
            get { return m_syntaxTree; }
        }

        /// <summary>The repository code completion asks (made once by <see cref="CreateRepository"/>).</summary>
        public ICodeCompletionRepository CompletionRepository
        {
            get { return m_repository ?? (m_repository = CreateRepository()); }
        }

        public int State { get; set; }

        /// <summary>The last token lexed (-1 at the end of the text).</summary>
        public int Token { get; private set; }

        public bool Eof
        {
            get { return m_eof; }
        }

        /// <summary>Where the last token starts.</summary>
        public Point TokenPosition
        {
            get { return new Point(m_tokenStart, m_tokenLine); }
        }

        /// <summary>Where lexing has reached (the end of the last token).</summary>
        public Point CurrentPosition
        {
            get { return new Point(currentPos, m_line); }
        }

        /// <summary>The text of the last token.</summary>
        public string TokenString
        {
            get
            {
                if (m_eof || m_tokenLine != m_line || m_tokenStart >= source.Length)
                    return string.Empty;
                return source.Substring(m_tokenStart, Math.Min(currentPos, source.Length) - m_tokenStart);
            }
        }

        public void AddNotifier(INotifier notifier)
        {
            m_notifiers.Add(notifier);
        }

        public virtual ICodeCompletionRepository CreateRepository()
        {
            return null;
        }

        public IListMembers CreateListMembers()
        {
            return new ListMembers();
        }

        /// <summary>
        /// Answers a completion request at the position (a column and line of the text; <paramref name="text"/> is the
        /// line's text, <paramref name="textData"/> its styles).
        /// </summary>
        public virtual void CodeCompletion(string text, short[] textData, Point position, CodeCompletionArgs e)
        {
            if (e == null)
                throw new ArgumentNullException("e");

            var repository = CompletionRepository;
            e.NeedShow = false;
            if (repository == null || (e.CompletionType != CodeCompletionType.All && e.CompletionType != CodeCompletionType.ParameterInfo))
                return;

            // The node just left of the caret is the one being typed.
            var at = position;
            if (at.X > 0)
                at.X -= 1;
            var node = GetNodeAt(at) ?? SyntaxTree.Root;

            string name = string.Empty;
            var startPoint = position;
            var endPoint = position;
            CodeCompletionScope scope;
            var members = CreateListMembers();
            if (e.CompletionType == CodeCompletionType.All)
            {
                var member = repository.GetMemberType(text, node, ref name, ref startPoint, ref endPoint, out scope);
                int selectedIndex = -1;
                if (member != null)
                {
                    repository.FillMembers(node, position, members, member, name, scope, ref selectedIndex);
                }

                if (selectedIndex < 0 && !string.IsNullOrEmpty(name))
                {
                    selectedIndex = members.ToList().FindIndex(m => m.Name != null && m.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
                }

                e.SelIndex = selectedIndex;
            }
            else
            {
                int paramIndex;
                int paramCount;
                var method = repository.GetMethodType(text, node, ref name, ref startPoint, ref endPoint, out paramIndex, out paramCount, out scope);
                if (method != null)
                {
                    repository.FillMember(members, method, name, scope);
                    foreach (var member in members)
                    {
                        member.CurrentParamIndex = paramIndex;
                    }
                }

                e.SelIndex = members.Count > 0 ? 0 : -1;
            }

            e.Provider = members;
            e.StartPosition = startPoint;
            e.EndPosition = endPoint;
            e.NeedShow = members.Count > 0;
        }

        /// <summary>The deepest node whose range holds the position, or null.</summary>
        public ISyntaxNode GetNodeAt(Point position)
        {
            return SyntaxTree.GetNodeAt(position);
        }

        /// <summary>Adds every error of the last parse to the list.</summary>
        public void GetSyntaxErrors(IList<ISyntaxError> errors)
        {
            foreach (var error in m_syntaxTree.AllErrors())
            {
                errors.Add(error);
            }
        }

        /// <summary>The first error of the last parse whose range holds the position, or null.</summary>
        public ISyntaxError GetSyntaxErrorAt(Point position)
        {
            return m_syntaxTree.AllErrors().FirstOrDefault(error =>
                Range.Compare(error.Range.StartPoint, position) <= 0 && Range.Compare(position, error.Range.EndPoint) <= 0);
        }

        /// <summary>
        /// The style of each character of each line (-1: none), from lexing the whole text once. Errors that lexer
        /// procedures add meanwhile go to the tree, which the next <see cref="Reset()"/> clears.
        /// </summary>
        public short[][] GetTextStyles()
        {
            var styles = new short[m_strings.Count][];
            for (int i = 0; i < styles.Length; i++)
            {
                styles[i] = Enumerable.Repeat((short)-1, (m_strings[i] ?? string.Empty).Length).ToArray();
            }

            Reset(0, 0, DefaultState);
            while (true)
            {
                NextToken();
                if (Eof)
                    break;
                var style = (short)GetLexerStyle(Token);
                var line = styles[m_tokenLine];
                for (int x = m_tokenStart; x < Math.Min(currentPos, line.Length); x++)
                {
                    line[x] = style;
                }
            }

            return styles;
        }

        /// <summary>Starts again: an empty tree, lexing from the start of the text.</summary>
        public virtual void Reset()
        {
            m_syntaxTree.Clear();
            m_savedStates.Clear();
            Reset(0, 0, DefaultState);
        }

        /// <summary>Lexing goes on from the column and line given, in the state given.</summary>
        public void Reset(int line, int pos, int state)
        {
            m_line = Math.Max(0, Math.Min(line, m_strings.Count - 1));
            source = m_strings.Count > 0 ? (m_strings[m_line] ?? string.Empty) : string.Empty;
            currentPos = Math.Max(0, Math.Min(pos, source.Length));
            State = state;
            m_eof = false;
            m_tokenStart = currentPos;
            m_tokenLine = m_line;
            Token = -1;
        }

        /// <summary>Called once the derived parser has rebuilt the tree from the whole text.</summary>
        public virtual void ReparseText()
        {
            var handler = TextReparsed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>Reparses after a change at the position; true if it did.</summary>
        public virtual bool ReparseBlock(Point position)
        {
            ReparseText();
            return true;
        }

        /// <summary>Lexes the next token.</summary>
        public int NextToken()
        {
            while (currentPos >= source.Length && m_line + 1 < m_strings.Count)
            {
                m_line++;
                currentPos = 0;
                source = m_strings[m_line] ?? string.Empty;
            }

            m_tokenLine = m_line;
            m_tokenStart = currentPos;
            if (currentPos >= source.Length)
            {
                m_eof = true;
                Token = -1;
                return Token;
            }

            int state = State;
            StateProcs procs;
            LexerProc proc = null;
            if (m_procs.TryGetValue(state, out procs) && !procs.ByChar.TryGetValue(source[currentPos], out proc) && procs.Default != null)
            {
                proc = procs.Default;
                currentPos++;
            }

            int token = proc != null ? proc() : -1;
            if (currentPos == m_tokenStart && State == state)
            {
                currentPos++;
            }

            currentPos = Math.Min(currentPos, source.Length);
            Token = token;
            return token;
        }

        /// <summary>Remembers where lexing is, to go back to with <see cref="RestoreState()"/>.</summary>
        public void SaveState()
        {
            m_savedStates.Push(new LexerPosition
            {
                Line = m_line, Pos = currentPos, State = State, Token = Token, TokenStart = m_tokenStart, TokenLine = m_tokenLine, Eof = m_eof,
            });
        }

        /// <summary>Goes back to where the last <see cref="SaveState"/> was.</summary>
        public void RestoreState()
        {
            RestoreState(true);
        }

        /// <summary>Forgets the last <see cref="SaveState"/>, going back there if <paramref name="restore"/>.</summary>
        public void RestoreState(bool restore)
        {
            var saved = m_savedStates.Pop();
            if (restore)
            {
                m_line = saved.Line;
                source = m_strings.Count > 0 ? (m_strings[m_line] ?? string.Empty) : string.Empty;
                currentPos = saved.Pos;
                State = saved.State;
                Token = saved.Token;
                m_tokenStart = saved.TokenStart;
                m_tokenLine = saved.TokenLine;
                m_eof = saved.Eof;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_notifiers.Clear();
                m_procs.Clear();
                TextReparsed = null;
            }
        }

        /// <summary>Drops every lexer procedure; a derived parser registers its own after calling this.</summary>
        protected virtual void InitLexer()
        {
            m_procs.Clear();
        }

        /// <summary>The style index a token is shown in (-1: none).</summary>
        protected virtual int GetLexerStyle(int token)
        {
            return -1;
        }

        /// <summary>Registers the procedure for every character of the state that has none of its own.</summary>
        protected void RegisterLexerProc(int state, LexerProc proc)
        {
            GetProcs(state).Default = proc;
        }

        protected void RegisterLexerProc(int state, char ch, LexerProc proc)
        {
            GetProcs(state).ByChar[ch] = proc;
        }

        protected void RegisterLexerProc(int state, char[] chars, LexerProc proc)
        {
            foreach (var ch in chars)
                RegisterLexerProc(state, ch, proc);
        }

        protected void RegisterLexerProc(int state, char first, char last, LexerProc proc)
        {
            for (char ch = first; ch <= last; ch++)
                RegisterLexerProc(state, ch, proc);
        }

        /// <summary>The character at the lexing position ('\0' past the end of the line).</summary>
        protected char CurChar()
        {
            return currentPos < source.Length ? source[currentPos] : '\0';
        }

        /// <summary>Moves past blanks.</summary>
        protected void LexSpace()
        {
            while (currentPos < source.Length && char.IsWhiteSpace(source[currentPos]))
                currentPos++;
        }

        /// <summary>Moves past an identifier's letters, digits and underscores.</summary>
        protected void LexIdent()
        {
            while (currentPos < source.Length && (char.IsLetterOrDigit(source[currentPos]) || source[currentPos] == '_'))
                currentPos++;
        }

        /// <summary>Moves past decimal digits.</summary>
        protected void LexNum()
        {
            while (currentPos < source.Length && char.IsDigit(source[currentPos]))
                currentPos++;
        }

        private StateProcs GetProcs(int state)
        {
            StateProcs procs;
            if (!m_procs.TryGetValue(state, out procs))
            {
                procs = new StateProcs();
                m_procs.Add(state, procs);
            }
            return procs;
        }

        private sealed class StateProcs
        {
            public readonly Dictionary<char, LexerProc> ByChar = new Dictionary<char, LexerProc>();
            public LexerProc Default;
        }

        private struct LexerPosition
        {
            public int Line;
            public int Pos;
            public int State;
            public int Token;
            public int TokenStart;
            public int TokenLine;
            public bool Eof;
        }
    }
}
