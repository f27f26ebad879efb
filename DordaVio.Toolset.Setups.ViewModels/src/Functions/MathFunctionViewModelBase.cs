/*
 * Base view-model for a math function's equation text, reading input and output details from the
 * channel that owns the function. The constructor takes read-only state from the first SetupNode
 * ancestor. It records the input name, quantity and units from either a sensor channel's single
 * variable input or a thermocouple channel's voltage. It subscribes to channel changes so derived
 * classes rebuild the text through OnRefresh, using GetUnitText and the protected input and output
 * properties. Setting Equation raises change notification only when the text actually differs.
 */
using System;
using System.Collections.Specialized;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.ViewModels;
using ConditionalWeakTable = System.Runtime.CompilerServices.ConditionalWeakTable<object, object>;
using System.ComponentModel;

namespace DordaVio.Toolset.Setups.ViewModels.Functions {
    #region Transient Model View-Models

    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class MathFunctionViewModelBase : NotifyPropertyChangedBase {
        private static readonly PropertyChangedEventArgs s_equationPropertyChangedEventArgs
            = new PropertyChangedEventArgs("Equation");
        /// <summary>
        /// Shown in place of a unit abbreviation whenever the units database rejects the quantity
        /// and unit pair.
        /// </summary>
        private const string s_unknownUnitInvariantCultureString = "???";

        private string m_equation;
        private readonly bool m_isReadOnly;
        
        protected abstract void OnRefresh();

#pragma warning disable 618
        protected MathFunctionViewModelBase(MathFunction function) {
            if(function == null) { throw new ArgumentNullException("function"); }

            // Only the first SetupNode met among the ancestors decides; if there is none,
            // m_isReadOnly keeps its default of false and the function counts as editable.
            foreach(SetupElement ancestor in function.GetAncestors(false)) {
                SetupNode node = ancestor as SetupNode;
                if(node != null) {
                    // Any visibility other than Editable makes the view-model read-only.
                    m_isReadOnly = !(node.Visibility == SetupNodeVisibility.Editable);
                    break;
                }
            }

            // The cast throws InvalidCastException when the function's parent is not a
            // BaseMathChannel; Output keeps this channel for OutputUnit.
            var channel = (BaseMathChannel)function.Parent;
            Output = channel;
            // Name, quantity and output unit changes all rerun OnRefresh, so the equation text
            // follows the channel.
            channel.NameChanged += (sender, args) => OnRefresh();
            channel.QuantityChanged += (sender, args) => OnRefresh();
            channel.OutputUnitChanged += (sender, args) => OnRefresh();

            // A channel that is neither a sensor nor a thermocouple channel leaves all the input
            // properties at their defaults.
            if(channel is SensorChannel) {
                SensorChannel sensorChannel = (SensorChannel)channel;
                sensorChannel.KeyVariableChanged += (sender, args) => OnRefresh();

                // Subscribing before the count check means any later add or remove throws through
                // VariableInputs_CollectionChanged, so the single input captured below stays the
                // only one.
                sensorChannel.VariableInputs.CollectionChanged += VariableInputs_CollectionChanged;
                if(sensorChannel.VariableInputs.Count == 1) {
                    VariableMathInputData input = sensorChannel.VariableInputs[0];
                    // InputUnit is updated before OnRefresh so the rebuilt equation already sees
                    // the new unit.
                    input.UnitChanged += (sender, args) => {
                        InputUnit = ((VariableMathInputData)sender).Unit;
                        OnRefresh();
                    };

                    InputName = input.Name;
                    InputQuantity = input.Quantity;
                    InputUnit = input.Unit;
                    InputUserUnit = input.UserUnit;
                }
                else {
                    // Zero inputs or two or more inputs both end up here.
                    throw new NotSupportedException("Anything other than exactly one variable input is not supported by this view-model.");
                }
            }
            else if(channel is ThermocoupleChannel) {
                ThermocoupleChannel thermocoupleChannel = (ThermocoupleChannel)channel;
                thermocoupleChannel.VoltageUnitChanged += (sender, args) => {
                    InputUnit = ((ThermocoupleChannel)sender).VoltageUnit;
                    OnRefresh();
                };

                // A thermocouple has one fixed input named "x", measured as electric potential in
                // the channel's voltage unit; InputUserUnit stays null.
                InputName = "x";
                InputQuantity = Quantity.ElectricPotential;
                InputUnit = thermocoupleChannel.VoltageUnit;
            }
        }
#pragma warning restore 618

        public bool IsReadOnly {
            get { return m_isReadOnly; }
        }
        public string Equation {
            get {
                return m_equation;
            }
            protected set {
                // The comparison keeps OnRefresh from raising Equation changes when it produces
                // the same text again.
                if(m_equation != value) {
                    m_equation = value;
                    OnPropertyChanged(s_equationPropertyChangedEventArgs);
                }
            }
        }

        protected string InputName {
            get;
            private set;
        }
        protected Quantity InputQuantity {
            get;
            private set;
        }
        protected Unit InputUnit {
            get;
            private set;
        }
        protected string InputUserUnit {
            get;
            private set;
        }

        protected Channel Output {
            get;
            private set;
        }
    
        /// <summary>
        /// Output is only ever assigned the BaseMathChannel parent in the constructor, so this cast
        /// matches it.
        /// </summary>
        protected Unit OutputUnit {
            get { return ((BaseMathChannel)Output).OutputUnit; }
        }

        private void VariableInputs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            throw new NotSupportedException("Changes to the collection of variable inputs are not supported by this view-model.");
        }

        /// <summary>
        /// For a non-User quantity the result is the database abbreviation if the pair is valid,
        /// else "???"; for Quantity.User the unit argument is ignored and InputUserUnit is
        /// returned, which is null for a thermocouple channel.
        /// </summary>
        protected string GetUnitText(Quantity quantity, Unit unit) {
            string unitText;
            if(quantity != Quantity.User) {
                if(UnitsDatabase.Instance.IsValidUnit(quantity, unit)) {
                    unitText = UnitsDatabase.Instance.UnitAbbr(quantity, unit);
                }
                else {
                    unitText = s_unknownUnitInvariantCultureString;
                }
            }
            else {
                unitText = InputUserUnit;
            }
            return unitText;
        }
    }
    #endregion
}
