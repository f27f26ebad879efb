/*
 * Renders a decoded analog voltage input packet content for comparison. The base constructor runs
 * first and sets Position from start and length. Populate here then sets a unit-qualified name and
 * overwrites Position with the data-type form. It also adds an optional calibration line, the
 * timeout text and an optional termination line.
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
    /// Renderer for an <see cref="DecodeAnalogVoltageInputContent"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class DecodeAnalogVoltageInputContentRenderer : PacketContentRenderer
    {
        internal DecodeAnalogVoltageInputContentRenderer(DecodeAnalogVoltageInputContent content)
            : base(content)
        {
            Populate(content);
        }

        /// <summary>
        /// Gets the termination.
        /// </summary>
        public string Termination { get; private set; }

        /// <summary>
        /// Gets the calibration.
        /// </summary>
        public string Calibration { get; private set; }

        private void Populate(DecodeAnalogVoltageInputContent content)
        {
            string unit = UnitsDatabase.Instance.UnitAbbr(Quantity.AnalogSignal, content.Unit);
            
            // The displayed name adds the analog signal unit abbreviation. Identifier below keeps
            // the bare content name, so neither the unit nor the protected marking affects it.
            string name = string.Format(CultureInfo.CurrentCulture, "{0} {1}", content.Name, unit);
            Name = content.IsProtected ? string.Format(CultureInfo.CurrentCulture, ComparisonResources.ProtectedFormat, name) : name;
            Identifier = content.Name;
            // Overwrites the start-and-length Position set by the base constructor with one that
            // also names the data type.
            Position = string.Format(CultureInfo.InvariantCulture, ComparisonResources.PacketPositionWithDataTypeFormat, content.Start, content.Length, content.DataType.Format());
            
            // Add line of calibration if the value is scaled.
            if (content.Gain != 1  || content.Offset != 0 || content.ScaledDataType != content.DataType)
            {
                // Calibration stays null unless the gain differs from 1, the offset differs from
                // 0, or the scaled data type differs from the raw one. Any one of these is enough.
                Calibration = string.Format(CultureInfo.InvariantCulture, ComparisonResources.PacketContentScaledValueFormat, content.ScaledDataType.Format(), content.Gain, content.Offset);
            }

            string timeoutBehaviorString = content.TimeoutBehavior.Format();
            // Only ResetToDefault adds the default value to the timeout text. Other behaviors show
            // just their formatted name.
            TimeoutBehavior = content.TimeoutBehavior == Streams.TimeoutBehavior.ResetToDefault
                                  ? string.Format(CultureInfo.CurrentCulture, ComparisonResources.TimeoutFormat, timeoutBehaviorString, content.Default)
                                  : timeoutBehaviorString;

            // Output the termination if defined.
            if (content.Termination != Setups.IO.AnalogIOTermination.None)
            {
                // Termination stays null when the termination is None. Otherwise it combines the
                // resistance with the formatted termination kind.
                Termination = string.Format(CultureInfo.InvariantCulture, ComparisonResources.AnalogIOTerminationFormat, content.TerminationResistance, content.Termination.Format());
            }
        }
    }
}
