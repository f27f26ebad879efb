namespace DordaVio.Toolset.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    using DordaVio.Toolset.Metadata;

    /// <summary>
    /// Converts Metadata strings to localised and user friendly strings.
    /// </summary>
    public class AutoCodingKeyConverter : IValueConverter
    {
        /// <inheritdoc/>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object result = DependencyProperty.UnsetValue;

            AutoCodingKey autoCodingKey = value as AutoCodingKey;

            if (autoCodingKey != null)
            {
                // Null key should be signalled specially in the user interface
                if (autoCodingKey.ProjectName == MetadataResources.CreateSetup_NullAutoCodingKeyProjectName)
                {
                    result = autoCodingKey.ProjectName;
                }
                else
                {
                    // Just show the project name and the major version number of the model
                    result = string.Format(
                        CultureInfo.CurrentCulture,
                        MetadataResources.CreateSetup_ModelProjectAndVersionFormat,
                        autoCodingKey.ProjectName,
                        autoCodingKey.ModelVersion.Major);
                }
            }

            return result;
        }

        /// <inheritdoc/>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
