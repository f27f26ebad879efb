/*
 * Binds a group of radio buttons to one enum property, where each button passes its own enum value
 * as the converter parameter.
 */
using System;

namespace DordaVio.Toolset.Setups.ViewModels {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class RadioButtonEnumConverter : System.Windows.Data.IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            object convertedValue;
            Enum enumValue = value as Enum;
            Enum enumParameter = parameter as Enum;
            if(enumValue != null && enumParameter != null) {
                // A button is checked when the bound value equals its parameter; a non-enum value
                // or parameter returns DoNothing and leaves the target unchanged.
                convertedValue = enumValue.Equals(enumParameter);
            }
            else { convertedValue = System.Windows.Data.Binding.DoNothing; }
            return convertedValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            object convertedBackValue;
            Enum enumParameter = parameter as Enum;
            if(value is bool && enumParameter != null) {
                // Only the checked button writes its parameter back; the button being cleared
                // returns DoNothing, so it does not overwrite the value set by the newly checked
                // one.
                if((bool)value) {
                    convertedBackValue = enumParameter;
                }
                else { convertedBackValue = System.Windows.Data.Binding.DoNothing; }
            }
            else {
                convertedBackValue = System.Windows.Data.Binding.DoNothing;
            }
            return convertedBackValue;
        }
    }
}
