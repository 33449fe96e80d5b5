/*
 * Code-behind for the gateway list: it disables the list while the connection manager reports a
 * connection in progress and enables it again when connecting stops. Mouse handlers work out
 * whether a gateway header or a timer was clicked and pass that on to LanGatewayListViewModel
 * through LanGatewayIsSelected and IsExpanded, and wheel input scrolls the ScrollViewer found
 * inside the sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Welnodex.V16.Windows.LanGatewayListUI.ViewModels;
using Unity;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Common;
using Xceed.Wpf.AvalonDock.Controls;
using Welnodex.V16.Windows.PresentationUtility.Helpers;

namespace Welnodex.V16.Windows.LanGatewayListUI.Views
{
    /// <summary>
    /// Interaction logic for LanGatewayListView.xaml
    /// </summary>
    public partial class LanGatewayListView : UserControl
    {
        public string ViewName => PresentationUtility.Names.ViewNames.LanGatewayListViewName;

        public LanGatewayListViewModel Model { get; set; }

        public LanGatewayListView(IUnityContainer container, LanGatewayListViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Model = viewModel;

            // Both events are subscribed in the constructor, so the list follows connection state
            // for as long as this view exists.
            IConnectionManager connectionManager = container.Resolve<IConnectionManager>();
            connectionManager.ConnectingStarted += OnConnectingStarted;
            connectionManager.ConnectingStopped += OnConnectingStopped;
        }

        private void OnConnectingStarted(object sender, EventArgs e)
        {
            lstLanGateway.IsEnabled = false;
        }

        private void OnConnectingStopped(object sender, EventArgs e)
        {
            // Goes through the application dispatcher so the control is changed on the UI thread,
            // whichever thread raises the event.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lstLanGateway.IsEnabled = true;
            });
        }

        private void OnTimerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting a timer means a gateway header is no longer the selection.
            Model.LanGatewayIsSelected = false;
        }

        private void OnLanGatewaySelectionChanged(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement button = e.OriginalSource as FrameworkElement;
            // A click lands on a part of the toggle button's template; the toggle button counts.
            button = button as ToggleButton ?? button?.TryFindParent<ToggleButton>() ?? button;
            StackPanel stackPanel = sender as StackPanel;

            if (stackPanel != null && button is ToggleButton)
            {
                // Only clicks on a toggle button named ToggleSite or ExpandSite count as selecting
                // a gateway; any other click falls through to clear the selection.
                if (button.Name == "ToggleSite" || button.Name == "ExpandSite")
                { 
                    // Clears the selection of every ListBox inside the gateway list, so no timer
                    // stays selected next to the chosen gateway.
                    var listboxes = lstLanGateway.FindVisualChildren<ListBox>();
                    foreach (ListBox listbox in listboxes)
                    {
                        listbox.SelectedIndex = -1;
                    }

                    var test = stackPanel.Children[0] as Expander;
                    // IsExpanded becomes the negation of the first child's IsExpanded as read
                    // here. If that child is missing or not an Expander, null == true is false, so
                    // IsExpanded becomes true.
                    Model.IsExpanded = !(test?.IsExpanded == true);
                    Model.LanGatewayIsSelected = true;
                    return;
                }
            }

            Model.LanGatewayIsSelected = false;
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Unlike the ancestor search in EditGroupView, this looks for the ScrollViewer among
            // the sender and its descendants.
            ScrollViewer scrollViewer = GetScrollViewer(sender as DependencyObject) as ScrollViewer;

            if (scrollViewer != null)
            {
                if (e.Delta < 0)
                {
                    // Each wheel notch moves 30 units whatever the size of Delta; a Delta of 0
                    // leaves the offset unchanged.
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + 30);
                }
                else if (e.Delta > 0)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - 30);
                }
            }
        }

        //https://stackoverflow.com/questions/4366638/how-to-resolve-gesture-incompatibility-between-listboxs-mousewheel-and-the-mo
        public static DependencyObject GetScrollViewer(DependencyObject o)
        {
            // A depth-first search that checks o before its children, returns the first
            // ScrollViewer found in child order, and returns null when the subtree has none.
            if (o is ScrollViewer)
            {
                return o;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var child = VisualTreeHelper.GetChild(o, i);

                var result = GetScrollViewer(child);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }
    }
}
