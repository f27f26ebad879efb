#if CODE_ANALYSIS
using System.Diagnostics.CodeAnalysis;
#endif

namespace DordaVio.Toolset.Setups.IO {
   using DordaVio.Toolset.Setups.Validators;
   using System;
   using System.Collections.Generic;
   using System.Collections.ObjectModel;
   using System.Diagnostics.CodeAnalysis;
   using System.Globalization;
   using System.IO;
   using System.Linq;

   /// <summary>
   /// Represents the base class DC excitation elements.
   /// </summary>
   /// <remarks>
   /// <para>
   /// This class is typically used by driver setup writers within their own custom <see cref="Setup"/>.
   /// An instance of the derived class should be added to the <see cref="Setup.IOElements"/> collection
   /// within the setup to represent the DC power excitation inputs on a compliance module.
   /// </para>
   /// <para>
   /// <note type="implementnotes">The derived class must override
   /// <see cref="SetupElement.CreateResourceKey"/>
   /// to return an instance of a valid <see cref="IOKey"/> derived class. For example, if you
   /// derive from this class for a DC excitation device named "TestDCExcitation",
   /// return an instance of <see cref="DCExcitationKey"/> from <b>CreateResourceKey</b>.</note></para>
   /// </remarks>
   /// <threadsafety static="true" instance="true" />
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
   [IOElementCategory("{2609BD55-F44E-4fe3-AD27-61B1EA69D9C5}")]
   public abstract class DCExcitation : IOElement {
      private const int s_currentVersion = 1;

      #region init
      /// <summary>
      /// Initializes a new instance of the <see cref="DCExcitation"/> class.
      /// </summary>
      /// <param name="name">
      /// Specifies the name of the DC excitation resource.
      /// </param>
      /// <param name="description">
      /// Specifies an optional description for the excitation.
      /// </param>
      /// <param name="nominalVoltages">
      /// Specifies the nominal voltages available for the excitation.
      /// </param>
      /// <param name="isFixed">
      /// Specifies whether the excitation resource is always enabled (as a requirement of the IO).
      /// </param>
      /// <exception cref="ArgumentNullException">
      /// <para><paramref name="nominalVoltages"/> is NULL.</para>
      /// <para>- or -</para>
      /// <para><paramref name="nominalVoltages"/> does not have any values.</para>
      /// </exception>
      protected DCExcitation(string name, string description, IList<double> nominalVoltages, bool isFixed)
         : base(name, description) {
         if (nominalVoltages == null || nominalVoltages.Count <= 0) {
            throw new ArgumentNullException("nominalVoltages");
         }
         IsEnabledFixed = isFixed;
         AvailableNominalVoltages = new ReadOnlyCollection<double>(nominalVoltages);
         s_nominalVoltage.SetValue(this, nominalVoltages.First());
         s_isEnabled.SetValue(this, true);
      }
      #endregion

      #region persistence
      /// <summary>
      /// Deserializes the DC excitation from binary.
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
         s_nominalVoltage.Read(this, reader);
         s_isEnabled.Read(this, reader);
         SetIsEnabled(s_isEnabled.GetValue(this));
      }

      /// <summary>
      /// Serializes the DC excitation to binary.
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
         s_nominalVoltage.Write(this, writer);
         s_isEnabled.Write(this, writer);
      }
      #endregion

      #region IOElement overrides
      /// <summary>
      /// Gets whether the DC excitation is protected.
      /// </summary>
      /// <returns>
      /// Always false to indicate that derived implementations are not protected.
      /// </returns>
      public sealed override bool IsProtected {
         get { return false; }
      }

      /// <summary>
      /// Returns the type name of the DC excitation setup element as reported in the setup catalog.
      /// </summary>
      /// <value>
      /// The value 'DC Excitation'.
      /// </value>
      public override string TypeName {
         get { return IOResources.DCExcitationTypeName; }
      }

      /// <summary>
      /// Creates a key for the resource used by the DC excitation.
      /// </summary>
      /// <returns>
      /// A new instance of <see cref="DCExcitationKey"/>.
      /// </returns>
      protected override ResourceKey CreateResourceKey() {
         return new DCExcitationKey(Name);
      }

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
      protected override IEnumerable<ValidationResult> OnValidateRequirements(IEnumerable<ResourceRequirement> resourceRequirements) {
         if (resourceRequirements == null) {
            throw new ArgumentNullException("resourceRequirements");
         }

         // we create the result list iff something is wrong ... this is cheaper in the default (all right) case
         List<ValidationResult> results = null;
         var baseResults = base.OnValidateRequirements(resourceRequirements);
         foreach (var requirement in resourceRequirements) {

            if (requirement.IsRequiredOnSystem && !IsEnabled) {
               Resource.EnsureValidationResultsInitialized(ref results, baseResults);
               results.Add(new ValidationResult(requirement,
                  string.Format(CultureInfo.CurrentCulture, IOResources.DCExcitationDisabled, Name),
                  ValidationSeverity.Warning));
            }

            var dcRequirement = requirement as DCExcitationRequirement;
            if (dcRequirement != null) {
               var result = s_voltageValidator.Validate(this, dcRequirement.NominalVoltage);
               if (result != null) {
                  Resource.EnsureValidationResultsInitialized(ref results, baseResults);
                  results.Add(result);
               }
            }
         }
         return results ?? baseResults;
      }
      #endregion

      #region NominalVoltage property
      /// <summary>
      /// Gets a list of nominal excitation voltages that can be supplied.
      /// </summary>
      /// <returns>
      /// An enumerable list of available excitation voltages.
      /// </returns>
      /// <seealso cref="NominalVoltage"/>
      public IEnumerable<double> AvailableNominalVoltages { get; private set; }

      /// <summary>
      /// Gets or sets the nominal voltage supplied by the excitation.
      /// </summary>
      /// <value>
      /// The nominal excitation voltage in volts.
      /// </value>
      /// <exception cref="NotEditableException">
      /// You set this property and the setup element is not editable.
      /// </exception>
      /// <seealso cref="AvailableNominalVoltages"/>
      public double NominalVoltage {
         get { return s_nominalVoltage.GetValue(this); }
         set {
            if (!IsEditable)
               throw new NotEditableException();
            s_nominalVoltage.SetValue(this, value);
         }
      }

      /// <summary>
      /// Occurs when <see cref="DCExcitation.NominalVoltage"/> changes.
      /// </summary>
      /// <seealso cref="OnNominalVoltageChanged"/>
      public event EventHandler NominalVoltageChanged;

      /// <summary>
      /// Raises the <see cref="NominalVoltageChanged"/> event.
      /// </summary>
      /// <param name="e">Arguments for the event.</param>
      /// <seealso cref="NominalVoltageChanged"/>
      protected virtual void OnNominalVoltageChanged(EventArgs e) {
         EventHandler handler = NominalVoltageChanged;
         if (handler != null) {
            handler(this, e);
         }
      }
      #endregion

      #region IsEnabled/IsEnabledFixed
      /// <summary>
      /// Gets or sets whether the excitation is enabled.
      /// </summary>
      /// <exception cref="NotEditableException">IsEnabled is set but setup is read-only or IsEnabledFixed is true.</exception>
      public new bool IsEnabled {
         get { return base.IsEnabled; }
         set {
            if (!IsEditable || IsEnabledFixed)
               throw new NotEditableException();
            if (value != base.IsEnabled)
               s_isEnabled.SetValue(this, value);
         }
      }

      /// <exception cref="NotEditableException">
      /// The SetupElement is read-only.
      /// </exception>
      /// <returns>true if the SetupElement.IsEnabled property is read-write; otherwise, false.</returns>
      protected override bool CanEnable {
         get { return s_isEnabled.GetValue(this); }
      }

      internal void SetIsEnabled(bool isEnabled) {
         if (Parent == null || Parent.IsEnabled) {
            base.IsEnabled = isEnabled;
         }
      }

      /// <summary>
      /// Indicates whether the DC excitation is always enabled.
      /// </summary>
      /// <value>
      /// True if <see cref="DCExcitation.IsEnabled"/> is read-only, or
      /// false if it is read-write.
      /// </value>
      public bool IsEnabledFixed { get; private set; }

      /// <summary>
      /// Gets whether the excitation is required on the system. If <see cref="IsEnabled"/>
      /// is false, this value is also false.
      /// </summary>
      /// <value>
      /// <para>
      /// The value true if the excitation is required on the system, or the element
      /// is always required. The base <see cref="SetupElement.IsRequiredOnSystem"/>
      /// property will return false if this property is true.
      /// </para>
      /// <para>
      /// The value false will be returned if the excitation is not required on
      /// the system and the element is not always required. If this property
      /// returns false, the base <see cref="SetupElement.IsRequiredOnSystem"/>
      /// property determines whether the element is required on the system.
      /// </para>
      /// </value>
      public override bool IsRequiredOnSystem {
         get { return IsEnabled || base.IsRequiredOnSystem; }
      }
      #endregion

      #region OnValidate, helpers, fields
      /// <summary>
      /// Called when validation is requested for the element.
      /// </summary>
      /// <remarks>
      /// <para>This method performs the basic validation rules for a <see cref="DCExcitation"/>
      /// including ensuring the setup element has a descriptive name applied and that
      /// a target resource has been assigned.</para>
      /// <note type="implementnotes">When subclassing this element type, consider overriding
      /// this method to add additional rules specific to the element you are implementing.
      /// In this case, be sure to call the version on the base class to ensure
      /// all validation rules are evaluated.</note>
      /// </remarks>
      protected override void OnValidate() {
         base.OnValidate();
         this.ClearErrorsForProperty(s_nominalVoltage);
         var nominalVoltageResult = s_voltageValidator.Validate(this, NominalVoltage);
         if (nominalVoltageResult != null) {
            AddErrorForProperty(s_nominalVoltage, nominalVoltageResult);
         }
      }

      /// <summary>
      /// Gets the type that must be used by <see cref="Resource"/> instances referenced by this element and
      /// as return value to <see cref="SetupElement.CreateResourceKey"/>.
      /// </summary>
      /// <returns>
      /// <see cref="DCExcitationKey"/>
      /// </returns>
      protected override Type ResourceKeyType {
         get { return typeof(DCExcitationKey); }
      }

      // Static property data that can be persisted to disk in this element type.
      private static readonly SmartProperty<double, DCExcitation> s_nominalVoltage =
         CreateProperty((DCExcitation excitation) => excitation.NominalVoltage,
            new PersistedDoubleData<DCExcitation>((excitation, voltage) => excitation.OnNominalVoltageChanged(EventArgs.Empty)));

      private static readonly SmartProperty<bool, DCExcitation> s_isEnabled =
         CreateProperty((DCExcitation ioElement) => ioElement.IsEnabled,
            new PersistedBooleanData<DCExcitation>((ioElement, isEnabled) => ioElement.SetIsEnabled(isEnabled)));

      private static readonly CollectionMembershipValidator<double, DCExcitation> s_voltageValidator =
         new CollectionMembershipValidator<double, DCExcitation>(excitation => excitation.AvailableNominalVoltages,
            CollectionMembershipKind.CollectionContainsValue, IOResources.NominalVoltageNotAllowed, IOResources.VoltageFormatter);
      #endregion
   }
}
