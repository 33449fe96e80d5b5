/*
 * Code-behind for the date dialog. The injected SwitchingProgramDateViewModel becomes the
 * DataContext. On Loaded, once the view sits in its popup, the popup gets the localized "date"
 * text of MainResource as its title and shows its close button.
 */
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.SwitchingProgramDialogUI.ViewModels;
using System.Windows.Controls;

namespace Welnodex.V16.Windows.SwitchingProgramDialogUI.Views
{
    /// <summary>
    /// Interaction logic for SwitchingProgramDateView.xaml
    /// </summary>
    public partial class SwitchingProgramDateView : UserControl
    {
        public string ViewName => ViewNames.SwitchingProgramDateViewName;

        public SwitchingProgramDateView(SwitchingProgramDateViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            Loaded += (s, e) =>
            {
                ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "date"));
                ChildWindowHelper.ShowCloseButton(this, true);
            };
        }
    }
}
