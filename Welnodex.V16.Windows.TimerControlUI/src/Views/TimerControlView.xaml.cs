using System.Windows;
using System.Windows.Controls;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.TimerControlUI.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.TimerControlUI.Views
{
    /// <summary>
    /// Interaction logic for TimerControlView.xaml
    /// </summary>
    public partial class TimerControlView : UserControl
    {
        public string ViewName => ViewNames.TimerControlViewName;

        public TimerControlView(TimerControlViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;

            Loaded += (s, e) =>
            {
                // Title and close button are set on Loaded because the hosting child window only
                // exists once the view is in the visual tree.
                ChildWindowHelper.SetWindowTitle(this, ResourceManagerService.GetLocalizedString("MainResource", "control"));
                ChildWindowHelper.ShowCloseButton(this, true);
            };
        }

        /// <summary>
        /// Hands the channel's index within its device, that device's offset and the state in the
        /// button's Tag to ChannelStateCommand, which takes them as one object array.
        /// </summary>
        private void ChannelStateClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var channel = (IChannel)button.DataContext;
            ((TimerControlViewModel)DataContext).ChannelStateCommand.Execute(new object[] { channel.Id, channel.Offset, button.Tag });
        }
    }
}
