using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

using DordaVio;
using DordaVio.Toolset.Setups.Validators;


namespace DordaVio.Toolset.Setups.Channels
{

    using System.Diagnostics.CodeAnalysis;


    /// <summary>
    ///  A <see cref="ResourceRequirement{T}"/> for requiring that a <see cref="Channel"/> exists that meets the specified
    ///  criteria on properties of the channel.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class ChannelRequirement : ResourceRequirement<Channel>
    {

        #region Construction

        #region Initialization

        /// <summary>
        ///  Initializes a new instance of the <see cref="ChannelRequirement"/> class.
        /// </summary>
        /// <param name="validation">
        ///  Identifies which parts of the key must be specified and which parts can be measured by the
        ///  experiment at run-time. See <see cref="ResourceKey.Validation"/> for more details.
        /// </param>
        /// <param name="fixedRequirements">
        ///  One or more values identifying specific parts of the requirement that should be <b>not</b> be used
        ///  in favor of a fixed value. For example, if the requirement is for a hardware component like
        ///  <see cref="Headstage"/> then the <see cref="FixedRequirements.SN"/> option may be chosen so that the headstage's
        ///  <see cref="Headstage.SerialNumber"/> is fixed and uses the value from the requirement's <see cref="ResourceKey"/>. The value
        ///  for this parameter should be a flag from the enumeration formed by combining
        ///  those flags supported by the component. The set of supported values is defined by each concrete
        ///  class via the <see cref="ResourceRequirement{TResource}.Supported"/> property. This item is optional and is
        ///  <see cref="FixedRequirements.None"/> by default.
        /// </param>
        public ChannelRequirement(KeyValidation validation = KeyValidation.None, FixedRequirements fixedRequirements = FixedRequirements.None)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        {
            // 
            // Maximum is initialized higher than any possible value for almost all derived requirements
            // this avoids checking IsRequiredOnSystem, which is fine because IsAlwaysRequiredOnSystem
            // ensures that Maximum is reduced to a valid level.
            // 
            s_max.SetValue(this, Int32.MaxValue);

            // A new requirement starts with Double as its data type. DataTypeConstraintApplies
            // stays false until the DataType setter runs, so this default is not checked against a
            // channel on its own.
            s_dataType.SetValue(this, DataType.F64);
        }

        #endregion

        #region Serialization

        // version 0: all the changes that led up to the first official release
        // version 1: no significant change, just resetting versioning to normal
        const Int32 s_currentVersion = 1;
        /// <summary>
        ///  Deserializes the current instance from the specified reader.
        /// </summary>
        /// <param name="reader">
        ///  The reader to be used to deserialize  the current instance.
        /// </param>
        /// <exception cref="IOException">
        ///  Thrown if an error occurs while seeking or writing from or to the underlying stream.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version is read before anything else so that data written by a newer format is
            // rejected before any field is consumed. Older or equal versions fall through and are
            // read with the current layout.
            int version = reader.ReadInt32();
            if(version > s_currentVersion)
                throw new IOException(Setups.SetupElement.PersistenceVersionTooNew);

            // The base fields come first and the fields below follow in a fixed order. This order
            // must match Serialize exactly, because the binary stream carries no field names.
            base.Deserialize(reader);

            // The three constraint flags come before the values they govern, the same as in
            // Serialize. Reordering either list alone would shift every later field.
            s_rateConstraintsApply.Read(this, reader);
            s_dataTypeConstraintApplies.Read(this, reader);
            s_quantityConstraintApplies.Read(this, reader);
            s_max.Read(this, reader);
            s_min.Read(this, reader);
            s_dataType.Read(this, reader);
            s_quantity.Read(this, reader);
        }

        /// <summary>
        ///  Serializes the current instance to the specified writer.
        /// </summary>
        /// <param name="writer">
        ///  The writer to be used to serialize the current instance.
        /// </param>
        /// <exception cref="IOException">
        ///  Thrown if an error occurs while seeking or writing from or to the underlying stream.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version is written first so Deserialize can check it before reading any other
            // bytes. Raise s_currentVersion whenever the field list below changes.
            writer.Write(s_currentVersion);
            base.Serialize(writer);

            // The field order here is the wire layout and must mirror Deserialize field for field.
            s_rateConstraintsApply.Write(this, writer);
            s_dataTypeConstraintApplies.Write(this, writer);
            s_quantityConstraintApplies.Write(this, writer);
            s_max.Write(this, writer);
            s_min.Write(this, writer);
            s_dataType.Write(this, writer);
            s_quantity.Write(this, writer);
        }

        #endregion
        #endregion

        /// <summary>
        ///  Gets or sets the requirements for a particular <see cref="Channel"/>.
        /// </summary>
        /// <remarks>
        ///  It is invalid to add a requirement with no constraints. While <see langword="Null"/> may be set
        ///  for this property, it can't be added to a collection and a requirement must have a key and at
        ///  least one constraint in order to be added to a <see cref="ResourceRequirementCollection"/>. If any
        ///  doubt exists as to the validity of the constraints at the point of setting the key, the
        ///  <see cref="ConstraintsUsed"/> flag should not be set.
        /// </remarks>
        public ChannelKey Key
        {
            // If the stored ResourceKey is not a ChannelKey, this returns null instead of
            // throwing.
            get { return ResourceKey as ChannelKey; }
            set { ResourceKey = value; }
        }

        /// <summary>
        ///  Gets a value indicating whether rate constraints (such as the <see cref="Minimum"/>, <see cref="Maximum"/>,
        ///  <see cref="PreferredRate"/>, etc.) apply.
        /// </summary>
        /// <value>
        ///  <see langword="True"/> if the requirements apply, otherwise <see langword="False"/>.
        /// </value>
        public bool RateConstraintsApply
        {
            get
            {
                return s_rateConstraintsApply.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();
                s_rateConstraintsApply.SetValue(this, value);
            }
        }

        /// <summary>
        ///  Gets a value indicating whether <see cref="PreferredRate"/> constraint applies.
        /// </summary>
        /// <value>
        ///  <see langword="True"/> if the <see cref="PreferredRate"/> constraint applies, otherwise <see langword="False"/>.
        /// </value>
        public bool PreferredRateConstraintApplies
        {
            get
            {
                return s_preferredRateConstraintApplies.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();
                s_preferredRateConstraintApplies.SetValue(this, value);
            }
        }

        /// <summary>
        ///  Gets a value indicating whether <see cref="Quantity"/> constraint applies.
        /// </summary>
        /// <value>
        ///  <see langword="True"/> if the <see cref="Quantity"/> constraint applies, otherwise <see langword="False"/>.
        /// </value>
        public bool QuantityConstraintApplies
        {
            get
            {
                return s_quantityConstraintApplies.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();
                s_quantityConstraintApplies.SetValue(this, value);
            }
        }

        /// <summary>
        ///  Gets a value indicating whether <see cref="DataType"/> constraint applies.
        /// </summary>
        /// <value>
        ///  <see langword="True"/> if the <see cref="DataType"/> constraint applies, otherwise <see langword="False"/>.
        /// </value>
        public bool DataTypeConstraintApplies
        {
            get
            {
                return s_dataTypeConstraintApplies.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();
                s_dataTypeConstraintApplies.SetValue(this, value);
            }
        }

        /// <summary>
        /// The setters in this class raise no events themselves. Each smart property's change
        /// callback calls OnChanged, so every stored change, including a flag set as a side effect,
        /// raises a change notification.
        /// </summary>
        static readonly SmartProperty<Boolean, ChannelRequirement> s_rateConstraintsApply =
            CreateProperty<Boolean, ChannelRequirement>(
                (requirement) => requirement.RateConstraintsApply,
                new PersistedBooleanData<ChannelRequirement>
                (
                    (requirement, areRatesUsed) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;
                    }));

        static readonly SmartProperty<bool, ChannelRequirement> s_preferredRateConstraintApplies =
            CreateProperty<bool, ChannelRequirement>
            (
                (requirement) => requirement.PreferredRateConstraintApplies,
                new PersistedBooleanData<ChannelRequirement>
                (
                    (requirement, isPreferredRateUsed) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;
                    }));

        static readonly SmartProperty<bool, ChannelRequirement> s_quantityConstraintApplies =
            CreateProperty<bool, ChannelRequirement>
            (
                (requirement) => requirement.QuantityConstraintApplies,
                new PersistedBooleanData<ChannelRequirement>
                (
                    (requirement, isQuantityUsed) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;
                    }));

        static readonly SmartProperty<bool, ChannelRequirement> s_dataTypeConstraintApplies =
            CreateProperty<bool, ChannelRequirement>
            (
                (requirement) => requirement.DataTypeConstraintApplies,
                new PersistedBooleanData<ChannelRequirement>
                (
                    (requirement, isDataTypeUsed) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;

                    }));

        static readonly SmartProperty<bool, ChannelRequirement> s_giveErrorIfFailToMeetPreferredRate =
            CreateProperty<bool, ChannelRequirement>
            (
                (requirement) => requirement.GiveErrorIfFailToMeetPreferredRate,
                new PersistedBooleanData<ChannelRequirement>
                (
                    (requirement, giveErrorIfFailToMeetPreferredRate) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;
                    }));

        /// <summary>
        ///  Gets or sets the lower boundary that must be met for the requirement and thus the lowest valid value
        ///  for <see cref="Channel.Rate"/>.
        /// </summary>
        /// <value>
        /// /// <para>
        ///  The <see cref="RateConstraintsApply"/> value is automatically set to <see langword="True"/> when this
        ///  value is set.
        /// </para>
        /// <note>
        ///  It is invalid to add a requirement with no <see cref="Key"/>. While <see langword="Null"/> may be
        ///  set for this property, it can't be added to a collection and a requirement must have a <see cref="Key"/> in
        ///  order to be added to a <see cref="ResourceRequirementCollection"/>.
        /// </note>
        /// </value>
        public int Minimum
        {
            get
            {
                return s_min.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();
                // The write also happens when the value is unchanged but RateConstraintsApply is
                // false. That way, assigning the current value still switches the rate constraints
                // on.
                if (Minimum != value || !RateConstraintsApply)
                    using (GetUndoToken(ChannelResources.Undo_SetMinimumRequirement))
                    {
                        s_min.SetValue(this, value);
                        s_rateConstraintsApply.SetValue(this, true);
                    }
            }
        }

        /// <summary>
        ///  Gets or sets the upper boundary that must be met for the requirement and thus the highest valid value
        ///  for <see cref="Channel.Rate"/>.
        /// </summary>
        /// <value>
        /// /// <para>
        ///  The <see cref="RateConstraintsApply"/> value is automatically set to <see langword="True"/> when this
        ///  value is set.
        /// </para>
        /// <note>
        ///  It is invalid to add a requirement with no <see cref="Key"/>. While <see langword="Null"/> may be
        ///  set for this property, it can't be added to a collection and a requirement must have a <see cref="Key"/> in
        ///  order to be added to a <see cref="ResourceRequirementCollection"/>.
        /// </note>
        /// </value>
        public int Maximum
        {
            get
            {
                return s_max.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();
                if (Maximum != value || !RateConstraintsApply)
                    using (GetUndoToken(ChannelResources.Undo_SetMaximumRequirement))
                    {
                        s_max.SetValue(this, value);
                        s_rateConstraintsApply.SetValue(this, true);
                    }
            }
        }

        /// <summary>
        ///  Gets or sets the preferred rate such that the application will attempt to meet the preferred rate before
        ///  trying any other rate if possible and otherwise defining the requirement based on the
        ///  minimum/maximum.
        /// </summary>
        /// <value>
        /// <para>
        ///  The <see cref="PreferredRateConstraintApplies"/> value is automatically set to
        ///  <see langword="True"/> when this value is set.
        /// </para>
        /// <note>
        ///  It is invalid to add a requirement with no <see cref="Key"/>. While <see langword="Null"/> may be
        ///  set for this property, it can't be added to a collection and a requirement must have a <see cref="Key"/> in
        ///  order to be added to a <see cref="ResourceRequirementCollection"/>.
        /// </note>
        /// </value>
        public int PreferredRate
        {
            get
            {
                return s_preferredRate.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();

                // The write also happens when the value is unchanged but the flag is false.
                // Reassigning the same rate still enables the preferred-rate constraint.
                if (PreferredRate != value || !PreferredRateConstraintApplies)
                    using (GetUndoToken(ChannelResources.Undo_SetPreferredRateRequirement))
                    {
                        s_preferredRate.SetValue(this, value);
                        s_preferredRateConstraintApplies.SetValue(this, true);
                    }
            }
        }

        /// <summary>
        ///  Gets or sets a value indicating whether an error should be given if the <see cref="PreferredRate"/> does not agree
        ///  with the selected <see cref="Channel.Rate"/>.
        /// </summary>
        /// <value>
        /// <para>
        ///  The <see cref="PreferredRateConstraintApplies"/> value is automatically set to
        ///  <see langword="True"/> when this value is set.
        /// </para>
        /// <note>
        ///  It is invalid to add a requirement with no <see cref="Key"/>. While <see langword="Null"/> may be
        ///  set for this property, it can't be added to a collection and a requirement must have a <see cref="Key"/> in
        ///  order to be added to a <see cref="ResourceRequirementCollection"/>.
        /// </note>
        /// </value>
        public bool GiveErrorIfFailToMeetPreferredRate
        {
            get
            {
                return s_giveErrorIfFailToMeetPreferredRate.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();

                // There is no equality check here, so every assignment opens an undo token and
                // sets PreferredRateConstraintApplies, even when the value does not change.
                using (GetUndoToken(ChannelResources.Undo_SetGiveErrorIfFailToMeetPreferredRateRequirement))
                {
                    s_giveErrorIfFailToMeetPreferredRate.SetValue(this, value);
                    s_preferredRateConstraintApplies.SetValue(this, true);
                }
            }
        }

        /// <summary>
        ///  Gets or sets the <see cref="Quantity"/> of <see cref="Channel.Quantity"/>.
        /// </summary>
        /// <value>
        /// <para>
        ///  The <see cref="QuantityConstraintApplies"/> value is automatically set to
        ///  <see langword="True"/> when this value is set.
        /// </para>
        /// <note>
        ///  It is invalid to add a requirement with no <see cref="Key"/>. While <see langword="Null"/> may be
        ///  set for this property, it/cannot be added to a collection and a requirement must have a <see cref="Key"/> in
        ///  order to be added to a <see cref="ResourceRequirementCollection"/>.
        /// </note>
        /// </value>
        public Quantity Quantity
        {
            get
            {
                return s_quantity.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();

                // Reassigning the current quantity still turns on QuantityConstraintApplies, in
                // the same way as the rate setters.
                if (Quantity != value || !QuantityConstraintApplies)
                    using (GetUndoToken(ChannelResources.Undo_SetQuantityRequirement))
                    {
                        s_quantity.SetValue(this, value);
                        s_quantityConstraintApplies.SetValue(this, true);
                    }
            }
        }

        /// <summary>
        ///  Gets or sets the <see cref="DataType"/> of the channel.
        /// </summary>
        /// <value>
        /// <para>
        ///  The <see cref="DataTypeConstraintApplies"/> value is automatically set to
        ///  <see langword="True"/> when this value is set.
        /// </para>
        /// <note>
        ///  It is invalid to add a requirement with no <see cref="Key"/>. While <see langword="Null"/> may be
        ///  set for this property, it cannot be added to a collection and a requirement must have a <see cref="Key"/> in
        ///  order to be added to a <see cref="ResourceRequirementCollection"/>.
        /// </note>
        /// </value>
        public DataType DataType
        {
            get
            {
                return s_dataType.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();
                // Reassigning the current data type, including the Double default set in the
                // constructor, still turns on DataTypeConstraintApplies.
                if (DataType != value || !DataTypeConstraintApplies)
                    using (GetUndoToken(ChannelResources.Undo_SetDataTypeRequirement))
                    {
                        s_dataType.SetValue(this, value);
                        s_dataTypeConstraintApplies.SetValue(this, true);
                    }
            }
        }

        static readonly SmartProperty<Int32, ChannelRequirement> s_min =
            CreateProperty<Int32, ChannelRequirement>
            (
                (requirement) => requirement.Minimum,
                new PersistedIntegerData<ChannelRequirement>
                (
                    (requirement, min) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;
                    }));

        static readonly SmartProperty<Int32, ChannelRequirement> s_max =
            CreateProperty<Int32, ChannelRequirement>
            (
                (requirement) => requirement.Maximum,
                new PersistedIntegerData<ChannelRequirement>
                (
                    (requirement, max) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;
                    }));

        static readonly SmartProperty<Int32, ChannelRequirement> s_preferredRate =
            CreateProperty<Int32, ChannelRequirement>
            (
                (requirement) => requirement.PreferredRate,
                new PersistedIntegerData<ChannelRequirement>
                (
                    (requirement, preferredRate) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;
                    }));

        static readonly SmartProperty<Quantity, ChannelRequirement> s_quantity =
            CreateProperty<Quantity, ChannelRequirement>
            (
                (requirement) => requirement.Quantity,
                new EnumData<ChannelRequirement, Quantity>
                (
                    (requirement, quantity) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;
                    }));

        static readonly SmartProperty<DataType, ChannelRequirement> s_dataType =
            CreateProperty<DataType, ChannelRequirement>
            (
                (requirement) => requirement.DataType,
                new EnumData<ChannelRequirement, DataType>
                (
                    (requirement, dataType) =>
                    {
                        requirement.OnChanged(EventArgs.Empty);
                        return;
                    }));

        /// <summary>
        ///  Gets or sets the maximum allowed rate. This value can only be set once.
        /// </summary>
        /// <value>
        ///  The maximum rate for all channels in cycles/second. The default value is 0.
        /// </value>
        /// <exception cref="System.NotSupportedException">
        ///  Thrown if the value of this property has already been set.
        /// </exception>
        public static Int32 MaximumAllowedRate
        {
            // Until the limit is set, this reads as 0 instead of null.
            get { return s_maxRate ?? 0; }
            set
            {
                // Assigning the value already stored is a no-op. Repeating the same initialization
                // does not throw, but any different value after the first one does.
                if( s_maxRate != value )
                {
                    if( s_maxRate != null )
                        throw new NotSupportedException();

                    // Zero and negative limits are rejected. The getter's 0 therefore always means
                    // the limit has not been set.
                    if( value <= 0 )
                        throw new ArgumentOutOfRangeException(nameof(value), "The maximum rate must be positive");

                    // The cross-check with the synchronous limit only runs if that limit was set
                    // first. Whichever limit is set second is checked against the first.
                    if( s_maxSyncRate != null && s_maxSyncRate > value )
                        throw new ArgumentOutOfRangeException(nameof(value), "The maximum allowed rate must be greater than or equal to the maximum synchronous rate");

                    s_maxRate = value;
                }
            }
        }

        static Int32? s_maxRate;
        /// <summary>
        ///  Gets or sets the maximum allowed synchronous rate. This value can only be set once. If the value is <see langword="Null"/>
        ///  then the maximum synchronous rate is the same as the <see cref="MaximumAllowedRate"/>.
        /// </summary>
        /// <value>
        ///  The maximum rate in cycles/second (i.e. <see cref="Hertz"/>) that can be accomplished while synchronized with the digital
        ///  I/O system (i.e. the digital events outputed by the system, reset, ect.). The default value is <see langword="Null"/>.
        /// </value>
        /// <exception cref="System.NotSupportedException">
        ///  Thrown if the value of this property has already been set.
        /// </exception>
        public static Int32 MaximumAllowedSynchronousRate
        {
            // Without its own value, the synchronous limit follows MaximumAllowedRate, which
            // itself reads 0 while unset. For example, if only MaximumAllowedRate = 50000 is set,
            // this returns 50000.
            get { return s_maxSyncRate ?? MaximumAllowedRate; }
            set
            {
                // As with MaximumAllowedRate, assigning the same value again is ignored and any
                // different second value throws.
                if( s_maxSyncRate != value )
                {
                    if( s_maxSyncRate != null )
                        throw new NotSupportedException();
                    
                    if( value <= 0 )
                        throw new ArgumentOutOfRangeException(nameof(value), "The maximum synchronous rate must be positive");

                    // The rule is sync <= max. For example, with a maximum of 50000, a synchronous
                    // rate of 60000 is rejected and 50000 is accepted.
                    if( s_maxRate != null && s_maxRate < value )
                        throw new ArgumentOutOfRangeException(nameof(value), "The maximum allowed synchronous rate must be less than or equal to the maximum rate");

                    s_maxSyncRate = value;
                }
            }
        }

        static Int32? s_maxSyncRate;
        /// <summary>
        /// One validator instance is shared by all requirements and is applied separately to
        /// Maximum, Minimum and PreferredRate in OnValidate.
        /// </summary>
        static readonly RateValidator<ChannelRequirement> s_rateValidator =
            new RateValidator<ChannelRequirement>(RateValidationAdditionalRates.OffAndMaximum);

        /// <summary>
        ///  Called after the current instance has been initialized.
        /// </summary>
        protected override void OnInitialized()
        {
            // The base initialization runs first so that IsAlwaysRequiredOnSystem reflects the
            // finished instance before the clamp below.
            base.OnInitialized();
            // The constructor starts Maximum at Int32.MaxValue. For requirements that are always
            // required on the system, this pulls Maximum down to the synchronous limit. For
            // example, a limit of 25000 replaces Int32.MaxValue with 25000 and turns on the rate
            // constraints.
            if( IsAlwaysRequiredOnSystem && Maximum > MaximumAllowedSynchronousRate )
                using( GetUndoToken(ChannelResources.Undo_SetMaximumRequirement) )
                {
                    // The setter is bypassed here, so the IsReadOnly check and the equality test
                    // in Maximum do not apply. The flag is set alongside the value, as in the
                    // public setter.
                    s_max.SetValue(this, MaximumAllowedSynchronousRate);
                    s_rateConstraintsApply.SetValue(this, true);
                }
        }

        /// <summary>
        ///  Gets a string identifying the <see cref="Type"/> of resource <i>not</i> supported by the current instance.
        /// </summary>
        /// <param name="resource">
        ///  The resource whose type is not supported by the current instance.
        /// </param>
        /// <returns>
        ///  A string identifying the <see cref="Type"/> of resource <i>not</i> supported by the current instance.
        /// </returns>
        /// <seealso cref="ResourceRequirement{TResource}.ValidateResource"/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource)
        {
            return String.Format(CultureInfo.CurrentCulture, ChannelResources.ResourceIsNotAChannel, resource.Name);
        }

        /// <summary>
        ///  Validates a <see cref="Channel"/> instance to determine whether it meets the requirement defined by the
        ///  current instance.
        /// </summary>
        /// <param name="resource">
        ///  The resource to be validated against the current instance.
        /// </param>
        /// <returns>
        ///  An array of <see cref="ValidationResult"/> items detailing the errors.
        /// </returns>
        public override IEnumerable<ValidationResult> ValidateResource(Resource resource)
        {
            // The base results are copied into a new list, so the checks below add to them without
            // touching the base sequence.
            List<ValidationResult> results = new List<ValidationResult>(base.ValidateResource(resource));

            // A resource that is not a Channel gets only the base results. The base is expected to
            // report the wrong type through GetWrongResourceTypeErrorMessage.
            if (resource is Channel channel)
            {
                // The data type is compared only when its constraint is on. The default Double on
                // its own never produces an error.
                if (DataTypeConstraintApplies && channel.DataType != DataType)
                    results.Add(new Setups.ValidationResult(Parent, String.Format(CultureInfo.CurrentCulture, ChannelResources.DataTypeDifferentFromCreation, channel.Name, channel.DataType, DataType), ValidationSeverity.Error));
                if (QuantityConstraintApplies && channel.Quantity != Quantity)
                {
                    // Quantities are shown by their unit-database descriptions instead of raw enum
                    // values, so the message is readable.
                    var db = UnitsDatabase.Instance;
                    results.Add(new Setups.ValidationResult(Parent, String.Format(CultureInfo.CurrentCulture, ChannelResources.QuantityDifferentFromCreation, channel.Name, db.QuantityDesc(channel.Quantity), db.QuantityDesc(Quantity)), ValidationSeverity.Error));
                }
            }

            return results;
        }

        /// <summary>
        ///  Called when the current instance should perform validation, determine it's error state, etc.
        /// </summary>
        protected override void OnValidate()
        {
            // Errors from an earlier pass are cleared for the three rate properties before
            // validation runs. Otherwise a value that has since been corrected would keep its old
            // error.
            ClearErrorsForProperty(s_preferredRate);
            ClearErrorsForProperty(s_min);
            ClearErrorsForProperty(s_max);
            base.OnValidate();

            // A disabled requirement gets no rate errors at all. Errors for the three properties
            // stay cleared.
            if (IsEnabled)
            {
                // The shared validator checks all three values whether or not their apply flags
                // are set. Only the limit checks below depend on the flags.
                ValidationResult result = s_rateValidator.Validate(this, Maximum);
                if (result != null)
                    AddErrorForProperty(s_max, result);

                result = s_rateValidator.Validate(this, Minimum);
                if (result != null)
                    AddErrorForProperty(s_min, result);

                result = s_rateValidator.Validate(this, PreferredRate);
                if (result != null)
                    AddErrorForProperty(s_preferredRate, result);

                if( RateConstraintsApply )
                {
                    // These limits are checked only when rate constraints apply. For example, with
                    // MaximumAllowedRate = 50000, Maximum = 60000 adds an error on s_max. While
                    // the limit is unset it reads 0, so any positive Maximum or Minimum would be
                    // flagged.
                    if( Maximum > MaximumAllowedRate )
                        AddErrorForProperty(s_max, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, ChannelResources.MaxChannelRateExceeded, MaximumAllowedRate), ValidationSeverity.Error));
                    if( Minimum > MaximumAllowedRate )
                        AddErrorForProperty(s_min, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, ChannelResources.MaxChannelRateExceeded, MaximumAllowedRate), ValidationSeverity.Error));
                }
                // The preferred rate has its own flag and is checked independently of
                // RateConstraintsApply.
                if( PreferredRateConstraintApplies && PreferredRate > MaximumAllowedRate )
                    AddErrorForProperty(s_preferredRate, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, ChannelResources.MaxChannelRateExceeded, MaximumAllowedRate), ValidationSeverity.Error));
                
                // Requirements that must be on the system are also held to the synchronous limit,
                // which is never above MaximumAllowedRate. For example, with a maximum of 50000
                // and a synchronous limit of 25000, a Maximum of 30000 passes the check above but
                // fails this one.
                if( IsRequiredOnSystem )
                {
                    if( RateConstraintsApply )
                    {
                        if( Maximum > MaximumAllowedSynchronousRate )
                            AddErrorForProperty(s_max, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, ChannelResources.MaxSynchronousChannelRateExceeded, MaximumAllowedSynchronousRate), ValidationSeverity.Error));
                        if( Minimum > MaximumAllowedSynchronousRate )
                            AddErrorForProperty(s_min, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, ChannelResources.MaxSynchronousChannelRateExceeded, MaximumAllowedSynchronousRate), ValidationSeverity.Error));
                    }
                    if( PreferredRateConstraintApplies && PreferredRate > MaximumAllowedSynchronousRate )
                        AddErrorForProperty(s_preferredRate, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, ChannelResources.MaxSynchronousChannelRateExceeded, MaximumAllowedSynchronousRate), ValidationSeverity.Error));
                }
            }
        }

        /// <summary>
        ///  Gets the name of the type of item represented by the current instance.
        /// </summary>
        /// <remarks>
        /// <para>
        ///  This is typically a single word, but may be two or three chosen for 
        ///  best appearance in the user interface.
        /// </para>
        /// <para>
        ///  This is used by the default implementation of <see cref="GetValidationMessage"/> and other methods that
        ///  derived classes may use to prepare common messages.
        /// </para>
        /// </remarks>
        /// <seealso cref="ResourceKey.GetTypeDisplayName(Type)"/>
        /// <seealso cref="DependencyObject.GetValidationMessage"/>
        protected override string GetResourceTypeDisplayName()
        {
            // The display name is taken from the key type, so the requirement is shown the same
            // way as its ChannelKey.
            return ResourceKey.GetTypeDisplayName(typeof(ChannelKey));
        }
    }

}
