	#region Using directives

#define CODE_ANALYSIS

using System;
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
    /// Defines requirements for a beacon input.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class DigitalBeaconInputRequirement : ResourceRequirement<DigitalBeaconInput>
    {
        #region Constants

        /// <summary>
        /// Version written ahead of this class's fields; raise it when the layout below changes so
        /// older readers reject newer data.
        /// </summary>
        private const Int32 s_currentVersion = 1;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DigitalBeaconInputRequirement"/> class.
        /// </summary>
        public DigitalBeaconInputRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        {
            // Nothing to do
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
                // Returns null when the stored key is not an InputKey, so callers must handle null
                // even after a key was set through the base type.
                return ResourceKey as InputKey;
            }

            set
            {
                ResourceKey = value;
            } // End set
        } // End property Key

        #endregion
        #region Public methods

        /// <summary>
        ///     When implemented in a derived class, deserializes the setup element from the provided stream.
        /// </summary>
        /// <param name="reader">The binary reader to serialize the element in.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version is read before the base data, mirroring Serialize, which writes it
            // first; changing either order breaks existing streams.
            Int32 storedVersion = reader.ReadInt32();
            // Older or equal versions are accepted; only data written by a newer layout is
            // rejected.
            if (storedVersion > s_currentVersion)
            {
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
            // Must stay the first value written so Deserialize can check it before the base reads
            // its part.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        #endregion
        #region Non-public methods

        /// <summary>
        ///     Gets an error message indicating the setup tried to bind a requirement to a resource of unexpected type.
        /// </summary>
        /// <param name="resource">The resource.</param>
        /// <returns>An error message, or <see langword="null"/> if none is needed.</returns>
        /// <remarks>
        ///     <para>The default implementation of this method returns an appropriate error message. However,
        ///     derived classes should also return <see langword="null"/> if the appropriate error message is
        ///     already displayed, for instance if another requirement is already sounding the alarm.</para>
        /// </remarks>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource)
        {
            // Formats with the current culture because the message is shown to the user.
            return string.Format(CultureInfo.CurrentCulture, Res.ResourceIsNotABeaconInput, resource.Name);
        }

        /// <summary>
        ///     Returns a string that describes the elment's type.
        /// </summary>
        protected override String GetResourceTypeDisplayName()
        {
            // Fully qualified because the inherited ResourceKey property would otherwise hide the
            // ResourceKey type.
            return Toolset.Setups.ResourceKey.GetTypeDisplayName(typeof(InputKey));
        }

        #endregion
    } // End class DigitalBeaconInputRequirement
} // End namespace DordaVio.Toolset.Setups.IO
