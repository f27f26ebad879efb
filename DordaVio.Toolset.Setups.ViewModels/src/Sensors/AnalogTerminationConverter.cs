/*
 * A binding converter that turns an AnalogInput into localized text describing its input
 * termination. A positive pull-down resistance takes precedence over pull-up, and with neither set
 * the text says there is no termination. Any other value converts to null. ConvertBack produces no
 * value, so the converter only fits one-way bindings.
 */
#region Using Directives

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DordaVio.Toolset.Setups.IO;

#endregion

#region Types

#pragma warning disable 1591

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    /// <summary>
    /// Obsolete - Moved to DordaVio.Toolset.Metadata.Core.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class AnalogTerminationConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Example: PullDownResistance 0 and PullUpResistance 4700 skip the first branch and format
        /// 4700 into the pull-up text. A zero or negative resistance counts as unset.
        /// </summary>
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            string info = null;
            var input = value as AnalogInput;
            if ( input != null )
            {
                if( input.PullDownResistance > 0 )
                    info = string.Format( CultureInfo.CurrentCulture,
                        SensorViewModelResources.InputTerminationInformation_PullDown,
                        input.PullDownResistance );
                else if( input.PullUpResistance > 0 )
                    info = string.Format( CultureInfo.CurrentCulture,
                        SensorViewModelResources.InputTerminationInformation_PullUp,
                        input.PullUpResistance );
                else
                    info = SensorViewModelResources.InputTerminationInformation_None;
            }
            return info;
        }

        /// <summary>
        /// Returning UnsetValue tells the binding that no value was produced, so the source is left
        /// unchanged.
        /// </summary>
        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            return DependencyProperty.UnsetValue;
        }

        #endregion
    }
}

#pragma warning restore 1591

#endregion
