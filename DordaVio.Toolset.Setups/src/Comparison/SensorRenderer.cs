using System;
using System.Globalization;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public abstract class SensorRenderer : SetupElementRenderer
   {
      #region Construction

      internal protected SensorRenderer(Sensor sensor)
         : base(sensor)
      {
         // Runs before the derived constructor's own Populate, so derived classes may overwrite
         // Name, SensorType and Input.
         Populate(sensor);
      }

      #endregion

      #region Properties

      /// <summary>
      /// The sensor type.
      /// </summary>
      public string SensorType
      {
         get; protected set;
      }

      /// <summary>
      /// The sensor.
      /// </summary>
      public string Sensor
      {
         get; private set;
      }

      /// <summary>
      /// The comment associated with the sensor.
      /// </summary>
      public string Comment
      {
         get; private set;
      }

      /// <summary>
      /// The channel used by the sensor.
      /// </summary>
      public string Input
      {
         get; protected set;
      }


      #endregion

      #region Methods

      private void Populate(Sensor sensor)
      {
         // Do not set name as it confuses the comparison tool
         Identifier = string.Format(CultureInfo.CurrentCulture, ComparisonResources.SensorIdFormat, sensor.Name, sensor.Input.Name);
         Sensor = sensor.Name;
         Comment = sensor.Description;
      }

      #endregion
   }
}
