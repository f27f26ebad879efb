namespace DordaVio.Toolset.Converters
{
    using System.Windows;

    /// <summary>
    /// A converter for turning Visual elements visibility values into boolean values.
    /// </summary>
    public class VisibilityToBooleanConditionalConverter : ConditionalConverter<Visibility, bool>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VisibilityToBooleanConditionalConverter"/> class that can turn visibilities into boolean values,
        /// and vice versa.
        /// </summary>
        public VisibilityToBooleanConditionalConverter()
            : base(Visibility.Visible, true, false, Visibility.Hidden)
        {
        }
    }
}
