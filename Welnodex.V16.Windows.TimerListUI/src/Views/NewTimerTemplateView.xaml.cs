/*
 * Code-behind for the template catalog view. It binds NewTimerTemplateViewModel and, on each load,
 * fills the lblTimerList label with the "catalog" string from "MainResource".
 */
using Welnodex.V16.Windows.TimerListUI.ViewModels;
using Prism.Regions;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System.Windows.Controls;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;

namespace Welnodex.V16.Windows.TimerListUI.Views
{
    /// <summary>
    /// Interaction logic for NewTimerTemplateView.xaml
    /// </summary>
    public partial class NewTimerTemplateView : UserControl
    {
        public string ViewName => ViewNames.NewTimerTemplateViewName;

        public NewTimerTemplateView(NewTimerTemplateViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += (s, e) =>
            {
                lblTimerList.Content = ResourceManagerService.GetLocalizedString("MainResource", "catalog");
            };
        }
    }
}
