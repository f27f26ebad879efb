/*
 * Lays children out top to bottom in equal-width columns, starting a new column when the next
 * child would pass the bottom edge. The widest width recorded during measure sets the column
 * pitch, so arrange needs a measure pass first.
 */
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Controls
{
    public class VerticalSortWrapPanel : WrapPanel
    {
        private double m_maxChildWidth;

        protected override Size MeasureOverride(Size availableSize)
        {
            //Calculate the maximum width of any of the child elements.
            if (Children.Count > 0)
            {
                foreach (UIElement child in Children)
                {
                    child.Measure(availableSize);
                    if (child.DesiredSize.Width > m_maxChildWidth)
                    {
                        m_maxChildWidth = child.DesiredSize.Width;
                    }
                }
            }
            return base.MeasureOverride(availableSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int currentColumn = 0;
            double currentHeight = 0;

            foreach (UIElement child in Children)
            {
                double x = currentHeight;
                double width = child.DesiredSize.Height;
                // Example: height 100, children 40 high; offsets 0 and 40 fit, the third (80 + 40
                // > 100) starts column 1 at the top, one widest-child width to the right.
                if ((x + width) > finalSize.Height)
                {
                    //New Column
                    x = 0;
                    currentColumn++;
                }
                //Use the maximum child width so all columns are the same width. 
                double y = currentColumn * m_maxChildWidth;
                child.Arrange(new Rect(y, x, child.DesiredSize.Width, width));
                currentHeight = x + width;

            }
            return finalSize;
        }
    }

}
