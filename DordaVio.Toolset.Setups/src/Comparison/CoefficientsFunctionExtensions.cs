/*
 * Turns the coefficients of a CoefficientsFunction into a readable polynomial string, such as
 * "2[x] - 3". An output name can be put in front, as in "y = 2[x] - 3".
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset.Setups.Functions;
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Extensions for <see cref="CoefficientsFunction"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class CoefficientsFunctionExtensions
    {

        /// <summary>
        /// Formats the coefficients.
        /// </summary>
        /// <param name="function">The function to be formatted.</param>
        /// <param name="inputName">Name of the input value.</param>
        /// <param name="outputName">Name of the output value.</param>
        /// <returns>
        /// The formatted function.
        /// </returns>
        public static string Format(this CoefficientsFunction function, string inputName, string outputName = null)
        {
            if (function == null)
            {
                throw new ArgumentNullException("function");
            }

            StringBuilder expressionBuilder = new StringBuilder();
            // Zero coefficients are skipped, so terms follow the order of Coefficients. If every
            // coefficient is zero, the builder stays empty and "0" is returned.
            foreach (var coefficient in  from item in function.Coefficients
                                        where item.Value != 0
                                        select item)
            {
                if (expressionBuilder.Length > 0)
                {
                    // After the first term, the sign becomes the operator and only the magnitude
                    // is appended. For example, coefficients 2 (order 1) and -3 (order 0) with
                    // input "x" give "2[x] - 3".
                    expressionBuilder.Append(coefficient.Value > 0 ? " + " : " - ");
                }
                else
                {
                    // First expression.
                    if (coefficient.Value < 0)
                    {
                        // A negative leading term gets its minus with no spaces, so -2 (order 1)
                        // alone gives "-2[x]".
                        expressionBuilder.Append("-");
                    }
                }

                expressionBuilder.Append(Math.Abs(coefficient.Value).ToString(CultureInfo.CurrentCulture));

                // Order 0 is a constant with no input. Order 1 leaves out the exponent. Any other
                // order is printed as [input]^order, so order 2 gives "[x]^2".
                if (coefficient.Order == 1)
                {
                    expressionBuilder.AppendFormat(CultureInfo.CurrentCulture, "[{0}]", inputName);
                }
                else if (coefficient.Order != 0)
                {
                    expressionBuilder.AppendFormat(CultureInfo.CurrentCulture, "[{0}]^{1}", inputName, coefficient.Order);
                }
            }

            // Determine if the default value should be used.
            string value = expressionBuilder.Length == 0 ? "0" : expressionBuilder.ToString();
            // A null or empty output name returns the bare expression. Otherwise the name is
            // joined with " = ".
            return string.IsNullOrEmpty(outputName) ? value : outputName + " = " + value;
        }
    }
}
