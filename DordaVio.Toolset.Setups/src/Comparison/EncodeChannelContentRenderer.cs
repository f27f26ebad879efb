/*
 * Renders an encoded channel packet content. It takes its name from the linked channel, replaces
 * the base position with one that includes the data type, and adds an optional calibration line.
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
    /// Renderer for an <see cref="EncodeChannelContent"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class EncodeChannelContentRenderer : PacketContentRenderer
    {
        internal EncodeChannelContentRenderer(EncodeChannelContent content)
            : base(content)
        {
            Populate(content);
        }

        /// <summary>
        /// Gets the calibration.
        /// </summary>
        public string Calibration { get; private set; }

        private void Populate(EncodeChannelContent content)
        {
            // Without a channel, Name and Identifier are not set here, but Position is still
            // replaced below.
            if (content.Channel != null)
            {
                string name = content.Channel.Name;
                Name = name;
                Identifier = name;
            }

            // Set whether or not a channel exists, overwriting the base position.
            Position = string.Format(CultureInfo.InvariantCulture, ComparisonResources.PacketPositionWithDataTypeFormat, content.Start, content.Length, content.DataType.Format());
            
            // Add line of calibration if the value is scaled.
            if (content.Gain != 1 || content.Offset != 0)
            {
                // Only gain and offset decide whether calibration is shown; the scaled data type
                // is not checked. The text carries the unit formatted from quantity and unit with
                // an empty user unit.
                Calibration = string.Format(CultureInfo.InvariantCulture, ComparisonResources.CalibrationFormat, ComparisonFormatter.Format(content.Quantity, content.Unit, string.Empty), content.Gain, content.Offset);
            }
        }
    }
}
