/*
 * Code-behind for the group editor: it binds EditGroupViewModel, sets an add or edit window title
 * once loaded, stops list items from staying selected, and turns mouse-wheel input into scrolling
 * of the enclosing ScrollViewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welnodex.V16.Windows.LanGatewayListUI.ViewModels;

namespace Welnodex.V16.Windows.LanGatewayListUI.Views
{
    /// <summary>
    /// Interaction logic for EditGroupView.xaml
    /// </summary>
    public partial class EditGroupView : UserControl
    {
        public string ViewName => PresentationUtility.Names.ViewNames.EditGroupViewName;

        public EditGroupView(EditGroupViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            //set window title depending on creating or editing a group
            Loaded += (s, e) =>
            {
                // IsAddMode is read when the view loads, not in the constructor, because the view
                // model sets it in OnNavigatedTo.
                if (viewModel.IsAddMode)
                {
                    PresentationUtility.Helpers.ChildWindowHelper.SetWindowTitle(this, PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "addGroup"));

                }
                else
                {
                    PresentationUtility.Helpers.ChildWindowHelper.SetWindowTitle(this, PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "editGroup"));
                }
            };
        }

        /// <summary>
        /// Resetting SelectedIndex to -1 on every change keeps any item from staying selected, so
        /// only the checkboxes show state.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (sender as ListBox).SelectedIndex = -1;
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Searches the ancestors of the sender for a ScrollViewer, so the wheel scrolls the
            // outer area instead of being consumed by the list.
            ScrollViewer scrollViewer = PresentationUtility.Helpers.UIHelper.TryFindParent<ScrollViewer>(sender as DependencyObject);

            if (scrollViewer != null)
            {
                // Each wheel notch moves 15 units whatever the size of Delta; a Delta of 0 leaves
                // the offset unchanged.
                if (e.Delta < 0)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + 15);
                }
                else if (e.Delta > 0)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - 15);
                }
            }
        }
    }
}
