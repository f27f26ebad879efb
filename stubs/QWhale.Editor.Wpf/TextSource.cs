// A stand-in for the text source of the QWhale syntax editor (the editor library is not served by any registry):
// the lines of text an editor shows, the caret, edits with undo, and the lexer that parses and colours the text.
// It touches no WPF type, so it can be used (and the lexer driven) without a window.

using System;
using System.Collections.Generic;
using System.Drawing;
using QWhale.Syntax;

namespace QWhale.Editor.Wpf
{
    [Flags]
    public enum NotifyState
    {
        None = 0,
        PositionChanged = 1,
        TextChanged = 2,
    }

    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(NotifyState state)
        {
            State = state;
        }

        public NotifyState State { get; private set; }
    }

    public enum BracesOptions
    {
        None,

        /// <summary>The bracket matching the one at the caret is shown in bold.</summary>
        Highlight,
    }

    /// <summary>The lines of a text source, with the characters that end a word.</summary>
    public class TextLines : List<string>
    {
        public TextLines()
        {
            Add(string.Empty);
            Delimiters = " \t,.;:()[]{}+-*/%=<>!~&|^@\"'".ToCharArray();
        }

        public char[] Delimiters { get; set; }
    }

    public class TextSource : IDisposable
    {
        private readonly TextLines m_lines = new TextLines();
        private readonly Stack<Snapshot> m_undo = new Stack<Snapshot>();
        private readonly Stack<Snapshot> m_redo = new Stack<Snapshot>();
        private SyntaxParser m_lexer;
        private Point m_position;

        public event EventHandler TextChanged;

        public event EventHandler<NotifyEventArgs> StateChanged;

        public TextLines Lines
        {
            get { return m_lines; }
        }

        /// <summary>The parser that reads the lines.</summary>
        public SyntaxParser Lexer
        {
            get
            {
                return m_lexer;
            }

            set
            {
                m_lexer = value;
                if (m_lexer != null)
                    m_lexer.Strings = m_lines;
            }
        }

        public BracesOptions BracesOptions { get; set; }

        /// <summary>The style of each character of each line, as of the last <see cref="FormatText"/>.</summary>
        public short[][] Styles { get; private set; }

        public string Text
        {
            get
            {
                return string.Join(Environment.NewLine, m_lines);
            }

            set
            {
                SetText(value ?? string.Empty, m_position, true);
            }
        }

        /// <summary>The caret: a column (X) and a line (Y).</summary>
        public Point Position
        {
            get { return m_position; }
            set { MoveTo(value); }
        }

        public void MoveTo(Point position)
        {
            var y = Math.Max(0, Math.Min(position.Y, m_lines.Count - 1));
            var x = Math.Max(0, Math.Min(position.X, m_lines[y].Length));
            var moved = new Point(x, y);
            if (moved != m_position)
            {
                m_position = moved;
                OnStateChanged(NotifyState.PositionChanged);
            }
        }

        public void MoveToChar(int index)
        {
            MoveTo(GetPositionFromCharIndex(index));
        }

        /// <summary>The index in <see cref="Text"/> of a column and line.</summary>
        public int GetCharIndexFromPosition(Point position)
        {
            int index = 0;
            for (int y = 0; y < position.Y && y < m_lines.Count; y++)
                index += m_lines[y].Length + Environment.NewLine.Length;
            return index + position.X;
        }

        /// <summary>The column and line of an index in <see cref="Text"/>.</summary>
        public Point GetPositionFromCharIndex(int index)
        {
            int y = 0;
            while (y < m_lines.Count - 1 && index > m_lines[y].Length)
            {
                index -= m_lines[y].Length + Environment.NewLine.Length;
                y++;
            }
            return new Point(Math.Max(0, Math.Min(index, m_lines[y].Length)), y);
        }

        /// <summary>Inserts the text at the caret and moves the caret past it.</summary>
        public void Insert(string text)
        {
            var index = GetCharIndexFromPosition(m_position);
            text = text ?? string.Empty;
            SetText(Text.Insert(index, text), m_position, true, index + text.Length);
        }

        /// <summary>Deletes characters right of the caret.</summary>
        public void DeleteRight(int count)
        {
            var index = GetCharIndexFromPosition(m_position);
            var text = Text;
            count = Math.Max(0, Math.Min(count, text.Length - index));
            if (count > 0)
                SetText(text.Remove(index, count), m_position, true);
        }

        /// <summary>Lexes the text for its colours and has the lexer parse it again.</summary>
        public void FormatText()
        {
            if (m_lexer != null)
            {
                m_lexer.Strings = m_lines;
                Styles = m_lexer.GetTextStyles();
                m_lexer.ReparseText();
            }
        }

        /// <summary>The syntax error found at a column and line by the last parse, or null.</summary>
        public ISyntaxError GetSyntaxErrorAt(int x, int y)
        {
            return m_lexer != null ? m_lexer.GetSyntaxErrorAt(new Point(x, y)) : null;
        }

        public bool CanUndo()
        {
            return m_undo.Count > 0;
        }

        public bool CanRedo()
        {
            return m_redo.Count > 0;
        }

        public void Undo()
        {
            if (CanUndo())
            {
                m_redo.Push(new Snapshot(Text, m_position));
                var snapshot = m_undo.Pop();
                SetText(snapshot.Text, snapshot.Position, false);
            }
        }

        public void Redo()
        {
            if (CanRedo())
            {
                m_undo.Push(new Snapshot(Text, m_position));
                var snapshot = m_redo.Pop();
                SetText(snapshot.Text, snapshot.Position, false);
            }
        }

        /// <summary>Takes the text typed in an editor: kept for undo, the caret put where the editor has it.</summary>
        public void ReplaceText(string text, Point position)
        {
            SetText(text, position, true);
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
                TextChanged = null;
                StateChanged = null;
                m_lexer = null;
            }
        }

        private void SetText(string text, Point position, bool recordUndo, int caretIndex = -1)
        {
            var old = Text;
            if (old == text)
            {
                MoveTo(position);
                return;
            }

            if (recordUndo)
            {
                m_undo.Push(new Snapshot(old, m_position));
                m_redo.Clear();
            }

            m_lines.Clear();
            m_lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));
            m_position = new Point(-1, -1);
            MoveTo(caretIndex >= 0 ? GetPositionFromCharIndex(caretIndex) : position);

            var handler = TextChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
            OnStateChanged(NotifyState.TextChanged);
        }

        private void OnStateChanged(NotifyState state)
        {
            var handler = StateChanged;
            if (handler != null)
                handler(this, new NotifyEventArgs(state));
        }

        private struct Snapshot
        {
            public Snapshot(string text, Point position)
            {
                Text = text;
                Position = position;
            }

            public readonly string Text;
            public readonly Point Position;
        }
    }
}
