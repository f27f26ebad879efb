using System;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Allows users to create serial encode streams.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class SerialEncodeStreamFactory : IOStreamFactory<SerialStream>
    {
        /// <summary>
        /// The unique identifier of the stream type created by this factory.
        /// </summary>
        private static readonly Guid s_streamType = new Guid("{D0A4E180-36E2-46E2-B7B9-18806DC3574D}");

        private SerialEncodeStreamFactory()
        {
        }

        /// <summary>
        /// Registers the factory that is responsible for creating serial encode streams.
        /// </summary>
        public static void Register()
        {
            Register(s_streamType, new SerialEncodeStreamFactory());
        }

        protected override void RegisterLibraryCategory()
        {
            Libraries.LibraryCategories.RegisterCategory(
                s_streamType,
                StreamsResources.SerialStreamEncodeDisplayName,
                DordaVio.Toolset.MetadataSpecificApp.LoadImage(typeof(SerialEncodeStreamFactory).Assembly, "Streams/Images/EncodeStream.png"));
        }

        /// <summary>
        /// Creates a new <see cref="SerialStream"/> of the encode direction.
        /// </summary>
        protected override IOStream Create()
        {
            return new SerialStream(IOStreamDirection.Encode);
        }

        protected override string Name
        {
            get { return StreamsResources.SerialStreamEncodeDisplayName; }
        }

        /// <summary>
        /// Gets the unique identifier of the serial encode stream type.
        /// </summary>
        public static Guid StreamType
        {
            get { return s_streamType; }
        }
    }
}
