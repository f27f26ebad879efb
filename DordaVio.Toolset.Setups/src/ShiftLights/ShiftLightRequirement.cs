using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace DordaVio.Toolset.Setups.ShiftLights
{
    /// <summary>
    /// Describes a property that expects a <see cref="ShiftLight"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ShiftLightRequirement : ResourceRequirement<ShiftLight>
    {
        #region Constants

        /// <summary>
        /// Version written first by Serialize. Deserialize throws IOException for any stored
        /// version above this value.
        /// </summary>
        private const int s_currentVersion = 1;
        #endregion

        #region Construction

        /// <summary>
        /// Creates a shift light requirement without a previously defined requirement.
        /// </summary>
        /// <param name="validation">A <see cref="KeyValidation"/> value that specifies how the requirement's key is to be treated when configurations are loaded into the designer.</param>
        /// <param name="fixedRequirements">A <see cref="FixedRequirements"/> value that indicates whether the resource's name and/or type are to be fixed and how the resource can be explicitly deleted.</param>
        /// <remarks>
        ///   <para>The <paramref name="validation"/> parameter determines how the requirement's key is treated when configurations are loaded into the designer. Consider these possibilities:</para>
        ///   <list type="bullet">
        ///     <item><description><see cref="KeyValidation.Discard"/> specifies that any key set on the requirement is to be discarded.</description></item>
        ///     <item><description><see cref="KeyValidation.FindByIdOnly"/> specifies that a previously set key is to be discarded if the resource cannot be found; in this case, the requirement's key may be associated with a new resource.</description></item>
        ///     <item><description><see cref="KeyValidation.FindByIdAndName"/> specifies that the resource is to be found by ID only; in case of a type mismatch, the key is discarded and the requirement is no longer satisfied. If the resource cannot be found by ID, the search falls back on the resource name. If that name is located in a different device, the requirement is automatically updated to refer instead to the other device; otherwise, the key is discarded. In this sense, the resource name functions as a suggestion only.</description></item>
        ///   </list>
        ///   <para>The parameter values <see cref="KeyValidation.FindByIdOnly"/> and <see cref="KeyValidation.FindByIdAndName"/> (which both require the <see cref="UsageRestrictions.Global"/> flag) cause the initial key to be set to an expected value based upon the key specified when the requirement's value was last set by an end user. That is, when the requirement is first loaded by the designer and when its <see cref="ResourceRequirement{T}.Resource"/> property is explicitly set, the requirement's key will be set as expected after processing the parameter <paramref name="validation"/>. For class-specific resource requirements (that is, if <paramref name="validation"/> does not include the <see cref="UsageRestrictions.Global"/> flag), the initial requirement is not observably set. Similarly, calling <see cref="Setups.SetupElement.InitializeProperty"/> overrides the initial key by the value specified during that call, not by the value specified in <paramref name="validation"/>.</para>
        /// </remarks>
        public ShiftLightRequirement( KeyValidation validation, FixedRequirements fixedRequirements )
            : base( UsageRestrictions.None, validation, fixedRequirements )
        { }
        #endregion

        #region Methods

        /// <summary>
        /// Deserialize the object from the specified reader
        /// </summary>
        /// <param name="reader">The reader to use to deserialize.</param>
        /// <exception cref="IOException">Thrown if the underlying data does not match the expected format or version.</exception>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Deserialize( BinaryReader reader )
        {
            // The version check must come before base.Deserialize so that newer data is rejected
            // before anything else is read.
            var version = reader.ReadInt32( );
            if( version > s_currentVersion )
                throw new IOException( PersistenceVersionTooNew );

            // The read order must match Serialize: version, base data, shift light count.
            base.Deserialize( reader );

            s_numberOfShiftLights.Read( this, reader );
        }

        /// <summary>
        /// Serializes the object into the specified writer.
        /// </summary>
        /// <param name="writer">The writer to use to serialize.</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override void Serialize( BinaryWriter writer )
        {
            // The write order must match Deserialize: version, base data, shift light count.
            writer.Write( s_currentVersion );
            base.Serialize( writer );

            s_numberOfShiftLights.Write( this, writer );
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the key that identifies the resource being requested.
        /// </summary>
        /// <value>The key.</value>
        /// <remarks>
        ///   <i>Warning: </i> specifying a key of a type different than <see cref="ShiftLightKey"/> results in setting <see cref="Requirement{T}.Value"/> to <c>null</c>.
        /// </remarks>
        public new ShiftLightKey Key
        {
            // Returns null when the stored key is of any type other than ShiftLightKey.
            get { return ResourceKey as ShiftLightKey; }
            set { ResourceKey = value; }
        }

        /// <summary>
        /// Gets or sets the number of light bands for this shift light requirement.
        /// </summary>
        /// <value>The number of light bands.</value>
        /// <exception cref="NotEditableException">
        ///   <para>Thrown when the <see cref="SetupElement.LockedByParent"/> property is true.</para>
        /// </exception>
        public int NumberOfShiftLights
        {
            get { return s_numberOfShiftLights.GetValue( this ); }
            set
            {
                // Any value is stored. Counts below 1 are reported only by OnValidate, and there
                // is no upper limit here.
                if( LockedByParent )
                    throw new NotEditableException( );

                s_numberOfShiftLights.SetValue( this, value );
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Evaluates whether the specified resource satisfies this requirement.
        /// </summary>
        /// <param name="resource">The resource to be validated. This value will not be <c>null</c>.</param>
        /// <returns>A collection containing information about whether the specified resource satisfies the requirement. If the <paramref name="resource"/> satisfies this requirement, an empty collection is returned.</returns>
        public override IEnumerable<ValidationResult> ValidateResource( Resource resource )
        {
            // Results from the base check come first. The count check below only adds to them.
            var retVal = new List<ValidationResult>( base.ValidateResource( resource ) );
            var light = resource as ShiftLight;
            // Only ShiftLight resources are count-checked here, and the count must match exactly.
            // A requirement of 6 rejects lights with 5 or 8 LEDs. The error is attributed to
            // Parent, not to this requirement.
            if( light != null && light.NumberOfShiftLightsDefined != NumberOfShiftLights )
                retVal.Add( new ValidationResult( Parent, string.Format( CultureInfo.CurrentCulture, ShiftLightsResources.ValidationErrorInvalidThresholdCount, light.Name, NumberOfShiftLights, NumberOfShiftLights > 1 ? "s" : "" ), ValidationSeverity.Error ) );

            return retVal;
        }

        /// <summary>
        /// Implements logic to validate this object's data.
        /// </summary>
        protected override void OnValidate( )
        {
            base.OnValidate( );

            // Cleared on every pass, so a corrected count removes the old error.
            this.ClearErrorsForProperty( s_numberOfShiftLights );

            // Zero and negative counts are errors. Because ValidateResource demands an exact
            // match, this limit also applies to the light.
            if( NumberOfShiftLights < 1 )
                AddErrorForProperty( s_numberOfShiftLights, new ValidationResult( Parent, ShiftLightsResources.ValidationErrorContainsNoThresholds, ValidationSeverity.Error ) );
        }

        /// <summary>
        /// Gets a message describing an error noting that the resource with the given name represents an incorrect resource type.
        /// </summary>
        /// <param name="resource">The resource that represents an incorrect resource type.</param>
        /// <returns>An error message that is expected to appear in the validation results.</returns>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        protected override string GetWrongResourceTypeErrorMessage( Resource resource )
        {
            return string.Format( CultureInfo.CurrentCulture, ShiftLightsResources.ValidationErrorResourceIsNotAShiftLight, resource.Name );
        }

        /// <summary>
        /// Gets a string presenting the type of resources fulfilling this requirement.
        /// </summary>
        /// <returns>A string presenting the resource type.</returns>
        protected override string GetResourceTypeDisplayName( )
        {
            // Uses the display name that the ShiftLightKey static constructor registers.
            return ResourceKey.GetTypeDisplayName( typeof( ShiftLightKey ) );
        }
        #endregion

        #region Fields

        /// <summary>
        /// Defines the <see cref="NumberOfShiftLights"/> property.
        /// </summary>
        static readonly SmartProperty< int, ShiftLightRequirement > s_numberOfShiftLights = CreateProperty< int, ShiftLightRequirement >( requirement => requirement.NumberOfShiftLights, new PersistedIntegerData< ShiftLightRequirement >( ( requirement, numberOfShiftLights ) => requirement.OnChanged( EventArgs.Empty ) ) );
        #endregion
    }
}
