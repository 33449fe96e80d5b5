/*
 * Shows a firmware update screen. The constructor builds the XAML content, binds the given view
 * model and, once loaded, sets the surrounding window's title to a localized string; ViewName
 * exposes a fixed identifier.
 */
using Welnodex.V16.Windows.FirmwareUpdateUI.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System.Windows.Controls;

namespace Welnodex.V16.Windows.FirmwareUpdateUI.Views
{
    /// <summary>
    /// Interaction logic for FirmwareUpdateView.xaml
    /// </summary>
    public partial class FirmwareUpdateView : UserControl
    {
        public string ViewName => ViewNames.FirmwareUpdateViewName;

        public FirmwareUpdateView(FirmwareUpdateViewModel viewModel)
        {
            InitializeComponent();
            // XAML bindings resolve against the injected view model.
            DataContext = viewModel;

            // WPF can raise Loaded more than once, so the title is reapplied each time the control
            // rejoins a visual tree.
            Loaded += (s, e) => ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "firmware"));
        }
    }
}
