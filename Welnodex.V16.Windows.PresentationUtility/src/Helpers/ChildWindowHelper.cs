using System.Windows;
using MahApps.Metro.SimpleChildWindow;

namespace Welnodex.V16.Windows.PresentationUtility.Helpers
{
    /// <summary>
    /// Sets up the child window a view of the "PopupRegion" is shown in. The view must be in the
    /// visual tree already, so callers use these from its Loaded event.
    /// </summary>
    public static class ChildWindowHelper
    {
        /// <summary>
        /// Sets the title of the child window that hosts the view.
        /// </summary>
        public static void SetWindowTitle(this DependencyObject view, string title)
        {
            ChildWindow childWindow = UIHelper.TryFindParent<ChildWindow>(view);
            if (childWindow != null)
            {
                childWindow.Title = title;
            }
        }

        /// <summary>
        /// Shows or hides the close button of the child window that hosts the view.
        /// </summary>
        public static void ShowCloseButton(this DependencyObject view, bool show)
        {
            ChildWindow childWindow = UIHelper.TryFindParent<ChildWindow>(view);
            if (childWindow != null)
            {
                childWindow.ShowCloseButton = show;
            }
        }

        /// <summary>
        /// Closes the child window a command was given; without one (a view model used on its own)
        /// there is nothing to close. The cast is kept apart so the WPF type is only loaded when
        /// there is a window.
        /// </summary>
        public static void Close(object childWindow)
        {
            if (childWindow != null)
            {
                CloseChildWindow(childWindow);
            }
        }

        private static void CloseChildWindow(object childWindow)
        {
            ((ChildWindow)childWindow).IsOpen = false;
        }
    }
}
