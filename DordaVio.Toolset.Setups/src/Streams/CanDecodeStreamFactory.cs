using System;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Allows users to create CAN decode streams.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class CanDecodeStreamFactory : IOStreamFactory<CanStream>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CanDecodeStreamFactory"/> class.
        /// </summary>
        private CanDecodeStreamFactory()
        {
        }

        /// <summary>
        /// The unique identifier of the stream type created by this factory.
        /// </summary>
        private static readonly Guid s_streamType = new Guid("{A330F453-8C1C-486c-B670-1FE24C5A2883}");

        /// <summary>
        /// Registers the factory that is responsible for creating instances of this blueprint.
        /// </summary>
        public static void Register()
        {
            // Each call creates a new factory instance under the same GUID; whether registering
            // twice is allowed depends on the base Register.
            Register(s_streamType, new CanDecodeStreamFactory());
        }

        protected override void RegisterLibraryCategory()
        {
            // The category key is the stream-type GUID, so the library entry and the factory share
            // one identifier.
            Libraries.LibraryCategories.RegisterCategory(
                s_streamType,
                StreamsResources.CanStreamDecodeDisplayName,
                DordaVio.Toolset.MetadataSpecificApp.LoadImage(typeof(CanDecodeStreamFactory).Assembly, "Streams/Images/DecodeStream.png"));
        }

        /// <summary>
        /// Creates a new <see cref="CanStream"/> instance.
        /// </summary>
        /// <returns>A new <see cref="CanStream"/> instance.</returns>
        protected override IOStream Create()
        {
            // The decode and encode factories both produce CanStream; only the direction and the
            // GUID tell them apart.
            return new CanStream(IOStreamDirection.Decode);
        }

        protected override string Name
        {
            get { return StreamsResources.CanStreamDecodeDisplayName; }
        }

        /// <summary>
        /// Gets the unique identifier for the category.
        /// </summary>
        public static Guid StreamType
        {
            get { return s_streamType; }
        }
    }
}
