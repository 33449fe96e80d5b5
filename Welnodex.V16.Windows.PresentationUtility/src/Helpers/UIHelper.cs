using System.Windows;
using System.Windows.Media;

namespace Welnodex.V16.Windows.PresentationUtility.Helpers
{
    /// <summary>
    /// Walks the element trees of WPF.
    /// </summary>
    public static class UIHelper
    {
        /// <summary>
        /// First parent of the given type, found through the visual tree and, where an element has
        /// no visual parent, through the logical tree; null when there is none.
        /// </summary>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = GetParent(child);
            while (parent != null)
            {
                if (parent is T found)
                    return found;

                parent = GetParent(parent);
            }

            return null;
        }

        private static DependencyObject GetParent(DependencyObject child)
        {
            if (child == null)
                return null;

            DependencyObject parent = child is Visual ? VisualTreeHelper.GetParent(child) : null;

            return parent ?? LogicalTreeHelper.GetParent(child);
        }
    }
}
