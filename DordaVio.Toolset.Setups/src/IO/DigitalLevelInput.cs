	#region Using directives

#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using DordaVio.Toolset.Setups.Channels;

#endregion

namespace DordaVio.Toolset.Setups.IO
{
    /// <summary>
    ///     Represents a digital input with only two discrete states: level high or low.
    /// </summary>
    [IOElementCategory("{C6F6F9EA-3393-40db-8B23-7ACDF8852B88}")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
    public abstract class DigitalLevelInput : DigitalInput
    {
        #region Constants

        /// <summary>
        /// Covers only this level; the state channel is rebuilt by the constructor, not read from
        /// the stream.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        #endregion

        #region Events

        /// <summary>
        ///     Occurs when a new state value has been read from the DAS.
        /// </summary>
        /// <remarks>
        ///     <note type="implementer">
        ///         You can override this event to modify the event visibility and allow a derived class to raise it directly.
        ///     </note>
        /// </remarks>
        public event EventHandler<InputValueChangedEventArgs> StateValueChanged;

        #endregion

        #region Static fields

        private static readonly SmartProperty<Channel, DigitalLevelInput> s_state =
            CreateProperty<Channel, DigitalLevelInput>(
                input => input.State,
                new SmartPropertyData<DigitalLevelInput, Channel>());
        private static readonly SmartProperty<ChannelRequirement, DigitalLevelInput> s_stateRequirement =
            CreateHiddenProperty<ChannelRequirement, DigitalLevelInput>(new SmartPropertyData<DigitalLevelInput, ChannelRequirement>());
        private static readonly SmartProperty<ChannelRequirement, DigitalLevelInput> s_stateOnSystemRequirement =
            CreateHiddenProperty<ChannelRequirement, DigitalLevelInput>(new SmartPropertyData<DigitalLevelInput, ChannelRequirement>());
        /// <summary>
        /// Single-mode list used by the obsolete constructor, which also assumes inversion is
        /// supported.
        /// </summary>
        private static readonly IEnumerable<DigitalInputConditioningMode> s_availableConditioningModes = new List<DigitalInputConditioningMode>
                                                                                                             {
                                                                                                                 DigitalInputConditioningMode.Active
                                                                                                             };

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="DigitalLevelInput"/> class.
        /// </summary>
        /// <param name="name">The input's name.</param>
        /// <param name="description">The input's description.</param>
        [Obsolete("Conditioning modes should be supplied", true)]
        protected DigitalLevelInput(
            String name,
            String description,
            Int32 minRate,
            Int32 maxRate,
            Toolset.DataType dataType)
            : this(
                name,
                description,
                minRate,
                maxRate,
                dataType,
                s_availableConditioningModes,
                true)
        {
            // Nothing to do
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="DigitalLevelInput"/> class.
        /// </summary>
        /// <param name="name">The input's name.</param>
        /// <param name="description">The input's description.</param>
        /// <param name="minRate">Minumum available rate.</param>
        /// <param name="maxRate">Maximum available rate.</param>
        /// <param name="dataType">Type of the data.</param>
        /// <param name="availableConditioningModes">A collection with the available conditioning modes.</param>
        /// <param name="supportsInversion">
        ///     <see langword="true"/> if the digital input supports inverted values, <see langword="false"/> otherwise.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     <paramref name="name"/> or <paramref name="description"/> is <see langword="null"/>.
        /// </exception>
        protected DigitalLevelInput(
            String name,
            String description,
            Int32 minRate,
            Int32 maxRate,
            Toolset.DataType dataType,
            IEnumerable<DigitalInputConditioningMode> availableConditioningModes,
            Boolean supportsInversion)
            : base(name, description, minRate, maxRate, availableConditioningModes)
        {
            m_supportsInversion = supportsInversion;

            // The state channel takes its name from the input name and the same rate range as the
            // input.
            RawIOChannel state = new RawIOChannel(
                InputNames.ConstructStateName(Name),
                string.Empty,
                AvailableMinimumRate,
                AvailableMaximumRate,
                dataType);

            s_state.SetValue(this, state);
            // Mandatory requirement bound to the state channel's current name; RenameChannel keeps
            // its key in step on renames.
            s_stateRequirement.SetValue(
                this,
                new ChannelRequirement(KeyValidation.ErrorWhenNoKey, FixedRequirements.None)
                    {
                        Key = new ChannelKey(state.Name)
                    });
            // Starts with no key; UpdateOnSystemRequirement fills it when the input is required on
            // the system.
            s_stateOnSystemRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None));

            // Locked before being registered as a port.
            state.Lock();

            RegisterPort(state, false);
        }

        #endregion

        #region Public methods

        /// <summary>
        ///     When implemented in a derived class, deserializes the setup element from the provided stream.
        /// </summary>
        /// <param name="reader">The binary reader to serialize the element in.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Checks the version before the base reads its part, matching Serialize.
            Int32 storedVersion = reader.ReadInt32();
            if (storedVersion > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
        }

        /// <summary>
        ///     When implemented in a derived class, serializes the setup element into the provided stream.
        /// </summary>
        /// <param name="writer">The binary writer to serialize the element's data into.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        #endregion

        #region Properties

        #region InputTypeName

        /// <summary>
        ///     Gets a string describing the type of the input.
        /// </summary>
        /// <value>A string describing the type of the input.</value>
        public override String TypeName
        {
            get
            {
                return IOResources.DigitalLevelInputTypeName;
            }
        }

        #endregion

        #region State

        /// <summary>
        ///     Gets a channel configured to read the input state.
        /// </summary>
        public Channel State
        {
            get
            {
                return s_state.GetValue(this);
            }
        } // End property State


        /// <summary>
        ///     Gets a key to identify this input's state channel.
        /// </summary>
        /// <param name="input">The input.</param>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
        public static ChannelKey StateKey(InputKey input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            return new ChannelKey(InputNames.ConstructStateName(input.Name));
        } // End method StateKey

        #endregion

        #region StateValue

        private readonly InputValueChangedEventArgsHelper m_stateValueChangedHelper = new InputValueChangedEventArgsHelper();

        /// <summary>
        ///     Invoced when a new state value has been read from the DAS.
        /// </summary>
        protected virtual void OnStateValueChanged(Double value)
        {
            // With no subscribers the shared event args helper is left untouched.
            if (StateValueChanged == null)
                return;

            // The same args instance is reused on every call, so handlers must not keep it after
            // returning.
            StateValueChanged(this, m_stateValueChangedHelper.SetValue(value));
        } // End method OnStateValueChanged

        #endregion

        #region IsInverted

        /// <summary>
        ///     Gets a value indicating whether the input requires inverted values.
        /// </summary>
        /// <remarks>
        ///     This is an aggregated value, calculated from each pin's individual <see cref="DigitalLevelInputRequirement.IsInverted"/>
        ///     coniguration.
        /// </remarks>
        public Boolean IsInverted
        {
            get;
            private set;
        } // End property IsInverted

        #endregion

        #region IsRequiredOnSystem

        /// <summary>
        ///     Gets or sets a value indicating whether the resource must be present in order for the setup to be valid.
        /// </summary>
        /// <value>
        /// 	<see langword="true"/> if the resource must be present; otherwise, <see langword="false"/>.
        /// </value>
        public override bool IsRequiredOnSystem
        {
            get
            {
                // Required when any port is required, even if the base flag is false.
                return ArePortsRequiredOnSystem || base.IsRequiredOnSystem;
            }
        } // End property IsRequiredOnSystem

        /// <summary>
        ///     Called whenever IsRequiredOnSystem is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected override void OnIsRequiredOnSystemChanged(EventArgs e)
        {
            base.OnIsRequiredOnSystemChanged(e);
            UpdateOnSystemRequirement();
        } // End method OnIsRequiredOnSystemChanged

        /// <summary>
        ///     Updates the requirement to read the state "On system", based on the state of the <see cref="IsRequiredOnSystem"/> property.
        /// </summary>
        private void UpdateOnSystemRequirement()
        {
            // Guards against re-entry, since setting the key below may raise changes that lead
            // back here.
            if (m_updatingOnSystemRequirement)
            {
                return;
            }

            m_updatingOnSystemRequirement = true;

            // Cleared first so a change is seen even when the new key equals the old one.
            s_stateOnSystemRequirement.GetValue(this).Key = null;
            // Example: an input renamed while required has its key moved to the new state channel
            // name.
            s_stateOnSystemRequirement.GetValue(this).Key =
                IsRequiredOnSystem ? new ChannelKey(State.Name) : null;

            m_updatingOnSystemRequirement = false;
        } // End method UpdateOnSystemRequirement

        #endregion
        #endregion

        #region Non-publid methods

        #region IOElement methods

        /// <summary>
        ///     Validates the combination of requirements for this element.
        /// </summary>
        /// <param name="resourceRequirements">The list of requirements.</param>
        protected override IEnumerable<ValidationResult> OnValidateRequirements(IEnumerable<ResourceRequirement> resourceRequirements)
        {
            List<ValidationResult> results = null;

            IEnumerable<ValidationResult> baseResults = base.OnValidateRequirements(resourceRequirements);

            // On the first requirement, we just load the value into firstIsInverted.
            // For the following requirements, we compare to this value to ensure they're consistent.

            Boolean isFirst = true;
            Boolean firstIsInverted = false;
            Boolean allIsInvertedAreEqual = true;

            var requirements = resourceRequirements.OfType<DigitalLevelInputRequirement>().ToList();
            foreach (DigitalLevelInputRequirement requirement in requirements)
            {
                // If we are inverting data, ensure resource supports it
                if (isFirst)
                {
                    firstIsInverted = requirement.IsInverted;
                    isFirst = false;
                }
                else if (firstIsInverted != requirement.IsInverted)
                {
                    // If it changes value for any of the requirements, there will be an error
                    allIsInvertedAreEqual = false;
                }

                // Only an inverted requirement on an input that cannot invert adds an error; all
                // others skip ahead.
                if (!(requirement.IsInverted && !m_supportsInversion))
                {
                    continue;
                }
                EnsureValidationResultsInitialized(ref results, baseResults);

                results.Add(new ValidationResult(requirement.Parent,
                    string.Format(CultureInfo.CurrentCulture, IOResources.InputDoesNotSupportInversion, Name),
                    ValidationSeverity.Critical));
            }

            // If any requirement is inverted, the whole input will be considered inverted.
            // If some are inverted and others are not, there will be a validation error for each.
            if (!allIsInvertedAreEqual)
            {
                EnsureValidationResultsInitialized(ref results, baseResults);
                // On a mismatch every requirement gets an error, including those that agree with
                // the first.
                foreach (DigitalLevelInputRequirement requirement in requirements)
                {
                    results.Add(new ValidationResult(requirement.Parent,
                        string.Format(CultureInfo.CurrentCulture, IOResources.IsInvertedInconsistentWithOthers, Name),
                        ValidationSeverity.Critical));
                }
            }

            // Takes the first requirement's flag, or false when there are none, whatever the
            // validation outcome.
            IsInverted = firstIsInverted;

            // The base results are returned unchanged when nothing was added.
            return results ?? baseResults;
        }

        /// <summary>
        ///     Should be called when the preview name is changed.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected override void OnPreviewNameChanged(EventArgs e)
        {
            base.OnPreviewNameChanged(e);

            // Keeps the state channel name and its requirement key in step with the new input
            // name.
            RenameChannel(State, InputNames.ConstructStateName(Name), s_stateRequirement);

            // Skipped during construction, before the on-system requirement may be in a consistent
            // state.
            if (HasBeenInitialized)
            {
                UpdateOnSystemRequirement();
            } // End if - we're done configuring the input
        } // End method OnPreviewNameChanged

        private Boolean m_updatingOnSystemRequirement;
        private readonly Boolean m_supportsInversion;

        private void RenameChannel(Channel channel, String name, SmartProperty<ChannelRequirement, DigitalLevelInput> requirement)
        {
            // A null channel or an unchanged name leaves the requirement untouched.
            if (channel == null || channel.Name == name)
            {
                return;
            } // End if - nothing to do

            // Rename channel ignoring normal safeguards
            channel.RenameInternal(name);

            // And update the requirement
            if (requirement != null)
            {
                // Uses the channel's name after the rename, so the key follows what RenameInternal
                // actually set.
                requirement.GetValue(this).Key = new ChannelKey(channel.Name);
            }
        } // End method RenameChannel

        #endregion
        #endregion
    } // End class DigitalLevelInput
} // End namespace DordaVio.Toolset.Setups.IO
