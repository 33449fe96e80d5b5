using Welnodex.V16.Windows.LanGatewayStatusbarUI.ViewModels;
using System.Windows.Controls;


namespace Welnodex.V16.Windows.LanGatewayStatusbarUI.Views
{
    /// <summary>
    /// Description for LanGatewayStatusbarView.
    /// </summary>
    public partial class LanGatewayStatusbarView : UserControl
    {

        /// <summary>
        /// Initializes a new instance of the LanGatewayStatusbarView class.
        /// </summary>
        /// <param name="viewModel"></param>
        public LanGatewayStatusbarView(LanGatewayStatusbarViewModel viewModel)
        {
            // The view has no logic of its own; its bindings read the status-bar view model handed
            // in by the container.
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
