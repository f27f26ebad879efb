/*
 * Represents a requirement that a referenced resource be a Constant, with an optional check on its
 * quantity. The constraint flag and the quantity are static smart properties, and any change to
 * either raises OnChanged. Serialize writes a version number, the base data, the flag and then the
 * quantity, and Deserialize reads them back in that same order. Setting Quantity also switches the
 * constraint on, and ValidateResource adds a warning when an applicable constraint disagrees with
 * the constant's own quantity.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace DordaVio.Toolset.Setups.Constants
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ConstantRequirement : ResourceRequirement<Constant>
    {
        /// <summary>
        /// Written first by Serialize; Deserialize accepts this number or any lower one and throws
        /// for a higher one, so data from a newer format is rejected instead of being misread.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Persisted as a boolean; any change raises OnChanged with empty event args.
        /// </summary>
        private static readonly SmartProperty<bool, ConstantRequirement> s_quantityConstraintApplies =
            CreateProperty<bool, ConstantRequirement>(requirement => requirement.QuantityConstraintApplies,
                new PersistedBooleanData<ConstantRequirement>(
                    (requirement, isQuantityUsed) => requirement.OnChanged(EventArgs.Empty)));

        /// <summary>
        /// EnumData stores the quantity as a 32-bit integer, and this constructor validates values
        /// against the enumeration.
        /// </summary>
        private static readonly SmartProperty<Quantity, ConstantRequirement> s_quantity =
          CreateProperty<Quantity, ConstantRequirement>(requirement => requirement.Quantity,
              new EnumData<ConstantRequirement, Quantity>(
                  (requirement, quantity) => requirement.OnChanged(EventArgs.Empty)));

        public ConstantRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        { }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            // The version is checked before any other field is read, so a rejected stream consumes
            // only these four bytes.
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            // The order here must match Serialize (base, flag, quantity), because the fields are
            // read by position with no tags.
            s_quantityConstraintApplies.Read(this, reader);
            s_quantity.Read(this, reader);
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version number goes first so that Deserialize can check it before reading the
            // remaining fields.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_quantityConstraintApplies.Write(this, writer);
            s_quantity.Write(this, writer);
        }

        /// <summary>
        /// Gets/sets the key of the constant for which this requirement applies.
        /// </summary>
        public ConstantKey Key
        {
            get
            {
                // The as cast returns null when ResourceKey holds a key of another type.
                return ResourceKey as ConstantKey;
            }
            set
            {
                ResourceKey = value;
            }
        }

        /// <summary>
        /// Gets/sets whether the <see cref="Quantity"/> property is subject to a constraint.
        /// </summary>
        public bool QuantityConstraintApplies
        {
            get
            {
                return s_quantityConstraintApplies.GetValue(this);
            }
            set
            {
                // A read-only requirement throws here, before the stored flag is touched.
                if (IsReadOnly)
                {
                    throw new NotEditableException();
                }
                s_quantityConstraintApplies.SetValue(this, value);
            }
        }

        /// <summary>
        /// Gets/sets the required quantity of the constant.
        /// </summary>
        public Quantity Quantity
        {
            get
            {
                return s_quantity.GetValue(this);
            }
            set
            {
                if (IsReadOnly)
                {
                    throw new NotEditableException();
                }
                // Both assignments run inside one undo token, which is disposed when the using
                // block ends.
                using (GetUndoToken(ConstantsResources.Undo_SetQuantityRequirement))
                {
                    s_quantity.SetValue(this, value);
                    // Assigning a quantity also turns the constraint on, so a requirement whose
                    // flag was false is compared against the constant on its next validation.
                    s_quantityConstraintApplies.SetValue(this, true);
                }
            }
        }

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource)
        {
            return string.Format(CultureInfo.CurrentCulture, ConstantsResources.ResourceIsNotAConstant, resource.Name);
        }

        /// <inheritdoc/>
        public override IEnumerable<ValidationResult> ValidateResource(Resource resource)
        {
            var results = new List<ValidationResult>(base.ValidateResource(resource));

            // Compare the quantity used within this requirement to the quantity of the constant.
            var constant = resource as Constant;
            // A warning is added only when the resource is a Constant, the constraint applies, and
            // the quantities differ; if the requirement holds quantity A and the constant's value
            // holds B, the message shows B and then A, while A against A adds nothing.
            if (constant != null && QuantityConstraintApplies && Quantity != constant.Value.Quantity)
            {
                results.Add(new ValidationResult(
                    Parent,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ConstantsResources.QuantityDifferentFromCreation,
                        constant.Value.Quantity,
                        Quantity),
                    ValidationSeverity.Warning));
            }

            // The base results are always returned, with or without the added warning.
            return results;
        }

        /// <inheritdoc/>
        protected override string GetResourceTypeDisplayName()
        {
            // Constant requirements must always be constants.
            return ResourceKey.GetTypeDisplayName(typeof(ConstantKey));
        }
    }
}
