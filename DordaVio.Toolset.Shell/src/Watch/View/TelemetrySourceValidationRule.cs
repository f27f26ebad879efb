using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using DordaVio.Toolset.Shell.Watch.Interfaces;

namespace DordaVio.Toolset.Shell.Watch.View
{
    /// <summary>
    /// Validation Rule class to ensure that there is at least one valid source of telemetry entered
    /// </summary>
    public class TelemetrySourceValidationRule : ValidationRule
    {
        /// <summary>
        /// See <see cref="ValidationRule.Validate(object, CultureInfo)"/>.
        /// </summary>
        /// <remarks>
        /// This method validates values entered for fields that describe a telemetry source.
        /// </remarks>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null) throw new System.ArgumentNullException(nameof(value));

            // The cast throws if the rule is attached anywhere other than a binding group, so it
            // must run at binding-group level.
            var bindingGroup = (BindingGroup)value;
            string errorString = null;
            
            // The loop does not stop at the first error, so when several rows have errors, the
            // last one's ConnectionInformation is reported.
            foreach (var item in bindingGroup.Items)
            {
                var viewModel = item as ITelemetrySourceViewModel;
                // Items that are not telemetry source view models are skipped, as are rows without
                // errors.
                if (viewModel == null || !viewModel.HasErrors) continue;

                //this row has an error, flag it with it's ConnectionInformation string
                errorString = viewModel.ConnectionInformation;
            }
            // An empty group, or one with no row in error, is valid.
            if (errorString == null) return ValidationResult.ValidResult;
            return new ValidationResult(false, errorString);
        }
    }

}
