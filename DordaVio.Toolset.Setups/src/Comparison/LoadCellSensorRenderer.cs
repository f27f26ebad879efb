/*
 * Builds the comparison view of a load-cell sensor from its sensor channel. It fills the name, a
 * fixed type label, the formatted input, an output description ending in the data type, and the
 * calibration. The calibration is either expression text (gain/offset or coefficients) or a lookup
 * table. Exactly one of Calibration and CalibrationTable is therefore set, and the other is null.
 * Populate runs once from the constructor, and every property has a private setter.
 */
using System;
using System.Linq;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.Sensors;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Provides an implementation of <see cref="ISensorRenderer"/> 
    /// for the <see cref="LoadCellSensor"/> class.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LoadCellSensorRenderer : SensorRenderer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoadCellSensorRenderer"/> class.
        /// </summary>
        /// <param name="sensor">The <see cref="LoadCellSensor"/> to render.</param>
        internal LoadCellSensorRenderer(LoadCellSensor sensor)
            : base(sensor)
        {
            Populate(sensor);
        }

        /// <summary>
        /// Gets the sensor output.
        /// </summary>
        public string Output
        {
            get;
            private set;
        }

        
        /// <summary>
        /// Gets the sensor calibration type.
        /// </summary>
        public string CalibrationType
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Gets the sensor calibration.
        /// </summary>
        public string Calibration
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Gets the sensor calibration table.
        /// </summary>
        public Table CalibrationTable
        {
            get;
            private set;
        }

        private void Populate(LoadCellSensor sensor)
        {
            var channel = sensor.SensorChannel;
            // Single() requires the channel to have exactly one variable input; zero or several
            // inputs throw InvalidOperationException.
            var input = channel.VariableInputs.Single();
            
            Name = channel.Name;
            SensorType = SensorResources.LoadCellSensorTypeName;
            // The input text combines the sensor input with the quantity, unit and user unit of
            // that channel input.
            Input = ComparisonFormatter.Format(sensor.Input, input.Quantity, input.Unit, input.UserUnit);

            CalibrationType = EnumLabelConverter.Format(channel.FunctionType);
            Output = ComparisonFormatter.Format(channel.Quantity, channel.OutputUnit, channel.UserUnit);
            // The separating space is added only when the formatter returned text, so an empty
            // quantity/unit yields just "(type)".
            if (!String.IsNullOrEmpty(Output))
            {
                Output += " ";
            }
            Output = Output + "(" + EnumLabelConverter.Format(channel.DataType) + ")";

            switch (channel.FunctionType)
            {
                case FunctionType.GainOffset:
                    // The expression is written in terms of the channel input's name, e.g. gain 2
                    // with input "raw" gives "2[raw]". A null output name omits the "name = "
                    // prefix.
                    Calibration = ((GainOffsetFunction) channel.Function).Format(input.Name, null);
                    CalibrationTable = null;
                    break;
                case FunctionType.Coefficients:
                    Calibration = ((CoefficientsFunction) channel.Function).Format(input.Name, null);
                    CalibrationTable = null;
                    break;
                case FunctionType.UnidimensionalLookupTable:
                    var unidimensionalTable = (UnidimensionalLookupTableFunction) channel.Function;
                    // The interpolation mode is appended in parentheses to the calibration type
                    // label, because a table has no expression to show it in.
                    CalibrationType += " (" + EnumLabelConverter.Format(unidimensionalTable.InterpolationMode) + ")";
                    CalibrationTable = unidimensionalTable.Format();
                    Calibration = null;
                    break;
                default:
                    // Any other function type throws, so each new calibration kind needs its own
                    // case here.
                    throw new UnexpectedEnumValueException("channel.FunctionType", (int)channel.FunctionType, typeof(FunctionType));
            }
        }
    }
}
