using System.Windows.Data;
using DordaVio.Toolset.Converters;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// Describes a dynamic application token and how it will be replaced with the correct value.
    /// </summary>
    public class OutingProperty
    {
        public OutingProperty()
        {
            // Defaults to a converter, so TokenReplace's plain ToString branch is used only when a
            // converter is set to null explicitly.
            Converter = new ToStringConverter();
        }

        /// <summary>
        /// The property path to retrieve the value from <see cref="OutingInformation"/>
        /// </summary>
        /// <value>The property path.</value>
        public string Property { get; set; }

        /// <summary>
        /// The name of this token which will be displayed to the user.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// The device that provides the token value. Empty for unspecified device or the value the user should assign it when
        /// using Custom Formatting Rules
        /// </summary>
        /// <value>The device category.</value>
        public string DeviceCategory { get; set; }

        /// <summary>
        /// The token to use in the file path.
        /// </summary>
        /// <value>The token.</value>
        public string Token { get; set; }

        /// <summary>
        /// A description of the token given to the user.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the converter.
        /// </summary>
        public IValueConverter Converter { get; set; }

        /// <summary>
        /// Gets or sets the converter parameter.
        /// </summary>
        public object ConverterParameter { get; set; }

        /// <summary>
        /// Gets or sets an example value to provide with the converter.
        /// </summary>
        public object ExampleValue { get; set; }
    }
}
