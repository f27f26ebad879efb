using System.Windows;
using System.Windows.Media;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Lorlaria helper class object for use with Visual Tree (UI) objects.
    /// </summary>
    public static class PiVisualTreeHelper
    {
        /// <summary>
        /// Find a Lorlaria UI control within the visual tree.
        /// </summary>
        /// <param name="objectToSearch">Mother object to search.</param>
        /// <param name="targetType">DependencyObjectType for the object to find.</param>
        /// <param name="searchLevel">Level of visual tree to search..</param>
        /// <returns>If an object with the target type is found within the visual tree, the child
        /// object is returned. If not, null is returned.</returns>
        public static DependencyObject FindObjectWithType(DependencyObject objectToSearch, DependencyObjectType targetType, int searchLevel)
        {
            // Returns null when nothing matches, including when objectToSearch has no children.
            DependencyObject targetObject = null;

            int numCurrentChildren = VisualTreeHelper.GetChildrenCount(objectToSearch);

            for (int index = 0; index < numCurrentChildren; index++)
            {
                DependencyObject currentChildAsDependencyObject = VisualTreeHelper.GetChild(objectToSearch, index);

                // Matches exact DependencyObjectType only; derived types do not match.
                if (currentChildAsDependencyObject.DependencyObjectType == targetType)
                {
                    targetObject = currentChildAsDependencyObject;
                    break;
                }
                else
                {
                    // searchLevel counts extra levels below the direct children: 0 searches only
                    // children, 1 adds grandchildren. The search is depth-first, so a deep match
                    // in an early child beats a shallow one in a later child.
                    if (searchLevel > 0)
                    {
                        targetObject = FindObjectWithType(currentChildAsDependencyObject, targetType, searchLevel - 1);

                        if (targetObject != null)
                        {
                            break;
                        }

                    }
                }

            }
            return targetObject;
        }
    }
}
