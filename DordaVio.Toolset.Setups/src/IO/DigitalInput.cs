#if CODE_ANALYSIS
using System.Diagnostics.CodeAnalysis;
#endif

namespace DordaVio.Toolset.Setups.IO {
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;
   using System.Globalization;
   using System.IO;
   using System.Linq;

   /// <summary>
   /// Base <see cref="Input"/> providing the functionality applicable to a digital signal input channel regardless of
   /// whether the instance will actually be a physical digital signal or a virtual digital input. Supporting
   /// the <see cref="VirtualDigitalInput"/> is recommended because of its lower drag on system performance.
   /// </summary>
   /// <remarks>
   /// <para>
   /// This class is typically used by driver setup writers within their own custom <see cref="Setup"/>.
   /// An instance of the derived class should be added to the <see cref="Setup.IOElements"/> collection
   /// within the setup to represent the digital inputs on a compliance module.
   /// </para>
   /// <para>
   /// <note type="implementnotes">The derived class must override
   /// <see cref="SetupElement.CreateResourceKey"/>
   /// to return an instance of a valid <see cref="IOKey"/> derived class. For example, if you
   /// derive from this class for a digital input device named "TestDigitalInput",
   /// you return an instance of <see cref="InputKey"/> from <b>CreateResourceKey</b>.</note></para>
   /// </remarks>
   /// <threadsafety static="true" instance="true" />
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
   [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
   public abstract class DigitalInput : Input {
      private const int s_currentVersion = 1;

      #region init
      /// <summary>
      /// Initializes a new instance of the <see cref="DigitalInput"/> class.
      /// </summary>
      /// <param name="name">
      /// Specifies the name of the digital input resource.
      /// </param>
      /// <param name="description">
      /// Specifies an optional description for the digital input.
      /// </param>
      /// <param name="minRate">
      /// Specifies the minimum supported digitizing rate of the module.
      /// </param>
      /// <param name="maxRate">
      /// Specifies the maximum supported digitizing rate of the module.
      /// </param>
      /// <param name="availableConditioningModes">
      /// Specifies the available signal conditioning modes that the digital input channel supports
      /// on the implementing hardware.
      /// </param>
      /// <exception cref="ArgumentNullException">
      /// <para><paramref name="availableConditioningModes"/> is NULL.</para>
      /// <para>- or -</para>
      /// <para><paramref name="availableConditioningModes"/> does not have any values.</para>
      /// </exception>
      protected DigitalInput(string name, string description, int minRate, int maxRate, IEnumerable<DigitalInputConditioningMode> availableConditioningModes)
         : base(name, description, minRate, maxRate) {
         if (availableConditioningModes == null || availableConditioningModes.Count() <= 0) {
            throw new ArgumentNullException("availableConditioningModes");
         }
         AvailableConditioningModes = availableConditioningModes;
      }
      #endregion

      #region persistence
      /// <summary>
      /// Deserializes the digital input from binary.
      /// </summary>
      /// <param name="reader">Specifies the binary reader.</param>
      /// <exception cref="IOException">
      /// The serialized data is from a newer version and cannot be deserialized by
      /// this release of the software.
      /// </exception>
      /// <exception cref="ArgumentNullException"><paramref name="reader"/> is null.</exception>
      /// <remarks>
      /// <note type="implementnotes">
      /// <para>When overriding this method, ensure that you call the
      /// base class version <i>after</i> you read in any of
      /// your elements. If you do not follow this pattern, your setup will not
      /// function correctly within the Configuration Manager.</para>
      /// </note>
      /// </remarks>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override void Deserialize(BinaryReader reader) {
         var persisitenceVersion = reader.ReadInt32();
         if (persisitenceVersion > s_currentVersion) {
            throw new IOException(SetupElement.PersistenceVersionTooNew);
         }
         base.Deserialize(reader);
      }

      /// <summary>
      /// Serializes the digital input to binary.
      /// </summary>
      /// <param name="writer">Specifies the binary writer.</param>
      /// <exception cref="ArgumentNullException"><paramref name="writer"/> is null.</exception>
      /// <remarks>
      /// <note type="implementnotes">
      /// When overriding this method, ensure that you call the
      /// base class version <i>after</i> you write out any of
      /// your elements. If you do not follow this pattern, your setup will not
      /// function correctly within the Configuration Manager.
      /// </note>
      /// </remarks>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override void Serialize(BinaryWriter writer) {
         writer.Write(s_currentVersion);
         base.Serialize(writer);
      }
      #endregion

      #region IOElement overrides
      /// <summary>
      /// Creates a key for the resource used by the digital input.
      /// </summary>
      /// <returns>
      /// A new instance of <see cref="InputKey"/>.
      /// </returns>
      protected override ResourceKey CreateResourceKey() {
         return new InputKey(Name);
      }
      #endregion

      #region AvailableConditioningModes, ConditioningMode
      /// <summary>
      /// Gets a list of signal conditioning modes that the hardware supports for digital inputs.
      /// </summary>
      /// <returns>
      /// An enumerable list of available digital input conditioning modes.
      /// </returns>
      public IEnumerable<DigitalInputConditioningMode> AvailableConditioningModes { get; private set; }

      /// <summary>
      /// Gets the strictest signal conditioning mode that the physical instance(s) behind this instance support.
      /// </summary>
      /// <value>
      /// A <see cref="DigitalInputConditioningMode"/> value.
      /// </value>
      /// <seealso cref="AvailableConditioningModes"/>
      public DigitalInputConditioningMode ConditioningMode { get; private set; }
      #endregion

      #region SetRequirementsChain
      /// <summary>
      /// Validates the resource requirements around an implementation of this instance.
      /// </summary>
      /// <param name="resourceRequirements">
      /// A sequence of <see cref="ResourceRequirement"/> describing usages of this instance.
      /// </param>
      /// <returns>
      /// A sequence of <see cref="ValidationResult"/> describing validation conditions. An
      /// empty sequence indicates that validation was successful.
      /// </returns>
      /// <exception cref="ArgumentNullException"><paramref name="resourceRequirements"/> is NULL.</exception>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
      protected override IEnumerable<ValidationResult> OnValidateRequirements(IEnumerable<ResourceRequirement> resourceRequirements) {
         // we create the result list iff something is wrong ... this is cheaper in the default (all right) case
         List<ValidationResult> results = null;

         var baseResults = base.OnValidateRequirements(resourceRequirements);

         var elementsRequiringExclusivity = new HashSet<SetupElement>();
         int newMinRate = AvailableMinimumRate, newMaxRate = AvailableMaximumRate;
         ConditioningMode = AvailableConditioningModes.First();
         SetupElement maxRateElement = null, minRateElement = null, conditioningModeElement = null;
         var digitalRequirements = resourceRequirements.OfType<DigitalIORequirement>().ToList();
         foreach (var inputRequirement in digitalRequirements) {
            if (AvailableMaximumRate < inputRequirement.MinimumRate) {
               Resource.EnsureValidationResultsInitialized(ref results, baseResults);
               results.Add(new ValidationResult(inputRequirement.Parent,
                  string.Format(CultureInfo.CurrentCulture, IOResources.MaxRateExceeded, Name, inputRequirement.MinimumRate, AvailableMaximumRate),
                     ValidationSeverity.Error));
            } else if (inputRequirement.MinimumRate > newMinRate) {
               newMinRate = inputRequirement.MinimumRate;
               maxRateElement = inputRequirement.Parent;
            }

            if (AvailableMinimumRate > inputRequirement.MaximumRate) {
               Resource.EnsureValidationResultsInitialized(ref results, baseResults);
               results.Add(new ValidationResult(inputRequirement.Parent,
                  string.Format(CultureInfo.CurrentCulture, IOResources.MinRateShortfall, Name, inputRequirement.MaximumRate, AvailableMinimumRate),
                     ValidationSeverity.Error));
            } else if (inputRequirement.MaximumRate < newMaxRate) {
               newMaxRate = inputRequirement.MaximumRate;
               minRateElement = inputRequirement.Parent;
            }

            if (inputRequirement.IsExclusive) {
               elementsRequiringExclusivity.Add(inputRequirement.Parent);
            }

            var digInputRequirement = inputRequirement as DigitalInputRequirement;
            if (digInputRequirement != null) {
               if (AvailableConditioningModes.Contains(digInputRequirement.ConditioningMode)) {
                  if (conditioningModeElement == null) {
                     ConditioningMode = digInputRequirement.ConditioningMode;
                     conditioningModeElement = digInputRequirement.Parent;
                  } else if (digInputRequirement.ConditioningMode != ConditioningMode) {
                     Resource.EnsureValidationResultsInitialized(ref results, baseResults);
                     results.Add(new ValidationResult(digInputRequirement.Parent,
                        string.Format(CultureInfo.CurrentCulture, IOResources.InconsistentConditioningMode, Name),
                        ValidationSeverity.Error));
                  }
               } else {
                  Resource.EnsureValidationResultsInitialized(ref results, baseResults);
                  results.Add(new ValidationResult(digInputRequirement.Parent,
                        string.Format(CultureInfo.CurrentCulture, IOResources.DigitalConditioningModeNotAllowed, Name),
                        ValidationSeverity.Error));
               }
            }

            if (newMaxRate < newMinRate) {
               Resource.EnsureValidationResultsInitialized(ref results, baseResults);
               results.Add(new ValidationResult(minRateElement,
                  string.Format(CultureInfo.CurrentCulture, IOResources.ConsumedMaxRateLessThanConsumedMinRate,
                     Name, MaximumRate, MinimumRate), ValidationSeverity.Error));
               results.Add(new ValidationResult(maxRateElement,
                  string.Format(CultureInfo.CurrentCulture, IOResources.ConsumedMinRateGreaterThanConsumedMaxRate,
                     Name, MaximumRate, MinimumRate), ValidationSeverity.Error));
            }
         }

         if (elementsRequiringExclusivity.Any()) {
            if (elementsRequiringExclusivity.Count > 1 || digitalRequirements.Any(inputRequirement => inputRequirement.Parent != elementsRequiringExclusivity.First())) {
               Resource.EnsureValidationResultsInitialized(ref results, baseResults);
               foreach (var requirement in digitalRequirements) {
                  results.Add(new ValidationResult(requirement.Parent,
                     string.Format(CultureInfo.CurrentCulture, IOResources.ExclusiveNotPossibleWithMultipleUsage, Name),
                     ValidationSeverity.Error));
               }
            }
         }
         SetNewRates(newMinRate, newMaxRate);
         return results ?? baseResults;
      }
      #endregion

      /// <summary>
      /// Gets the generic name for the group of resources that this resource belongs to.
      /// </summary>
      /// <value>
      /// The value <see cref="IOResources.Group_DigitalInputs"/> for actual digital inputs, or
      /// <see cref="IOResources.Group_VirtualDigitalInputs"/> for virtual digital inputs.
      /// </value>
      public override string GroupName {
         get { return IsVirtual ? IOResources.Group_VirtualDigitalInputs : IOResources.Group_DigitalInputs; }
      }
   }
}
