/*
 * A WrapPanel that can give every child the same size along its orientation. On each measure,
 * unless the mode is DefaultWrapPanel or there are no children, it measures all children and takes
 * the largest finite desired width (horizontal) or height (vertical). In stretch mode it widens
 * that size so a whole number of items exactly fills the available space. It then writes the
 * result into ItemWidth or ItemHeight and lets WrapPanel's own measure lay out the children with
 * it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Controls {
    public class UniformWrapPanel : WrapPanel {
        #region Dependency property declarations
        /// <summary>
        /// AffectsMeasure makes a mode change trigger a new measure pass, which recomputes the
        /// uniform size.
        /// </summary>
        public static readonly DependencyProperty ItemSizeModeProperty = DependencyProperty.Register("ItemSizeMode", typeof(ItemSizeMode), typeof(UniformWrapPanel), new FrameworkPropertyMetadata(ItemSizeMode.DefaultWrapPanel, FrameworkPropertyMetadataOptions.AffectsMeasure, OnItemSizeModeChanged));
        #endregion

        #region Event handling methods
        private static void OnItemSizeModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            UniformWrapPanel panel=(UniformWrapPanel)sender;
            panel.OnItemSizeModeChanged();
        }
        /// <summary>
        /// NaN makes WrapPanel size items to their content again, so switching back to
        /// DefaultWrapPanel does not keep the last computed size. Only the axis of the current
        /// orientation is reset.
        /// </summary>
        private void OnItemSizeModeChanged() {
            if (Orientation == Orientation.Horizontal) {
                this.ItemWidth=Double.NaN;
            } else {
                this.ItemHeight=Double.NaN;
            }
        }
        #endregion

        #region Accessor methods
        public ItemSizeMode ItemSizeMode {
            get => (ItemSizeMode)GetValue(ItemSizeModeProperty);
            set => SetValue(ItemSizeModeProperty, value);
        }
        #endregion

        #region Override methods
        protected override Size MeasureOverride(Size availableSize) {
            ItemSizeMode itemSizeMode=this.ItemSizeMode;
            // In DefaultWrapPanel mode, or with no children, ItemWidth and ItemHeight are left
            // untouched.
            if ((this.Children.Count>0)&&(itemSizeMode!=ItemSizeMode.DefaultWrapPanel)) {

                var fillBounds=(itemSizeMode==ItemSizeMode.UniformStretchToFit);

                if (this.Orientation==Orientation.Horizontal) {
                    double width=0;
                    foreach(UIElement child in this.Children) {
                        // Each child is measured against the full available size. Infinite or NaN
                        // widths are ignored, so width stays 0 if every child reports one.
                        child.Measure(availableSize);
                        var childSize=child.DesiredSize;
                        if (!Double.IsInfinity(childSize.Width) && !Double.IsNaN(childSize.Width)) {
                            width=Math.Max(childSize.Width, width);
                        }
                    }
                    if (fillBounds && (!Double.IsNaN(width)) && (!Double.IsInfinity(width)) && (width>0.0)) {
                        // For example, an available width of 500 and a widest child of 120 give 4
                        // columns. With more than 4 children, width becomes 125, and four items
                        // fill 500 exactly. A single column, or a set of items that all fit on one
                        // row, is not widened.
                        var columnCount=(Int32)(availableSize.Width/width);
                        if ((columnCount>1)&&(columnCount<this.Children.Count)) {
                            //Widen width to fill available space
                            width=availableSize.Width/columnCount;
                        }
                    }
                    // Comparing first avoids rewriting ItemWidth with the value it already holds.
                    if (width!=ItemWidth) { ItemWidth=width; }
                } else {
                    // The vertical branch mirrors the horizontal one, using heights and rows.
                    double height=0;
                    foreach(UIElement child in this.Children) {
                        child.Measure(availableSize);
                        var childSize=child.DesiredSize;
                        if(!Double.IsInfinity(childSize.Height) && !Double.IsNaN(childSize.Height)) {
                            height=Math.Max(childSize.Height, height);
                        }
                    }
                    if (fillBounds && (!Double.IsNaN(height)) && (!Double.IsInfinity(height)) && (height>0.0)) {
                        // For example, an available height of 300 and a tallest child of 70 give 4
                        // rows. With more than 4 children, height becomes 75.
                        var rowCount=(Int32)(availableSize.Height/height);
                        if ((rowCount>1)&&(rowCount<this.Children.Count)) {
                            //Heighten height to fill available space
                            height=availableSize.Height/rowCount;
                        }
                    }
                    if (height!=ItemHeight) { ItemHeight=height; }
                }
            }
            // WrapPanel's own measure then uses the ItemWidth or ItemHeight set above.
            return base.MeasureOverride(availableSize);
        }
        #endregion
    }
}
