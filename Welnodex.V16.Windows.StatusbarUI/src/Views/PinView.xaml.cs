using System.Windows.Controls;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.StatusbarUI.ViewModels;

namespace Welnodex.V16.Windows.StatusbarUI.Views
{
    /// <summary>
    /// Interaction logic for PinView.xaml
    /// </summary>
    public partial class PinView : UserControl
    {
        public string ViewName => ViewNames.PinViewName;

        public PinView(PinViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            Loaded += (s, e) =>
            {
                // Set on Loaded, once the hosting child window is in the visual tree.
                ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "insertPin"));
                tbPin.Focus();
            };
        }
    }
}
