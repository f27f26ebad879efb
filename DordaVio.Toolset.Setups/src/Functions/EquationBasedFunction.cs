/*
 * A calibration function whose formula is a text equation, stored through a static SmartProperty
 * that also carries persistence and change notification, and parsed by an EquationParser that
 * looks names up through the nested TokenResolver. Setting Equation stores the text, copies it to
 * the parser, reparses while ignoring parse errors, rebuilds the channel, constant and lookup
 * table inputs from what the parser collected, and raises change events. OnValidate parses again
 * to report errors with line and position, and warns about unbalanced register push/pop pairs.
 * While the function is in use, it listens to the setup's ResourcesChanged and revalidates when a
 * referenced resource is added or removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Constants;
using DordaVio.Toolset.Setups.LookupTables;
using Channel = DordaVio.Toolset.Setups.Channels.Channel;

namespace DordaVio.Toolset.Setups.Functions
{
    /// <summary>
    /// Represents a calibration function that uses an <see cref="EquationParser"/> to evaluate an equation.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class EquationBasedFunction : MathFunction
    {
        /// <summary>
        /// Written first by Serialize; Deserialize rejects any stream whose version is greater than
        /// this, while older or equal versions are read.
        /// </summary>
        private const int s_currentVersion = 1;
        /// <summary>
        /// Per-instance storage for Equation, created in the static constructor; the parser keeps
        /// its own copy of the text, which the code keeps in step with this value.
        /// </summary>
        private static readonly SmartProperty<string, EquationBasedFunction> s_equation;
        private const string s_defaultEquation = "0";
        /// <summary>
        /// Number of register push/pop pairs checked in OnValidate, so registers 0 through 6.
        /// </summary>
        private const int s_registerCount = 7;

        private readonly EquationParser m_equationParser;

        /// <summary>
        /// Builds the expression function =&gt; function.Equation to identify the property, and
        /// registers OnEquationChanged as the callback run when the persisted string changes.
        /// </summary>
        static EquationBasedFunction()
        {
            var parameter = Expression.Parameter(typeof (EquationBasedFunction), "function");
            var property = Expression.Property(parameter, typeof (EquationBasedFunction).GetMethod("get_Equation"));
            var lambda = Expression.Lambda<Func<EquationBasedFunction, string>>(property, parameter);
            s_equation = CreateProperty(lambda,
                                        new PersistedStringData<EquationBasedFunction>(
                                            (function, equation) => function.OnEquationChanged(EventArgs.Empty)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EquationBasedFunction"/> class.
        /// </summary>
        /// <param name="validVariables">A collection of valid variable names.</param>
        /// <param name="resolveVariable">Resolves a variable name to the key of a channel.</param>
        /// <param name="getKeyInput">Gets the key of the calibration function input.</param>
        internal EquationBasedFunction(IEnumerable<string> validVariables, Func<string, ChannelKey> resolveVariable,
                                       Func<ChannelKey> getKeyInput)
            : base(getKeyInput)
        {
            // Assigned before the default equation is set so that OnEquationChanged, which
            // dereferences the parser, finds it if the next SetValue invokes the callback.
            m_equationParser = new EquationParser(new TokenResolver(this, validVariables, resolveVariable));
            s_equation.SetValue(this, s_defaultEquation);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version is read before anything else, matching the order Serialize writes it in.
            var version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);
            // Base data and then the equation are read in the same order Serialize writes them.
            base.Deserialize(reader);
            s_equation.Read(this, reader);
            // The value read from the stream does not pass through the Equation setter, so the
            // parser's copy is updated here by hand.
            m_equationParser.Equation = s_equation.GetValue(this);

            // A parse failure must not abort loading; OnValidate parses again and reports the
            // error against the Equation property.
            try
            {
                m_equationParser.Parse();
            }
            catch (ParseException)
            {
            }

            UpdateInputs();
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Version goes first so Deserialize can reject a newer format before reading any other
            // data.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_equation.Write(this, writer);
        }

        /// <summary>
        /// Gets or sets the equation that this calibration function executes.
        /// </summary>
        public string Equation
        {
            get { return s_equation.GetValue(this); }
            set
            {
                // A locked function rejects the edit before any state, undo entry or event is
                // touched.
                if (LockedByParent)
                    throw new NotEditableException();
                // Compared against the parser's copy; an unchanged value returns without an undo
                // entry or events. Null is compared before it is normalized, so setting null while
                // the equation is empty still goes on.
                if (m_equationParser.Equation == value)
                    return;
                // The store, reparse, input rebuild and events all fall inside one undo token.
                using (GetUndoToken(FunctionsResources.SetEquationUndoToken))
                {
                    // Null is stored as an empty string, so Equation never returns null through
                    // this setter.
                    if (value == null)
                        value = string.Empty;
                    s_equation.SetValue(this, value);
                    m_equationParser.Equation = value;

                    // Parse errors are ignored here so that editing can go on; OnValidate turns
                    // them into validation errors.
                    try
                    {
                        m_equationParser.Parse();
                    }
                    catch (ParseException)
                    {
                    }

                    // Inputs are rebuilt only after the parse, because they come from the names
                    // the parser collected.
                    UpdateInputs();
                    OnUsesRegistersChanged(EventArgs.Empty);
                    OnPreviewEquationChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the Equation has changed.
        /// </summary>
        public event EventHandler EquationChanged;

        /// <summary>
        /// Raises the <see cref="EquationChanged"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        private void OnEquationChanged(EventArgs e)
        {
            // Covers changes to the stored value that reach this callback without passing through
            // the setter, such as loading or undo, so the parser does not hold stale text.
            if (m_equationParser.Equation != Equation)
                m_equationParser.Equation = Equation;

            // Revalidates so the parse and register results for the new text take effect.
            s_equation.Revalidate(this);
            if (EquationChanged != null)
                EquationChanged(this, e);
        }

        /// <summary>
        /// Occurs when PreviewEquation has changed.
        /// </summary>
        public event EventHandler PreviewEquationChanged;

        /// <summary>
        /// Raises the <see cref="PreviewEquationChanged"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        private void OnPreviewEquationChanged(EventArgs e)
        {
            if (PreviewEquationChanged != null)
                PreviewEquationChanged(this, e);
        }

        /// <inheritdoc/>
        protected override string GetUriTypeName()
        {
            // Type name used by the base class when building this function's URI.
            return "Equation";
        }

        /// <summary>
        /// Rebuilds the inputs from the parser and raises InputsChanged only when the set of inputs
        /// actually changed.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void UpdateInputs()
        {
            // Snapshots are sorted by name (lookup tables also by dimensions) so the later
            // comparison ignores order. For example, changing "a+b" to "b+a" gives equal sorted
            // lists and raises no event.
            var oldChannelInputs = new List<ChannelKey>(ChannelInputs.OrderBy(key => key.Name));
            var oldConstantInputs = new List<ConstantKey>(ConstantInputs.OrderBy(key => key.Name));
            var oldLookupTableInputs =
                new List<LookupTableInputInfo>(
                    LookupTableInputs.OrderBy(key => key.Key.Name).ThenBy(key => key.Dimensions));

            // Inputs are cleared and added again from the current parse, so names no longer in the
            // equation are dropped.
            ClearInputs();
            foreach (var channel in m_equationParser.Channels)
                AddInput(new ChannelKey(channel));
            foreach (var constant in m_equationParser.Constants)
                AddInput(new ConstantKey(constant));
            foreach (var lut in m_equationParser.LookupTables)
                AddInput(new LookupTableInputInfo { Key = new LookupTableKey(lut.Name), Dimensions = lut.Dimensions });

            // Each of the three kinds is compared with its own comparer; a difference in any one
            // of them raises the event once.
            if (!oldChannelInputs.SequenceEqual(ChannelInputs.OrderBy(key => key.Name),
                                                ResourceKeyComparer<ChannelKey>.Default)
                || !oldConstantInputs.SequenceEqual(ConstantInputs.OrderBy(key => key.Name),
                                                    ResourceKeyComparer<ConstantKey>.Default)
                || !oldLookupTableInputs.SequenceEqual(
                    LookupTableInputs.OrderBy(key => key.Key.Name).ThenBy(key => key.Dimensions),
                    LookupTableInputInfoComparer.Default))
                OnInputsChanged(EventArgs.Empty);
        }

        /// <inheritdoc/>
        protected override MathNode BuildEvaluationTree()
        {
            // Parse errors are ignored and the parser's Result is returned as it stands; errors
            // come out through OnValidate instead.
            try
            {
                m_equationParser.Parse();
            }
            catch (ParseException)
            {
            }
            return m_equationParser.Result;
        }

        /// <inheritdoc/>
        protected override void OnUsageChanged(EventArgs e)
        {
            // The handler is attached only while the function is in use and removed when it stops
            // being used.
            if (InUse)
                Setup.ResourcesChanged += Setup_ResourcesChanged;
            else
                Setup.ResourcesChanged -= Setup_ResourcesChanged;
            base.OnUsageChanged(e);
        }

        /// <summary>
        /// Decides whether a resource change touches this function: it looks for any current input
        /// among the added or removed keys and stops at the first match, skipping the remaining
        /// types once one is found.
        /// </summary>
        private void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
        {
            var anyChanges = false;
            if (e.ContainsType<ChannelKey>())
            {
                foreach (var input in ChannelInputs)
                {
                    if (!e.Added.Contains(input) && !e.Removed.Contains(input))
                        continue;
                    anyChanges = true;
                    break;
                }
            }
            if (!anyChanges && e.ContainsType<ConstantKey>())
            {
                foreach (var input in ConstantInputs)
                {
                    if (!e.Added.Contains(input) && !e.Removed.Contains(input))
                        continue;
                    anyChanges = true;
                    break;
                }
            }
            if (!anyChanges && e.ContainsType<LookupTableKey>())
            {
                foreach (var input in LookupTableInputs)
                {
                    // Lookup table inputs are records holding a key and dimensions, so only their
                    // Key is looked up.
                    if (!e.Added.Contains(input.Key) && !e.Removed.Contains(input.Key))
                        continue;
                    anyChanges = true;
                    break;
                }
            }

            if (!anyChanges)
                return;
            // Adds this function to the event's set and then asks the setup to revalidate it,
            // since resolved types, values or tables may have changed.
            e.Add(this);
            Setup.Revalidate(this);
        }

        /// <inheritdoc/>
        protected override void OnValidate()
        {
            base.OnValidate();
            // Earlier equation errors are cleared first so errors that have been fixed do not
            // stay.
            ClearErrorsForProperty(s_equation);
            var success = false;
            try
            {
                m_equationParser.Parse();
                success = true;
            }
            catch (ParseException e)
            {
                int position;
                int line;
                // Converts the parser's character offset into a 1-based line and position for the
                // message.
                GetLineAndPosition(m_equationParser.Equation, e.StartPos, out line, out position);
                AddErrorForProperty(s_equation,
                                    new ValidationResult(this,
                                                         string.Format(CultureInfo.CurrentCulture,
                                                                       FunctionsResources.EquationParseError,
                                                                       e.Message, line, position)));
            }

            // Register checks run only when the parse succeeded and produced a tree, because they
            // scan the flattened nodes.
            if (success && m_equationParser.Result != null)
            {
                var nodes = new List<MathNode>();
                m_equationParser.Result.Flatten(ref nodes);

                // The loop relies on each register's pop and push operators sitting 2 apart in the
                // enum: register i uses Pop1 + 2i and Push1 + 2i.
                var popOperator = MathOperator.Source1PriorityRegisterPop1;
                var pushOperator = MathOperator.Source1PriorityRegisterPush1;

                for (var i = 0; i < s_registerCount; ++i)
                {
                    var pop = nodes.Any(node => node.MathOperator == popOperator);
                    var push = nodes.Any(node => node.MathOperator == pushOperator);

                    // Having both or neither is fine. A pop with no push warns that the value is
                    // never set; a push with no pop warns that it is set but never used.
                    if (pop != push)
                    {
                        if (!pop)
                        {
                            AddErrorForProperty(s_equation,
                                                new ValidationResult(this,
                                                                     string.Format(CultureInfo.CurrentCulture,
                                                                                   FunctionsResources
                                                                                       .RegisterValueNotSet, i),
                                                                     ValidationSeverity.Warning));
                        }
                        else
                        {
                            AddErrorForProperty(s_equation,
                                                new ValidationResult(this,
                                                                     string.Format(CultureInfo.CurrentCulture,
                                                                                   FunctionsResources
                                                                                       .RegisterValueSetButNotUsed, i),
                                                                     ValidationSeverity.Warning));
                        }
                    }
                    popOperator += 2;
                    pushOperator += 2;
                }
            }
        }

        private static void GetLineAndPosition(string equation, int errorLocation, out int line, out int position)
        {
            line = 1;
            position = 1;
            for (var i = 0; i < errorLocation; ++i)
            {
                if (equation[i] == '\r')
                {
                    ++line;
                    position = 1;
                }
                else
                    ++position;
            }
        }

        /// <summary>
        /// Represents an <see cref="ITokenResolver"/> that resolves Channels, Constants, LookupTables, and variables from a setup file.
        /// </summary>
        private sealed class TokenResolver : ITokenResolver
        {
            /// <summary>
            /// Used to reach the owning function's Setup at resolve time, which may be null.
            /// </summary>
            private readonly EquationBasedFunction m_parent;
            /// <summary>
            /// Names accepted by ResolveVariable; when null, no variable resolves.
            /// </summary>
            private readonly IEnumerable<string> m_validVariables;
            /// <summary>
            /// Maps an accepted variable name to a channel key; a null result keeps the variable's
            /// own name.
            /// </summary>
            private readonly Func<string, ChannelKey> m_resolveVariable;

            public TokenResolver(EquationBasedFunction parent, IEnumerable<string> validVariables, Func<string, ChannelKey> resolveVariable)
            {
                m_parent = parent;
                m_validVariables = validVariables;
                m_resolveVariable = resolveVariable;
            }

            [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
            public bool ResolveChannel(string name, out MathNode node)
            {
                // Defaults to Single when there is no setup or the channel is not found. It always
                // returns true, so unknown channel names still parse.
                var type = TypeCode.Single;
                if (m_parent.Setup != null)
                {
                    var resource = m_parent.Setup.ResolveResource(new ChannelKey(name)) as Channel;
                    if (resource != null)
                        type = resource.DataType.AsTypeCode();
                }
                node = new ChannelNode {Name = name, DataType = type};
                return true;
            }

            [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
            public bool ResolveConstant(string name, out MathNode node)
            {
                // An unresolved constant evaluates as 0, and the node is created anyway so parsing
                // succeeds.
                double value = 0;
                if (m_parent.Setup != null)
                {
                    var constant = m_parent.Setup.ResolveResource(new ConstantKey(name)) as Constant;
                    if (constant != null)
                        value = constant.Value.Contents;
                }

                node = new ConstNode {Name = name, Value = value};
                return true;
            }

            [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
            public bool ResolveLookupTable(string name, int dimensions, out MathNode node)
            {
                // An existing table supplies its own evaluation tree. Otherwise a placeholder is
                // built with two sites per dimension and 2^dimensions zero values; for example, 3
                // dimensions give 8 values and 0 dimensions give 1.
                LookupTable resource = null;
                if (m_parent.Setup != null)
                    resource = m_parent.Setup.ResolveResource(new LookupTableKey(name)) as LookupTable;
                if (resource != null)
                    node = resource.BuildEvaluationTree();
                else
                {
                    var lut = new LutNode {Name = name, Lut = new Lut()};
                    var valueCount = 1;
                    for (var i = 0; i < dimensions; i++)
                    {
                        lut.Lut.Indices.Add(new LutIndex {Values = new double[2], Sites = 2});
                        valueCount *= 2;
                    }
                    lut.Lut.Values = new double[valueCount];
                    node = lut;
                }
                return true;
            }

            [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
            public bool ResolveVariable(string name, out MathNode node)
            {
                // Only names in the valid-variable list succeed. The node gets the resolved
                // channel's name and data type, defaulting to Single; any other name returns false
                // with node left null.
                var success = false;
                node = null;
                if (m_validVariables != null && m_validVariables.Contains(name))
                {
                    success = true;
                    var resolved = m_resolveVariable(name);
                    var newName = name;
                    var type = TypeCode.Single;
                    if (resolved != null)
                    {
                        newName = resolved.Name;
                        if (m_parent.Setup != null)
                        {
                            var resource = m_parent.Setup.ResolveResource(new ChannelKey(newName)) as Channel;
                            if (resource != null)
                                type = resource.DataType.AsTypeCode();
                        }
                    }
                    node = new ChannelNode {Name = newName, DataType = type};
                }
                return success;
            }
        }
    }
}
