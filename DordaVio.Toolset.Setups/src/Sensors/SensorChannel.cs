using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Functions;

namespace DordaVio.Toolset.Setups.Sensors
{
    /// <summary>
    /// Defines a channel that is the result of a function applied to an input.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class SensorChannel : BaseMathChannel
    {
        #region CONSTANTS

        /// <summary>
        /// The current persistence version.
        /// </summary>
        const int s_currentVersion = 1;

        #endregion CONSTANTS

        #region EVENTS

        /// <summary>
        /// Raised when the <see cref="FunctionType"/> property has changed.
        /// </summary>
        public event EventHandler FunctionTypeChanged;

        /// <summary>
        /// Raises the <see cref="FunctionTypeChanged"/> event.
        /// </summary>
        /// <param name="e">The event args.</param>
        protected virtual void OnFunctionTypeChanged(EventArgs e)
        {
            EventHandler handler = FunctionTypeChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raised when the key variable is changed.
        /// </summary>
        public event EventHandler KeyVariableChanged;

        /// <summary>
        /// Raises the <see cref="KeyVariableChanged"/> event.
        /// </summary>
        /// <param name="args">The event args.</param>
        protected virtual void OnKeyVariableChanged(EventArgs args)
        {
            var handler = KeyVariableChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Raised when the offset channel changes.
        /// </summary>
        public event EventHandler OffsetChanged;

        /// <summary>
        /// Raises the <see cref="OffsetChanged"/> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnOffsetChanged(EventArgs e)
        {
            var handler = OffsetChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion EVENTS

        #region INTERNALS

        #region PROPERTIES

        /// <summary>
        /// Defines the <see cref="Target"/> property.
        /// </summary>
        private static readonly SmartProperty<VariableQuantityValue, SensorChannel> s_target =
            CreateProperty(
                (SensorChannel channel) => channel.Target,
                new SetupElementData<SensorChannel, VariableQuantityValue>());

        /// <summary>
        /// Defines the <see cref="FunctionType"/> property.
        /// </summary>
        private static readonly SmartProperty<FunctionType, SensorChannel> s_functionType =
            CreateProperty(
                (SensorChannel channel) => channel.FunctionType,
                new EnumData<SensorChannel, FunctionType>(
                    (channel, functionType) => channel.OnFunctionTypeChanged(EventArgs.Empty)));

        /// <summary>
        /// Defines the <see cref="Function"/> property.
        /// </summary>
        private static readonly SmartProperty<MathFunction, SensorChannel> s_function =
            CreateProperty(
                (SensorChannel channel) => channel.Function,
                new SetupElementData<SensorChannel, MathFunction>());

        /// <summary>
        /// Defines the <see cref="VariableInputs"/> property.
        /// </summary>
        private static readonly SmartProperty<VariableMathInputDataCollection, SensorChannel> s_variableInputs =
            CreateProperty(
                (SensorChannel channel) => channel.VariableInputs,
                new PersistedCollectionData<SensorChannel, VariableMathInputDataCollection, VariableMathInputData>());

        /// <summary>
        /// Defines the <see cref="OffsetChannel"/> property.
        /// </summary>
        private static readonly SmartProperty<OffsetChannel, SensorChannel> s_offsetChannel =
            CreateHiddenProperty(
                new SmartPropertyData<SensorChannel, OffsetChannel>(
                    (sensorChannel, offsetChannel) => sensorChannel.OnOffsetChanged(EventArgs.Empty)));

        /// <summary>
        /// Defines the requirement for the offset channel.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, SensorChannel> s_offsetRequirement =
            CreateHiddenProperty(
                new SmartPropertyData<SensorChannel, ChannelRequirement>());

        #endregion PROPERTIES

        /// <summary>
        /// Creates an initial variable input list from a key variable.
        /// </summary>
        /// <param name="keyVariable">The key variable.</param>
        /// <returns>A new list.</returns>
        private static List<VariableMathInputData> CreateVariableList(VariableMathInputData keyVariable)
        {
            return new List<VariableMathInputData> { keyVariable };
        }

        #region FIELDS

        /// <summary>
        /// The name of the current key variable.
        /// </summary>
        private string m_keyVariable;

        /// <summary>
        /// Resolves a variable name to a channel key.
        /// </summary>
        readonly Func<string, ChannelKey> m_resolveVariable;

        /// <summary>
        /// Tracks if the function has been locked.
        /// </summary>
        bool m_isFunctionLocked;

        #endregion FIELDS

        #endregion INTERNALS

        #region PUBLIC INTERFACE

        #region Constructors

        /// <summary>
        /// Initializes a new <see cref="SensorChannel"/>.
        /// </summary>
        /// <param name="resolveVariable">Resolves a variable name to a channel key.</param>
        /// <param name="keyVariable">The key variable.</param>
        /// <param name="validVariables">The valid variables to use.</param>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public SensorChannel(string keyVariable, List<VariableMathInputData> validVariables, Func<string, ChannelKey> resolveVariable)
        {
            // An empty key variable name is rejected too, although the exception type says null.
            if (string.IsNullOrEmpty(keyVariable))
            {
                throw new ArgumentNullException("keyVariable");
            }
            // Validate parameters.
            if (resolveVariable == null)
            {
                throw new ArgumentNullException("resolveVariable");
            }

            // Set the initial properties.
            s_functionType.SetValue(this, FunctionType.GainOffset);
            // CreateFunction subscribes to InputsChanged. The key input is resolved lazily through
            // GetKeyInput, so it can run before m_resolveVariable is set.
            CreateFunction(FunctionType.GainOffset);

            // Add variable inputs.
            var variableInputs = new VariableMathInputDataCollection(resolveVariable);
            // The collection is stored before items are added, so additions happen on the
            // collection the channel owns.
            s_variableInputs.SetValue(this, variableInputs);
            variableInputs.AddItems(validVariables);

            // Save parameters.
            m_keyVariable = keyVariable;
            m_resolveVariable = resolveVariable;

            // Create the target.
            VariableQuantityValue value = new VariableQuantityValue(DataType);
            s_target.SetValue(this, value);
            // Target is created with the current DataType. Its quantity changes feed back into
            // this channel's Quantity.
            value.QuantityChanged += Target_QuantityChanged;

            // Create the offset requirement.
            s_offsetRequirement.SetValue(
                this,
                new ChannelRequirement(
                    KeyValidation.None,
                    FixedRequirements.None));
        }

        /// <summary>
        /// Initializes a new <see cref="SensorChannel"/> with a single variable, the key variable.
        /// </summary>
        /// <param name="keyVariable">The key variable, the only input of the function.</param>
        /// <param name="resolveKeyVariable">Resolves the key variable to a channel key.</param>
        public SensorChannel(VariableMathInputData keyVariable, Func<ChannelKey> resolveKeyVariable)
            : this(
                (keyVariable ?? throw new ArgumentNullException("keyVariable")).Name,
                new List<VariableMathInputData> { keyVariable },
                ResolveSingleVariable(keyVariable, resolveKeyVariable))
        {
        }

        private static Func<string, ChannelKey> ResolveSingleVariable(VariableMathInputData keyVariable, Func<ChannelKey> resolveKeyVariable)
        {
            if (resolveKeyVariable == null)
            {
                throw new ArgumentNullException("resolveKeyVariable");
            }
            return variable => variable == keyVariable.Name ? resolveKeyVariable() : null;
        }

        #endregion Constructors

        #region Persistence

        /// <summary>
        /// Deserializes this element.
        /// </summary>
        /// <param name="reader">The reader to deserialize with.</param>
        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            // Older or equal versions are accepted. Only newer ones are rejected.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }
            // Read base element.
            base.Deserialize(reader);
            // Read members.
            s_variableInputs.Read(this, reader);
            s_target.Read(this, reader);
            s_functionType.Read(this, reader);
            // The function object for the stored type has to exist before s_function.Read can fill
            // it, so this call must come before the read.
            CreateFunction(s_functionType.GetValue(this));
            s_function.Read(this, reader);
            // This subscribes a second time, because CreateFunction already subscribed the same
            // handler. UpdateInputs can then run twice per change.
            Function.InputsChanged += Function_InputsChanged;
        }

        /// <summary>
        /// Serializes this element.
        /// </summary>
        /// <param name="writer">The writer to serialzie with.</param>
        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            // The write order must mirror Deserialize exactly: version, base, inputs, target,
            // type, function.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_variableInputs.Write(this, writer);
            s_target.Write(this, writer);
            s_functionType.Write(this, writer);
            s_function.Write(this, writer);
        }

        #endregion Persistence

        #region Function Type

        /// <summary>
        /// Gets or sets the type of function to use to convert the input to the target.
        /// </summary>
        /// <value>
        /// The type of function to use to convert the input to the target.
        /// </value>
        /// <exception cref="NotEditableException">
        /// The setup is not currently editable.
        /// </exception>
        public FunctionType FunctionType
        {
            get
            {
                return s_functionType.GetValue(this);
            }
            set
            {
                // A locked function also blocks type changes, because a new type replaces the
                // locked function.
                if (!IsEditable || m_isFunctionLocked)
                {
                    throw new NotEditableException();
                }
                if (s_functionType.GetValue(this) != value)
                {
                    using (GetUndoToken(Channels.ChannelResources.ChangeFunctionTypeUndoMessage))
                    {
                        // The function is replaced before the type is stored, so the type-changed
                        // handlers see the new function.
                        CreateFunction(value);
                        s_functionType.SetValue(this, value);
                    }
                }
            }
        }

        #endregion Function Type

        #region Function

        /// <summary>
        /// Gets the current function for this channel, if valid.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public MathFunction Function
        {
            get
            {
                return s_function.GetValue(this);
            }
        }

        #endregion Function

        #region VariableInputs

        /// <summary>
        /// Gets the collection of valid variable inputs.
        /// </summary>
        /// <remarks>
        /// The list returned by this property is the valid list of vairable inputs. When the setup
        /// is initialized or when serialized these values are persisted. The <see cref="KeyVariable"/> 
        /// property indicates the active variable input, which uses these values.
        /// </remarks>
        public VariableMathInputDataCollection VariableInputs
        {
            get
            {
                return s_variableInputs.GetValue(this);
            }
        }

        #endregion VariableInputs

        /// <summary>
        /// Gets the single key input for the math function.
        /// </summary>
        /// <returns>
        /// The key input for the math function.
        /// </returns>
        public override ChannelKey GetKeyInput()
        {
            return m_resolveVariable(m_keyVariable);
        }

        /// <summary>
        /// Returns the configured function.
        /// </summary>
        /// <returns>
        /// The configured function.
        /// </returns>
        protected override MathFunction GetFunction()
        {
            return Function;
        }

        #region KeyVariable

        /// <summary>
        /// Gets or sets the key variable.
        /// </summary>
        /// <value>
        /// The key variable.
        /// </value>
        /// <exception cref="System.ArgumentNullException">value is null</exception>
        /// <exception cref="NotEditableException">
        /// Editing is not currently allowed.
        /// </exception>
        public VariableMathInputData KeyVariable
        {
            get
            {
                return VariableInputs.FirstOrDefault(item => item.Name == m_keyVariable);
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (!IsEditable)
                {
                    throw new NotEditableException();
                }
                // Only members of VariableInputs can become the key. The key is held by name, so
                // the getter returns null if the item is later removed.
                if (!VariableInputs.Contains(value))
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                if (m_keyVariable != value.Name)
                {
                    m_keyVariable = value.Name;
                    OnKeyVariableChanged(EventArgs.Empty);
                }
            }
        }

        #endregion KeyVariable

        /// <summary>
        /// Gets a list of channel keys that are referenced by this channel.
        /// </summary>
        /// <returns>A list of channel keys that are referenced by this channel.</returns>
        protected override IDictionary<ChannelKey, int> GetChannelInputInformation()
        {
            // Dictionary.Add throws on a duplicate key. An input or snapshot key that is shared,
            // or that the base class already lists, will fail here.
            IDictionary<ChannelKey, int> keys = base.GetChannelInputInformation();
            foreach (var input in VariableInputs)
            {
                ChannelKey key = input.Snapshot;
                if (key != null)
                {
                    // Rate defaults to unlimited when the snapshot does not resolve to a Channel.
                    int maximumRate = int.MaxValue;
                    var channel = Setup.ResolveResource(key) as Channels.Channel;
                    if (channel != null)
                    {
                        maximumRate = channel.MaximumRate;
                    }
                    keys.Add(key, maximumRate);
                }
                keys.Add(input.Input, int.MaxValue);
            }
            return keys;
        }

        /// <summary>
        /// Raises the <see cref="Channel.QuantityChanged"/> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnPreviewQuantityChanged(System.EventArgs e)
        {
            // The base runs first so Quantity already holds the new value when the offset channel
            // is rebuilt and the target is synced.
            base.OnPreviewQuantityChanged(e);
            CreateOffsetChannel();

            VariableQuantityValue value = Target;
            if (value != null)
            {
                // This assignment can raise Target.QuantityChanged, which writes Quantity back.
                // The value is already equal, so it only echoes.
                value.Quantity = Quantity;
            }
        }

        /// <summary>
        /// Raises the <see cref="BaseChannel.NameChanged"/> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnPreviewNameChanged(System.EventArgs e)
        {
            base.OnPreviewNameChanged(e);
            // Clears all snapshots because a rename invalidates snapshot keys that were derived
            // from the old name.
            foreach (VariableMathInputData input in VariableInputs)
            {
                input.Snapshot = null;
            }
        }

        /// <summary>
        /// Raises the <see cref="BaseChannel.NameChanged"/> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnNameChanged(System.EventArgs e)
        {
            base.OnNameChanged(e);
            ChannelRequirement requirement = s_offsetRequirement.GetValue(this);
            if (requirement != null)
            {
                ChannelKey newKey = null;
                OffsetChannel offsetChannel = OffsetChannel;
                if (offsetChannel != null)
                {
                    newKey = new ChannelKey(offsetChannel.Name);
                }
                // Repoints the offset requirement at the current offset channel's name, or null
                // when there is none.
                requirement.Key = newKey;
            }
        }

        /// <summary>
        /// Raises the <see cref="BaseMathChannel.DataTypeChanged"/> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnPreviewDataTypeChanged(EventArgs e)
        {
            base.OnPreviewDataTypeChanged(e);
            CreateOffsetChannel();
        }

        /// <summary>
        /// Raises the <see cref="BaseMathChannel.OutputUnitChanged"/> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnPreviewOutputUnitChanged(EventArgs e)
        {
            base.OnPreviewOutputUnitChanged(e);
            CreateOffsetChannel();
        }

        /// <summary>
        /// Raises the <see cref="Channel.UserUnitChanged"/> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnPreviewUserUnitChanged(EventArgs e)
        {
            base.OnPreviewUserUnitChanged(e);
            CreateOffsetChannel();
        }

        #region Target

        /// <summary>
        /// Gets the target value.
        /// </summary>
        /// <value>
        /// The target value.
        /// </value>
        public VariableQuantityValue Target
        {
            get
            {
                return s_target.GetValue(this);
            }
        }

        /// <summary>
        /// Handles the QuantityChanged event of the Target control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void Target_QuantityChanged(object sender, EventArgs e)
        {
            Quantity = Target.Quantity;
        }

        #endregion Target

        /// <summary>
        /// Gets the specified math input data for the channel and input.
        /// </summary>
        /// <param name="name">The name of the input.</param>
        /// <param name="isConstant">if set to <c>true</c> [is constant].</param>
        /// <returns>
        /// The specified math input data for the channel and input.
        /// </returns>
        protected override MathInputData GetMathInputDataForInput(string name, bool isConstant)
        {
            // Non-constant names are matched first against the variable inputs, by snapshot name
            // or input name. Anything unmatched falls back to the base lookup.
            MathInputData foundVariable = null;
            if (!isConstant)
            {
                foreach (VariableMathInputData variable in VariableInputs)
                {
                    ChannelKey snapshot = variable.Snapshot;
                    if (snapshot != null && snapshot.Name == name)
                    {
                        foundVariable = variable;
                        break;
                    }
                    if (variable.Input.Name == name)
                    {
                        foundVariable = variable;
                        break;
                    }
                }
            }
            return foundVariable ?? base.GetMathInputDataForInput(name, isConstant);
        }

        /// <summary>
        /// Handles the InputsChanged event of the Function control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void Function_InputsChanged(object sender, EventArgs e)
        {
            UpdateInputs();
        }

        /// <summary>
        /// Creates the new function for this channel.
        /// </summary>
        /// <param name="type">The type of the function.</param>
        void CreateFunction(FunctionType type)
        {
            // Unsubscribes from the outgoing function so it no longer triggers input updates.
            if (Function != null)
            {
                Function.InputsChanged -= Function_InputsChanged;
                OnFunctionChanging();
            }
            switch (type)
            {
                case FunctionType.GainOffset:
                    s_function.SetValue(this, new GainOffsetFunction(GetKeyInput));
                    break;

                case FunctionType.UnidimensionalLookupTable:
                    s_function.SetValue(this, new UnidimensionalLookupTableFunction(GetKeyInput, GetChannelName));
                    break;

                case FunctionType.Coefficients:
                    s_function.SetValue(this, new CoefficientsFunction(GetKeyInput));
                    break;

                // An unknown type leaves the old function unsubscribed but still stored.
                default: throw new UnexpectedEnumValueException("type", (int)type, typeof(FunctionType));
            }
            Function.InputsChanged += Function_InputsChanged;
            OnFunctionChanged();
        }

        /// <summary>
        /// Resolves the name of the variable.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The resolved variable name.</returns>
        internal ChannelKey ResolveVariable(string name)
        {
            return m_resolveVariable(name);
        }

        #region Evaluation

        /// <summary>
        /// Generates the evaluation tree.
        /// </summary>
        /// <returns>The evaluation tree.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
        protected override MathNode GenerateEvaluationTree()
        {
            // Without a key snapshot the plain function tree is returned unchanged.
            MathNode node = base.GenerateEvaluationTree();
            if (KeyVariable.Snapshot == null)
            {
                return node;
            }

            Value target = Target;
            double convertedTarget = UnitsDatabase.Instance.Convert(
                target.Contents,
                target.Quantity,
                target.Unit,
                OutputUnit);
            // The clone is taken before Traverse because Traverse edits the nodes. Matching on the
            // original would also rewrite the left-hand operand.
            var matchVariablesNode = node.Clone();
            matchVariablesNode.Traverse(MatchVariableInputsToSnapshots);
            // The result is node * snapshot-matched node + target, with the target already
            // converted into the output unit.
            return new BinaryNode(
                new BinaryNode(
                    node,
                    matchVariablesNode,
                    MathOperator.Multiply),
                new ConstNode(convertedTarget),
                MathOperator.Plus);
        }

        /// <summary>
        /// Rewrites each channel node that names a variable input so it reads that input's snapshot
        /// channel instead. Its data type is taken from the resolved channel.
        /// </summary>
        MathNode MatchVariableInputsToSnapshots(MathNode node)
        {
            var channelNode = node as ChannelNode;
            if (channelNode != null)
            {
                VariableMathInputData inputData = VariableInputs.FirstOrDefault(
                    item => channelNode.Name == item.Input.Name);
                if (inputData != null)
                {
                    ChannelKey snapshot = inputData.Snapshot;
                    // Snapshot is not null-checked here. GenerateEvaluationTree only gets this far
                    // when the key variable has a snapshot.
                    channelNode.Name = snapshot.Name;
                    var channel = Setup.ResolveResource(snapshot) as Channel;
                    if (channel != null)
                    {
                        channelNode.DataType = channel.DataType.AsTypeCode();
                    }
                    else
                    {
                        // A snapshot that does not resolve to a Channel cannot be given a data
                        // type, so the tree cannot be built.
                        throw new NotSupportedException();
                    }
                }
            }
            return node;
        }

        #endregion Evaluation

        #region InternalOverride

        /// <summary>
        /// Invoked when the input channel has changed.
        /// </summary>
        internal void InputChanged()
        {
            // The offset channel is rebuilt before it is notified, so the notification reaches the
            // new instance.
            CreateOffsetChannel();
            OffsetChannel offsetChannel = OffsetChannel;
            if (offsetChannel != null)
            {
                offsetChannel.InputChanged();
            }
            s_variableInputs.GetValue(this).UpdateInputVariables();
            OnInputInformationChanged(EventArgs.Empty);
        }

        #endregion InternalOverride

        /// <summary>
        /// Creates the offset channel.
        /// </summary>
        internal void CreateOffsetChannel()
        {
            // The offset channel and its requirement key only exist while every variable input has
            // a snapshot. Otherwise both are cleared to null.
            OffsetChannel value = null;
            ChannelKey requirement = null;
            bool allVariablesResolved =
                VariableInputs.All(input => input.Snapshot != null);
            if (allVariablesResolved)
            {
                value = new OffsetChannel(this);
                // The offset channel is locked straight away so it cannot be edited independently
                // of this channel.
                value.Lock();
                requirement = new ChannelKey(value.Name);
            }
            s_offsetChannel.SetValue(this, value);
            s_offsetRequirement.GetValue(this).Key = requirement;
        }

        OffsetChannel OffsetChannel
        {
            get
            {
                return s_offsetChannel.GetValue(this);
            }
        }

        /// <summary>
        /// Gets the key to the offset that this channel uses.
        /// </summary>
        public ChannelKey Offset
        {
            get
            {
                OffsetChannel offsetChannel = OffsetChannel;
                if (offsetChannel == null)
                {
                    return null;
                }
                return new ChannelKey(offsetChannel.Name);
            }
        }

        /// <summary>
        /// Locks the function from further changes by the user.
        /// </summary>
        /// <remarks>This function can only be used in <see cref="SetupElement.Initialize"/>.</remarks>
        public void LockFunction()
        {
            // Must be called before initialization. After that, the function and its type stay
            // fixed.
            if (HasBeenInitialized)
            {
                throw new NotSupportedException("The function must be defined as locked before the setup is initialized.");
            }
            Function.Lock();
            m_isFunctionLocked = true;
        }

        /// <summary>
        /// Works out the latch value for a variable input that makes this channel's output equal
        /// the target. Only the key variable gets a non-zero result; every other input returns 0.
        /// </summary>
        internal double GetDefaultLatchValue(VariableMathInputData variableMathInputData)
        {
            double result = 0;
            // Is this variable the key variable?
            if (variableMathInputData == KeyVariable)
            {
                double target = UnitsDatabase.Instance.Convert(
                    Target.Contents,
                    Target.Quantity,
                    Target.Unit,
                    OutputUnit);
                double value = 0;
                switch (FunctionType)
                {
                    case FunctionType.Coefficients:
                        var coefficientFunction = (CoefficientsFunction)Function;
                        // Max throws on an empty coefficient list. Orders that are not present
                        // stay 0 in the array.
                        int highestOrder = coefficientFunction.Coefficients.Max(c => c.Order);
                        var coefficientValues = new double[highestOrder + 1];
                        foreach (Coefficient coefficient in coefficientFunction.Coefficients)
                        {
                            coefficientValues[coefficient.Order] = coefficient.Value;
                        }
                        // Subtracting the target from the constant term turns f(x) = target into
                        // f(x) - target = 0, so the solver can look for a root.
                        coefficientValues[0] -= target;
                        // Coefficients are stored with index equal to order, lowest first. The
                        // solver is given them highest order first, so for 2x² + 3x + 1 the array
                        // [1, 3, 2] becomes [2, 3, 1].
                        coefficientValues = Enumerable.Reverse(coefficientValues).ToArray();
                        var solver = new PolynomialSolver(coefficientValues);
                        // The root nearest the 2.5 starting point is the one used. A polynomial
                        // with several roots can give a different value if this seed changes.
                        value = solver.SolveForZero(2.5);
                        break;

                    case FunctionType.GainOffset:
                        var func = (GainOffsetFunction)Function;
                        if (!func.ApplyOffsetBeforeGain)
                        {
                            // Inverts output = input * gain + offset. For example, target 10,
                            // offset 2 and gain 4 give (10 - 2) / 4 = 2. A zero gain gives an
                            // infinite result or NaN, not an exception.
                            value = (target - func.Offset) / func.Gain;
                        }
                        else
                        {
                            // Inverts output = (input + offset) * gain. For example, target 10,
                            // gain 4 and offset 2 give 10 / 4 - 2 = 0.5.
                            value = (target / func.Gain) - func.Offset;
                        }
                        break;

                    case FunctionType.UnidimensionalLookupTable:
                        var lutFunc = (UnidimensionalLookupTableFunction)Function;
                        // A null axis direction cannot be handled because the search below needs
                        // the entries in ascending output order.
                        bool? inverted = lutFunc.IsAxisInverted;
                        if (inverted == null)
                        {
                            throw new NotSupportedException();
                        }
                        // The list is reversed when the axis is inverted, so OutputValue rises
                        // along it. The clamping and search below rely on that order.
                        List<UnidimensionalLookupTableEntry> entries = 
                            inverted.Value 
                            ? lutFunc.Entries.Reverse().ToList() 
                            : lutFunc.Entries.ToList();
                        // Targets outside the table range are clamped to the end sites, not
                        // extrapolated.
                        if (target <= entries.First().OutputValue)
                        {
                            value = entries.First().Site;
                        }
                        else if (target >= entries.Last().OutputValue)
                        {
                            value = entries.Last().Site;
                        }
                        else
                        {
                            // Here First < target < Last, so both bracketing entries exist.
                            var previous = entries.Last(entry => entry.OutputValue <= target);
                            var next = entries.First(entry => entry.OutputValue > target);

                            double site = next.Site - previous.Site;
                            double output = next.OutputValue - previous.OutputValue;
                            // Linear interpolation between the two entries. For example, sites 0
                            // and 10 with outputs 0 and 100 give site 2.5 for a target of 25.
                            value = previous.Site + ((target - previous.OutputValue) / output * site);
                        }
                        break;

                }

                // The solved input is negated before it is returned, so the latched value acts as
                // an offset that cancels the input at the target point.
                value = -value;

                // The result is converted from the variable's own unit into natural units.
                result = UnitsDatabase.Instance.Convert(
                    value,
                    variableMathInputData.Quantity,
                    variableMathInputData.Unit,
                    Unit.Natural);
            }
            return result;
        }

        #endregion PUBLIC INTERFACE
    }
}
