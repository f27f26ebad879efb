/*
 * A WPF button that labels itself from its string CommandParameter once its template is applied.
 * It looks the name up in the equation definition tables. On a match it shows the name as content,
 * and the syntax and description, on two lines, as tooltip.
 */
using System;
using System.Windows.Controls;
using DordaVio.Toolset.Setups.ViewModels.IntelliSense.Definitions;


#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class FunctionButton : Button
    {
        public FunctionButton()
        {
        }


        /// <summary>
        /// Called after the template is applied. Updates the tooltip.
        /// </summary>
        public override void OnApplyTemplate()
        {
                base.OnApplyTemplate();
            
            var functionName = this.CommandParameter as String;
            // A null, non-string or empty parameter leaves both tooltip and content untouched.
            if (!String.IsNullOrEmpty(functionName))
            {
                EquationFunction equationFunction;
                // Lookup order is register operators, then operators, then functions. The first
                // table holding the name wins, so a name present in two tables takes the earlier
                // table's entry.
                if (EquationDefinitions.RegisterOperators.TryGetValue(functionName, out equationFunction) ||
                    EquationDefinitions.Operators.TryGetValue(functionName, out equationFunction) ||
                    EquationDefinitions.Functions.TryGetValue(functionName, out equationFunction))
                {
                    ToolTip = equationFunction.Syntax + Environment.NewLine + equationFunction.Description;
                    Content = functionName;
                }
            }

        }


    }
}
