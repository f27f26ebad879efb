/*
 * Renders a decoded channel packet content for comparison. The base constructor has already run
 * its own Populate, so this one replaces the base position with one that includes the data type
 * and adds calibration and timeout text.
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
    /// Renderer for a <see cref="DecodeChannelContent"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class DecodeChannelContentRenderer : PacketContentRenderer
    {
        internal DecodeChannelContentRenderer(DecodeChannelContent content)
            : base(content)
        {
            Populate(content);
        }

        /// <summary>
        /// Gets the calibration.
        /// </summary>
        public string Calibration { get; private set; }

        private void Populate(DecodeChannelContent content)
        {
            Name = content.IsProtected ? string.Format(CultureInfo.CurrentCulture, ComparisonResources.ProtectedFormat, content.Name) : content.Name;
            Identifier = content.Name;
            // Overwrites the start-and-length position set by the base constructor.
            Position = string.Format(CultureInfo.InvariantCulture, ComparisonResources.PacketPositionWithDataTypeFormat, content.Start, content.Length, content.DataType.Format());
            
            // Add line of calibration if the value is scaled.
            if (content.Gain != 1 || content.Offset != 0 || content.ScaledDataType != content.DataType)
            {
                // Calibration remains null unless the gain is not 1, the offset is not 0, or the
                // scaled data type differs from the raw data type.
                Calibration = string.Format(CultureInfo.InvariantCulture, ComparisonResources.PacketContentScaledValueFormat, content.ScaledDataType.Format(), content.Gain, content.Offset);
            }

            string timeoutBehaviorString = content.TimeoutBehavior.Format();
            // For ResetToDefault, the timeout text includes the default value and the channel's
            // unit. The unit is formatted from quantity and unit with an empty user unit, so a
            // Quantity.None quantity contributes an empty string.
            TimeoutBehavior = content.TimeoutBehavior == Streams.TimeoutBehavior.ResetToDefault
                                  ? string.Format(CultureInfo.CurrentCulture, ComparisonResources.ChannelTimeoutFormat, timeoutBehaviorString, content.Default, ComparisonFormatter.Format(content.Quantity, content.Unit, string.Empty))
                                  : timeoutBehaviorString;
        }
    }
}
