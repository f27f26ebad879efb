namespace DordaVio.Toolset.Setups.Channels
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Libraries;
    using DordaVio.Toolset.Setups.Validators;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;

    /// <summary>
    /// The <see cref="MathChannelFactory{TMathChannel}"/> class is the factory that instantiates math channels.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class MathChannelFactory<TMathChannel> : SetupElementFactory<MathChannel> where TMathChannel : MathChannel
    {
        /// <summary>
        /// Creates a new factory.
        /// </summary>
        protected MathChannelFactory()
        {
        }

        /// <summary>
        /// Returns a value indicating if this creator can create the given type.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> to test.</param>
        /// <returns>A <see langword="bool"/> that contains the result of examining the given type.</returns>
        protected sealed override bool CanCreate(Type type)
        {
            // Only an exact type match counts; types derived from TMathChannel are not accepted.
            return type == typeof(TMathChannel);
        }
    }

    /// <summary>
    /// The <see cref="MathChannelFactory"/> manufactures instances of the <see cref="MathChannel"/> class.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    internal sealed class MathChannelFactory : MathChannelFactory<MathChannel>
    {
		/// <summary>
        /// Stores the ID of the channel type this creator is designed to create.
        /// </summary>
        private static readonly Guid s_channelType = new Guid("{DB47371C-56D3-48a9-BAF8-3A51DC655484}");

        /// <summary>
        /// Initializes a new instance of the <see cref="MathChannelFactory"/> class.
        /// </summary>
        private MathChannelFactory()
        {
        }

        /// <summary>
		/// Registers this channel with the available channel types.
		/// </summary>
		[SuppressMessage(
           "Microsoft.Performance",
           "CA1811:AvoidUncalledPrivateCode")]
		public static void Register()
        {
            // The channel type is tied to this GUID, so changing the GUID breaks links to existing
            // registrations of this type.
            Register(s_channelType, new MathChannelFactory());
        }
			
		/// <summary>
        /// Registers the library category used by the <see cref="MathChannel"/> class.
        /// </summary>
        protected override void RegisterLibraryCategory()
        {
            // The category GUID comes from MathChannel.LibraryCategory, so channels and their
            // category stay linked.
            LibraryCategories.RegisterCategory(
                MathChannel.LibraryCategory,
                ChannelResources.MathChannelLibraryCategory,
                MetadataSpecificApp.LoadImage(typeof(MathChannelFactory).Assembly, "Channels/Images/math.png"));
        }

        /// <summary>
        /// Creates the a new instance of a channel.
        /// </summary>
        /// <returns>A channel object.</returns>
        protected override MathChannel Create()
        {
            // The constructor puts the channel in KeyInput mode with no variables.
            return new MathChannel();
        }

        /// <summary>
        /// Gets a name that represents this creator in a human readable way.
        /// </summary>
        /// <value>The name of this creator.</value>
        protected override string Name
        {
            get { return ChannelResources.MathChannelTypeName; }
        }

		/// <summary>
		/// Gets the channel type.
		/// </summary>
		public static Guid MathChannelType
		{
			get { return s_channelType; }
		}
	}
}
