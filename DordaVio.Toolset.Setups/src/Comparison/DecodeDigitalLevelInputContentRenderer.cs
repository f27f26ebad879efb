/*
 * Renders a decoded digital level input packet content with a possibly protected display name, a
 * bare identifier, a position that includes the data type, and timeout text. Unlike the analog and
 * channel renderers, it sets no calibration.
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
    /// Renderer for an <see cref="DecodeDigitalLevelInputContent"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class DecodeDigitalLevelInputContentRenderer : PacketContentRenderer
    {
        internal DecodeDigitalLevelInputContentRenderer(DecodeDigitalLevelInputContent content)
            : base(content)
        {
            Populate(content);
        }

        private void Populate(DecodeDigitalLevelInputContent content)
        {
            Name = content.IsProtected ? string.Format(CultureInfo.CurrentCulture, ComparisonResources.ProtectedFormat, content.Name) : content.Name;
            Identifier = content.Name;
            // Replaces the base position, which held only start and length.
            Position = string.Format(CultureInfo.InvariantCulture, ComparisonResources.PacketPositionWithDataTypeFormat, content.Start, content.Length, content.DataType.Format());
         
            string timeoutBehaviorString = content.TimeoutBehavior.Format();
            // The default value appears only with ResetToDefault. Other behaviors show their
            // formatted name alone.
            TimeoutBehavior = content.TimeoutBehavior == Streams.TimeoutBehavior.ResetToDefault
                                  ? string.Format(CultureInfo.CurrentCulture, ComparisonResources.TimeoutFormat, timeoutBehaviorString, content.Default)
                                  : timeoutBehaviorString;
        }
    }
}
