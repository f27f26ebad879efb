namespace DordaVio.Toolset.Setups.IO
{
    using DordaVio;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq.Expressions;

    /// <summary>
    /// Represents the resource requirement for a <see cref="DigitalLevelInput"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class DigitalLevelInputRequirement
        : ResourceRequirement<DigitalLevelInput>
    {
        /// <summary>
        /// Increment when the stored layout changes; streams carrying a higher number are refused
        /// on load.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Changing the persisted flag raises Changed on the owning element, so listeners see both
        /// edits and loads.
        /// </summary>
        private static readonly SmartProperty<bool, DigitalLevelInputRequirement> s_isInverted = SetupElement.CreateProperty<bool, DigitalLevelInputRequirement>(input => input.IsInverted, new PersistedBooleanData<DigitalLevelInputRequirement>((input, isInverted) => input.OnChanged(EventArgs.Empty)));

        /// <summary>
        /// Initializes a new instance of the <see cref="DigitalLevelInputRequirement"/> class.
        /// </summary>
        /// <param name="validation">A validation strategy for the keys.</param>
        /// <param name="fixedRequirements">Used to decide if the requirement has any non-changeable bits.</param>
        public DigitalLevelInputRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        {
        }

        /// <summary>
        /// Restores the contents of the instance from the specified stream.
        /// </summary>
        /// <param name="reader">A reader based on the stream to use.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            // Reject only versions newer than this class writes; older or equal versions are read
            // with the current layout, so a layout change needs a version bump and a branch here.
            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            base.Deserialize(reader);
            // Read after the base data, mirroring Serialize, so the inverted flag comes last in
            // the stream.
            s_isInverted.Read(this, reader);
        }

        /// <summary>
        /// Stores the contents of the instance in the specified stream.
        /// </summary>
        /// <param name="writer">A writer based on the stream to use.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version goes first, before the base data, because Deserialize reads it before
            // anything else; field order here must match the read order exactly.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_isInverted.Write(this, writer);
        }

        /// <summary>
        /// Gets or sets the key for the input.
        /// </summary>
        public InputKey Key
        {
            get
            {
                // Returns null when the resource key is set but is not an InputKey, rather than
                // throwing.
                return this.ResourceKey as InputKey;
            }

            set
            {
                this.ResourceKey = value;
            }
        }

        /// <summary>
        /// Gets or set a value indicating whether or not the input is inverted.
        /// </summary>
        public bool IsInverted
        {
            get
            {
                return s_isInverted.GetValue(this);
            }

            set
            {
                // A read-only element refuses the edit with NotEditableException; the value is
                // only stored when the element is editable.
                if (this.IsReadOnly == false)
                {
                    s_isInverted.SetValue(this, value);
                    return;
                }

                throw new NotEditableException();
            }
        }

        /// <summary>
        /// Gets the error message to use when the wrong resource type has been requested.
        /// </summary>
        /// <param name="resource">The requested resource</param>
        /// <returns>Returns the error message.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource)
        {
            return string.Format(CultureInfo.CurrentCulture, IOResources.ResourceIsNotADigitalLevelInput, resource.Name);
        }

        /// <summary>
        /// Gets the string used when identifying the resource type.
        /// </summary>
        /// <returns>Returns the type of the key as a string.</returns>
        protected override string GetResourceTypeDisplayName()
        {
            // The display name comes from the InputKey type, so it stays the same whatever key is
            // assigned.
            return ResourceKey.GetTypeDisplayName(typeof(InputKey));
        }
    }
}
