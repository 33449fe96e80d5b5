/*
 * Code-behind that sets the injected view model as DataContext and, on each Loaded event, has
 * RegionController fill the status bar and settings regions.
 */
using Welnodex.V16.Windows.LanGatewayDataUI.Controller;
using Welnodex.V16.Windows.LanGatewayDataUI.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System.Windows;
using System.Windows.Controls;
using Unity;

namespace Welnodex.V16.Windows.LanGatewayDataUI.Views
{
    /// <summary>
    /// Interaction logic for LanGatewayDataView.xaml
    /// </summary>
    public partial class LanGatewayDataView : UserControl
    {
        public string ViewName => ViewNames.LanGatewayDataViewName;

        public LanGatewayDataView(LanGatewayDataViewModel viewModel, IUnityContainer container)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
            // Loaded can fire again if the control is re-added to the visual tree, which repeats
            // both navigation requests.
            this.Loaded += (s, e) => container.Resolve<RegionController>().InitializeViews();
        }
    }
}
