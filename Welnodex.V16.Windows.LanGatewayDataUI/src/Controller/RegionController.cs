/*
 * Sets up Prism navigation for the LAN gateway data view. The constructor publishes the view's
 * relative URI and registers the view type under its name so that navigation requests can create
 * it. The later calls fill the status bar and settings regions, or show the firmware update view
 * in the popup region.
 */
using Welnodex.V16.Windows.LanGatewayDataUI.Views;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Prism.Regions;
using System;
using Unity;

namespace Welnodex.V16.Windows.LanGatewayDataUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;

        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            RegionManager = regionManager;
            _container = container;

            // The URI path and the registration name both come from nameof(LanGatewayDataView), so
            // a request for "/LanGatewayDataView" resolves this registration; the two must stay
            // equal.
            ViewNames.LanGatewayDataViewUri = new Uri($"/{nameof(LanGatewayDataView)}", UriKind.Relative);
            container.RegisterType<object, LanGatewayDataView>(nameof(LanGatewayDataView));
        }

        internal void InitializeViews()
        {
            // Called from the data view's Loaded handler, so these regions are filled once that
            // view appears.
            RegionManager.RequestNavigate("LanGatewayStatusbarRegion", ViewNames.LanGatewayStatusbarViewUri);
            RegionManager.RequestNavigate("LanGatewaySettingsRegion", ViewNames.LanGatewaySettingsViewUri);
        }

        internal void NavigateToFirmwareUpdate()
        {
            RegionManager.RequestNavigate("PopupRegion", ViewNames.FirmwareUpdateViewUri);
        }
    }
}
