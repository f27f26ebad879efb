namespace DordaVio.Toolset.Setups.Channels
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using DordaVio.Toolset.Setups.Nodes;
    using DordaVio.Toolset.Setups.ViewModels;

    /// <summary>
    /// Diagnostic channel.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [EditingNode(typeof(DebugChannelsNode))]
    public class DebugChannel : Channel
    {
        #region +  Fields  +

        /// <summary>
        /// Holds the current data format version.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Construction requirement.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, DebugChannel> s_creationRequirement = CreateHiddenProperty<ChannelRequirement, DebugChannel>(new SetupElementData<DebugChannel, ChannelRequirement>());

        #endregion

        #region +  Constructors  +

        /// <summary>
        /// Initializes a new instance of the DebugChannel class.
        /// </summary>
        public DebugChannel()
        {
            // This constructor leaves the requirement's rate limits and key at their defaults.
            // Only the constructors that take a name pin them.
            s_creationRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None) {
                 RateConstraintsApply = true
            });
            // Every DebugChannel is diagnostic, whichever constructor built it.
            base.IsDiagnostic = true;
        }

        /// <summary>
        /// Initializes a new instance of the DebugChannel class.
        /// </summary>
        /// <param name="name">The name of the channel.</param>
        /// <param name="quantity">The channel's quantity.</param>
        /// <param name="dataType">The channel's storage format.</param>
        /// <param name="rate">The sample rate.</param>
        /// <exception cref="ArgumentNullException">name is a null reference (Nothing in Visual Basic)</exception>
        public DebugChannel(string name, Quantity quantity, DataType dataType, int rate)
            : base(name, quantity, rate, dataType)
        {
            // This check runs only after the base constructor has already been given the name. An
            // empty name is rejected as well as null, and both are reported as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException("name");
            }
            // Minimum and Maximum are both set to rate, which fixes the channel at a single sample
            // rate: rate 100 allows only 100. The key is built from the channel name.
            s_creationRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None) {
                RateConstraintsApply = true, Maximum = rate, Minimum = rate, Key = new ChannelKey(name)
            });
            base.IsDiagnostic = true;
        }

        /// <summary>
        /// Initializes a new instance of the DebugChannel class.
        /// </summary>
        /// <param name="name">The name of the channel.</param>
        /// <param name="userUnit">The units to display.</param>
        /// <param name="dataType">The channel's storage format.</param>
        /// <param name="rate">The sample rate.</param>
        /// <exception cref="ArgumentNullException">name is a null reference (Nothing in Visual Basic)</exception>
        public DebugChannel(string name, string userUnit, DataType dataType, int rate)
            : base(name, userUnit, rate, dataType)
        {
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentNullException("name");
            }
            s_creationRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None) {
                RateConstraintsApply = true, Maximum = rate, Minimum = rate, Key = new ChannelKey(name)
            });
            base.IsDiagnostic = true;
        }

        #endregion

        #region +  Properties  +

        /// <summary>
        /// Gets the rate of the channel.
        /// </summary>
        public int Rate
        {
            // Rate reads the requirement's Minimum, which the named constructors set equal to
            // Maximum.
            get {
                return s_creationRequirement.GetValue(this).Minimum;
            }
        }

        #endregion

        #region +  Methods  +

        /// <summary>
        /// Deserialize the passed BinaryReader into the calling object.
        /// </summary>
        /// <param name="reader">Reader to re-inflate from.</param>
        /// <exception cref="IOException">The serialized data is corrupt or incomplete.</exception>
        /// <exception cref="ArgumentNullException">reader is a null reference (Nothing in Visual Basic).</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Guaranteed to be not null.")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version comes first. Any value up to s_currentVersion is accepted, and a larger
            // one throws before anything else is read.
            int version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }
            // The read order must mirror Serialize: version, then base data, then the requirement.
            base.Deserialize(reader);

            s_creationRequirement.Read(this, reader);

            // The key is rebuilt from the restored name so that it matches the channel's name
            // after loading.
            ChannelRequirement r = s_creationRequirement.GetValue(this);
            r.Key = new ChannelKey(base.Name);
        }

        /// <summary>
        /// Serialize the calling object to the passed BinaryWriter.
        /// </summary>
        /// <param name="writer">Writer to deflate to.</param>
        /// <exception cref="ArgumentNullException">writer is a null reference (Nothing in Visual Basic).</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Guaranteed to be not null.")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The write order is version, then base data, then requirement. Deserialize reads them
            // back in the same order.
            writer.Write(s_currentVersion);
            base.Serialize(writer);

            s_creationRequirement.Write(this, writer);
        }

        #endregion
    }
}
