namespace DordaVio.Toolset.Setups.IO {
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;
   using System.Globalization;
   using System.IO;

   /// <summary>
   /// Specifies system usage for a DC excitation resource.
   /// </summary>
   /// <threadsafety static="true" instance="true" />
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
   public class DCExcitationRequirement : ResourceRequirement<DCExcitation> {
      /// <summary>
      /// This version is written first by Serialize and checked first by Deserialize. Raise it when
      /// the persisted layout changes. Data with a higher number is then rejected, and data with an
      /// equal or lower number is still read.
      /// </summary>
      private const int s_currentVersion = 1;

      #region init
      /// <summary>
      /// Initializes a new instance of the <see cref="DCExcitationRequirement"/> class that permits the user
      /// to select from a collection of valid DC excitation resources.
      /// </summary>
      /// <param name="validation">Specifies which resources are valid to use as a DC excitation.</param>
      /// <param name="fixedRequirements">Specifies whether the requirements for this instance can be changed.</param>
      /// <seealso cref="Key"/>
      public DCExcitationRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
         : base(UsageRestrictions.None, validation, fixedRequirements) {
      }
      #endregion

      #region persistence
      /// <summary>
      /// Deserializes the resource requirement from binary.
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
         // The version must be read before anything else because Serialize writes it first. The
         // order of reads here must match the order of writes there exactly.
         var persisitenceVersion = reader.ReadInt32();
         // Only a newer version is refused. An equal or older version falls through and is read
         // with the current layout.
         if (persisitenceVersion > s_currentVersion) {
            throw new IOException(SetupElement.PersistenceVersionTooNew);
         }
         // Base data comes before the voltage, the same order Serialize writes it. Swapping the
         // two calls would misread every field after this point.
         base.Deserialize(reader);
         // This reads the integer voltage that PersistedIntegerData stores. Loading it raises
         // OnChanged through the property callback.
         s_nominalVoltage.Read(this, reader);
      }

      /// <summary>
      /// Serializes the DC excitation requirement to binary.
      /// </summary>
      /// <param name="writer">Specifies the binary writer.</param>
      /// <exception cref="ArgumentNullException"><paramref name="writer"/> is null.</exception>
      /// <remarks>
      /// <note type="implementnotes">
      /// <para>When overriding this method, ensure that you call the
      /// base class version <i>after</i> you write out any of
      /// your elements. If you do not follow this pattern, your setup will not
      /// function correctly within the Configuration Manager.</para>
      /// </note>
      /// </remarks>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override void Serialize(BinaryWriter writer) {
         // The version is written first so Deserialize can reject a stream from a newer release
         // before it reads any field.
         writer.Write(s_currentVersion);
         base.Serialize(writer);
         // This must stay after base.Serialize to match the read order in Deserialize.
         s_nominalVoltage.Write(this, writer);
      }
      #endregion

      /// <summary>
      /// Gets or sets the key to the resource that is currently a candidate for this requirement.
      /// </summary>
      /// <value>
      /// A key to the Resource that is usable for the requirement if that Resource were made available.
      /// </value>
      /// <remarks>
      /// <para>Setting this property to <see langword="null"/> will result in the <see cref="ResourceRequirement&lt;T&gt;.Validate"/>
      /// method to indicate the validation results are invalid.</para>
      /// <para>When you derive from the <see cref="ResourceRequirement&lt;T&gt;"/> class, use this property to get and set
      /// resource key information as well as logic to provide additional properties to the user so they can select
      /// a resource that meets your requirement and provide other detail that could be expected.</para></remarks>
      public new DCExcitationKey Key {
         // The "as" cast gives null if the base key is of another type, so callers must handle a
         // null key and not only an unset one.
         get { return base.ResourceKey as DCExcitationKey; }
         set { base.ResourceKey = value; }
      }

      /// <summary>
      /// Specifies the nominal DC voltage required by the test.
      /// </summary>
      /// <value>
      /// An integer greater than zero indicating the nominal excitation voltage in volts.
      /// </value>
      /// <exception cref="NotEditableException">
      /// You set this property and the resource requirement is read-only.
      /// </exception>
      public int NominalVoltage {
         // The value is an int. The excitation side holds a double, and ValidateResource compares
         // the two.
         get { return s_nominalVoltage.GetValue(this); }
         set {
            // On a read-only requirement every set throws, even when the new value equals the
            // current one.
            if (IsReadOnly) {
               throw new NotEditableException();
            } else {
               s_nominalVoltage.SetValue(this, value);
            }
         }
      }

      /// <summary>
      /// Gets the error message to indicate improper resource type use by this requirement.
      /// </summary>
      /// <param name="resource">
      /// Specifies the improper resource applied.
      /// </param>
      /// <returns>
      /// A string describing the error.
      /// </returns>
      /// <exception cref="ArgumentNullException"><paramref name="resource"/> is NULL.</exception>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override string GetWrongResourceTypeErrorMessage(Resource resource) {
         // resource is not null-checked here. A null argument fails when resource.Name is read.
         return string.Format(CultureInfo.CurrentCulture, IOResources.ResourceIsNotADCExcitation, resource.Name);
      }

      /// <summary>
      /// Validates a resource against the resource requirement.
      /// </summary>
      /// <param name="resource">Specifies a resource to validate against the requirement.</param>
      /// <returns>A sequence of validation results.</returns>
      /// <exception cref="ArgumentNullException"><paramref name="resource"/> is NULL.</exception>
      public override IEnumerable<ValidationResult> ValidateResource(Resource resource) {
         // The null check comes before the base call, so the caller gets ArgumentNullException for
         // this parameter.
         if (resource == null) {
            throw new ArgumentNullException("resource");
         }
         var validationResults = new List<ValidationResult>(base.ValidateResource(resource));
         var dcResource = resource as DCExcitation;
         // The int requirement voltage is widened to double and compared exactly. For example, an
         // excitation set to 5.0 matches a requirement of 5, but one set to 5.5 never matches any
         // integer requirement. Resources that are not DCExcitation skip this check.
         if (dcResource != null && dcResource.NominalVoltage != NominalVoltage) {
            validationResults.Add(new ValidationResult(this,
               string.Format(CultureInfo.CurrentCulture, IOResources.NominalVoltageMismatch, dcResource.Name, dcResource.NominalVoltage, NominalVoltage),
               ValidationSeverity.Error));
         }
         return validationResults;
      }

      /// <summary>
      /// Called when validation is requested for the current instance.
      /// </summary>
      /// <remarks>
      /// <para>This is the actual method that performs validation of the DC excitation, not the <see cref="Validate()"/> method.
      /// The <see cref="Validate()"/> method checks a "dirty" flag to see if validation needs to be performed before 
      /// calling this method.</para>
      /// <para>This method performs the basic validation rules for a <see cref="DCExcitationRequirement"/>
      /// including ensuring the setup element has a descriptive name applied and the resource kind has been specified.
      /// The minimum required overridable validation rules are all that need to be considered.</para>
      /// <para>
      /// <note type="implementnotes">When subclassing this element type, consider overriding this method to add additional rules
      /// specific to the element you are implementing. In this case, be sure to call the version on the base class to ensure
      /// all validation rules are evaluated.</note>
      /// </para>
      /// </remarks>
      protected override void OnValidate() {
         // NOTE: the dac will validate the nominal voltage, since the value range depends on the dac and not the setup (rm)
         this.ClearErrorsForProperty(s_nominalVoltage);
         // Errors for the voltage are cleared before base validation runs, so a stale "must be
         // positive" error from an earlier pass cannot survive when the value is now valid or the
         // requirement is disabled.
         base.OnValidate();
         // Zero counts as invalid, the same as a negative value. A disabled requirement is not
         // checked, so it may keep 0. The upper range is checked against the excitation's
         // available voltages, not here.
         if (IsEnabled && NominalVoltage <= 0) {
            this.AddErrorForProperty(s_nominalVoltage, new ValidationResult(this, IOResources.NominalExcitationVoltageMustBePositive, ValidationSeverity.Error));
         }
      }

      /// <summary>
      /// Gets the display name of the resource type given a resource key type.
      /// </summary>
      /// <returns>
      /// The display name of the resource type, never null.
      /// </returns>
      protected override string GetResourceTypeDisplayName() {
         // The name comes from the registry filled by the DCExcitationKey static constructor.
         // Using typeof here makes sure that constructor has run.
         return ResourceKey.GetTypeDisplayName(typeof(DCExcitationKey));
      }

      #region private data
      // Static property data that can be persisted to disk in this element type.
      private static readonly SmartProperty<int, DCExcitationRequirement> s_nominalVoltage =
         CreateProperty((DCExcitationRequirement requirement) => requirement.NominalVoltage,
            new PersistedIntegerData<DCExcitationRequirement>((requirement, voltage) => requirement.OnChanged(EventArgs.Empty)));
      #endregion
   }
}
