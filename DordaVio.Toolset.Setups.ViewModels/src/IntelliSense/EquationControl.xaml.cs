/*
 * Hosts a text editor for one equation and keeps its text in step with the Equation dependency
 * property, using m_maskEquationChanges so that the two sides do not echo each other's changes. An
 * EquationParser serves as the editor's lexer and supplies syntax nodes, errors and method
 * lookups. Every edit sets m_reparsePending, and the parser's TextReparsed event clears it and
 * refreshes HasErrors and HelpContext. Caret movement updates PositionText, HelpContext and
 * ErrorText. Three commands insert a channel, lookup table or function at the caret, choosing
 * between replacing the node there, filling a function parameter, replacing a selection or a lone
 * "0", and a plain insert. The DataContext is taken as a MathChannelViewModel, and changes to its
 * input collections force the help to be recomputed.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms.Design;

using QWhale.Syntax;
using System.Collections.Specialized;

using QWhale.Editor.Wpf;
using QWhale.Syntax.Lexer;
using DordaVio.Toolset.Setups.LookupTables;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions;
using DordaVio.Toolset.Setups.ViewModels.Nodes;
using DordaVio.Toolset.ViewModels;

using Key=System.Windows.Input.Key;
using Point=System.Drawing.Point;
using Size=System.Drawing.Size;
#endregion

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    /// <summary>
    /// Interaction logic for EquationControl.xaml
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public partial class EquationControl : UserControl, IDisposable
    {
        #region Constructors and Destructors

        public EquationControl()
        {
            // The mask stays set until the constructor ends, so text changes raised while the
            // editor is being wired up are not written back into Equation.
            m_maskEquationChanges = true;

            // The commands are created before InitializeComponent, so markup evaluated there can
            // already reach them.
            InsertChannelCommand = new ParameterCommand<string>(InsertChannel);
            InsertLookupTableCommand = new ParameterCommand<string>(InsertLookupTable);
            InsertFunctionCommand = new ParameterCommand<string>(InsertFunction);

            this.InitializeComponent();

            // The control owns this text source and disposes it in Dispose.
            m_textSource = new TextSource();
            // Adjust brace behavior
            m_textSource.BracesOptions = BracesOptions.Highlight;

            m_textEditor.Source = m_textSource;
            // SourceStateChanged drives the position, help and error updates, and TextChanged
            // writes the text back and marks a reparse as pending.
            m_textEditor.SourceStateChanged += m_textEditor_SourceStateChanged;
            m_textEditor.TextChanged += m_textEditor_TextChanged;

            // Remove '.' from the list of delimiters for now in order
            // to include any typed tool runtimes.
            m_textEditor.Lines.Delimiters =
                m_textEditor.Lines.Delimiters.Where(delim => !EquationDefinitions.Delimiters.Contains(delim)).ToArray();

            // Only display code-completion window with ALT+DOWN
            m_textEditor.CodeCompletionBox.CompletionFlags &= ~CodeCompletionFlags.AutoShowOnWordBreak;

            // The parser is also the editor's lexer, so node lookups, syntax errors and the
            // completion repository all come from the same parse. Its TextReparsed event is what
            // clears m_reparsePending.
            m_parser = new EquationParser();
            m_parser.TextReparsed += m_parser_TextReparsed;
            m_textEditor.Lexer = m_parser;

            // The view model is hooked on each DataContext change, not here, because the
            // DataContext is usually not yet set while the constructor runs.
            this.DataContextChanged += EquationControl_DataContextChanged;

            m_maskEquationChanges = false;
        }

        /// <summary>
        /// Standard dispose pattern. All the work is in Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does anything, and no finalizer appears in this class. Each
        /// field is set to null after it is released, so a second call skips those blocks.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose managed objects
                DataContextChanged -= EquationControl_DataContextChanged;
                // Detaches from the view model's collections. It does nothing when no view model
                // is hooked.
                UnhookViewModel();

                if (m_textEditor != null)
                {
                    m_textEditor.SourceStateChanged -= m_textEditor_SourceStateChanged;
                    m_textEditor.TextChanged -= m_textEditor_TextChanged;
                    m_textEditor = null;
                }

                if (m_textSource != null)
                {
                    m_textSource.Dispose();
                    m_textSource = null;
                }

                if (m_parser != null)
                {
                    // Unsubscribes before disposing, so a late reparse cannot call back into a
                    // half-disposed control.
                    m_parser.TextReparsed -= m_parser_TextReparsed;
                    m_parser.Dispose();
                    m_parser = null;
                }
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Null after Dispose. The Setup and OutputChannel callbacks check for this.
        /// </summary>
        private EquationParser m_parser;
        private TextSource m_textSource;
        /// <summary>
        /// A re-entrancy guard. It is true while the control itself writes Equation or the editor
        /// text, so OnEquationChanged and m_textEditor_TextChanged do not feed each other's changes
        /// back.
        /// </summary>
        private bool m_maskEquationChanges;
        /// <summary>
        /// Taken from the DataContext. It is null when there is none.
        /// </summary>
        private MathChannelViewModel m_viewModel;
        /// <summary>
        /// Every text change sets this, and TextReparsed clears it. While it is set the syntax tree
        /// may be stale: UpdateHelp then returns early, and EnsureParsed forces a parse.
        /// </summary>
        private bool m_reparsePending;
        /// <summary>
        /// The caret position that help was last computed for. (-1,-1) never equals a real caret,
        /// so storing it forces the next UpdateHelp to recompute. UpdateErrorText also reads this
        /// position rather than the live caret.
        /// </summary>
        private Point m_lastPosition;

        #endregion

        #region Public Properties and Dependency Properties

        /// <summary>
        /// Gets or sets the equation of this control.
        /// </summary>
        public string Equation
        {
            get { return (string) GetValue(EquationProperty);}
            set { SetValue(EquationProperty, value); }
        }
        /// <summary>
        /// Defaults to null. Each change runs OnEquationChanged, which copies the value into the
        /// editor.
        /// </summary>
        private static readonly DependencyProperty EquationProperty =
            DependencyProperty.Register(
                "Equation", typeof(string), typeof(EquationControl), 
                new FrameworkPropertyMetadata(null, OnEquationChanged));
        private static void OnEquationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var c = (EquationControl) sender;
            c.OnEquationChanged(e.NewValue as string);
        }
        /// <summary>
        /// Copies an outside change into the text source and formats it at once. A change the
        /// control made itself is skipped because the mask is set. While the mask is set, a
        /// TextChanged raised by the assignment does not write the value back into Equation, but it
        /// still marks a reparse as pending.
        /// </summary>
        private void OnEquationChanged(string equation)
        {
            if (!m_maskEquationChanges)
            {
                m_maskEquationChanges = true;
                m_textSource.Text = equation;
                m_textSource.FormatText();
                m_maskEquationChanges = false;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="Setups.Setup"/>.
        /// </summary>
        public Setup Setup
        {
            get { return (Setup) GetValue(SetupProperty);}
            set { SetValue(SetupProperty, value); }
        }
        private static readonly DependencyProperty SetupProperty =
            DependencyProperty.Register(
                "Setup", typeof (Setup), typeof (EquationControl),
                new FrameworkPropertyMetadata(null, OnSetupChanged));
        private static void OnSetupChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var c = (EquationControl) sender;
            c.OnSetupChanged(e.NewValue as Setup);
        }
        /// <summary>
        /// Passes the setup on to the parser. This is skipped once Dispose has cleared m_parser.
        /// </summary>
        private void OnSetupChanged(Setup setup)
        {
            if (m_parser != null)
                m_parser.Setup = setup;
        }

        /// <summary>
        /// Gets or sets the <see cref="MathChannel"/> to define this equation for.
        /// </summary>
        public string OutputChannel
        {
            get { return (string) GetValue(OutputChannelProperty); }
            set { SetValue(OutputChannelProperty, value); }
        }
        private static readonly DependencyProperty OutputChannelProperty =
            DependencyProperty.Register(
                "OutputChannel", typeof(string), typeof(EquationControl), 
                new FrameworkPropertyMetadata(null, OnOutputChannelChanged));
        private static void OnOutputChannelChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var c = (EquationControl) sender;
            c.OnOutputChannelChanged(e.NewValue as string);
        }
        /// <summary>
        /// Passes the output channel name on to the parser. This is skipped once Dispose has
        /// cleared m_parser.
        /// </summary>
        private void OnOutputChannelChanged(string outputChannel)
        {
            if (m_parser != null)
                m_parser.OutputChannel = outputChannel;
        }

        /// <summary>
        /// Indicates whether the equation contains errors.
        /// </summary>
        public bool HasErrors
        {
            // A read-only dependency property: the getter reads through the public
            // DependencyProperty, and the private setter needs the key.
            get { return (bool)GetValue(HasErrorsProperty.DependencyProperty); }
            private set { SetValue(HasErrorsProperty, value); }
        }
        /// <summary>
        /// Defaults to false. Only UpdateHasErrors assigns it, after each reparse.
        /// </summary>
        private static readonly DependencyPropertyKey HasErrorsProperty =
            DependencyProperty.RegisterReadOnly(
                "HasErrors", typeof(bool), typeof(EquationControl), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Gets a command to insert a channel with a specific name into the equation.
        /// </summary>
        public ParameterCommand<string> InsertChannelCommand { get; private set; }

        /// <summary>
        /// Gets a command to insert a lookup table with a specific name into the equation.
        /// </summary>
        public ParameterCommand<string> InsertLookupTableCommand { get; private set; }

        /// <summary>
        /// Gets a command to insert a function with a specific name into the equation.
        /// </summary>
        public ParameterCommand<string> InsertFunctionCommand { get; private set; }

        /// <summary>
        /// Gets the help context.
        /// </summary>
        public HelpContext HelpContext
        {
            get { return (HelpContext) GetValue(HelpContextProperty.DependencyProperty); }
            private set { SetValue(HelpContextProperty, value); }
        }
        /// <summary>
        /// The default is NullHelpContext.Instance, and UpdateHelp also falls back to it, so this
        /// property is never set to null.
        /// </summary>
        private static readonly DependencyPropertyKey HelpContextProperty =
            DependencyProperty.RegisterReadOnly(
                "HelpContext", typeof(HelpContext), typeof(EquationControl), new FrameworkPropertyMetadata(NullHelpContext.Instance));

        /// <summary>
        /// Gets the error text.
        /// </summary>
        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty.DependencyProperty); }
            private set { SetValue(ErrorTextProperty, value); }
        }
        /// <summary>
        /// Null when no syntax error sits at m_lastPosition.
        /// </summary>
        private static readonly DependencyPropertyKey ErrorTextProperty =
            DependencyProperty.RegisterReadOnly(
                "ErrorText", typeof(string), typeof(EquationControl), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Gets the position text.
        /// </summary>
        public string PositionText
        {
            get { return (string)GetValue(PositionTextProperty.DependencyProperty); }
            private set { SetValue(PositionTextProperty, value); }
        }
        /// <summary>
        /// Filled by UpdatePositionLabel as a one-based line and column.
        /// </summary>
        private static readonly DependencyPropertyKey PositionTextProperty =
            DependencyProperty.RegisterReadOnly(
                "PositionText", typeof(string), typeof(EquationControl), new FrameworkPropertyMetadata(null));

        #endregion

        #region Non-Public Properties

        /// <summary>
        /// Gets the active node.
        /// </summary>
        /// <value>The active node.</value>
        private ISyntaxNode ActiveNode
        {
            // Looks up the node one column left of the caret, which is the character just typed or
            // just passed. For example, with the caret at column 5 after "abc+x", the lookup uses
            // column 4 and finds "x". At column 0 the column is left unchanged.
            get
            {
                // Get the node under the caret.
                var charPos = m_textEditor.Position;
                if (charPos.X > 0)
                    charPos.X -= 1;
                ISyntaxNode node = m_parser.GetNodeAt(charPos);

                return node;
            }
        }

        #endregion

        #region Non-Public Methods

        /// <summary>
        /// The handler is rehooked on every change, so the control always listens to the current
        /// view model only.
        /// </summary>
        private void EquationControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            HookupViewModel();
        }

        private void UnhookViewModel()
        {
            if (m_viewModel != null)
            {
                m_viewModel.ChannelInputs.CollectionChanged -= m_viewModel_ChannelInputs_CollectionChanged;
                m_viewModel.LookupTableInputs.CollectionChanged -= m_viewModel_LookupTableInputs_CollectionChanged;
                m_viewModel = null;
            }
        }

        /// <summary>
        /// Unhooks the previous view model first, so it stops calling into this control. The direct
        /// cast requires the DataContext to be null or a MathChannelViewModel; any other type
        /// throws.
        /// </summary>
        private void HookupViewModel()
        {
            UnhookViewModel();

            m_viewModel = (MathChannelViewModel)DataContext;
            if (m_viewModel != null)
            {
                m_viewModel.ChannelInputs.CollectionChanged += m_viewModel_ChannelInputs_CollectionChanged;
                m_viewModel.LookupTableInputs.CollectionChanged += m_viewModel_LookupTableInputs_CollectionChanged;
            }
        }

        /// <summary>
        /// The available channels changed, so help for an unmoved caret may now differ. Resetting
        /// m_lastPosition defeats UpdateHelp's same-position early return.
        /// </summary>
        private void m_viewModel_ChannelInputs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Force update help and autocompletion
            m_lastPosition = new Point(-1, -1);
            UpdateHelp();
        }

        /// <summary>
        /// Same as for channel inputs: a changed set of lookup tables makes the current help stale.
        /// </summary>
        private void m_viewModel_LookupTableInputs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Force update help and autocompletion
            m_lastPosition = new Point(-1, -1);
            UpdateHelp();
        }

        /// <summary>
        /// Help is recomputed only when the caret moves, but the error text is refreshed on every
        /// state change. UpdateErrorText reads m_lastPosition, so it runs after UpdateHelp has had
        /// the chance to store the new caret position.
        /// </summary>
        private void m_textEditor_SourceStateChanged(object sender, NotifyEventArgs e)
        {
            // position changed
            if ((e.State & NotifyState.PositionChanged) == NotifyState.PositionChanged)
            {
                UpdatePositionLabel();
                UpdateHelp();
            }

            UpdateErrorText();
        }

        /// <summary>
        /// Writes the editor text into Equation unless the control is the one changing the text.
        /// Either way the tree is now stale, so a reparse is marked pending and the last position
        /// is reset so help will recompute after the parse.
        /// </summary>
        void m_textEditor_TextChanged(object sender, EventArgs e)
        {
            if (!m_maskEquationChanges)
            {
                m_maskEquationChanges = true;
                Equation = m_textEditor.Text;
                m_maskEquationChanges = false;
            }

            m_reparsePending = true;
            
            // Force update help and autocompletion
            m_lastPosition = new Point(-1, -1);
        }

        /// <summary>
        /// Forces a synchronous format and parse when an edit is still unparsed. The insert
        /// commands call this first so that ActiveNode reflects the current text.
        /// </summary>
        private void EnsureParsed()
        {
            if (m_reparsePending)
                m_textSource.FormatText();
        }

        private void UpdatePositionLabel()
        {
            Point caretPosition = m_textEditor.Position;
            PositionText = string.Format(CultureInfo.CurrentCulture, 
                IntelliSenseResources.Status_LineColumnFormatString, caretPosition.Y + 1, caretPosition.X + 1);
        }

        /// <summary>
        /// Returns early while the tree is stale or the caret has not moved. Otherwise it asks the
        /// parser's completion repository which method the node at the caret belongs to. It builds
        /// a HelpContext only when the result is a Method, and falls back to NullHelpContext.
        /// </summary>
        private void UpdateHelp()
        {
            if (m_reparsePending || m_textEditor.Position == m_lastPosition)
                return;

            // The position is stored before the lookup, so repeated state notifications at the
            // same caret do no further work.
            m_lastPosition = m_textEditor.Position;

            HelpContext help = null;
            var node = ActiveNode;
            if (node != null)
            {
                var functionName = string.Empty;
                var position = new Point(-1, -1);
                // The caret is stepped back one column here too, matching the node that ActiveNode
                // returned.
                Point charPos = m_textEditor.Position;
                if (charPos.X > 0)
                    charPos.X -= 1;

                int parameterIndex;
                int parameterCount;
                CodeCompletionScope declaringScope;
                var compHlpText = m_parser.CompletionRepository.GetMethodType(string.Empty, node, ref functionName, ref charPos, ref position, out parameterIndex, out parameterCount, out declaringScope);

                // Update help as well because we are already here and have all the information from parser
                var method = compHlpText as Method;
                if (method != null)
                {
                    // The current HelpContext is passed in along with the view model, the node and
                    // the method.
                    help = HelpContext.Create(m_viewModel, HelpContext, node, method);
                }
            }

            if (help == null)
                help = NullHelpContext.Instance;
            // Assigns only when the value differs from the current one, which avoids raising a
            // property change for the same context.
            if (help != HelpContext)
                HelpContext = help;
        }

        private void UpdateErrorText()
        {
            // Uses the last position that help was computed for (X column, Y line), not the live
            // caret.
            ISyntaxError error = m_textSource.GetSyntaxErrorAt(m_lastPosition.X, m_lastPosition.Y);
            ErrorText = (error != null) ? error.Description : null;
        }

        /// <summary>
        /// The flag is cleared before UpdateHelp, because UpdateHelp returns early while a reparse
        /// is pending.
        /// </summary>
        private void m_parser_TextReparsed(object sender, EventArgs e)
        {
            // Check for errors in equation
            UpdateHasErrors();
            m_reparsePending = false;

            // Update help text, etc.
            UpdateHelp();
        }

        private void UpdateHasErrors()
        {
            var errors = new List<ISyntaxError>();
            // Collects every syntax error the parser currently reports. HasErrors is true if there
            // is at least one.
            m_parser.GetSyntaxErrors(errors);

            HasErrors = errors.Any();
        }

        [SuppressMessage("Microsoft.Globalization", 
            "CA1303:Do not pass literals as localized parameters", 
            MessageId = "DordaVio.Toolset.Setups.ViewModels.IntelliSense.EquationControl.ReplaceNode(QWhale.Syntax.ISyntaxNode,System.String)")]
        [SuppressMessage("Microsoft.Globalization", 
            "CA1303:Do not pass literals as localized parameters", 
            MessageId = "DordaVio.Toolset.Setups.ViewModels.IntelliSense.EquationControl.InsertText(System.Drawing.Point,System.String)")]
        [SuppressMessage("Microsoft.Globalization", 
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "DordaVio.Toolset.Setups.ViewModels.IntelliSense.EquationControl.ReplaceSelection(QWhale.Syntax.ISyntaxNode,System.String)")]
        private void InsertChannel(string channelName)
        {
            // The mask covers the whole operation, so the several edits below do not each write
            // Equation. It is written once, explicitly, at the end.
            m_maskEquationChanges = true;

            // Parses any pending edit first, so ActiveNode and the channel lookup see the current
            // text.
            EnsureParsed();

            bool done = false;

            var node = ActiveNode;
            if (node != null)
            {
                // Replace or insert channel
                ISyntaxNode channelStartNode = null;
                ISyntaxNode channelNameNode = null;
                ISyntaxNode channelEndNode = null;
                // Fills in the start, name and end nodes of the channel reference around the caret
                // node. Each may remain null.
                var channelReference = node.FindChannelNodes(ref channelStartNode, ref channelNameNode, ref channelEndNode);

                if (channelReference != null)
                {
                    // An existing name is replaced in place. When there is only an opening
                    // bracket, the name goes right after it. For example, "[" followed by the
                    // caret becomes "[Speed]".
                    if (channelNameNode != null)
                    {
                        // When the reference has no end node yet, the closing "]" is added along
                        // with the name.
                        ReplaceNode(channelNameNode, (channelEndNode == null) ? channelName + "]" : channelName);
                        done = true;
                    }
                    else if (channelStartNode != null)
                    {
                        InsertText(channelStartNode.Position + channelStartNode.Size, 
                            (channelEndNode == null) ? channelName + "]" : channelName);
                        done = true;
                    }
                }
            }

            // Not inside a channel reference, so a complete "[name]" is inserted. ReplaceSelection
            // may put it over a selection, over a lone "0" equation, or into a function parameter.
            if (!done)
            {
                string s = "[" + channelName + "]";
                ReplaceSelection(node, s);
            }
            
            // Move to next parameter skipping appended text
            AdvanceToNextParameter();
            
            // Written explicitly because the mask stops the TextChanged handler from doing it.
            Equation = m_textEditor.Text;
            
            // Apparently ICommand are executed immediately after mouse-down. Dispatching
            // guarantees that the text editor gets the focus, which is necessary for the
            // editor to compute the correct caret position.
            Dispatcher.InvokeAsync(()=>m_textEditor.Focus(), DispatcherPriority.Background);

            // Cleared synchronously. The focus request queued just above runs later, at Background
            // priority.
            m_maskEquationChanges = false;
        }

        [SuppressMessage("Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
               MessageId = "DordaVio.Toolset.Setups.ViewModels.IntelliSense.EquationControl.ReplaceSelection(QWhale.Syntax.ISyntaxNode,System.String)")]
        private void InsertLookupTable(string lookupTableName)
        {
            // Masked for the whole operation, as in InsertChannel.
            m_maskEquationChanges = true;

            EnsureParsed();

            // The table's dimension count decides how many argument slots the inserted call gets.
            var lut = Setup.ResolveResource<LookupTable>(new LookupTableKey(lookupTableName));

            bool done = false;

            var node = ActiveNode;
            if (node != null)
            {
                // Replace or insert channel
                ISyntaxNode name = null;
                var tableNode = node.FindLookupTableNodes(ref name);
                if (tableNode != null)
                {
                    // Replaces the name, or inserts one after the table node, only when the caret
                    // is on the name or the table node itself. Anywhere else inside the call, a
                    // new call is inserted.
                    if ((node == name) || (node == tableNode))
                    {
                        if (name != null)
                        {
                            ReplaceNode(name, lookupTableName);
                            done = true;
                        }
                        else
                        {
                            InsertText(tableNode.Position + tableNode.Size, lookupTableName);
                            done = true;
                        }
                    }
                }
            }

            if (!done)
            {
                // An unresolved table gets one slot. For example, a 2-dimensional table "Map"
                // gives "lut(Map,,)". Moving back 2 columns from after ")" leaves the caret at
                // "lut(Map,|,)", the first argument slot. This relies on the inserted text ending
                // at the caret on one line.
                int parameterCount = (lut != null) ? lut.Dimensions : 1;
                string s = "lut(" + lookupTableName + new string(',', parameterCount) + ")";
                ReplaceSelection(node, s);
                m_textSource.MoveTo(m_textSource.Position - new Size(parameterCount, 0));
            }

            // Written once, here, because the mask blocks the TextChanged path.
            Equation = m_textEditor.Text;

            // Apparently ICommand are executed immediately after mouse-down. Dispatching
            // guarantees that the text editor gets the focus, which is necessary for the
            // editor to compute the correct caret position.
            Dispatcher.InvokeAsync(() => m_textEditor.Focus(), DispatcherPriority.Background);

            m_maskEquationChanges = false;
        }

        [SuppressMessage("Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
               MessageId = "DordaVio.Toolset.Setups.ViewModels.IntelliSense.EquationControl.ReplaceSelection(QWhale.Syntax.ISyntaxNode,System.String)")]
        private void InsertFunction(string function)
        {
            // Masked for the whole operation, as in the other insert commands.
            m_maskEquationChanges = true;

            EnsureParsed();

            bool done = false;

            var node = ActiveNode;

            EquationFunction equationFunction;
            // Register operators are tried first, then operators, then functions. A name found in
            // none of them changes no text, but the editor is still refocused.
            if (EquationDefinitions.RegisterOperators.TryGetValue(function, out equationFunction))
            {
                // Replace register with register name
                if ((node != null) && (node.NodeType == (int) NodeType.Register))
                    ReplaceNode(node, function.Substring(1));
                else
                    ReplaceSelection(node, function);
                done = true;
                // Moves the caret past any separator or closing bracket that now follows it.
                AdvanceToNextParameter();
            }
            else if (EquationDefinitions.Operators.TryGetValue(function, out equationFunction))
            {
                // Insert redundant whitespace where needed because of MathChannel.ConvertToPostfix 
                // bug when there is no whitespace before or after an operator.
                if (node != null && node.IsOperator())
                    ReplaceNode(node, function);
                else
                {
                    // Parameter replacement is turned off, so an operator is inserted at the caret
                    // instead of overwriting a parameter node.
                    ReplaceSelection(node, function, false);
                    SurroundOperatorWithWhitespace(function);
                }
                done = true;
            }
            else if (EquationDefinitions.Functions.TryGetValue(function, out equationFunction))
            {
                int parameterCount = equationFunction.Parameters.Count;
                
                if (parameterCount > 0)
                {
                    // A function with N parameters gets N-1 commas. For example, N=3 and "max"
                    // give "max(,,)". Moving back 3 columns from after ")" puts the caret right
                    // after "(".
                    function = function + "(" + new string(',', parameterCount-1) + ")";
                    ReplaceSelection(node, function);
                    m_textSource.MoveTo(m_textSource.Position - new Size(parameterCount, 0));
                }
                else
                {
                    // A function with no parameters is inserted whole, and the caret then moves
                    // past any closer that follows.
                    function += "()";
                    ReplaceSelection(node, function);
                    AdvanceToNextParameter();
                }
                done = true;
            }

            // Equation is written only if one of the three tables matched and text was inserted.
            if (done)
                Equation = m_textEditor.Text;
            
            // Apparently ICommand are executed immediately after mouse-down. Dispatching
            // guarantees that the text editor gets the focus, which is necessary for the
            // editor to compute the correct caret position.
            Dispatcher.InvokeAsync(() => m_textEditor.Focus(), DispatcherPriority.Background);
            m_maskEquationChanges = false;
        }

        /// <summary>
        /// Insert additional whitespace if there is none before or after 
        /// the operator. This is necessary due to a parser bug when converting
        /// the text to postfix notation.
        /// </summary>
        /// <param name="function">Function name (operator) to insert</param>
        [SuppressMessage("Microsoft.Globalization", 
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "QWhale.Editor.Wpf.TextSource.Insert(System.String)")]
        private void SurroundOperatorWithWhitespace(string function)
        {
            // Index of the caret, which sits right after the operator just inserted.
            int caretPos = m_textSource.GetCharIndexFromPosition(m_textSource.Position);

            // Insert whitespace before function if needed
            int textPos = caretPos - function.Length - 1;
            // Checks the character just before the operator. For example, after "+" is inserted
            // following "a", the text is "a+" with caretPos 2, so textPos 0 holds 'a' and a space
            // is inserted at index 1, giving "a +" and caretPos 3.
            if (textPos >= 0 && (!Char.IsWhiteSpace(m_textSource.Text[textPos])))
            {
                m_textSource.MoveToChar(textPos + 1);
                m_textSource.Insert(" ");
                ++caretPos;
            }

            // Unary operators: Insert whitespace after function if needed
            if (IsUnary(function))
            {
                // At the end of the text, or when no whitespace follows, a space is inserted.
                // Continuing the example, "a +" becomes "a + ". When whitespace already follows,
                // caretPos still advances, so the caret steps past it.
                m_textSource.MoveToChar(caretPos);
                if (caretPos == m_textSource.Text.Length ||
                    !Char.IsWhiteSpace(m_textSource.Text[caretPos]))
                    m_textSource.Insert(" ");
                ++caretPos;
            }
            m_textSource.MoveToChar(caretPos);
        }

        /// <summary>
        /// Returns false only for "!" and "~". Those two get no trailing space, and every other
        /// operator does.
        /// </summary>
        private static bool IsUnary(string function)
        {
            return (function != "!") && (function != "~");
        }

        /// <summary>
        /// Puts text into the syntax construct at the caret, depending on the node's type. It
        /// returns false for any node type not listed, and when a channel part has no enclosing
        /// reference, so that the caller falls back to a plain insert.
        /// </summary>
        private bool ReplaceFunctionParameter(ISyntaxNode node, string parameterText)
        {
            bool done = false;

            // Check whether cursor is positioned inside a function parameter
            switch ((NodeType)node.NodeType)
            {
                // A whole channel reference or function node is replaced by the text.
                case NodeType.ChannelReference:
                case NodeType.Function:
                case NodeType.SpecialFunction:
                case NodeType.SpecialFunctionReference:
                    ReplaceNode(node, parameterText);
                    done = true;
                    break;

                // The caret is on an opening bracket. If there is a parameter child, it is handled
                // recursively. Otherwise the text goes straight after the bracket.
                case NodeType.FunctionStart:
                    // Insert into empty parameter list
                    ISyntaxNode parameter = node.FindChildOfType(NodeType.FunctionParameter);
                    if (parameter != null)
                        done = ReplaceFunctionParameter(parameter, parameterText);
                    else
                    {
                        InsertText(node.Position + node.Size, parameterText);
                        done = true;
                    }
                    break;

                // With separators present, the parameter node is replaced. Otherwise the text is
                // inserted in front of it.
                case NodeType.FunctionParameter:
                    // Replace function parameter
                    var function = node.FindParent(p => p.IsFunction());

                    if (function.Childs.Any(child => child.NodeType == (int)NodeType.FunctionParameterSeparator))
                        ReplaceNode(node, parameterText);
                    else
                        InsertText(node.Position, parameterText);
                    done = true;
                    break;

                // The caret is on a comma. If the next sibling is a parameter, it is replaced
                // recursively. Otherwise the text is inserted after the comma, as in "max(a,)"
                // becoming "max(a,b)".
                case NodeType.FunctionParameterSeparator:
                    // Add function parameter
                    var siblings = node.Parent.Childs;
                    int n = siblings.IndexOf(node);
                    ISyntaxNode next = (n < (siblings.Length-1)) ? siblings[n + 1] : null;
                    if ((next == null) || (next.NodeType != (int)NodeType.FunctionParameter))
                    {
                        InsertText(node.Position + node.Size, parameterText);
                        done = true;
                    }
                    else
                        done = ReplaceFunctionParameter(next, parameterText);
                    break;

                // Any part of a channel reference causes the whole reference, brackets included,
                // to be replaced.
                case NodeType.ChannelStart:
                case NodeType.ChannelEnd:
                case NodeType.ChannelName:
                    // Channel: replace entire channel
                    var channel = node.FindParent(p => p.NodeType == (int)NodeType.ChannelReference);
                    if (channel != null)
                    {
                        ReplaceNode(channel, parameterText);
                        done = true;
                    }
                    break;
            }
            return done;
        }

        /// <summary>
        /// Looks at the node right at the caret, not one column back. For example,
        /// "max([Speed]|,b)" moves on to "max([Speed],|b)". A closing bracket is skipped and the
        /// check repeats, so consecutive closers such as "])," are all passed.
        /// </summary>
        private void AdvanceToNextParameter()
        {
            Point charPos = m_textEditor.Position;

            // Ignore if end of text or end of current line reached
            if (charPos.Y >= m_textSource.Lines.Count || 
                charPos.X >= m_textSource.Lines[charPos.Y].Length)
                return;

            // Get node at cursor and check if we are just before a parameter separator or the end of the function
            var node = m_parser.GetNodeAt(charPos);
            if (node != null)
            {
                var nodeType = (NodeType)node.NodeType;
                if ((nodeType == NodeType.FunctionParameterSeparator) || 
                    (nodeType == NodeType.FunctionEnd) || 
                    (nodeType == NodeType.ChannelEnd))
                {
                    // Moves by the node's full size, so a closer of several characters is skipped
                    // in one step.
                    m_textSource.MoveTo(charPos + node.Size);

                    if (nodeType == NodeType.FunctionEnd || nodeType == NodeType.ChannelEnd)
                        AdvanceToNextParameter();
                }
            }
        }

        /// <summary>
        /// Deletes rightward from the node's start, by the length of its name if it has one and
        /// otherwise by its width. It then inserts the text at that point.
        /// </summary>
        private void ReplaceNode(ISyntaxNode node, string text)
        {
            m_textSource.MoveTo(node.Position);
            m_textSource.DeleteRight(!string.IsNullOrEmpty(node.Name) ? node.Name.Length : node.Size.Width);
            m_textSource.Insert(text);
        }

        private void InsertText(Point position, string text)
        {
            m_textSource.MoveTo(position);
            m_textSource.Insert(text);
        }

        /// <summary>
        /// Replaces the current selection (if any), or otherwise the node given via <paramref name="node"/> 
        /// (if any) or otherwise executes a simple insert.
        /// </summary>
        /// <param name="node">The optional node to replace</param>
        /// <param name="text">The text to insert</param>
        private void ReplaceSelection(ISyntaxNode node, string text)
        {
            ReplaceSelection(node, text, true);
        }

        /// <summary>
        /// Replaces the current selection (if any), or otherwise the node given via <paramref name="node"/> (if any)
        /// or otherwise executes a simple insert.
        /// </summary>
        /// <param name="node">The optional node to replace</param>
        /// <param name="text">The text to insert</param>
        /// <param name="autoParameterReplace">Pass <c>true</c> to replace function parameter, otherwise <c>false</c></param>
        private void ReplaceSelection(ISyntaxNode node, string text, bool autoParameterReplace)
        {
            // Tries three cases in order. First, a selection is replaced. Second, an equation that
            // is just "0" (ignoring whitespace) is replaced entirely, unless the text is an
            // operator, which is inserted after the "0" instead. Third, the text is put into a
            // function parameter if that is allowed, and otherwise inserted at the caret.
            EquationFunction equationFunction = null;

            if (m_textEditor.Selection.SelectionLength > 0)
            {
                // Discard any selection
                m_textEditor.Selection.Delete();
                m_textSource.Insert(text);
            }
            else if (m_textSource.Text.Trim() == "0" && 
                !EquationDefinitions.Operators.TryGetValue(text, out equationFunction))
            {
                // Empty text source with just a 0 -> replace all
                m_textEditor.Selection.SelectAll();
                m_textEditor.Selection.Delete();
                m_textSource.Insert(text);
            }
            else if (!autoParameterReplace || node == null || !ReplaceFunctionParameter(node, text))
                m_textSource.Insert(text);
        }
        #endregion

        #region Event Handling

        /// <summary>
        /// Item states are recomputed each time the menu opens, so they match the current undo
        /// history and selection.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            m_undoMenuItem.IsEnabled = m_textEditor.Source.CanUndo();
            m_redoMenuItem.IsEnabled = m_textEditor.Source.CanRedo();
            m_cutMenuItem.IsEnabled = m_textEditor.Selection.CanCut();
            m_copyMenuItem.IsEnabled = m_textEditor.Selection.CanCopy();
            m_pasteMenuItem.IsEnabled = m_textEditor.Selection.CanPaste();
        }

        /// <summary>
        /// Opens the editor's word-completion list, the same one shown by ALT+DOWN.
        /// </summary>
        private void m_completeWordMenuItem_Click(object sender, EventArgs e)
        {
            m_textEditor.CompleteWord();
        }

        /// <summary>
        /// Shows parameter information for the function call at the caret.
        /// </summary>
        private void m_parameterInformationMenuItem_Click(object sender, EventArgs e)
        {
            m_textEditor.ParameterInfo();
        }

        /// <summary>
        /// Each edit command checks its own availability again, because state may change while the
        /// menu is open.
        /// </summary>
        private void m_undoMenuItem_Click(object sender, EventArgs e)
        {
            if (m_textEditor.Source.CanUndo())
                m_textEditor.Source.Undo();
        }

        private void m_redoMenuItem_Click(object sender, EventArgs e)
        {
            if (m_textEditor.Source.CanRedo())
                m_textEditor.Source.Redo();
        }

        private void m_cutMenuItem_Click(object sender, EventArgs e)
        {
            if (m_textEditor.Selection.CanCut())
                m_textEditor.Selection.Cut();
        }

        private void m_copyMenuItem_Click(object sender, EventArgs e)
        {
            if (m_textEditor.Selection.CanCopy())
                m_textEditor.Selection.Copy();
        }

        private void m_pasteMenuItem_Click(object sender, EventArgs e)
        {
            if (m_textEditor.Selection.CanPaste())
                m_textEditor.Selection.Paste();
        }

        /// <summary>
        /// Deletes the selection if there is one, and otherwise the character to the right of the
        /// caret.
        /// </summary>
        private void m_deleteMenuItem_Click(object sender, EventArgs e)
        {
            if (m_textEditor.Selection.SelectionLength > 0)
                m_textEditor.Selection.Delete();
            else
                m_textEditor.Selection.DeleteRight();
        }

        private void m_selectAllMenuItem_Click(object sender, EventArgs e)
        {
            m_textEditor.Selection.SelectAll();
        }
        #endregion
    }
}
