/*
 * Renders a digital push button sensor for comparison. It fills the base sensor fields and adds
 * the input type and mode, formatted from the sensor's settings.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.IO;
    using DordaVio.Toolset.Setups.Sensors;
    using System;

    /// <summary>
    /// Renderer for the <see cref="DigitalPushButtonSensor"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class DigitalPushButtonSensorRenderer : SensorRenderer
    {
        internal DigitalPushButtonSensorRenderer(DigitalPushButtonSensor sensor)
            : base(sensor)
        {
            Populate(sensor);
        }

        /// <summary>
        /// Gets the type of the input.
        /// </summary>
        public string InputType { get; private set; }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        public string Mode { get; private set; }

        private void Populate(DigitalPushButtonSensor sensor)
        {
            Name = sensor.OutputName;
            SensorType = SensorResources.DigitalPushButtonSensorTypeName;
            // Input is the input resource key's name, or an empty string when the sensor has no
            // input key.
            Input = ComparisonFormatter.Format(sensor.Input);
            // InputType is formatted from the conditioning mode.
            InputType = sensor.ConditioningMode.Format();
            Mode = sensor.Mode.Format();
        }
    }
}
