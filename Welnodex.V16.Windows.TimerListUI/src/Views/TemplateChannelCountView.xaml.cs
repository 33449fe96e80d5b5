/*
 * Code-behind for the channel-count dialog. It binds TemplateChannelCountViewModel and, on load,
 * passes the "channelCount" string from "MainResource" to SetWindowTitle.
 */
using Welnodex.V16.Windows.TimerListUI.ViewModels;
using Prism.Regions;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System.Windows.Controls;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;

namespace Welnodex.V16.Windows.TimerListUI.Views
{
    /// <summary>
    /// Interaction logic for TemplateChannelCountView.xaml
    /// </summary>
    public partial class TemplateChannelCountView : UserControl
    {
        public string ViewName => ViewNames.TemplateChannelCountViewName;

        public TemplateChannelCountView(TemplateChannelCountViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Set on Loaded rather than in the constructor, so the title reaches the window the
            // control is placed in.
            Loaded += (s, e) =>
            {
                this.SetWindowTitle(ResourceManagerService.GetLocalizedString("MainResource", "channelCount"));
            };
        }
    }
}
