	#region Using directives

#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

using DordaVio.Toolset.Setups.Channels;

using Res = DordaVio.Toolset.Setups.IO.IOResources;
using SR = DordaVio.Toolset.Setups.SetupsResources;

#endregion

namespace DordaVio.Toolset.Setups.IO
{
    /// <summary>
    ///     Requires a digital input.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
    public class DigitalInputRequirement : DigitalIORequirement
    {
        #region Constants

        /// <summary>
        /// Covers this class's own field, the conditioning mode, written after the base data.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        #endregion

        #region Static fields

        /// <summary>
        /// Any change to the mode raises the general Changed event instead of a dedicated one.
        /// </summary>
        private static readonly SmartProperty<DigitalInputConditioningMode, DigitalInputRequirement> s_conditioningMode =
            CreateProperty<DigitalInputConditioningMode, DigitalInputRequirement>(
                requirement => requirement.ConditioningMode,
                new EnumData<DigitalInputRequirement, DigitalInputConditioningMode>(
                    (requirement, mode) => requirement.OnChanged(EventArgs.Empty)));

        #endregion
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DigitalInputRequirement"/> class.
        /// </summary>
        public DigitalInputRequirement(FixedRequirements fixedRequirements)
            : base(fixedRequirements)
        {
            // Active is the default until a caller or the stored data sets another mode.
            s_conditioningMode.SetValue(this, DigitalInputConditioningMode.Active);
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
            // Version check comes first, matching the order Serialize writes.
            Int32 storedVersion = reader.ReadInt32();
            if (storedVersion > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            // The mode follows the base data; keep this order in step with Serialize.
            s_conditioningMode.Read(this, reader);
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
            // Written last, after the base data, so Deserialize reads it back at the same
            // position.
            s_conditioningMode.Write(this, writer);
        }

        /// <summary>
        ///     Determines if the provided resource satisfies the requirement.
        /// </summary>
        /// <param name="resource">The resource to check.</param>
        public override IEnumerable<ValidationResult> ValidateResource(Resource resource)
        {
            if (resource == null)
            {
                throw new ArgumentNullException("resource");
            }

            List<ValidationResult> validationResults = new List<ValidationResult>();

            // Same check as the base class; a matching resource gives an empty list.
            if (!(resource is DigitalInput))
            {
                validationResults.Add(
                    new ValidationResult(
                        Parent,
                        string.Format(CultureInfo.CurrentCulture, Res.ResourceIsNotADigitalInput, resource.Name),
                        ValidationSeverity.Critical));
            }

            return validationResults;
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets or sets the requirement's resource key.
        /// </summary>
        /// <value>The requirement's resource key, or <see langword="null"/> if none specified.</value>
        public new InputKey Key
        {
            get
            {
                // Null when the stored key is not an InputKey.
                return ResourceKey as InputKey;
            }

            set
            {
                ResourceKey = value;
            } // End set
        } // End property Key

        /// <summary>
        ///     Gets or sets the conditioning mode used to program the input in the DAS.
        /// </summary>
        /// <value>The conditioning mode used to program the input in the DAS.</value>
        public DigitalInputConditioningMode ConditioningMode
        {
            get
            {
                return s_conditioningMode.GetValue(this);
            }

            set
            {
                // Read-only requirements reject any mode change, even to the current value.
                if (IsReadOnly)
                {
                    throw new NotEditableException();
                } // End if - this object is immutable

                s_conditioningMode.SetValue(this, value);
            } // End set
        } // End property ConditioningMode

        #endregion
    } // End class DigitalInputRequirement
} // End namespace DordaVio.Toolset.Setups.IO
