using System;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Allows users to create CAN encode streams.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class CanEncodeStreamFactory : IOStreamFactory<CanStream>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CanEncodeStreamFactory"/> class.
        /// </summary>
        private CanEncodeStreamFactory()
        {
        }

        /// <summary>
        /// The unique identifier of the stream type created by this factory.
        /// </summary>
        private static readonly Guid s_streamType = new Guid("{3B823162-4971-44c4-A596-CAFE09A38115}");

        /// <summary>
        /// The GUID is part of the registration key, so changing it stops earlier registrations
        /// from resolving to this factory.
        /// </summary>
        public static Guid StreamType
        {
            get { return s_streamType; }
        }

        /// <summary>
        /// Registers the factory that is responsible for creating instances of this blueprint.
        /// </summary>
        public static void Register()
        {
            Register(s_streamType, new CanEncodeStreamFactory());
        }

        protected override void RegisterLibraryCategory()
        {
            Toolset.Libraries.LibraryCategories.RegisterCategory(
                s_streamType,
                StreamsResources.CanStreamEncodeDisplayName,
                DordaVio.Toolset.MetadataSpecificApp.LoadImage(typeof(CanEncodeStreamFactory).Assembly, "Streams/Images/EncodeStream.png"));
        }

        /// <summary>
        /// Creates a new <see cref="CanStream"/> instance.
        /// </summary>
        /// <returns>A new <see cref="CanStream"/> instance.</returns>
        protected override IOStream Create()
        {
            // Same CanStream type as the decode factory; the direction passed here is the only
            // difference in what gets created.
            return new CanStream(IOStreamDirection.Encode);
        }

        protected override string Name
        {
            get { return StreamsResources.CanStreamEncodeDisplayName; }
        }
    }
}
