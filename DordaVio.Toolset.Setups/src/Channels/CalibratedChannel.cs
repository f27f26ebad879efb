/*
 * Keeps a math channel that feeds one input variable through a calibration function: gain and
 * offset, a one-dimensional lookup table or coefficients. Its values live in static SmartProperty
 * descriptors read and written per instance. The constructor sets the requirements, input data,
 * function type and unit before it builds the first function. CreateFunction swaps the function
 * and moves the InputsChanged subscription to the new one. The input variable's key is asked of
 * the resolver delegate on each use, and requirement keys are refreshed on usage,
 * required-on-system and name changes.
 */
#pragma warning disable 1591

namespace DordaVio.Toolset.Setups.Channels
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using DordaVio.Toolset.Setups.Functions;
    using DordaVio.Toolset.Setups.Validators;

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class CalibratedChannel : BaseMathChannel
    {
        #region Methods

        #region IndividualSetup elements

        /// <summary>
        /// Serialize writes this number first, and Deserialize accepts any stored version up to it
        /// and rejects higher ones.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Its change callback raises FunctionTypeChanged.
        /// </summary>
        private static readonly SmartProperty<FunctionType, CalibratedChannel> s_functionType = CreateProperty(
            (CalibratedChannel channel) => channel.FunctionType,
            new EnumData<CalibratedChannel, FunctionType>((channel, functionType) => channel.OnFunctionTypeChanged(EventArgs.Empty)));

        /// <summary>
        /// Its change callback raises InputUnitChanged, and a new unit is validated against the
        /// quantity that GetInputQuantity returns.
        /// </summary>
        private static readonly SmartProperty<Unit, CalibratedChannel> s_unit = CreateProperty(
            (CalibratedChannel channel) => channel.InputUnit,
            new EnumData<CalibratedChannel, Unit>(
                (channel, unit) => channel.OnInputUnitChanged(EventArgs.Empty),
                new UnitValidation<CalibratedChannel>(channel => channel.GetInputQuantity())));

        private static readonly SmartProperty<MathFunction, CalibratedChannel> s_function = CreateProperty(
            (CalibratedChannel channel) => channel.Function,
            new SetupElementData<CalibratedChannel, MathFunction>());

        /// <summary>
        /// Holds the private input data created in the constructor, which GetMathInputDataForInput
        /// hands out for the variable input.
        /// </summary>
        private static readonly SmartProperty<CalibratedMathInputData, CalibratedChannel> s_inputData = CreateHiddenProperty<CalibratedMathInputData, CalibratedChannel>(new SmartPropertyData<CalibratedChannel, CalibratedMathInputData>());

        /// <summary>
        /// Set only by the rate-limited constructor; otherwise it stays null, which
        /// UpdateCreationRequirement checks for.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, CalibratedChannel> s_creationRequirement = CreateHiddenProperty<ChannelRequirement, CalibratedChannel>(new SmartPropertyData<CalibratedChannel, ChannelRequirement>());

        /// <summary>
        /// Set in the constructor with no key; UpdateInputVariable later writes the resolved
        /// variable key into it.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, CalibratedChannel> s_inputVariableRequirement = CreateHiddenProperty<ChannelRequirement, CalibratedChannel>(new SmartPropertyData<CalibratedChannel, ChannelRequirement>());

        #endregion

        /// <summary>
        /// Invoked on every use and never cached, so a change in what it returns shows up on the
        /// next call.
        /// </summary>
        private readonly Func<ChannelKey> m_resolveVariable;

        #region Constructors and the destructor

        public CalibratedChannel(Quantity inputQuantity, Func<ChannelKey> resolveVariable)
        {
            if (resolveVariable == null)
            {
                throw new ArgumentNullException("resolveVariable");
            }

            // The requirement is created before anything else, so UpdateInputVariable can never
            // get a null requirement from this property.
            s_inputVariableRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));

            var mathInputData = new CalibratedMathInputData(inputQuantity);
            s_inputData.SetValue(this, mathInputData);

            s_functionType.SetValue(this, FunctionType.GainOffset);
            // Starts the unit property from the new input data, so both hold the same unit.
            s_unit.SetValue(this, mathInputData.Unit);
            // GetKeyInput is passed as a delegate and reads m_resolveVariable, which is only
            // assigned below.
            CreateFunction(FunctionType.GainOffset);

            m_resolveVariable = resolveVariable;
        }

        /// <summary>
        /// Also records a creation requirement with the given minimum and maximum rate; its Key
        /// stays unset until a name change runs UpdateCreationRequirement.
        /// </summary>
        public CalibratedChannel(Quantity inputQuantity, int minRate, int maxRate, Func<ChannelKey> resolveVariable)
            : this(inputQuantity, resolveVariable)
        {
            s_creationRequirement.SetValue(
                this,
                new ChannelRequirement(KeyValidation.None, FixedRequirements.None)
                {
                    Minimum = minRate,
                    Maximum = maxRate,
                    RateConstraintsApply = true
                });
        }

        #endregion

        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // The version is read before base data because Serialize writes it first.
            var version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            s_functionType.Read(this, reader);
            // The function is built for the stored type before s_function.Read, so the read has an
            // instance of the matching function type.
            CreateFunction(s_functionType.GetValue(this));

            s_function.Read(this, reader);
            s_unit.Read(this, reader);

            // Reading only sets the property, so the unit is copied into the input data here.
            UpdateInputData(s_unit.GetValue(this));

            Function.InputsChanged += this.Function_InputsChanged;

            UpdateInputVariable();
        }

        #region SetupElement

        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Writes version, base data, function type, function and unit, the same order
            // Deserialize reads them.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_functionType.Write(this, writer);
            s_function.Write(this, writer);
            s_unit.Write(this, writer);
        }

        protected override void OnUsageChanged(EventArgs e)
        {
            base.OnUsageChanged(e);
            // The requirement key is refreshed only while the channel is in use.
            if (this.InUse)
            {
                this.UpdateInputVariable();
            }
        }

        protected override void OnIsRequiredOnSystemChanged(EventArgs e)
        {
            base.OnIsRequiredOnSystemChanged(e);
            this.UpdateInputVariable();
        }

        #endregion

        #region Math

        #region Function

        public FunctionType FunctionType
        {
            get
            {
                return s_functionType.GetValue(this);
            }

            set
            {
                // This setter checks IsEditable, while InputUnit checks LockedByParent.
                if (!this.IsEditable)
                {
                    throw new NotEditableException();
                }

                // Setting the current value does nothing and records no undo step.
                if (s_functionType.GetValue(this) != value)
                {
                    using (GetUndoToken(ChannelResources.ChangeFunctionTypeUndoMessage))
                    {
                        // The function is replaced before the type is stored, so it already
                        // matches the new type when the type's change callback raises
                        // FunctionTypeChanged.
                        this.CreateFunction(value);
                        s_functionType.SetValue(this, value);
                    }
                }
            }
        }

        public event EventHandler FunctionTypeChanged;

        protected virtual void OnFunctionTypeChanged(EventArgs e)
        {
            // The handler is copied first so an unsubscribe between the null check and the call
            // cannot leave a null delegate.
            var handler = this.FunctionTypeChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void Function_InputsChanged(object sender, EventArgs e)
        {
            // Forwards a change in the function's inputs to the base class's UpdateInputs.
            this.UpdateInputs();
        }

        private void CreateFunction(FunctionType type)
        {
            // The first call, from the constructor, finds no function, so it skips the unsubscribe
            // and OnFunctionChanging.
            if (this.Function != null)
            {
                this.Function.InputsChanged -= this.Function_InputsChanged;
                this.OnFunctionChanging();
            }

            switch (type)
            {
                case FunctionType.GainOffset:
                    s_function.SetValue(this, new GainOffsetFunction(this.GetKeyInput));
                    break;
                case FunctionType.UnidimensionalLookupTable:
                    // Only the lookup table function also gets a way to read the channel name.
                    s_function.SetValue(this, new UnidimensionalLookupTableFunction(this.GetKeyInput, this.GetChannelName));
                    break;
                case FunctionType.Coefficients:
                    s_function.SetValue(this, new CoefficientsFunction(this.GetKeyInput));
                    break;
                default:
                    // An unknown type throws after any previous function has already been
                    // unsubscribed and OnFunctionChanging has run.
                    throw new UnexpectedEnumValueException("type", (int)type, typeof(FunctionType));
            }

            // Subscribes to the new function so that its input changes reach UpdateInputs.
            this.Function.InputsChanged += this.Function_InputsChanged;
            this.OnFunctionChanged();
        }

        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        public MathFunction Function
        {
            get
            {
                return s_function.GetValue(this);
            }
        }

        #endregion

        #region Input

        /// <summary>
        /// Used by the unit validator of s_unit.
        /// </summary>
        private Quantity GetInputQuantity()
        {
            return this.InputMathData.Quantity;
        }

        private void UpdateInputData(Unit unit)
        {
            this.InputMathData.Unit = unit;
        }

        public Unit InputUnit
        {
            get
            {
                return s_unit.GetValue(this);
            }

            set
            {
                if (this.LockedByParent)
                {
                    throw new NotEditableException();
                }

                if (value != s_unit.GetValue(this))
                {
                    using (GetUndoToken(ChannelResources.SetInputUnitUndoToken))
                    {
                        // The property and the input data's unit change inside one undo token.
                        s_unit.SetValue(this, value);
                        this.UpdateInputData(value);
                    }
                }
            }
        }

        public event EventHandler InputUnitChanged;

        protected virtual void OnInputUnitChanged(EventArgs e)
        {
            var handler = this.InputUnitChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #endregion

        #region BaseMathChannel

        public override ChannelKey GetKeyInput()
        {
            // Each call asks the resolver again.
            return m_resolveVariable();
        }

        protected override MathFunction GetFunction()
        {
            return this.Function;
        }

        protected override IDictionary<ChannelKey, int> GetChannelInputInformation()
        {
            var result = base.GetChannelInputInformation();
            // Adds the resolved variable key to the base inputs; per the IDictionary contract, Add
            // throws if that key is already present.
            result.Add(m_resolveVariable(), int.MaxValue);
            return result;
        }

        protected override MathInputData GetMathInputDataForInput(string name, bool isConstant)
        {
            // Own input data is returned only for a non-constant input whose name equals the
            // resolved variable's name; for example, if the resolved name is "X", ("X", false)
            // returns InputMathData, while ("X", true) or ("Y", false) fall through to the base
            // lookup.
            var result = (!isConstant && m_resolveVariable().Name == name) ? this.InputMathData : null;
            return result ?? base.GetMathInputDataForInput(name, isConstant);
        }
        #endregion

        #region Maintenance

        private CalibratedMathInputData InputMathData
        {
            get
            {
                return s_inputData.GetValue(this);
            }
        }

        public void UpdateInputVariable()
        {
            // Writes the current resolver result into the input variable requirement.
            this.UpdateInputVariableRequirement(s_inputVariableRequirement.GetValue(this), m_resolveVariable());
        }

        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);
            this.UpdateCreationRequirement();
        }

        private void UpdateCreationRequirement()
        {
            var creationRequirement = s_creationRequirement.GetValue(this);
            if (creationRequirement != null)
            {
                var name = this.Name;
                // A null or empty name sets a null key; any other name becomes a new ChannelKey.
                creationRequirement.Key = string.IsNullOrEmpty(name) ? null : new ChannelKey(name);
            }
        }

        /// <summary>
        /// Throws on a null requirement; otherwise sets its Key, which may be null if the resolver
        /// returns null.
        /// </summary>
        protected virtual void UpdateInputVariableRequirement(ChannelRequirement requirement, ChannelKey key)
        {
            if (requirement == null)
            {
                throw new ArgumentNullException("requirement");
            }

            requirement.Key = key;
        }

        /// <summary>
        /// Input data whose quantity is fixed when it is constructed.
        /// </summary>
        private sealed class CalibratedMathInputData : MathInputData
        {
            public CalibratedMathInputData(Quantity quantity)
            {
                this.Quantity = quantity;
            }
        }

        #endregion
        #endregion
    }
}
