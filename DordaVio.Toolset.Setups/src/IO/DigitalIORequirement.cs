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
    ///     Requires a digital input or output.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance")]
    public abstract class DigitalIORequirement : IORequirement
    {
        #region Constants

        /// <summary>
        /// Each level in the hierarchy writes its own version, so this number only covers this
        /// class's share of the stream.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DigitalIORequirement"/> class.
        /// </summary>
        protected DigitalIORequirement(FixedRequirements fixedRequirements)
            : base(fixedRequirements)
        {
            // Nothing to do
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
            // Reads this level's version before the base data, in the same order Serialize writes
            // them.
            Int32 storedVersion = reader.ReadInt32();
            if (storedVersion > s_currentVersion)
            {
                // A stream from a newer layout is refused instead of being misread.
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
            // Written first so Deserialize can validate it before handing the reader to the base.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        /// <summary>
        ///     Determines if the provided resource satisfies the requirement.
        /// </summary>
        /// <param name="resource">The resource to check.</param>
        public override IEnumerable<ValidationResult> ValidateResource(Resource resource)
        {
            // A null resource is a caller error rather than a validation failure.
            if (resource == null)
            {
                throw new ArgumentNullException("resource");
            }

            List<ValidationResult> validationResults = new List<ValidationResult>();

            // Any non digital input yields one critical result; a matching resource yields an
            // empty list, never null.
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
    } // End class DigitalIORequirement
} // End namespace DordaVio.Toolset.Setups.IO
