/*
 * Adds push-button details to the common sensor fields that SensorRenderer has already set
 * (identifier, sensor name and comment). Name comes from the output name, and both the input and
 * the threshold texts use the threshold's quantity and unit.
 */
using System;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public sealed class AnalogPushButtonSensorRenderer : SensorRenderer
   {
      #region Construction

      internal AnalogPushButtonSensorRenderer(AnalogPushButtonSensor sensor)
         : base(sensor)
      {
         Populate(sensor);
      }

      #endregion

      #region Properties

      /// <summary>
      /// The switching mode of the push button.
      /// </summary>
      public string Mode
      {
         get;
         private set;
      }


      /// <summary>
      /// The voltage threshold for the switch input.
      /// </summary>
      public string Threshold
      {
         get;
         private set;
      }

      #endregion

      #region Methods

      private void Populate(AnalogPushButtonSensor sensor)
      {
         Name = sensor.OutputName;
         SensorType = SensorResources.AnalogPushButtonSensorTypeName;
         // The input channel is shown in the threshold's quantity and unit, with an empty user
         // unit.
         Input = ComparisonFormatter.Format(sensor.Input, sensor.Threshold.Quantity, sensor.Threshold.Unit, string.Empty);
         // The mode is shown through its enum label rather than its raw value.
         Mode = EnumLabelConverter.Format(sensor.Mode);
         Threshold = ComparisonFormatter.Format(sensor.Threshold);
      }

      #endregion
   }
}
