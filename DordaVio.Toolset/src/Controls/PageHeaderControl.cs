/*
 * Content control that holds a header template, a description string and a nullable settings-panel
 * flag as dependency properties, with no logic of its own.
 */
namespace DordaVio.Toolset.Controls
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    /// <summary>
    /// Child elements written inside the tag in XAML become the Content.
    /// </summary>
    [ContentProperty(nameof(PageHeaderControl.Content))]
    public class PageHeaderControl : ContentControl
    {
        // Dependency Properties

        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(
                nameof(Header),
                typeof(ControlTemplate),
                typeof(PageHeaderControl));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(
                nameof(Description),
                typeof(string),
                typeof(PageHeaderControl));

        /// <summary>
        /// Null default with two-way binding by default, so changes to this flag flow back to the
        /// bound source without setting Mode explicitly.
        /// </summary>
        public static readonly DependencyProperty SettingsPanelIsVisibleProperty =
            DependencyProperty.Register(
                nameof(SettingsPanelIsVisible),
                typeof(bool?),
                typeof(PageHeaderControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        #region Constructors

        public PageHeaderControl() : base() { }

        #endregion

        #region Properties

        /// <summary>
        /// Header is a ControlTemplate, not content, so it takes a template rather than a plain
        /// element or string.
        /// </summary>
        public ControlTemplate Header
        {
            get => (ControlTemplate)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public bool? SettingsPanelIsVisible
        {
            get => (bool?)GetValue(SettingsPanelIsVisibleProperty);
            set => SetValue(SettingsPanelIsVisibleProperty, value);
        }

        #endregion
    }
}
