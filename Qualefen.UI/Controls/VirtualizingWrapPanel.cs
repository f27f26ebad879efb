namespace Qualefen.UI.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Lays items out in cells of <see cref="ItemWidth"/> by <see cref="ItemHeight"/>, filling a
    /// row (or, vertically, a column) before wrapping to the next. As the items panel of an
    /// items control it makes its item containers through the item container generator.
    /// </summary>
    public class VirtualizingWrapPanel : VirtualizingPanel
    {
        public static readonly DependencyProperty ItemWidthProperty =
            DependencyProperty.Register("ItemWidth", typeof(double), typeof(VirtualizingWrapPanel),
                new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register("ItemHeight", typeof(double), typeof(VirtualizingWrapPanel),
                new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(VirtualizingWrapPanel),
                new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            RealizeItems();

            var itemSize = new Size(ItemWidth, ItemHeight);
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(itemSize);
            }

            int count = InternalChildren.Count;
            int perLine = ItemsPerLine(availableSize);
            int lines = count == 0 ? 0 : (count + perLine - 1) / perLine;
            int inLine = Math.Min(count, perLine);

            return Orientation == Orientation.Horizontal
                ? new Size(inLine * ItemWidth, lines * ItemHeight)
                : new Size(lines * ItemWidth, inLine * ItemHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int perLine = ItemsPerLine(finalSize);
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                int line = i / perLine;
                int position = i % perLine;
                var origin = Orientation == Orientation.Horizontal
                    ? new Point(position * ItemWidth, line * ItemHeight)
                    : new Point(line * ItemWidth, position * ItemHeight);
                InternalChildren[i].Arrange(new Rect(origin, new Size(ItemWidth, ItemHeight)));
            }

            return finalSize;
        }

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            base.OnItemsChanged(sender, args);
            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove
                || args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace
                || args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
            {
                RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
            }
        }

        private int ItemsPerLine(Size size)
        {
            double extent = Orientation == Orientation.Horizontal ? size.Width : size.Height;
            double item = Orientation == Orientation.Horizontal ? ItemWidth : ItemHeight;
            if (double.IsInfinity(extent) || double.IsNaN(item) || item <= 0)
            {
                return Math.Max(1, InternalChildren.Count);
            }
            return Math.Max(1, (int)(extent / item));
        }

        /// <summary>
        /// Makes a container for every item of the owning items control that has none yet.
        /// </summary>
        private void RealizeItems()
        {
            var owner = ItemsControl.GetItemsOwner(this);
            if (owner == null)
            {
                return;
            }

            // Touching InternalChildren first makes sure the generator is connected.
            var children = InternalChildren;
            IItemContainerGenerator generator = ItemContainerGenerator;
            if (generator == null)
            {
                return;
            }

            int itemCount = owner.Items.Count;
            var start = generator.GeneratorPositionFromIndex(0);
            using (generator.StartAt(start, GeneratorDirection.Forward, true))
            {
                for (int index = 0; index < itemCount; index++)
                {
                    var child = (UIElement)generator.GenerateNext(out bool isNewlyRealized);
                    if (isNewlyRealized)
                    {
                        if (index >= children.Count)
                        {
                            AddInternalChild(child);
                        }
                        else
                        {
                            InsertInternalChild(index, child);
                        }
                        generator.PrepareItemContainer(child);
                    }
                }
            }
        }
    }
}
