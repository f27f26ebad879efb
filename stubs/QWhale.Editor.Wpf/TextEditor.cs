// A stand-in for the WPF text editor of the QWhale syntax editor (the editor library is not served by any registry).
// A text box for typing over a text block that shows the same text in the colours of the lexer's scheme; the text
// lives in a TextSource, which the lexer parses after every change. Code completion: the lexer is asked when one of
// its completion characters is typed (and, with AutoShowOnWordBreak, at a word break), on Ctrl+Space or Alt+Down
// (CompleteWord) and Ctrl+Shift+Space (ParameterInfo); its members are offered in a list under the caret.

using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using QWhale.Syntax;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Drawing.Point;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace QWhale.Editor.Wpf
{
    [Flags]
    public enum CodeCompletionFlags
    {
        None = 0,

        /// <summary>A member list opens when a word-break character is typed.</summary>
        AutoShowOnWordBreak = 1,
    }

    /// <summary>The list of members that completion offers.</summary>
    public class CodeCompletionBox
    {
        public CodeCompletionBox()
        {
            CompletionFlags = CodeCompletionFlags.AutoShowOnWordBreak;
        }

        public CodeCompletionFlags CompletionFlags { get; set; }
    }

    /// <summary>The selected text of an editor.</summary>
    public class Selection
    {
        private readonly TextBox m_box;

        internal Selection(TextBox box)
        {
            m_box = box;
        }

        public int SelectionLength
        {
            get { return m_box.SelectionLength; }
        }

        public void Delete()
        {
            m_box.SelectedText = string.Empty;
        }

        public void DeleteRight()
        {
            if (m_box.SelectionLength > 0)
                Delete();
            else if (m_box.CaretIndex < m_box.Text.Length)
                m_box.Text = m_box.Text.Remove(m_box.CaretIndex, 1);
        }

        public void SelectAll()
        {
            m_box.SelectAll();
        }

        public bool CanCut()
        {
            return m_box.SelectionLength > 0;
        }

        public bool CanCopy()
        {
            return m_box.SelectionLength > 0;
        }

        public bool CanPaste()
        {
            return Clipboard.ContainsText();
        }

        public void Cut()
        {
            m_box.Cut();
        }

        public void Copy()
        {
            m_box.Copy();
        }

        public void Paste()
        {
            m_box.Paste();
        }
    }

    public class TextEditor : UserControl
    {
        private readonly TextBox m_box = new TextBox();
        private readonly TextBlock m_colours = new TextBlock();
        private readonly Popup m_popup = new Popup();
        private readonly ListBox m_list = new ListBox();
        private readonly ToolTip m_parameterTip = new ToolTip();
        private TextSource m_source;
        private CodeCompletionArgs m_completion;
        private char m_typed;
        private bool m_syncing;

        public TextEditor()
        {
            CodeCompletionBox = new CodeCompletionBox();
            Selection = new Selection(m_box);

            m_box.AcceptsReturn = true;
            m_box.IsUndoEnabled = false;
            m_box.Background = Brushes.Transparent;
            m_box.Foreground = Brushes.Transparent;
            m_box.CaretBrush = Brushes.Black;
            m_box.BorderThickness = new Thickness(0);
            m_box.Padding = new Thickness(0);
            m_colours.Padding = new Thickness(2, 0, 2, 0);
            m_box.TextChanged += Box_TextChanged;
            m_box.SelectionChanged += Box_SelectionChanged;
            m_box.PreviewKeyDown += Box_PreviewKeyDown;
            m_box.PreviewTextInput += (sender, e) => m_typed = string.IsNullOrEmpty(e.Text) ? '\0' : e.Text[0];

            m_list.MouseDoubleClick += (sender, e) => CommitCompletion();
            m_popup.Child = m_list;
            m_popup.PlacementTarget = m_box;
            m_popup.Placement = PlacementMode.RelativePoint;
            m_popup.StaysOpen = false;
            m_parameterTip.PlacementTarget = m_box;

            // Focus given to the editor goes on to the text box.
            GotKeyboardFocus += (sender, e) =>
            {
                if (e.NewFocus == this)
                    m_box.Focus();
            };

            var grid = new Grid();
            grid.Children.Add(m_colours);
            grid.Children.Add(m_box);
            grid.Children.Add(m_popup);
            Content = grid;

            Source = new TextSource();
        }

        public event EventHandler TextChanged;

        public event EventHandler<NotifyEventArgs> SourceStateChanged;

        public TextSource Source
        {
            get
            {
                return m_source;
            }

            set
            {
                if (m_source != null)
                {
                    m_source.TextChanged -= Source_TextChanged;
                    m_source.StateChanged -= Source_StateChanged;
                }

                m_source = value ?? new TextSource();
                m_source.TextChanged += Source_TextChanged;
                m_source.StateChanged += Source_StateChanged;
                ShowSource();
            }
        }

        /// <summary>The parser that reads and colours the text.</summary>
        public SyntaxParser Lexer
        {
            get { return m_source.Lexer; }
            set { m_source.Lexer = value; }
        }

        public TextLines Lines
        {
            get { return m_source.Lines; }
        }

        public CodeCompletionBox CodeCompletionBox { get; private set; }

        public Selection Selection { get; private set; }

        /// <summary>The caret: a column (X) and a line (Y).</summary>
        public Point Position
        {
            get { return m_source.Position; }
        }

        public string Text
        {
            get { return m_source.Text; }
        }

        /// <summary>Offers the members that fit at the caret.</summary>
        public void CompleteWord()
        {
            RequestCompletion(CodeCompletionType.All, '\0');
        }

        /// <summary>Shows the parameters of the function or operator at the caret.</summary>
        public void ParameterInfo()
        {
            RequestCompletion(CodeCompletionType.ParameterInfo, '\0');
        }

        private void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_syncing)
                return;
            m_syncing = true;
            try
            {
                m_source.ReplaceText(m_box.Text, PositionOf(m_box.CaretIndex));
            }
            finally
            {
                m_syncing = false;
            }

            AfterTextChanged();

            var typed = m_typed;
            m_typed = '\0';
            if (typed != '\0' && Lexer != null)
            {
                if (Lexer.CodeCompletionStopChars.Contains(typed))
                    m_popup.IsOpen = false;
                else if (Lexer.CodeCompletionChars.Contains(typed))
                    RequestCompletion(CodeCompletionType.Context, typed);
                else if ((CodeCompletionBox.CompletionFlags & CodeCompletionFlags.AutoShowOnWordBreak) != 0 && Lines.Delimiters.Contains(typed))
                    RequestCompletion(CodeCompletionType.All, typed);
            }
        }

        private void Box_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!m_syncing)
                m_source.MoveTo(PositionOf(m_box.CaretIndex));
        }

        private void Source_TextChanged(object sender, EventArgs e)
        {
            if (m_syncing)
                return;
            ShowSource();
            AfterTextChanged();
        }

        private void Source_StateChanged(object sender, NotifyEventArgs e)
        {
            if (!m_syncing && (e.State & NotifyState.PositionChanged) != 0)
            {
                m_syncing = true;
                m_box.CaretIndex = Math.Min(m_source.GetCharIndexFromPosition(m_source.Position), m_box.Text.Length);
                m_syncing = false;
            }

            ShowColours();
            var handler = SourceStateChanged;
            if (handler != null)
                handler(this, e);
        }

        private void AfterTextChanged()
        {
            var handler = TextChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);

            // The text is parsed again after every change, as the editor's background parse would.
            m_source.FormatText();
            ShowColours();
        }

        private void ShowSource()
        {
            m_syncing = true;
            m_box.Text = m_source.Text;
            m_box.CaretIndex = Math.Min(m_source.GetCharIndexFromPosition(m_source.Position), m_box.Text.Length);
            m_syncing = false;
            ShowColours();
        }

        /// <summary>Shows the text in the styles of the last lex (and the bracket matching the one at the caret in bold).</summary>
        private void ShowColours()
        {
            m_colours.FontFamily = m_box.FontFamily;
            m_colours.FontSize = m_box.FontSize;
            m_colours.Inlines.Clear();
            var styles = m_source.Styles;
            var brace = m_source.BracesOptions == BracesOptions.Highlight ? MatchingBraces() : new Point[0];
            for (int y = 0; y < m_source.Lines.Count; y++)
            {
                if (y > 0)
                    m_colours.Inlines.Add(new LineBreak());
                var line = m_source.Lines[y];
                for (int x = 0; x < line.Length; x++)
                {
                    short style = styles != null && y < styles.Length && x < styles[y].Length ? styles[y][x] : (short)-1;
                    var run = new Run(line[x].ToString());
                    if (style >= 0 && Lexer != null && style < Lexer.Scheme.Styles.Count)
                    {
                        var lexStyle = Lexer.Scheme.Styles[style];
                        if (!lexStyle.ForeColor.IsEmpty)
                            run.Foreground = new SolidColorBrush(Color.FromArgb(lexStyle.ForeColor.A, lexStyle.ForeColor.R, lexStyle.ForeColor.G, lexStyle.ForeColor.B));
                        if ((lexStyle.FontStyle & System.Drawing.FontStyle.Bold) != 0)
                            run.FontWeight = FontWeights.Bold;
                        if ((lexStyle.FontStyle & System.Drawing.FontStyle.Italic) != 0)
                            run.FontStyle = FontStyles.Italic;
                    }

                    if (brace.Contains(new Point(x, y)))
                        run.FontWeight = FontWeights.Bold;
                    m_colours.Inlines.Add(run);
                }
            }
        }

        /// <summary>The bracket at (or just left of) the caret and its match on the same line.</summary>
        private Point[] MatchingBraces()
        {
            const string open = "([{";
            const string close = ")]}";
            var position = m_source.Position;
            var line = m_source.Lines[position.Y];
            foreach (var x in new[] { position.X, position.X - 1 })
            {
                if (x < 0 || x >= line.Length)
                    continue;
                int kind = open.IndexOf(line[x]);
                int step = 1;
                if (kind < 0)
                {
                    kind = close.IndexOf(line[x]);
                    step = -1;
                }

                if (kind < 0)
                    continue;
                int depth = 0;
                for (int i = x; i >= 0 && i < line.Length; i += step)
                {
                    if (line[i] == open[kind])
                        depth += step;
                    else if (line[i] == close[kind])
                        depth -= step;
                    if (depth == 0)
                        return new[] { new Point(x, position.Y), new Point(i, position.Y) };
                }
            }

            return new Point[0];
        }

        private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (m_popup.IsOpen)
            {
                switch (e.Key)
                {
                    case Key.Down:
                        m_list.SelectedIndex = Math.Min(m_list.SelectedIndex + 1, m_list.Items.Count - 1);
                        e.Handled = true;
                        return;
                    case Key.Up:
                        m_list.SelectedIndex = Math.Max(m_list.SelectedIndex - 1, 0);
                        e.Handled = true;
                        return;
                    case Key.Enter:
                    case Key.Tab:
                        CommitCompletion();
                        e.Handled = true;
                        return;
                    case Key.Escape:
                        m_popup.IsOpen = false;
                        e.Handled = true;
                        return;
                }
            }

            if (e.SystemKey == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                CompleteWord();
                e.Handled = true;
            }
            else if (control && e.Key == Key.Space)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    ParameterInfo();
                else
                    CompleteWord();
                e.Handled = true;
            }
            else if (control && e.Key == Key.Z)
            {
                m_source.Undo();
                e.Handled = true;
            }
            else if (control && e.Key == Key.Y)
            {
                m_source.Redo();
                e.Handled = true;
            }
        }

        private void RequestCompletion(CodeCompletionType type, char keyChar)
        {
            if (Lexer == null)
                return;
            var position = m_source.Position;
            var args = new CodeCompletionArgs { CompletionType = type, KeyChar = keyChar, SelIndex = -1 };
            var line = m_source.Lines[position.Y];
            var styles = m_source.Styles;
            Lexer.CodeCompletion(line, styles != null && position.Y < styles.Length ? styles[position.Y] : null, position, args);
            if (!args.NeedShow || args.Provider == null || args.Provider.Count == 0)
                return;

            var caret = m_box.GetRectFromCharacterIndex(m_box.CaretIndex);
            if (args.CompletionType == CodeCompletionType.ParameterInfo)
            {
                var member = args.Provider[0];
                m_parameterTip.Content = member.Name + member.GetParamText(false) + Environment.NewLine + member.Description;
                m_parameterTip.Placement = PlacementMode.RelativePoint;
                m_parameterTip.HorizontalOffset = caret.Left;
                m_parameterTip.VerticalOffset = caret.Bottom;
                m_parameterTip.IsOpen = true;
                return;
            }

            m_completion = args;
            m_list.ItemsSource = args.Provider.Select(m => m.DisplayText).ToList();
            m_list.SelectedIndex = Math.Max(0, args.SelIndex);
            m_popup.HorizontalOffset = caret.Left;
            m_popup.VerticalOffset = caret.Bottom;
            m_popup.IsOpen = true;
        }

        /// <summary>Puts the chosen member in place of the text the completion was to replace.</summary>
        private void CommitCompletion()
        {
            m_popup.IsOpen = false;
            if (m_completion == null || m_list.SelectedIndex < 0)
                return;
            var member = m_completion.Provider[m_list.SelectedIndex];
            int start = m_source.GetCharIndexFromPosition(m_completion.StartPosition);
            int end = Math.Max(start, m_source.GetCharIndexFromPosition(m_completion.EndPosition));
            m_completion = null;
            m_source.MoveToChar(start);
            m_source.DeleteRight(end - start);
            m_source.Insert(member.Name);
            m_box.Focus();
        }

        private Point PositionOf(int charIndex)
        {
            return m_source.GetPositionFromCharIndex(charIndex);
        }
    }
}
