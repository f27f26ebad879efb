using System;
using System.Windows;

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Registers a default <see cref="IView"/> implementation as the
    /// default view for a particular SetupElement. The default
    /// model cannot apply to the root element.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class DefaultViewAttribute : Attribute
    {
        private readonly Type m_viewType;

        /// <summary>
        /// Instantiates a new instance of the <see cref="DefaultViewAttribute"/> type.
        /// </summary>
        /// <param name="viewType">
        /// A <see cref="Type"/> to apply to the current type.
        /// </param>
        public DefaultViewAttribute(Type viewType)
        {
            // Null is rejected so CreateView can always pass ViewType to Activator.
            if (viewType == null)
                throw new System.ArgumentNullException("viewType");
            m_viewType = viewType;
        }

        /// <summary>
        /// Gets a <see cref="Type"/> representing the <see cref="IView"/> that is
        /// the default <see cref="IView"/> for the setup element the attribute
        /// is registered on.
        /// </summary>
        /// <returns>
        /// A <see cref="Type"/> representing an <see cref="IView"/> implementation.
        /// </returns>
        public Type ViewType
        {
            get
            {
                return m_viewType;
            }
        }

        /// <summary>
        /// Creates an instance of the <see cref="IView"/> based
        /// on the current attribute.
        /// </summary>
        /// <returns>
        /// The <see cref="IView"/> represented by the attribute.
        /// </returns>
        public FrameworkElement CreateView()
        {
            // A type that is not a FrameworkElement yields null rather than an exception, while a
            // missing parameterless constructor still throws.
            var view = Activator.CreateInstance(ViewType) as FrameworkElement;
            if (view == null)
                return null;
            // NaN clears any fixed size from the view's own XAML so it stretches to fill its host.
            view.Width = double.NaN;
            view.Height = double.NaN;
            return view;
        }
    }
}
