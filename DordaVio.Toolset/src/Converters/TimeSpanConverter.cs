namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// The same as the time span converter except that it outputs durations
    /// in the old dual track analyser (which dates back to the event tech
    /// days) format which is seconds and millisecond only.
    /// </summary>
    [Obsolete("Use TimeSpanToSecondsConverter with the DoubleUpDown control in the WPF extended toolkit.", true)]
    public sealed class TimeSpanConverter : IValueConverter
    {
        /// <summary>
        /// Convert method to convert from a TimeSpan object to a string of a specified format. Uses either a default
        /// format of (xx.xxx) when a parameter is not passed, or, format passed in as a parameter.
        /// Example: {"3.678"}
        /// </summary>
        /// <param name="value">The value of the bound component, must be a TimeSpan object.</param>
        /// <param name="targetType">The target type for the two way binding, cannot be specified for XAML binding.</param>
        /// <param name="parameter">The output format for conversion, defaults to seconds and milliseconds.</param>
        /// <param name="culture">The culture for conversion, defaults to current culture.</param>
        /// <returns>A string of the specified format.</returns>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value also fails this test and throws.
            if (!(value is TimeSpan))
            {
                throw new ArgumentException("Value must be of type 'TimeSpan'");
            }

            TimeSpan timeSpan = (TimeSpan)value;

            string output;

            if (parameter == null)
            {
                // If no specific format defined then use the default format
                output = timeSpan.TotalSeconds.ToString("N3", CultureInfo.CurrentCulture);
            }
            else
            {
                // Set the string to the format so that it is not lost
                string format = (string)parameter;

                // Format placeholders map {0} days, {1} total hours, {2} minutes, {3} total
                // minutes, {4} seconds, {5} total seconds, {6} milliseconds, {7} total
                // milliseconds; the totals are truncated, not rounded.
                output = string.Format(
                    CultureInfo.CurrentCulture,
                    format,
                    timeSpan.Days,
                    (int)timeSpan.TotalHours,
                    timeSpan.Minutes,
                    (int)timeSpan.TotalMinutes,
                    timeSpan.Seconds,
                    (int)timeSpan.TotalSeconds,
                    timeSpan.Milliseconds,
                    (int)timeSpan.TotalMilliseconds);
            }

            return output;
        }

        /// <summary>
        /// Convert back method to convert from string to TimeSpan object. Defaults math is (xx.xxx),
        /// Example: ({"3.678"}, TimeSpan)
        /// This method does not work for conversions that do pass in a parameter to the Convert Method.
        /// </summary>
        /// <param name="value">The display string, must be a string object.</param>
        /// <param name="targetType">The target type for the two way binding, must be a TimeSpan object for this converter.</param>
        /// <param name="parameter">The output format for conversion, this converter only supports the default mode of input.</param>
        /// <param name="culture">The culture for conversion, defaults to current culture.</param>
        /// <returns>A string of the default format.</returns>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(TimeSpan))
            {
                throw new ArgumentException("Target type must be of type 'TimeSpan'");
            }

            if (!(value is string))
            {
                throw new ArgumentException("Value must be of type 'String'");
            }

            object result;

            if (parameter == null)
            {
                double seconds;

                // The value is already known to be a non-null string here, so the null branch
                // never runs.
                if (double.TryParse(value == null ? null : value.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out seconds))
                {
                    result = TimeSpan.FromSeconds(seconds);
                }
                else
                {
                    result = Binding.DoNothing;
                }
            }
            else
            {
                // Custom formats cannot be parsed back, so any parameter makes the binding fail
                // here.
                throw new NotSupportedException("ConvertBack is only supported for the default format.");
            }

            return result;
        }
    }
}
