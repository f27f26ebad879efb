using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups.LookupTables
{
    /// <summary>
    ///     Provides a <see cref="LookupTable">look-up table</see> requirement on a resource.
    /// </summary>
    /// <remarks>
    ///     This class also provides basic versioning of its persisted form.
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class LookupTableRequirement : ResourceRequirement<LookupTable>
    {
        /// <summary>
        /// Bump this when fields are added to the persisted form; Deserialize rejects any stream
        /// whose version is higher than this value.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        private static readonly SmartProperty<Boolean, LookupTableRequirement> s_quantityConstraintApplies;
        private static readonly SmartProperty<Quantity, LookupTableRequirement> s_quantity;

        private static readonly SmartProperty<Boolean, LookupTableRequirement> s_dimensionsConstraintApplies;
        private static readonly SmartProperty<Int32, LookupTableRequirement> s_dimensions;

        static LookupTableRequirement()
        {
            // Each change callback raises OnChanged so that listeners re-run validation when a
            // constraint flag or required value changes.
            s_quantityConstraintApplies = CreateProperty<Boolean, LookupTableRequirement>(
                requirement => requirement.QuantityConstraintApplies,
                new PersistedBooleanData<LookupTableRequirement>(
                    (requirement, isQuantityUsed) => requirement.OnChanged(EventArgs.Empty)));

            s_quantity = CreateProperty<Quantity, LookupTableRequirement>(
                requirement => requirement.Quantity,
                new EnumData<LookupTableRequirement, Quantity>(
                    (requirement, quantity) => requirement.OnChanged(EventArgs.Empty)));

            s_dimensionsConstraintApplies = CreateProperty<Boolean, LookupTableRequirement>(
                requirement => requirement.DimensionsConstraintApplies,
                new PersistedBooleanData<LookupTableRequirement>(
                    (requirement, isDimensionsUsed) => requirement.OnChanged(EventArgs.Empty)));

            s_dimensions = CreateProperty<Int32, LookupTableRequirement>(
                requirement => requirement.Dimensions,
                new PersistedIntegerData<LookupTableRequirement>(
                    (requirement, dimensions) => requirement.OnChanged(EventArgs.Empty)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupTableRequirement"/> class.
        /// </summary>
        /// <param name="validation">The validation requirements for the <see cref="Key"/> property.</param>
        /// <param name="fixedRequirements">
        ///     The requirements describing whether the <see cref="Key"/> is supposed to be specified by the user.
        /// </param>
        public LookupTableRequirement(KeyValidation validation, FixedRequirements fixedRequirements) : base(
            UsageRestrictions.None, validation, fixedRequirements)
        {}

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version number is the first value in this class's block and is written before
            // the base class data; Serialize must keep the same order.
            Int32 version = reader.ReadInt32();
            if(version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            // Base data follows the version number. The four properties then come in a fixed order
            // that must match Serialize exactly, otherwise every later field is read misaligned.
            base.Deserialize(reader);

            s_quantityConstraintApplies.Read(this, reader);
            s_quantity.Read(this, reader);
            s_dimensionsConstraintApplies.Read(this, reader);
            s_dimensions.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version number comes first so that Deserialize can reject data from a newer
            // format before it reads anything else.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            // The order here is the persisted layout and must stay in step with Deserialize.
            s_quantityConstraintApplies.Write(this, writer);
            s_quantity.Write(this, writer);
            s_dimensionsConstraintApplies.Write(this, writer);
            s_dimensions.Write(this, writer);
        }

        /// <summary>
        ///     Gets or sets the key to the look-up table used to initialise this look-up table.
        /// </summary>
        /// <value>The key.</value>
        public LookupTableKey Key
        {
            // This returns null when the resource key is not a LookupTableKey.
            get{ return ResourceKey as LookupTableKey; }
            set{ ResourceKey = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enforce the quantity constraint.
        /// </summary>
        /// <value><c>true</c> if the quantity constraint is applied, <c>false</c> otherwise.</value>
        public Boolean QuantityConstraintApplies
        {
            get { return s_quantityConstraintApplies.GetValue(this); }
            set
            {
                if (IsReadOnly)
                {
                    throw new NotEditableException();
                }

                s_quantityConstraintApplies.SetValue(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the required <see cref="Quantity"/> for the provided <see cref="LookupTable"/>.
        /// </summary>
        /// <value>The <see cref="Quantity"/>.</value>
        /// <remarks>
        /// This sets the <see cref="QuantityConstraintApplies"/> property to <see langword="true"/> also.
        /// </remarks>
        public Quantity Quantity
        {
            get { return s_quantity.GetValue(this); }
            set
            {
                if (IsReadOnly)
                {
                    throw new NotEditableException();
                }

                // Both property changes share one undo token, so a single undo step reverts the
                // value and the constraint flag together.
                using (GetUndoToken(LookupTablesResources.Undo_SetQuantityRequirement))
                {
                    s_quantity.SetValue(this, value);
                    // Setting a required quantity also switches the constraint on. Clearing the
                    // flag later leaves the stored quantity in place but ignored.
                    s_quantityConstraintApplies.SetValue(this, true);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enforce the dimensions constraint.
        /// </summary>
        /// <value><c>true</c> if the dimensions constraint is applied, <c>false</c> otherwise.</value>
        public Boolean DimensionsConstraintApplies
        {
            get { return s_dimensionsConstraintApplies.GetValue(this); }
            set
            {
                if (IsReadOnly)
                {
                    throw new NotEditableException();
                }

                s_dimensionsConstraintApplies.SetValue(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the required dimensions for the provided <see cref="LookupTable"/>.
        /// </summary>
        /// <value>The dimensions.</value>
        /// <remarks>
        /// This sets the <see cref="DimensionsConstraintApplies"/> property to <see langword="true"/> also.
        /// </remarks>
        public Int32 Dimensions
        {
            get { return s_dimensions.GetValue(this); }
            set
            {
                if (IsReadOnly)
                {
                    throw new NotEditableException();
                }

                // Both property changes share one undo token, so a single undo step reverts the
                // value and the constraint flag together.
                using (GetUndoToken(LookupTablesResources.Undo_SetDimensionsRequirement))
                {
                    s_dimensions.SetValue(this, value);
                    // Setting a required dimension count also switches the constraint on. For
                    // example, setting 2 makes a 1-dimensional table produce a warning.
                    s_dimensionsConstraintApplies.SetValue(this, true);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override String GetWrongResourceTypeErrorMessage(Resource resource)
        {
            return String.Format(
                CultureInfo.CurrentCulture,
                LookupTablesResources.Error_ResourceIsNotALookupTable, resource.Name);
        }

        /// <summary>
        /// The base results come first. A mismatched quantity or dimension count adds only
        /// warnings, never errors. A resource that is not a LookupTable gets no extra checks here.
        /// </summary>
        public override IEnumerable<ValidationResult> ValidateResource(Resource resource)
        {
            var results = new List<ValidationResult>(base.ValidateResource(resource));

            LookupTable lookupTable = resource as LookupTable;
            if (lookupTable != null)
            {
                // The check applies only when the flag is set, so a default quantity never
                // triggers it on its own.
                if (QuantityConstraintApplies && lookupTable.Quantity != Quantity)
                {
                    UnitsDatabase database = UnitsDatabase.Instance;
                    results.Add(
                        new ValidationResult(
                            Parent,
                            String.Format(
                                CultureInfo.CurrentCulture,
                                LookupTablesResources.Error_QuantityDifferentFromCreation,
                                lookupTable.Name,
                                database.QuantityDesc(lookupTable.Quantity),
                                database.QuantityDesc(Quantity)),
                            ValidationSeverity.Warning));
                }

                if (DimensionsConstraintApplies && lookupTable.Dimensions != Dimensions)
                {
                    results.Add(
                        new ValidationResult(
                            Parent,
                            String.Format(
                                CultureInfo.CurrentCulture,
                                LookupTablesResources.Error_DimensionsDifferentFromCreation,
                                lookupTable.Name, lookupTable.Dimensions, Dimensions),
                            ValidationSeverity.Warning));
                }
            }

            return results;
        }

        protected override String GetResourceTypeDisplayName()
        {
            return Toolset.Setups.ResourceKey.GetTypeDisplayName(typeof(LookupTableKey));
        }
    }
}
