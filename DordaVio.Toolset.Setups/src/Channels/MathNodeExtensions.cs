namespace DordaVio.Toolset.Setups.Channels
{
    using DordaVio.Calibration;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Extensions for <see cref="MathNode"/>.
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class MathNodeExtensions
    {
        /// <summary>
        /// The (cached) serializer for the math node.
        /// </summary>
        static readonly XmlSerializer s_serializer = new XmlSerializer(typeof(MathNode));

        /// <summary>
        /// Returns a new copy of the node.
        /// </summary>
        /// <param name="source">The node to clone.</param>
        /// <returns>A new copy of the math node.</returns>
        public static MathNode Clone(this MathNode source)
        {
            MathNode target;
            // Cloning with an XML round trip gives a deep copy, but only of state that
            // XmlSerializer writes, which is public read-write members.
            using (Stream stream = new MemoryStream())
            {
                // Serialize the node.
                s_serializer.Serialize(stream, source);

                // Deserialize it.
                stream.Position = 0;
                // The "as" cast returns null instead of throwing if the result is not a MathNode.
                target = s_serializer.Deserialize(stream) as MathNode;
            }

            return target;
        }
    }
}
