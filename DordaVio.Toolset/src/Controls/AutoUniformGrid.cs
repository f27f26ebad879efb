namespace DordaVio.Toolset.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using DordaVio.Toolset.Extensions;

    /// <summary>
    /// The same as a uniform grid but will automatically add extra columns
    /// dependent on the constrains size of the control. Also correctly
    /// stretches child horizontal alignment when a single column is used.
    /// </summary>
    public class AutoUniformGrid : UniformGrid
    {
        /// <summary>
        /// When overridden in a derived class, measures the size in layout required for child elements and determines a size for the <see cref="T:System.Windows.FrameworkElement"/>-derived class.
        /// </summary>
        /// <param name="constraint">The constraint size that is provided by the parent for the child.</param>
        /// <returns>
        /// The size that this element determines it needs during layout, based on its calculations of child element sizes.
        /// </returns>
        protected override Size MeasureOverride(Size constraint)
        {
            // Any() is an extension on UIElementCollection from DordaVio.Toolset.Extensions.
            if (this.Children.Any())
            {
                if (this.Children.Count == 1)
                {
                    FrameworkElement child = (FrameworkElement)this.Children[0];
                    child.Width = double.NaN;
                    // A single child is left-aligned at its natural width instead of being
                    // stretched.
                    child.HorizontalAlignment = HorizontalAlignment.Left;
                    Columns = 1;
                    Rows = 1;
                }
                else
                {
                    double maxWidth = 0;
                    foreach (FrameworkElement child in this.Children)
                    {
                        // Width is reset to NaN before measuring so a width fixed by an earlier
                        // single-column pass does not inflate the measured maximum.
                        child.Width = double.NaN;
                        child.HorizontalAlignment = HorizontalAlignment.Stretch;
                        child.Measure(constraint);
                        Size size = child.DesiredSize;
                        if ((!double.IsInfinity(size.Width)) && (!double.IsNaN(size.Width)))
                        {
                            maxWidth = Math.Max(size.Width, maxWidth);
                        }
                    }

                    if ((!double.IsNaN(maxWidth)) && (!double.IsInfinity(maxWidth)) && (maxWidth > 0))
                    {
                        // Columns is how many of the widest child fit, at least 1: 500 wide with a
                        // widest child of 120 gives 4 columns, and 10 children then need 3 rows.
                        Columns = Math.Max(1, (int)(constraint.Width / maxWidth));
                        Rows = (int)Math.Ceiling(this.Children.Count / (double)this.Columns);

                        // In one column every child is given the widest child's width and aligned
                        // left, so they line up.
                        if (Columns == 1)
                        {
                            foreach (FrameworkElement child in this.Children)
                            {
                                child.HorizontalAlignment = HorizontalAlignment.Left;
                                child.Width = maxWidth;
                            }
                        }
                    }
                }
            }

            // Columns and Rows are set first so the base grid measures with the new layout.
            return base.MeasureOverride(constraint);
        }
    }
}
