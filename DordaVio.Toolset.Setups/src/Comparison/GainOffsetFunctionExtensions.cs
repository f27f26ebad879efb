/*
 * Renders a gain/offset calibration as a readable expression such as "[in] + 2" or "out = 3([in] -
 * 1)". Format builds the text in stages. It starts with the bracketed input name and adds any
 * offset applied before the gain. It then applies the gain as a multiplier, a negation or a
 * divisor, and finally adds any offset applied after the gain. AddParenthesesIfRequired wraps the
 * partial text whenever an operator or space would otherwise make the grouping unclear. All
 * numbers use the current culture.
 */
using System;
using System.Globalization;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Provides extension methods for <see cref="GainOffsetFunction"/> objects.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class GainOffsetFunctionExtensions
    {
        /// <summary>
        /// Formats the resource using Pontos conventions.
        /// </summary>
        public static string Format(this GainOffsetFunction function, string inputName, string outputName = null)
        {
            if (function == null) throw new ArgumentNullException("function");

            String expression = String.Empty;
            // When the gain is zero and not inverted, the input term is dropped. Only a post-gain
            // offset or "0" remains. For example, Gain 0 with a pre-gain Offset 5 still yields
            // "0".
            if (function.Gain != 0 || function.InvertGain)
            {
                // The sign is removed here because the branches below write the minus sign
                // themselves.
                string gainText = Math.Abs(function.Gain).ToString(CultureInfo.CurrentCulture);

                expression = "[" + inputName + "]";
                if (function.ApplyOffsetBeforeGain && function.Offset != 0)
                {
                    expression += (function.Offset > 0 ? " + " : " - ");
                    expression += Math.Abs(function.Offset).ToString(CultureInfo.CurrentCulture);
                }

                // A gain of exactly 1 leaves the term unchanged, e.g. "[x] + 2".
                if (function.Gain != 1)
                {
                    // A gain of -1 becomes a plain negation, turning "[x] + 2" into "-([x] + 2)".
                    // This includes an inverted gain of -1.
                    if (function.Gain == -1)
                    {
                        expression = "-" + AddParenthesesIfRequired(expression);
                    }
                    else if (function.InvertGain)
                    {
                        if (function.Gain < 0)
                        {
                            // Inverted negative gain: Gain -4 with input x gives "-[x]/4". Adding
                            // a pre-gain offset of 2 gives "-([x] + 2)/4".
                            expression = "-" + AddParenthesesIfRequired(expression) + "/" + gainText;
                        }
                        else
                        {
                            expression = AddParenthesesIfRequired(expression) + "/" + gainText;
                        }
                    }
                    else
                    {
                        // The multiplier is written with its own sign directly before the term,
                        // e.g. gain 3 and pre-gain offset 1 give "3([x] + 1)".
                        expression = function.Gain.ToString(CultureInfo.CurrentCulture) + AddParenthesesIfRequired(expression);
                    }
                }
            }

            if (!function.ApplyOffsetBeforeGain && function.Offset != 0)
            {
                if (!String.IsNullOrEmpty(expression))
                {
                    // The post-gain offset sign goes into the operator, so "3[x]" with offset -2
                    // becomes "3[x] - 2".
                    expression += (function.Offset > 0 ? " + " : " - ");
                }
                else if (function.Offset < 0)
                {
                    // With no input term, a negative offset needs a leading minus because only its
                    // absolute value is appended, e.g. Offset -2 gives "-2".
                    expression = "-";
                }

                expression += Math.Abs(function.Offset).ToString(CultureInfo.CurrentCulture);
            }
            else if (String.IsNullOrEmpty(expression))
            {
                expression = "0";
            }

            // An empty or null output name returns the bare expression; otherwise the result is
            // prefixed with "name = ".
            return String.IsNullOrEmpty(outputName) ? expression : outputName + " = " + expression;
        }

        private static string AddParenthesesIfRequired(string expression)
        {
            // A space or any of + - / * triggers wrapping. This includes a leading minus or such
            // characters inside the input name, so "-[x]" or "[a b]" is parenthesized.
            if (expression.Contains("+") || expression.Contains("-") || expression.Contains("/") || expression.Contains("*") || expression.Contains(" "))
            {
                return "(" + expression + ")";
            }

            return expression;
        }
    }
}
