using System;

namespace DordaVio.Toolset.Setups.Streams
{
    /// <summary>
    /// Allows users to create serial decode streams.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class SerialDecodeStreamFactory : IOStreamFactory<SerialStream>
    {
        /// <summary>
        /// The unique identifier of the stream type created by this factory.
        /// </summary>
        private static readonly Guid s_streamType = new Guid("{06FEC27E-F3E7-4165-97C0-5373941F02E8}");

        private SerialDecodeStreamFactory()
        {
        }

        /// <summary>
        /// Registers the factory that is responsible for creating serial decode streams.
        /// </summary>
        public static void Register()
        {
            Register(s_streamType, new SerialDecodeStreamFactory());
        }

        protected override void RegisterLibraryCategory()
        {
            Libraries.LibraryCategories.RegisterCategory(
                s_streamType,
                StreamsResources.SerialStreamDecodeDisplayName,
                DordaVio.Toolset.MetadataSpecificApp.LoadImage(typeof(SerialDecodeStreamFactory).Assembly, "Streams/Images/DecodeStream.png"));
        }

        /// <summary>
        /// Creates a new <see cref="SerialStream"/> of the decode direction.
        /// </summary>
        protected override IOStream Create()
        {
            return new SerialStream(IOStreamDirection.Decode);
        }

        protected override string Name
        {
            get { return StreamsResources.SerialStreamDecodeDisplayName; }
        }

        /// <summary>
        /// Gets the unique identifier of the serial decode stream type.
        /// </summary>
        public static Guid StreamType
        {
            get { return s_streamType; }
        }
    }
}
