// Stand-in for Xceed.Wpf.AvalonDock.Controls' visual tree extension (Xceed.Wpf.AvalonDock):
// FindVisualChildren.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Xceed.Wpf.AvalonDock.Controls
{
    public static class Extensions
    {
        /// <summary>
        /// Every descendant of the element in the visual tree that is a T, depth first.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj) where T : DependencyObject
        {
            if (depObj == null)
                yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T match)
                    yield return match;
                foreach (T descendant in child.FindVisualChildren<T>())
                    yield return descendant;
            }
        }
    }
}
