/*
 * Code-behind for the apply-template popup. It takes ApplyTemplateViewModel as DataContext and, on
 * load, titles the hosting window with the "applyTemplate" string from "MainResource".
 */
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Windows.TimerListUI.ViewModels;
using Prism.Regions;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System.Windows;
using System.Windows.Controls;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;

namespace Welnodex.V16.Windows.TimerListUI.Views
{
    /// <summary>
    /// Interaction logic for ApplyTemplateView.xaml
    /// </summary>
    public partial class ApplyTemplateView : UserControl
    {
        public string ViewName => ViewNames.ApplyTemplateViewName;

        public ApplyTemplateView(ApplyTemplateViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Loaded can fire again when the control is reloaded, and the title is set each time.
            Loaded += (s, e) =>
            {
                this.SetWindowTitle(ResourceManagerService.GetLocalizedString("MainResource", "applyTemplate"));
            };
        }
    }
}
