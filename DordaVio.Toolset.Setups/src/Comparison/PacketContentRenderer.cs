/*
 * Base class for packet content renderers. Its constructor fills Comment and a start-and-length
 * Position before any derived constructor body runs. Derived Populate methods can then overwrite
 * Position and set TimeoutBehavior through the protected setters.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.Functions;
    using DordaVio.Toolset.Setups.Streams;
    using System;
    using System.Globalization;

    /// <summary>
    /// Renderer base class for packet content.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class PacketContentRenderer : SetupElementRenderer
    {
        protected PacketContentRenderer(PacketContent content)
            : base(content)
        {
            Populate(content);
        }

        /// <summary>
        /// Gets the comment.
        /// </summary>
        public string Comment { get; private set; }

        /// <summary>
        /// Gets the position.
        /// </summary>
        public string Position { get; protected set; }

        /// <summary>
        /// Gets the timeout behavior.
        /// </summary>
        public string TimeoutBehavior { get; protected set; }

        private void Populate(PacketContent content)
        {
            // A null or empty comment leaves Comment null rather than empty.
            if (!string.IsNullOrEmpty(content.Comment))
            {
                Comment = content.Comment;
            }

            // Invariant culture keeps the start and length digits the same under every current
            // culture.
            Position = string.Format(CultureInfo.InvariantCulture, ComparisonResources.PacketPositionFormat, content.Start, content.Length);
        }
    }
}
