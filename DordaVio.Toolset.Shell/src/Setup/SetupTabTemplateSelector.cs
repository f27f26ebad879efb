using System;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.Shell.Setup.Comparison.ViewModels;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Picks the tab template from the view model's interface. The first matching test wins when an
    /// item implements more than one interface.
    /// </summary>
    public class SetupTabTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets or sets the setup tab template.
        /// </summary>
        /// <value>The setup tab template.</value>
        public DataTemplate SetupTabTemplate { get; set; }
        /// <summary>
        /// Gets or sets the open tab template.
        /// </summary>
        /// <value>The open tab template.</value>
        public DataTemplate OpenTabTemplate { get; set; }
        /// <summary>
        /// Gets or sets the comparison template.
        /// </summary>
        public DataTemplate SetupComparisonTemplate { get; set; }

        /// <summary>
        /// When overridden in a derived class, returns a <see cref="T:System.Windows.DataTemplate" /> based on custom logic.
        /// </summary>
        /// <param name="item">The data object for which to select the template.</param>
        /// <param name="container">The data-bound object.</param>
        /// <returns>
        /// Returns a <see cref="T:System.Windows.DataTemplate" /> or <see langword="null" />. The default value is <see langword="null" />.
        /// </returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            DataTemplate template;

            // A null item gets no template. An item of an unknown type throws instead of falling
            // back to a default.
            if (item == null)
                template = null;
            else if (item is IOuterSetupViewModel)
                template = SetupTabTemplate;
            else if (item is ISetupRepositoryViewModel)
                template = OpenTabTemplate;
            else if (item is ISetupComparisonViewModel)
                template = SetupComparisonTemplate;
            else
                throw new NotSupportedException();

            return template;
        }
    }
}
