/*
 * Keeps the display strings of a GainOffsetFunction in step with it: the formatted Equation and
 * unit expressions for the gain and the offset. The constructor hooks all four function change
 * events to OnRefresh, which rebuilds Equation and then both unit expressions. GainUnitExpression
 * is output unit over input unit, or the reverse when InvertGain is set. OffsetUnitExpression
 * takes the input unit when the offset is applied before the gain, and the output unit otherwise.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using DordaVio.Toolset.Setups.Comparison;
using DordaVio.Toolset.Setups.Functions;

namespace DordaVio.Toolset.Setups.ViewModels.Functions
{
    /// <summary>
    /// Deprecated; moved to DordaVio.Toolset.Metadata.Core.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class GainOffsetFunctionViewModel : MathFunctionViewModelBase
    {
        /// <summary>
        /// Cached event args, reused for every notification of these two properties.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_offsetUnitExpressionPropertyChangedEventArgs = new PropertyChangedEventArgs("OffsetUnitExpression");
        private static readonly PropertyChangedEventArgs s_gainUnitExpressionPropertyChangedEventArgs = new PropertyChangedEventArgs("GainUnitExpression");

        private string m_offsetUnitExpression;
        private string m_gainUnitExpression;

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        internal GainOffsetFunctionViewModel(GainOffsetFunction function)
            : base(function)
        {
            if (function == null) throw new ArgumentNullException("function");
            Function = function;

            // Any of the four changes rebuilds every derived string, not only the one it affects.
            function.ApplyOffsetBeforeGainChanged += (sender, args) => OnRefresh();
            function.GainChanged += (sender, args) => OnRefresh();
            function.InvertGainChanged += (sender, args) => OnRefresh();
            function.OffsetChanged += (sender, args) => OnRefresh();

            OnRefresh();
        }

        public GainOffsetFunction Function
        {
            get; 
            private set; 
        }

        public string GainUnitExpression
        {
            get { return m_gainUnitExpression; }
            private set
            {
                // PropertyChanged is raised only on an actual change, so a refresh that yields the
                // same text notifies nothing.
                if (m_gainUnitExpression != value)
                {
                    m_gainUnitExpression = value;
                    OnPropertyChanged(s_gainUnitExpressionPropertyChangedEventArgs);
                }
            }
        }

        public string OffsetUnitExpression
        {
            get { return m_offsetUnitExpression; }
            private set
            {
                if (m_offsetUnitExpression != value)
                {
                    m_offsetUnitExpression = value;
                    OnPropertyChanged(s_offsetUnitExpressionPropertyChangedEventArgs);
                }
            }
        }

        protected override void OnRefresh()
        {
            Equation = Function.Format(InputName, Output.Name);
            RefreshGainAndOffsetUnitExpressions();
        }

        private void RefreshGainAndOffsetUnitExpressions()
        {
            // Unit texts are bracketed before they are combined so that a compound unit stays
            // grouped. Example: input "m/s" and output "V" give the gain unit "V/(m/s)".
            string inputUnitText = GetUnitText(InputQuantity, InputUnit);
            string outputUnitText = GetUnitText(Output.Quantity, OutputUnit);
            inputUnitText = AddBrackets(inputUnitText);
            outputUnitText = AddBrackets(outputUnitText);

            // With InvertGain set, the same units give "(m/s)/V".
            GainUnitExpression = string.Format(
                CultureInfo.InvariantCulture,
                Function.InvertGain ? "{0}/{1}" : "{1}/{0}",
                inputUnitText,
                outputUnitText);

            OffsetUnitExpression = Function.ApplyOffsetBeforeGain ? inputUnitText : outputUnitText;
        }

        private static string AddBrackets(string channelUnit)
        {
            // Null or empty text is returned unchanged, and only text containing '/' is wrapped,
            // so "V" stays "V".
            if (!string.IsNullOrEmpty(channelUnit) && channelUnit.IndexOf('/') > -1)
            {
                channelUnit = '(' + channelUnit + ')';
            }
            return channelUnit;
        }
    }
}
