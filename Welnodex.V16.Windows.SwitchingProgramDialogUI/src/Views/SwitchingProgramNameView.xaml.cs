/*
 * Code-behind for the program name dialog. The injected SwitchingProgramNameViewModel becomes the
 * DataContext. On Loaded the popup gets the localized "program" title and a close button.
 */
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.SwitchingProgramDialogUI.ViewModels;
using System.Windows.Controls;

namespace Welnodex.V16.Windows.SwitchingProgramDialogUI.Views
{
    /// <summary>
    /// Interaction logic for SwitchingProgramNameView.xaml
    /// </summary>
    public partial class SwitchingProgramNameView : UserControl
    {
        public string ViewName => ViewNames.SwitchingProgramNameViewName;

        public SwitchingProgramNameView(SwitchingProgramNameViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            Loaded += (s, e) =>
            {
                ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "program"));
                ChildWindowHelper.ShowCloseButton(this, true);
                // Focus is set here because a WPF element that is not yet loaded cannot take
                // keyboard focus, so the user can type the name at once.
                tbName.Focus();
            };
        }
    }
}
