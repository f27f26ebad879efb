namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;

    /// <summary>
    /// Determines whether an object reference is null or is an empty IEnumerable and returns a boolean.
    /// </summary>
    public class IsNullOrEmptyConverter : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IsNullOrEmptyConverter"/> class.
        /// Defaults are NullOrEmpty -> false, else true.
        /// </summary>
        public IsNullOrEmptyConverter()
        {
            this.IsNullOrEmptyValue = false;
            this.IsNotNullOrEmptyValue = !this.IsNullOrEmptyValue;
        }

        /// <summary>
        /// Gets or sets the value to return if the null or empty test is succeeds.
        /// </summary>
        public bool IsNullOrEmptyValue { get; set; }

        /// <summary>
        /// Gets or sets the value to return if the null or empty test fails.
        /// </summary>
        public bool IsNotNullOrEmptyValue { get; set; }

        /// <summary>
        /// Test whether the value is null or empty and returns IsNullOrEmpty if it succeeds, IsNotNullOrEmpty if it fails.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">The target type.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns><see cref="IsNullOrEmptyValue"/> or <see cref="IsNotNullOrEmptyValue"/>.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Starts true only for null, so any other value that is neither a string nor an
            // IEnumerable counts as not null or empty.
            bool nullOrEmpty = value == null;

            // Strings are tested first because a string is also IEnumerable; both paths agree, but
            // this one avoids enumerating characters.
            string stringValue = value as string;
            if (stringValue != null)
            {
                nullOrEmpty = string.IsNullOrEmpty(stringValue);
            }
            else
            {
                IEnumerable enumerableValue = value as IEnumerable;
                if (enumerableValue != null)
                {
                    // Any() stops after the first element, so a long or lazy sequence is only
                    // enumerated as far as one item.
                    nullOrEmpty = !enumerableValue.Cast<object>().Any();
                }
            }

            return nullOrEmpty ? this.IsNullOrEmptyValue : this.IsNotNullOrEmptyValue;
        }

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException("IsNullOrEmptyConverter can only be used OneWay.");
        }
    }
}
