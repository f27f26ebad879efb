/*
 * Renders an analog voltage sensor for comparison. Its channel must have exactly one variable
 * input, whose quantity, unit and name feed the input and calibration texts. Termination handling
 * then falls through to the calibration step. That step fills either the Calibration text or the
 * CalibrationTable, depending on the function type, and leaves the other null.
 */
using System;
using System.Globalization;
using System.Linq;

using DordaVio.Calibration;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.IO;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public sealed class AnalogVoltageSensorRenderer : SensorRenderer
   {
      #region Construction

      internal AnalogVoltageSensorRenderer(AnalogVoltageSensor sensor)
         : base(sensor)
      {
         Populate(sensor);
      }

      #endregion

      #region Properties

      /// <summary>
      /// The output of the sensor.
      /// </summary>
      public string Output
      {
         get;
         private set;
      }

      /// <summary>
      /// The channel's Analog Input Termination.
      /// </summary>
      public string Termination
      {
         get;
         private set;
      }

      /// <summary>
      ///  The type of calibration function.
      /// </summary>
      public string CalibrationType
      {
         get;
         private set;
      }

      /// <summary>
      /// The calibration function details for gain offset and coefficient type functions.
      /// </summary>
      public string Calibration
      {
         get;
         private set;
      }

      /// <summary>
      /// The calibration function details for unidimensional lookup tables.
      /// </summary>
      public Table CalibrationTable
      {
         get;
         private set;
      }
      #endregion

      #region Methods

      private void Populate(AnalogVoltageSensor sensor)
      {
         SensorChannel channel = sensor.SensorChannel;
         // Single throws InvalidOperationException when the channel has zero or more than one
         // variable input, so construction fails in those cases.
         VariableMathInputData varch = channel.VariableInputs.Single();

         Name = channel.Name;
         SensorType = SensorResources.AnalogVoltageSensorTypeName;
         Input = ComparisonFormatter.Format(sensor.Input, varch.Quantity, varch.Unit, varch.UserUnit);
         CalibrationType = EnumLabelConverter.Format(channel.FunctionType);
         Output = ComparisonFormatter.Format(channel.Quantity, channel.OutputUnit, channel.UserUnit);

         // The space is added only when Output has text, so "X" becomes "X (<data type label>)"
         // while an empty Output becomes just "(<data type label>)".
         if (!String.IsNullOrEmpty(Output))
            Output += " ";

         Output += "(" + EnumLabelConverter.Format(channel.DataType) + ")";

         // A termination value other than None, PullDown or PullUp throws before any calibration
         // is rendered.
         switch (sensor.InputRequirement.Termination)
         {
            case AnalogIOTermination.PullDown:
            case AnalogIOTermination.PullUp:
               // Resistance value, ohm abbreviation and termination label, in that order; with no
               // termination, Termination stays null.
               Termination = string.Format(CultureInfo.CurrentCulture, "{0}{1} {2}", sensor.InputRequirement.TerminationResistance, UnitsDatabase.Instance.UnitAbbr(Quantity.Resistance), EnumLabelConverter.Format(sensor.InputRequirement.Termination));
               // Jumps into the None case so that terminated inputs still get their calibration
               // rendered.
               goto case AnalogIOTermination.None;

            case AnalogIOTermination.None:

               switch (channel.FunctionType)
               {
                  case FunctionType.GainOffset:
                     // The cast relies on FunctionType matching the real function object; a
                     // mismatch raises InvalidCastException.
                     Calibration = ((GainOffsetFunction)channel.Function).Format(varch.Name);
                     CalibrationTable = null;
                     break;
                  case FunctionType.Coefficients:
                     Calibration = ((CoefficientsFunction)channel.Function).Format(varch.Name);
                     CalibrationTable = null;
                     break;
                  case FunctionType.UnidimensionalLookupTable:
                     UnidimensionalLookupTableFunction func = (UnidimensionalLookupTableFunction)channel.Function;
                     // For lookup tables, the interpolation mode is appended to the type label,
                     // and the table replaces the text form.
                     CalibrationType += " (" + EnumLabelConverter.Format(func.InterpolationMode) + ")";
                     CalibrationTable = func.Format();
                     Calibration = null;
                     break;
                  default:
                     // An unknown function type throws here, so the sensor renderer is never
                     // half-filled with calibration data.
                     throw new UnexpectedEnumValueException("channel.FunctionType", (int)channel.FunctionType, typeof(FunctionType));
               }

               break;
            default:
               throw new UnexpectedEnumValueException("sensor.InputRequirement.Termination", (int)sensor.InputRequirement.Termination, typeof(AnalogIOTermination));
         }
      }

      #endregion
   }
}
