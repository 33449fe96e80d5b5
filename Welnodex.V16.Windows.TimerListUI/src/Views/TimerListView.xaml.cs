/*
 * Code-behind for the timer list. It disables the lstTimer list while the connection manager
 * reports a connection attempt and enables it again when it stops. It hands user picks to the view
 * model's SelectedTimerCommand. It also scrolls the list by a fixed step on the mouse wheel.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerListUI.ViewModels;
using Prism.Events;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Unity;

namespace Welnodex.V16.Windows.TimerListUI.Views
{
    /// <summary>
    /// Interaction logic for TimerListView.xaml
    /// </summary>
    public partial class TimerListView : UserControl
    {
        public string ViewName => ViewNames.TimerListViewName;

        public TimerListView(IUnityContainer container, TimerListViewModel viewModel, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            DataContext = viewModel;
            IConnectionManager connectionManager = container.Resolve<IConnectionManager>();
            // Both handlers stay subscribed for as long as the connection manager holds them.
            connectionManager.ConnectingStarted += OnConnectingStarted;
            connectionManager.ConnectingStopped += OnConnectingStopped;
        }

        #region Event Handlers
        private void OnConnectingStarted(object sender, EventArgs e)
        {
            lstTimer.IsEnabled = false;
        }
        private void OnConnectingStopped(object sender, EventArgs e)
        {
            // Dispatched to the UI thread so the handler also works when the event is raised from
            // a worker thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lstTimer.IsEnabled = true;
            });
        }
        /// <summary>
        /// A timer picked in the list is handed to the view model; a selection the binding makes
        /// already follows the selected timer and is not handed on.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TimerListViewModel viewModel = (TimerListViewModel)DataContext;
            if (lstTimer.SelectedItem != null && lstTimer.SelectedItem != viewModel.SelectedItem)
            {
                // The ListBox itself is the command parameter, not the selected item.
                viewModel.SelectedTimerCommand.Execute(lstTimer);
            }
        }
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer verticalScrollViewer = GetScrollViewer(sender as DependencyObject) as ScrollViewer;
            if (verticalScrollViewer != null)
            {
                // Each wheel event moves 30 units whatever the size of Delta. Negative scrolls
                // down, positive scrolls up, and zero does nothing.
                if (e.Delta < 0)
                {
                    verticalScrollViewer.ScrollToVerticalOffset(verticalScrollViewer.VerticalOffset + 30);
                }
                else if (e.Delta > 0)
                {
                    verticalScrollViewer.ScrollToVerticalOffset(verticalScrollViewer.VerticalOffset - 30);
                }
            }
        }


        /// <summary>
        /// Depth-first search that returns o itself if it is a ScrollViewer, otherwise the first
        /// one among its visual descendants, or null if there is none.
        /// </summary>
        public static DependencyObject GetScrollViewer(DependencyObject o)
        {
            if (o is ScrollViewer)
                return o;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var child = VisualTreeHelper.GetChild(o, i);

                var scrollViewer = GetScrollViewer(child);
                if (scrollViewer != null)
                    return scrollViewer;
            }
            return null;
        }

        #endregion
    }
}
