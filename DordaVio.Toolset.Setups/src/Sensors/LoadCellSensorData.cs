/*
 * Declares the load cell sensor's property descriptors: the sensor channel, the input requirement,
 * and a hidden output requirement. Serialize and Deserialize persist only the sensor channel.
 * After reading it, Deserialize rebuilds the requirements' keys from Input and from the channel
 * name.
 */
using System.Linq.Expressions;
using DordaVio;
using DordaVio.Toolset.Libraries;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;


namespace DordaVio.Toolset.Setups.Sensors
{
    public partial class LoadCellSensor
    {

        #region SmartProperty definitions

        private static readonly SmartProperty<SensorChannel, LoadCellSensor> s_sensorChannel =
            SetupElement.CreateProperty(
                (LoadCellSensor sensor) => sensor.SensorChannel,
                new SetupElementData<LoadCellSensor, SensorChannel>());

        private static readonly SmartProperty<LoadCellInputRequirement, LoadCellSensor> s_inputRequirement =
            SetupElement.CreateProperty(
                (LoadCellSensor sensor) => sensor.InputRequirement,
                new SetupElementData<LoadCellSensor, LoadCellInputRequirement>());

        /// <summary>
        /// Locking is turned off for this requirement. The main file keeps its key in step with the
        /// channel name and its rates in step with the input rates.
        /// </summary>
        private static readonly SmartProperty<ChannelRequirement, LoadCellSensor> s_outputRequirement =
            SetupElement.CreateHiddenProperty(new SmartPropertyData<LoadCellSensor, ChannelRequirement>()
                {
                    SupportsLocking = false
                });

        #endregion SmartProperty definitions
    }
}
