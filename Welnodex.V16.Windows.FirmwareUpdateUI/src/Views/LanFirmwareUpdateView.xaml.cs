/*
 * Shows the LAN firmware update screen. It binds the given view model and, on load, sets the
 * surrounding window's title; ViewName supplies its own identifier.
 */
using Welnodex.V16.Windows.FirmwareUpdateUI.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System.Windows.Controls;

namespace Welnodex.V16.Windows.FirmwareUpdateUI.Views
{
    /// <summary>
    /// Interaction logic for LanFirmwareUpdateView.xaml
    /// </summary>
    public partial class LanFirmwareUpdateView : UserControl
    {
        public string ViewName => ViewNames.LanFirmwareUpdateViewName;

        public LanFirmwareUpdateView(LanFirmwareUpdateViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Uses the same "firmware" resource key as FirmwareUpdateView, so both screens get an
            // identical window title, reapplied on every Loaded event.
            Loaded += (s, e) => ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "firmware"));
        }
    }
}
