using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Interfaces;
using CodeAnalysis = System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Channels
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class Channel : Resource, IChannel, IHasDataType, IUserUnit, IHasQuantity
    {
        private const Int32 s_currentVersion = 2;

        // Must be greater than 0 and should be a factor of 1,000
        // for good event loop performance.
        // Must also be greater than 0 for rates to be valid.
        private const Int32 s_minRate = 1;

        private static readonly SmartProperty<Quantity, Channel> s_quantity;
        private static readonly SmartProperty<DataType, Channel> s_dataType;
        private static readonly SmartProperty<String, Channel> s_userUnit;
        private static readonly SmartProperty<ChannelRequirement, Channel> s_creationRequirement;
        private static readonly SmartProperty<CoreFunctionalityRequirement, Channel> s_channelFunctionalityRequirement;
        private static readonly ChannelNameValidation s_channelNameValidation;

        private static readonly PropertyChangedEventArgs s_minimumRateChangedEventArgs;
        private static readonly PropertyChangedEventArgs s_maximumRateChangedEventArgs;
        private static readonly PropertyChangedEventArgs s_preferredRateChangedEventArgs;

        private Int32 m_maxCreationRate = Int32.MaxValue;

        static Channel()
        {
            s_quantity = CreateProperty<Quantity, Channel>(
                channel => channel.Quantity,
                new EnumData<Channel, Quantity>(
                    (channel, newQuantity) => channel.OnQuantityChanged(EventArgs.Empty)));
            s_dataType = CreateProperty<DataType, Channel>(
                channel => channel.DataType,
                new EnumData<Channel, DataType>(
                    (channel, dataTypeValue) => channel.OnDataTypeChanged(EventArgs.Empty)));
            s_userUnit = CreateProperty<String, Channel>(
                channel => channel.UserUnit,
                new PersistedStringData<Channel>(
                    (channel, newUserUnit) => channel.OnUserUnitChanged(EventArgs.Empty)));
            s_creationRequirement = CreateHiddenProperty<ChannelRequirement, Channel>(
                new SmartPropertyData<Channel, ChannelRequirement>());
            s_channelFunctionalityRequirement = CreateHiddenProperty<CoreFunctionalityRequirement, Channel>(
                new SmartPropertyData<Channel, CoreFunctionalityRequirement>());
            s_channelNameValidation = new ChannelNameValidation();
            s_minimumRateChangedEventArgs = new PropertyChangedEventArgs("MinimumRate");
            s_maximumRateChangedEventArgs = new PropertyChangedEventArgs("MaximumRate");
            s_preferredRateChangedEventArgs = new PropertyChangedEventArgs("PreferredRate");
        }

		#region Constructor and Deserialize

        /// <summary>
        /// Initializes a new empty instance of a channel.
        /// </summary>
        /// <remarks>
        /// This is used during serialization, and is therefore
        /// a protected member.
        /// </remarks>
        protected Channel()
            : base(String.Empty)
        {
            // The parameterless path leaves the channel with no quantity, an empty unit and Single
            // data; Deserialize then overwrites these values.
            Initialize(Quantity.None, String.Empty, DataType.F32);
        }

        [CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            Int32 version = reader.ReadInt32();

            // A stream written by a newer format version is rejected rather than read partially.
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            // Order must match Serialize exactly: version, base data, quantity, data type, then
            // the optional user unit.
            base.Deserialize(reader);
            s_quantity.Read(this, reader);
            s_dataType.Read(this, reader);

            Quantity quantity = s_quantity.GetValue(this);

            // Only unknown-quantity channels persist a user unit; for a known quantity the unit is
            // always rebuilt from the units database, so a stored unit is never trusted for it.
            if (quantity == Quantity.None)
            {
                // Version 1 streams never wrote the user unit, so it is reset to empty instead of
                // reading past the end of this element's data.
                if (version > 1)
                    s_userUnit.Read(this, reader);
                else
                    s_userUnit.SetValue(this, String.Empty);
            }
            else
            {
                s_userUnit.SetValue(this,
                    UnitsDatabase.Instance.UnitAbbr(quantity, Unit.Default));
            }
        }

		#endregion

		#region State Management
		
        [CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
		{
			// The version is written first so Deserialize can reject or adapt before reading
			// anything else.
			writer.Write(s_currentVersion);
        	base.Serialize(writer);
			s_quantity.Write(this, writer);
			s_dataType.Write(this, writer);

			// Only unknown quantity channels support user-defined units
			if (s_quantity.GetValue(this) == Quantity.None)
				s_userUnit.Write(this, writer);
		}

		#endregion

        #region Constructors and Initialize

		/// <summary>
		/// Initializes a new instance of the channel with the
		/// specified quantity and data type.
		/// </summary>
        /// <param name="quantity">Quantity associated with quantity</param>
		/// <param name="dataType">Data type of the channel.</param>
        protected Channel(Quantity quantity, DataType dataType)
            : base(String.Empty)
        {
            // The unit is derived from the quantity's default unit so a known-quantity channel
            // never carries a free-form unit.
            Initialize(quantity, UnitsDatabase.Instance.UnitAbbr(quantity, Unit.Default), dataType);
        }

        protected Channel(String userUnit, DataType dataType)
            : base(String.Empty)
        {
            Initialize(Quantity.None, userUnit, dataType);
        }

        protected Channel(Quantity quantity, Int32 minRate, Int32 maxRate, DataType dataType)
			: this(quantity, dataType)
		{
            // These protected overloads build a requirement with no key validation, unlike the
            // public path which keys it by the channel name; rates are not checked here.
            s_creationRequirement.SetValue(this, 
                new ChannelRequirement(KeyValidation.None, FixedRequirements.None)
                {
                    Minimum = minRate,
                    Maximum = maxRate,
                    RateConstraintsApply = true
                });

            // Kept separately because MaximumCreationRate caps preferred rates above the
            // synchronous limit during validation.
            m_maxCreationRate = maxRate;
        }

        protected Channel(String userUnit, Int32 minRate, Int32 maxRate, DataType dataType)
            : this(userUnit, dataType)
        {
            s_creationRequirement.SetValue(this, 
                new ChannelRequirement(KeyValidation.None, FixedRequirements.None)
                {
                    Minimum = minRate,
                    Maximum = maxRate,
                    RateConstraintsApply = true
                });

            m_maxCreationRate = maxRate;
        }

        /// <summary>
		/// Initializes a new instance of the <see cref="Channel"/> class
		/// with the specified <paramref name="name"/> and  
		/// <paramref name="quantity"/> of the specified data type. This
		/// channel will be marked as non-diagnostic.
		/// </summary>
		/// <param name="name">The friendly name of the channel.</param>
		/// <param name="quantity">The quality of the channel.</param>
		/// <param name="minRate">The minimum rate at which the channel can
		/// be sampled.</param>
		/// <param name="maxRate">The maximum rate at which the channel can
		/// be sampled.</param>
		/// <param name="dataType">Data type of the channel.</param>
		/// <remarks>
        /// Minimum and maximum rates must both be positive integers
		/// greater than 0 that are factors of 1,000. Quantity is strongly reccomended as a named constant unless you have a specialized signal.
		/// </remarks>
        public Channel(string name, Quantity quantity, Int32 minRate, Int32 maxRate, DataType dataType)
            : this(name, quantity, UnitsDatabase.Instance.UnitAbbr(quantity, Unit.Default), minRate, maxRate, dataType, false)
		{
			// Rate checks run only after the chained constructor has already built the
			// requirement, so a bad rate still throws but after that work is done.
			if (minRate <= 0)
				throw new ArgumentOutOfRangeException("minRate");
			if (maxRate <= 0)
				throw new ArgumentOutOfRangeException("maxRate");
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Channel"/> class
		/// with the specified <paramref name="name"/> and data type.
		/// This channel will be marked as non-diagnostic.
		/// </summary>
		/// <param name="name">The friendly name of the channel.</param>
        /// <param name="quantity">The quality of the channel.</param>
		/// <param name="rate">The rate at which the channel is sampled.</param>
		/// <param name="dataType">Data type of the channel.</param>
		/// <remarks>
        /// Rate must be a positive integer greater than 0 that is a factor
		/// of 1,000. Quantity is strongly reccomended as a named constant unless you have a specialized signal.
		/// </remarks>
        public Channel(string name, Quantity quantity, Int32 rate, DataType dataType)
            : this(name, quantity, UnitsDatabase.Instance.UnitAbbr(quantity, Unit.Default), 1, rate, dataType, false)
		{
			if (rate <= 0)
				throw new ArgumentOutOfRangeException("rate");
		}

        public Channel(string name, string userUnit, Int32 minRate, Int32 maxRate, DataType dataType)
            : this(name, Quantity.None, userUnit, minRate, maxRate, dataType, false)
        {
            if (minRate <= 0)
                throw new ArgumentOutOfRangeException("minRate");
            if (maxRate <= 0)
                throw new ArgumentOutOfRangeException("maxRate");
        }

        public Channel(string name, string userUnit, Int32 rate, DataType dataType)
            : this(name, Quantity.None, userUnit, 1, rate, dataType, false)
        {
            if (rate <= 0)
                throw new ArgumentOutOfRangeException("rate");
        }

        /// <summary>
		/// Initializes a new instance of the <see cref="Channel"/> class
		/// with the specified <paramref name="name"/> and  
		/// <paramref name="quantity"/> of the specified data type.
		/// </summary>
		/// <param name="name">The friendly name of the channel.</param>
		/// <param name="quantity">The quantity of the channel.</param>
		/// <param name="minRate">The minimum rate at which the channel can
		/// be sampled.</param>
		/// <param name="maxRate">The maximum rate at which the channel can
		/// be sampled.</param>
		/// <param name="dataType">Data type of the channel.</param>
		/// <param name="isDiagnostic">Whether to mark this <see cref="Channel"/>
		/// as diagnostic.</param>
		/// <remarks>
        /// Minimum and maximum rates must both be positive integers
        /// greater than 0 that are factors of 1,000. Quantity is strongly reccomended as a named constant unless you have a specialized signal.
		/// </remarks>
        public Channel(string name, Quantity quantity, int minRate, Int32 maxRate, DataType dataType, bool isDiagnostic)
            : this(name, quantity, UnitsDatabase.Instance.UnitAbbr(quantity, Unit.Default), minRate, maxRate, dataType, isDiagnostic)
		{
            if (minRate <= 0)
                throw new ArgumentOutOfRangeException("minRate");
            if (maxRate <= 0)
                throw new ArgumentOutOfRangeException("maxRate");
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Channel"/> class
		/// with the specified <paramref name="name"/> and  
		/// <paramref name="quantity"/> of the specified data type.
		/// </summary>
		/// <param name="name">The friendly name of the channel.</param>
        /// <param name="quantity">The quantity of the channel.</param>
		/// <param name="rate">The rate at which the channel is sampled.</param>
		/// <param name="dataType">Data type of the channel.</param>
		/// <param name="isDiagnostic">Whether to mark this <see cref="Channel"/>
		/// as diagnostic.</param>
		/// <remarks>
        /// Rates must be a positive integer
        /// greater than 0 that is a factor of 1,000. Quantity is strongly reccomended as a named constant unless you have a specialized signal.
		/// </remarks>
        public Channel(string name, Quantity quantity, int rate, DataType dataType, bool isDiagnostic)
            : this(name, quantity, UnitsDatabase.Instance.UnitAbbr(quantity, Unit.Default), 1, rate, dataType, isDiagnostic)
		{
            if (rate <= 0)
                throw new ArgumentOutOfRangeException("rate");
		}

        public Channel(string name, string userUnit, int minRate, int maxRate, DataType dataType, bool isDiagnostic)
            : this(name, Quantity.None, userUnit, minRate, maxRate, dataType, isDiagnostic)
        {
            if (minRate <= 0)
                throw new ArgumentOutOfRangeException("minRate");
            if (maxRate <= 0)
                throw new ArgumentOutOfRangeException("maxRate");
        }

        public Channel(string name, string userUnit, int rate, DataType dataType, bool isDiagnostic)
            : this(name, Quantity.None, userUnit, 1, rate, dataType, isDiagnostic)
        {
            if (rate <= 0)
                throw new ArgumentOutOfRangeException("rate");
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="Channel"/> class
		/// with the specified <paramref name="name"/> and <paramref name="quantity"/> of the
		/// specified data type.
		/// </summary>
		/// <remarks>
        /// Rates must be a positive integer
        /// greater than 0 that is a factor of 1,000. Quantity is strongly reccomended as a named constant unless you have a specialized signal.
		/// </remarks>
        private Channel(string name, Quantity quantity, string userUnit, Int32 minRate, Int32 maxRate, DataType dataType, bool isDiagnostic)
            : base(name)
        {
            // Null and empty names are both rejected with ArgumentNullException.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // The creation requirement keys the channel by its own name, so its rate limits join
            // those of consumers during validation.
            s_creationRequirement.SetValue(this,
                new ChannelRequirement(KeyValidation.ErrorWhenNoKey, FixedRequirements.None)
                {
                    Minimum = minRate,
                    Maximum = maxRate,
                    RateConstraintsApply = true,
                    Key = new ChannelKey(name)
                }); 

            m_maxCreationRate = maxRate;
            // Initialize runs after the requirement is set and before IsDiagnostic, so the
            // database registration made later sees the final diagnostic flag.
            Initialize(quantity, userUnit, dataType);
            IsDiagnostic = isDiagnostic;
        }

        private void Initialize(Quantity quantity, String userUnit, DataType dataType)
        {
            // Null units are stored as empty so later IsNullOrEmpty and length checks see one
            // form.
            userUnit = userUnit ?? String.Empty;
            s_quantity.SetValue(this, quantity);
            s_userUnit.SetValue(this, userUnit);
            s_dataType.SetValue(this, dataType);
            // Every channel declares that it needs the core channels functionality.
            s_channelFunctionalityRequirement.SetValue(this, 
                new CoreFunctionalityRequirement()
                {
                    Key = new CoreFunctionalityKey(CoreFunctionality.Channels)
                });
        }

        #endregion

        #region Renaming

        internal void RenameInternal(String name)
        {
            Name = name;
        }

        #endregion

        #region Element    

        public override String TypeName
        {
            get { return ChannelResources.ChannelTypeName; }
        }
        #endregion

        protected sealed override ResourceKey CreateResourceKey()
        {
            return new ChannelKey(Name);
        }

        /// <summary>
        /// Rates are recomputed from all requirements on each validation; results are only
        /// allocated when this element adds one, otherwise the base results are returned as is.
        /// </summary>
        [CodeAnalysis.SuppressMessage("Microsoft.Maintainability", 
            "CA1502:AvoidExcessiveComplexity")]
        protected override IEnumerable<ValidationResult> OnValidateRequirements(
            IEnumerable<ResourceRequirement> resourceRequirements)
        {
            List<ValidationResult> results = null;
            IEnumerable<ValidationResult> baseResults = 
                base.OnValidateRequirements(resourceRequirements);

            // minRate starts at 0 and maxRate at Int32.MaxValue so that with no rate-constrained
            // requirement the range is unbounded; e.g. requirements 10..500 and 50..1000 give
            // 50..500.
            Int32 minRate = 0;
            Int32 maxRate = Int32.MaxValue;
            Int32 maxHighSpeedRate = Int32.MaxValue;

            SetupElement elementWithMinRate = null;
            SetupElement elementWithMaxRate = null;

            //
            // Determining minimum, maximum and preferred rates
            //
            IEnumerable<ChannelRequirement> channelRequirements = 
                resourceRequirements.OfType<ChannelRequirement>();
            // The last requirement to strictly raise the minimum or lower the maximum is recorded
            // as its source; ties keep the first one seen.
            foreach (ChannelRequirement requirement in channelRequirements)
            {
                if (requirement.RateConstraintsApply)
                {
                    if (requirement.Minimum > minRate)
                    {
                        minRate = requirement.Minimum;
                        elementWithMinRate = requirement.Parent;
                    }

                    if (requirement.Maximum < maxRate)
                    {
                        maxRate = requirement.Maximum;
                        elementWithMaxRate = requirement.Parent;
                    }

                    // Only maxima above the synchronous limit count as high-speed; the smallest of
                    // them is kept.
                    if (requirement.Maximum > ChannelRequirement.MaximumAllowedSynchronousRate && 
                        requirement.Maximum < maxHighSpeedRate)
                    {
                        maxHighSpeedRate = requirement.Maximum;
                    }
                }
            }


            //
            // Attempt to match the preferred rate
            //
            Int32 preferredRate = minRate;
            // minPreferredRate tracks the highest preferred rate that must be met with an error on
            // failure; 0 means none.
            Int32 minPreferredRate = 0;
            SetupElement elementRequiringPreferredRate = null;
            // Read once so a virtual override is evaluated a single time per validation.
            Int32 maxPossibleRate = MaximumCreationRate;

            foreach (ChannelRequirement requirement in channelRequirements)
            {
                if (requirement.PreferredRateConstraintApplies)
                {
                    // Preferred rates within the synchronous limit are arbitrated against maxRate;
                    // faster ones are only checked for errors below.
                    if (requirement.PreferredRate <= ChannelRequirement.MaximumAllowedSynchronousRate)
                    {
                        // Handle potential failure to meet preferred rate by 
                        // adding a validation result
                        if (requirement.PreferredRate > maxRate)
                        {
                            // Producing an error and arbitrating the required rate
                            // aren't mutually exclusive.
                            if (requirement.GiveErrorIfFailToMeetPreferredRate)
                            {
                                // The error goes to the consumer and, if the key resolves, also to
                                // the producer channel, so both show the conflict.
                                EnsureValidationResultsInitialized(ref results, baseResults);
                                results.Add(new ValidationResult(requirement.Parent,
                                    String.Format(CultureInfo.CurrentCulture,
                                    ChannelResources.PreferredRateExceedsMaximum,
                                    Name, requirement.PreferredRate, maxRate),
                                    ValidationSeverity.Error));

                                Channel producerChannel = 
                                    Setup.ResolveResource<Channel>(requirement.Key);
                                if (producerChannel != null)
                                {
                                    results.Add(new ValidationResult(producerChannel,
                                            String.Format(CultureInfo.CurrentCulture,
                                            ChannelResources.PreferredRateExceedsMaximum,
                                            Name, requirement.PreferredRate, maxRate),
                                            ValidationSeverity.Error));
                                }
                            }
                            else
                            {
                                // Without the error flag the preferred rate is clamped to the
                                // maximum, e.g. preferred 2000 with max 500 gives 500.
                                preferredRate = maxRate;
                                elementRequiringPreferredRate = requirement.Parent;
                            }
                        }
                        else
                        {
                            // The highest acceptable preferred rate wins, starting from minRate,
                            // so the preferred rate is never below the minimum.
                            if (requirement.PreferredRate > preferredRate)
                            {
                                preferredRate = requirement.PreferredRate;

                                if (preferredRate < minPreferredRate || 
                                    minPreferredRate == 0)
                                {
                                    elementRequiringPreferredRate = requirement.Parent;
                                }
                            }
                            if (requirement.PreferredRate > minPreferredRate &&
                                requirement.GiveErrorIfFailToMeetPreferredRate)
                            {
                                minPreferredRate = requirement.PreferredRate;

                                if (minPreferredRate < preferredRate)
                                {
                                    elementRequiringPreferredRate = requirement.Parent;
                                }
                            }
                        }
                    } // Preferred rate is within maximum allowed synchronous rate
                    else if (requirement.GiveErrorIfFailToMeetPreferredRate)
                    {
                        Int32? requiredMaxRate = null;
                        // Above the synchronous limit the rate is capped by the creation rate, or
                        // by the synchronous limit when the channel must be evaluated on the
                        // system.
                        if (requirement.PreferredRate > maxPossibleRate)
                        {
                            requiredMaxRate = maxPossibleRate;
                        }
                        else if (IsRequiredOnSystem)
                        {
                            IMathNodeProvider nodeProvider = this as IMathNodeProvider;
                            if (nodeProvider != null && nodeProvider.MustBeEvaluatedOnSystem())
                            {
                                requiredMaxRate = ChannelRequirement.MaximumAllowedSynchronousRate;
                            }
                        }

                        if (requiredMaxRate != null)
                        {
                            EnsureValidationResultsInitialized(ref results, baseResults);
                            results.Add(new ValidationResult(requirement.Parent,
                                String.Format(CultureInfo.CurrentCulture,
                                    ChannelResources.PreferredRateExceedsMaximum,
                                    Name, requirement.PreferredRate,
                                    requiredMaxRate.Value),
                                ValidationSeverity.Error));

                            Channel producerChannel =
                                Setup.ResolveResource<Channel>(requirement.Key);
                            if (producerChannel != null)
                            {
                                results.Add(new ValidationResult(producerChannel,
                                        String.Format(CultureInfo.CurrentCulture,
                                            ChannelResources.PreferredRateExceedsMaximum,
                                            Name, requirement.PreferredRate, requiredMaxRate.Value),
                                        ValidationSeverity.Error));
                            }
                        }
                    }
                }
            }
            // Set before the conflict checks so it reflects this pass even if errors are reported.
            ElementRequiringPreferredRate = elementRequiringPreferredRate;

            // When min exceeds max, the error is attached to whichever consumer caused each bound;
            // this channel only receives it when it set both bounds itself or neither was found.
            if (maxRate < minRate)
            {
                EnsureValidationResultsInitialized(ref results, baseResults);
                if (this != elementWithMaxRate && elementWithMaxRate != null)
                {
                    if (this != elementWithMinRate && elementWithMinRate != null)
                    {
                        results.Add(new ValidationResult(elementWithMaxRate,
                            String.Format(CultureInfo.CurrentCulture,
                            ChannelResources.ConsumedMaxRateLessThanConsumedMinRate,
                            Name, maxRate, minRate),
                            ValidationSeverity.Error));

                        results.Add(new ValidationResult(elementWithMinRate,
                            String.Format(CultureInfo.CurrentCulture,
                            ChannelResources.ConsumedMinRateGreaterThanConsumedMaxRate,
                            Name, maxRate, minRate),
                            ValidationSeverity.Error));
                    }
                    else
                    {
                        results.Add(new ValidationResult(elementWithMaxRate,
                            String.Format(CultureInfo.CurrentCulture,
                            ChannelResources.ConsumedMaxRateLessThanMinRate,
                            Name, maxRate, minRate),
                            ValidationSeverity.Error));
                    }
                }
                else if (this != elementWithMinRate && elementWithMinRate != null)
                {
                    results.Add(new ValidationResult(elementWithMinRate,
                        String.Format(CultureInfo.CurrentCulture,
                        ChannelResources.ConsumedMinRateGreaterThanMaxRate,
                        Name, maxRate, minRate),
                        ValidationSeverity.Error));
                }
                else
                {
                    results.Add(new ValidationResult(this,
                        String.Format(CultureInfo.CurrentCulture,
                        ChannelResources.MinRateGreaterThanMaxRate,
                        Name, maxRate, minRate),
                        ValidationSeverity.Error));
                }
            }

            //
            // Validate that no consumers request a rate higher than the possible
            // producer rates for the generating device.
            //
            if (IsRequiredOnSystem)
            {
                IO.Input input = Parent as Input;
                if (input == null)
                {
                    // A sensor channel finds its input through the sensor's input key.
                    Sensor sensor = Parent as Sensor;
                    if (sensor != null)
                        input = Setup.ResolveResource<Input>(sensor.Input);
                }

                if (input == null || input.IsVirtual)
                {
                    if (maxRate > ChannelRequirement.MaximumAllowedSynchronousRate && elementWithMaxRate != null)
                    {
                        EnsureValidationResultsInitialized(ref results, baseResults);
                        results.Add(new ValidationResult(elementWithMaxRate,
                                String.Format(CultureInfo.CurrentCulture,
                                ChannelResources.ConsumedMaxRateGreaterThanMaxBoxRate,
                                Name, ChannelRequirement.MaximumAllowedSynchronousRate, maxRate),
                                ValidationSeverity.Error));
                    }
                    if (minRate > ChannelRequirement.MaximumAllowedSynchronousRate)
                    {
                        EnsureValidationResultsInitialized(ref results, baseResults);
                        // elementWithMinRate can be null here only if minRate stayed 0, which
                        // cannot exceed the limit, so a source is always set.
                        results.Add(new ValidationResult(elementWithMinRate,
                                String.Format(CultureInfo.CurrentCulture,
                                ChannelResources.ConsumedMinRateGreaterThanMaxBoxRate,
                                Name, ChannelRequirement.MaximumAllowedSynchronousRate, minRate),
                                ValidationSeverity.Error));
                    }
                }
            }

            //
            // Setting minimum, preferred and maximum rate updates new value
            //
            if (MinimumRate != minRate || MaximumRate != maxRate ||
                (MaximumHighSpeedRate != maxHighSpeedRate &&
                    maxHighSpeedRate != Int32.MaxValue) ||
                PreferredRate != preferredRate ||
                MinimumPreferredRate != minPreferredRate)
            {
                MinimumRate = minRate;
                MaximumRate = maxRate;
                // With no high-speed maximum the high-speed rate equals the normal maximum.
                MaximumHighSpeedRate = maxHighSpeedRate != Int32.MaxValue ? maxHighSpeedRate : maxRate;
                PreferredRate = preferredRate;
                MinimumPreferredRate = minPreferredRate;
                
                // Raised once after all five rates are assigned, so handlers see a consistent set.
                OnRatesChanged(EventArgs.Empty);
            }
           
            return results ?? baseResults;
        }

        #region Fields

        public Quantity Quantity
		{
            get
            {
                return s_quantity.GetValue(this);
            }
            protected set
            {
                if (s_quantity.GetValue(this) != value)
                {
                    // Quantity and unit change under one undo token so undo restores both
                    // together.
                    using (GetUndoToken(ChannelResources.SetQuantityUndoToken))
                    {
                        s_quantity.SetValue(this, value);
                        // A known quantity forces its default unit abbreviation; switching to None
                        // clears the unit.
                        s_userUnit.SetValue(this,
                            value != Quantity.None
                            ? UnitsDatabase.Instance.UnitAbbr(value, Unit.Default)
                            : String.Empty);
                    }
                    // Registration runs after the undo scope closes, once the new quantity and
                    // unit are both in place.
                    EnsureChannelExistsInChannelDatabase();
                }
            }
		}
		public event EventHandler QuantityChanged;

        protected virtual void OnQuantityChanged(EventArgs e)
        {
            if (QuantityChanged != null)
                QuantityChanged(this, e);
        }

        public String UserUnit
        {
            get
            {
                return s_userUnit.GetValue(this);
            }
            set
            {
                // A unit can only be edited on an unknown-quantity channel; otherwise it comes
                // from the quantity.
                if (s_quantity.GetValue(this) != Quantity.None)
                    throw new NotEditableException();

                s_userUnit.SetValue(this, value ?? String.Empty);
            }
        }
        public event EventHandler UserUnitChanged;

        protected virtual void OnUserUnitChanged(EventArgs e)
        {
            if (UserUnitChanged != null)
                UserUnitChanged(this, e);

            // The database entry for a unit-only channel is keyed by its unit, so a unit change
            // re-registers it.
            EnsureChannelExistsInChannelDatabase();
        }

        public DataType DataType
        {
            get
            {
                return s_dataType.GetValue(this);
            }
            protected set
            {
                s_dataType.SetValue(this, value);
            }
        }
        public event EventHandler DataTypeChanged;

        protected virtual void OnDataTypeChanged(EventArgs e)
        {
            if (DataTypeChanged != null)
                DataTypeChanged(this, e);
        }
        #endregion

        #region Rates

        public Int32 MinimumRate { get; private set; }
        public Int32 MaximumRate { get; private set; }
        public Int32 MaximumHighSpeedRate { get; private set; }
        public Int32 PreferredRate { get; private set; }
        public Int32 MinimumPreferredRate { get; private set; }
        public SetupElement ElementRequiringPreferredRate { get; private set; }

        internal virtual Int32 MaximumCreationRate
        {
            get
            {
                return m_maxCreationRate;
            }
        }

        public event EventHandler RatesChanged;

        protected virtual void OnRatesChanged(EventArgs args)
        {
            if (RatesChanged != null)
                RatesChanged(this, args);

            OnPropertyChanged(s_maximumRateChangedEventArgs);
            OnPropertyChanged(s_minimumRateChangedEventArgs);
            OnPropertyChanged(s_preferredRateChangedEventArgs);
        }

        #endregion

        #region Event Handling

        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);
            EnsureChannelExistsInChannelDatabase();
            // The creation requirement key follows the name; an empty name clears the key.
            UpdateCreationRequirement();
        }

        private void UpdateCreationRequirement()
        {
            ChannelRequirement requirement = s_creationRequirement.GetValue(this);
            if (requirement != null)
            {
                String name = Name;
                requirement.Key = String.IsNullOrEmpty(name)
                    ? null
                    : new ChannelKey(name);
            }
        }

        /// <summary>
        /// Ensures that the <see cref="Name"/> and <see cref="Quantity"/>
        /// of this <see cref="Channel"/> exist in the 
        /// <see cref="MetadataContext.ChannelDatabase"/> of the
        /// current <see cref="MetadataContext"/>.
        /// </summary>
        /// <remarks>
        /// If the <see cref="MetadataContext"/> is unavailable (<c>null</c>),
        /// the channel will not be added to it. If another
        /// <see cref="MetadataContext"/> supercedes the current one, the
        /// new <see cref="MetadataContext"/> will not contain this
        /// <see cref="Channel"/> once it becomes active. It is the inheritors'
        /// responsibility to ensure the correct <see cref="MetadataContext"/>
        /// contains this <see cref="Channel"/>.
        /// </remarks>
        private void EnsureChannelExistsInChannelDatabase()
        {
            // Before initialization nothing is registered; OnInitialized makes the first
            // registration.
            if (HasBeenInitialized)
            {
                String name = Name;
                if (!String.IsNullOrEmpty(name))
                {
                    // Unknown-quantity channels are identified by name and unit, others by name
                    // and quantity.
                    ChannelIdentifier channel = Quantity == Quantity.None
                        ? new ChannelIdentifier(name, UserUnit)
                        : new ChannelIdentifier(name, Quantity);
                    MetadataContext context = MetadataContext.Current;
                    if (context == null)
                        return;
                    IChannelDatabase channelDatabase =
                        context.ChannelDatabase;
                    // Diagnostic channels are marked rather than added as ordinary entries.
                    if (IsDiagnostic)
                    {
                        channelDatabase.MarkAsDiagnostic(channel);
                    }
                    else
                    {
                        channelDatabase.EnsureContains(channel);
                    }
                }
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // We need to register channels now in case "HasBeenInitialized"
            // has already been set before we hooked up the event listener.
            EnsureChannelExistsInChannelDatabase();
            ChannelDatabaseHelper.EnsureSetupIsBeingQueriedOnChannelRemoval(Setup);
        }

        #endregion //Event Handling

        protected override Type ResourceKeyType
        {
            get { return typeof(ChannelKey); }
        }

        protected override void OnValidate()
        {
            // Old unit errors are cleared first so a corrected unit does not keep a stale error.
            ClearErrorsForProperty(s_userUnit);
            base.OnValidate();

            String userUnit = UserUnit;
            // Units longer than 31 characters are reported as an error, not rejected at set time.
            if (!String.IsNullOrEmpty(userUnit) && userUnit.Length > 31)
            {
                AddErrorForProperty(s_userUnit, new ValidationResult(
                    this, ChannelResources.UserUnitTooLong, ValidationSeverity.Error));
            }
        }

        #region Name Validation
        /// <summary>
        /// The pattern and message are static, so changing them affects name validation of every
        /// channel.
        /// </summary>
        public static String NameValidationPattern
        {
            get
            {
                return s_channelNameValidation.Pattern;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentNullException("value");

                if (s_channelNameValidation.Pattern != value)
                {
                    s_channelNameValidation.Pattern = value;
                }
            }
        }

        public static String NameValidationFailureMessage
        {
            get
            {
                return s_channelNameValidation.Message;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentNullException("value");

                if (s_channelNameValidation.Message != value)
                {
                    s_channelNameValidation.Message = value;
                }
            }
        }

        protected sealed override ValueValidation<string, Resource> GetNameValidation()
        {
            return s_channelNameValidation;
        }

        private sealed class ChannelNameValidation : NameValueValidation
        {
            private String m_pattern;
            private String m_message;

            protected override void OnInitialize()
            {
                // The pattern and message must both be set before the first validation, or it
                // throws.
                if (Pattern == null)
                    throw new ArgumentException("No pattern has been specified for matching Channel Names");
                if (Message == null)
                    throw new ArgumentException("No message has been specified to display when Channel Names are not valid");

                AddValidator(new Validators.StringValidator<Resource>(Pattern, Message));
            }

            public String Pattern
            {
                get
                {
                    return m_pattern;
                }
                set
                {
                    if (String.IsNullOrEmpty(value))
                        throw new ArgumentNullException("value");

                    m_pattern = value;
                }
            }
            public String Message
            {
                get
                {
                    return m_message;
                }
                set
                {
                    if (String.IsNullOrEmpty(value))
                        throw new ArgumentNullException("value");

                    m_message = value;
                }
            }
        }

        #endregion
    }
}
