namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// A converter that compares the current value to a fixed Comparator and if the value is greater than returns
    /// the <see cref="PositiveResult"/>. Is used to turn a number into a visibility dependent on comparing the number to a fixed value.
    /// </summary>
    public class NumberGreaterThanVisibilityConverter : IValueConverter
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberGreaterThanVisibilityConverter"/> class.
        /// </summary>
        public NumberGreaterThanVisibilityConverter()
        {
            this.Comparator = 1;
            this.PositiveResult = Visibility.Visible;
            this.NegativeResult = Visibility.Collapsed;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the Comparator against which the IsGreaterThanResult converter will compare the value.
        /// </summary>
        public double Comparator { get; set; }

        /// <summary>
        /// Gets or sets the value to which the converter will be set in the case of a successful comparison.
        /// </summary>
        public Visibility PositiveResult { get; set; }

        /// <summary>
        /// Gets or sets the value to which the converter will set it's result in the case of a negative comparison.
        /// </summary>
        public Visibility NegativeResult { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// <see cref="PositiveResult"/> if the value is greater than the <see cref="Comparator"/>, otherwise <see cref="NegativeResult"/>.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only boxed int and double are accepted; a boxed long, float or decimal falls through
            // to the exception, so widen the checks before binding other numeric types.
            double comparedValue;
            if (value is int)
            {
                comparedValue = (int)value;
            }
            else if (value is double)
            {
                comparedValue = (double)value;
            }
            else
            {
                throw new NotSupportedException();
            }

            // Strictly greater, so with the default Comparator of 1 a value of exactly 1 gives
            // NegativeResult and 2 gives PositiveResult.
            return comparedValue > this.Comparator ? this.PositiveResult : this.NegativeResult;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>The value to be passed to the source object.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue tells the binding no value was produced, so a two-way binding leaves the
            // source unchanged.
            return DependencyProperty.UnsetValue;
        }

        #endregion Methods
    }
}
