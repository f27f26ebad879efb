namespace DordaVio.Toolset.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    using Qualefen.UI.Controls;

    /// <summary>
    /// A WrapPanel with options to create a specific number of rows and columns, not just dependent on content.
    /// </summary>
    public class AutoFillingWrapPanel : VirtualizingWrapPanel
    {
        /// <summary>
        /// The MaxColumns dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxColumnsProperty =
            DependencyProperty.Register(
                "MaxColumns",
                typeof(int),
                typeof(AutoFillingWrapPanel),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// The MaxRows dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxRowsProperty =
            DependencyProperty.Register(
                "MaxRows",
                typeof(int),
                typeof(AutoFillingWrapPanel),
                new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Gets or sets the maximum number of columns to produce.
        /// </summary>
        /// <value>The maximum number of columns to produce.</value>
        public int MaxColumns
        {
            get { return (int)this.GetValue(MaxColumnsProperty); }
            set { this.SetValue(MaxColumnsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the maximum number of rows to produce.
        /// </summary>
        /// <value>The maximum number of rows to produce.</value>
        public int MaxRows
        {
            get { return (int)this.GetValue(MaxRowsProperty); }
            set { this.SetValue(MaxRowsProperty, value); }
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.FrameworkElement.Initialized"/> event. This method is invoked whenever <see cref="P:System.Windows.FrameworkElement.IsInitialized"/> is set to true internally.
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> that contains the event data.</param>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // The handler is attached once at initialisation and never removed; it lives as long
            // as the generator.
            ItemContainerGenerator generator = this.ItemContainerGenerator.GetItemContainerGeneratorForPanel(this);
            generator.ItemsChanged += this.generator_ItemsChanged;
        }

        /// <summary>
        /// Handles the ItemsChanged event of the generator control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ItemsChangedEventArgs"/> instance containing the event data.</param>
        private void generator_ItemsChanged(object sender, ItemsChangedEventArgs e)
        {
            // Deferred to Background priority so a batch of item changes is measured after
            // generation settles, not in the middle of it.
            this.Dispatcher.BeginInvoke(
                new Action(() => this.InvalidateMeasure()),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// When overridden in a derived class, measures the size in layout required for child elements and determines a size for the <see cref="T:System.Windows.FrameworkElement"/>-derived class.
        /// </summary>
        /// <param name="availableSize">The available size that parent elements can give to child elements.</param>
        /// <returns>
        /// The size that this element determines it needs during layout, based on its calculations of child element sizes.
        /// </returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // Calculation number of columns/rows to fit items in given Width/Height
            int itemCount = this.Children.Count;

            // Sizing is only computed for a finite slot with at least one child; otherwise the
            // base panel measures with its current item size.
            if ((!double.IsInfinity(availableSize.Width)) && (!double.IsInfinity(availableSize.Height)) && (itemCount != 0))
            {
                if (itemCount == 1)
                {
                    // A single child gets the whole available area.
                    this.ItemWidth = availableSize.Width;
                    this.ItemHeight = availableSize.Height;
                    this.Children[0].Measure(availableSize);
                }
                else
                {
                    double newItemWidth, newItemHeight;

                    if (this.Orientation == Orientation.Horizontal)
                    {
                        // When all items fit in one row they share the width equally: 3 items in
                        // 900 wide gives 300 each.
                        if (itemCount <= this.MaxColumns)
                        {
                            newItemWidth = availableSize.Width / itemCount;
                            newItemHeight = availableSize.Height;
                        }
                        else
                        {
                            // More items than columns: 900 wide with 4 columns and 600 high with 2
                            // rows gives 225 by 301; the extra 1 makes each row slightly taller
                            // than its share.
                            newItemWidth = availableSize.Width / this.MaxColumns;
                            newItemHeight = (availableSize.Height / this.MaxRows) + 1;
                        }
                    }
                    else
                    {
                        if (itemCount <= this.MaxRows)
                        {
                            newItemWidth = availableSize.Width;
                            newItemHeight = availableSize.Height / itemCount;
                        }
                        else
                        {
                            // The vertical case mirrors this, adding 1 to the width instead.
                            // MaxColumns or MaxRows of zero gives infinite sizes.
                            newItemWidth = (availableSize.Width / this.MaxColumns) + 1;
                            newItemHeight = availableSize.Height / this.MaxRows;
                        }
                    }

                    this.ItemWidth = newItemWidth;
                    this.ItemHeight = newItemHeight;

                    Size availableItemSize = new Size(this.ItemWidth, this.ItemHeight);
                    // Assumes every child is a FrameworkElement; any other UIElement throws
                    // InvalidCastException.
                    foreach (FrameworkElement inner in this.Children)
                    {
                        inner.Measure(availableItemSize);
                    }
                }
            }

            // Any infinite available dimension is replaced by 1000 so the panel reports a finite
            // size in scroll viewers and auto-sized containers.
            Size result = base.MeasureOverride(availableSize);
            if (double.IsInfinity(availableSize.Width))
            {
                result.Width = 1000;
            }

            if (double.IsInfinity(availableSize.Height))
            {
                result.Height = 1000;
            }

            return result;
        }
    }
}
