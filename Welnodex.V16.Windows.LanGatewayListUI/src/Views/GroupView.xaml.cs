/*
 * Code-behind for the group list dialog: it binds GroupViewModel, sets the localized "groups"
 * title once loaded, and clears every list selection.
 */
using System.Windows.Controls;
using Welnodex.V16.Windows.LanGatewayListUI.ViewModels;

namespace Welnodex.V16.Windows.LanGatewayListUI.Views
{
    /// <summary>
    /// Interaction logic for GroupView.xaml
    /// </summary>
    public partial class GroupView : UserControl
    {
        public string ViewName => PresentationUtility.Names.ViewNames.GroupViewName;

        public GroupView(GroupViewModel model)
        {
            InitializeComponent();
            DataContext = model;

            //set window title
            this.Loaded += (s, e) =>
            {
                PresentationUtility.Helpers.ChildWindowHelper.SetWindowTitle(this, PresentationUtility.Localization.Service.ResourceManagerService.GetLocalizedString("MainResource", "groups"));
            };
        }

        /// <summary>
        /// Resetting SelectedIndex to -1 keeps rows from staying selected, so the same group can be
        /// acted on again.
        /// </summary>
        private void lstGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (sender as ListBox).SelectedIndex = -1;
        }
    }
}
