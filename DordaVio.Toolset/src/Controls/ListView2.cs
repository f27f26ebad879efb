/*
 * Raises RowClick when a left-button release lands inside the item area, found by walking up from
 * the clicked element to an ItemsPresenter before reaching the list itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DordaVio.Toolset.Controls
{
    public class ListView2 : ListView
    {
        public event EventHandler RowClick;

        protected virtual void OnRowClick(EventArgs args)
        {
            RowClick?.Invoke(this, args);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            var original = e.OriginalSource as DependencyObject;
            var clickedOnRow = false;
            do
            {
                // Only the exact type matches; a subclass of ItemsPresenter does not count.
                if (original.GetType() == typeof(ItemsPresenter))
                {
                    clickedOnRow = true;
                    break;
                }

                if (original == this)
                {
                    break;
                }

                // VisualTreeHelper accepts only 2D and 3D visuals, so other elements, such as text
                // content, climb the logical tree instead.
                original = original is Visual || original is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(original)
                    : LogicalTreeHelper.GetParent(original);
            } while (original != null);

            if (clickedOnRow)
            {
                OnRowClick(EventArgs.Empty);
            }
            base.OnMouseLeftButtonUp(e);
        }
    }
}
