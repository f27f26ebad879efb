namespace DordaVio.Toolset.Shell.Setup
{
    using System.Windows;

    /// <summary>
    /// A class that supports <see cref="DependencyProperty"/> -based properties that
    /// must be 'tagged' with a <see cref="SetupsDataGridColumn"/> enumeration value in
    /// XAML.
    /// </summary>
    internal static class SetupsDataGridColumnTag
    {
        /// <summary>
        /// Identifies the <see cref="Tag"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TagProperty
            = DependencyProperty.RegisterAttached(
                "Tag",
                typeof(SetupsDataGridColumn),
                typeof(SetupsDataGridColumnTag),
                new FrameworkPropertyMetadata(default(SetupsDataGridColumn)));

        /// <summary>
        /// Gets the <see cref="SetupsDataGridColumn"/> for a given <see cref="DependencyObject"/>.
        /// </summary>
        /// <param name="dependencyObject">The instance of a depentency object to get the column for.</param>
        /// <returns>The <see cref="SetupsDataGridColumn"/> value for the <paramref name="dependencyObject"/>.</returns>
        internal static SetupsDataGridColumn GetTag(DependencyObject dependencyObject)
        {
            return (SetupsDataGridColumn)dependencyObject.GetValue(TagProperty);
        }

        /// <summary>
        /// Set the <see cref="SetupsDataGridColumn"/> for a given <see cref="DependencyObject"/> where the column type cannot
        /// be derived from the dependency object.
        /// </summary>
        /// <param name="dependencyObject">The instance to set the column for.</param>
        /// <param name="value">The column value.</param>
        internal static void SetTag(DependencyObject dependencyObject, SetupsDataGridColumn value)
        {
            dependencyObject.SetValue(TagProperty, value);
        }
    }
}
