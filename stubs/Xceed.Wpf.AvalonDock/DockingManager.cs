// A stand-in for AvalonDock's docking manager (AvalonDock is not served by any registry): it shows the contents of
// the layout's root panel side by side, each under its title; only the members the project calls.
namespace Xceed.Wpf.AvalonDock
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media;
    using Xceed.Wpf.AvalonDock.Layout;

    /// <summary>
    /// Hosts a docking layout.
    /// </summary>
    [ContentProperty("Layout")]
    public class DockingManager : Control
    {
        public static readonly DependencyProperty LayoutProperty =
            DependencyProperty.Register("Layout", typeof(LayoutRoot), typeof(DockingManager),
                new FrameworkPropertyMetadata(null, OnLayoutChanged));

        private readonly Grid m_host = new Grid();

        public DockingManager()
        {
            AddVisualChild(m_host);
            Layout = new LayoutRoot();
        }

        /// <summary>
        /// Raised after <see cref="Layout"/> was replaced.
        /// </summary>
        public event EventHandler LayoutChanged;

        /// <summary>
        /// Gets or sets the layout shown.
        /// </summary>
        public LayoutRoot Layout
        {
            get { return (LayoutRoot)GetValue(LayoutProperty); }
            set { SetValue(LayoutProperty, value); }
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return m_host;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            m_host.Measure(constraint);
            return m_host.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            m_host.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var manager = (DockingManager)d;
            if (e.OldValue is LayoutRoot oldLayout)
            {
                oldLayout.Updated -= manager.Layout_Updated;
            }

            if (e.NewValue is LayoutRoot newLayout)
            {
                newLayout.Updated += manager.Layout_Updated;
            }

            manager.Rebuild();
            manager.LayoutChanged?.Invoke(manager, EventArgs.Empty);
        }

        private void Layout_Updated(object sender, EventArgs e)
        {
            Rebuild();
        }

        /// <summary>
        /// Lays the root panel's anchorables out in columns, each with its title above its content.
        /// </summary>
        private void Rebuild()
        {
            foreach (UIElement child in m_host.Children)
            {
                if (child is DockPanel column && column.Children.Count > 1 && column.Children[1] is ContentPresenter presenter)
                {
                    presenter.Content = null;
                }
            }

            m_host.Children.Clear();
            m_host.ColumnDefinitions.Clear();

            LayoutRoot layout = Layout;
            if (layout == null)
            {
                return;
            }

            int index = 0;
            foreach (LayoutAnchorable anchorable in layout.RootPanel.Children)
            {
                m_host.ColumnDefinitions.Add(new ColumnDefinition());
                var column = new DockPanel();
                var title = new TextBlock { Text = anchorable.Title, Margin = new Thickness(2) };
                DockPanel.SetDock(title, Dock.Top);
                column.Children.Add(title);
                column.Children.Add(new ContentPresenter { Content = anchorable.Content });
                Grid.SetColumn(column, index++);
                m_host.Children.Add(column);
            }
        }
    }
}
