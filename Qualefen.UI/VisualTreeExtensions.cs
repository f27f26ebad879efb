namespace Qualefen.UI
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Walks up the element trees.
    /// </summary>
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// Finds the nearest ancestor of type <typeparamref name="T"/> of <paramref name="element"/>, following the
        /// visual tree and, where an element has no visual parent, the logical tree.
        /// </summary>
        /// <param name="element">The element to start from.</param>
        /// <param name="includeSelf">Whether <paramref name="element"/> itself may be the result.</param>
        public static T FindAncestor<T>(this DependencyObject element, bool includeSelf) where T : DependencyObject
        {
            DependencyObject current = includeSelf ? element : GetParent(element);
            while (current != null)
            {
                if (current is T found)
                {
                    return found;
                }

                current = GetParent(current);
            }

            return null;
        }

        private static DependencyObject GetParent(DependencyObject element)
        {
            if (element == null)
            {
                return null;
            }

            DependencyObject parent = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : null;
            return parent ?? LogicalTreeHelper.GetParent(element);
        }
    }
}
