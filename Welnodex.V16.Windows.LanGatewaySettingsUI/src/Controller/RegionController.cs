/*
 * Routes the LAN gateway settings screen's popup requests through Prism navigation. The
 * constructor sets the shared relative URIs for three views on ViewNames. It also registers those
 * views in Unity under matching names, so Prism can resolve a view from the URI it is asked to
 * navigate to; this must happen before any navigation to them. Each Open method asks the region
 * manager to navigate the region named "PopupRegion" to a view URI. Flags or ids travel in
 * NavigationParameters for the target view to read.
 */
using System;
using Welnodex.V16.Windows.LanGatewaySettingsUI.Views;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Unity;
using Prism.Regions;
using Welnodex.V16.Windows.TimerSettingsUI.Views;

namespace Welnodex.V16.Windows.LanGatewaySettingsUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;

        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _container = container;
            RegionManager = regionManager;

            ViewNames.LanGatewaySettingsViewUri = new Uri("/LanGatewaySettingsView", UriKind.Relative);
            ViewNames.LanChangePinViewUri = new Uri("/LanChangePinView", UriKind.Relative);
            ViewNames.ExportAstroYearViewUri = new Uri("/ExportAstroYearView", UriKind.Relative);

            // The registration names match the paths of the URIs set above, because Prism looks up
            // the navigation target by the URI's name. Renaming one without the other breaks
            // navigation to that view.
            container.RegisterType<object, LanGatewaySettingsView>("LanGatewaySettingsView");
            container.RegisterType<object, LanChangePinView>("LanChangePinView");
            container.RegisterType<object, ExportAstroYearView>("ExportAstroYearView");
        }

        internal void OpenSearchMap()
        {
            RegionManager.RequestNavigate("PopupRegion", ViewNames.MapControlViewUri);
        }

        internal void OpenLanFirmwareUpdate()
        {
            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanFirmwareUpdateViewUri);
        }

        /// <summary>
        /// The view model passes true when the gateway is not yet PIN protected. Exactly one of
        /// SetPin or ChangePin is added, so the shared LanChangePinView can tell which mode it was
        /// opened in.
        /// </summary>
        internal void OpenChangePin(bool setPin)
        {
            NavigationParameters navigationParameters = new NavigationParameters();

            if (setPin)
                navigationParameters.Add("SetPin", true);
            else
                navigationParameters.Add("ChangePin", true);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanChangePinViewUri, navigationParameters);
        }
        /// <summary>
        /// The guid comes from the AddLanGatewayToCloudCommand parameter and reaches the
        /// new-gateway view as LanGatewayId.
        /// </summary>
        internal void OpenNewLanGatewayView(Guid guid)
        {
            NavigationParameters navigationParameters = new NavigationParameters();
            navigationParameters.Add("LanGatewayId", guid);
            RegionManager.RequestNavigate("PopupRegion", ViewNames.NewLanGatewayViewUri, navigationParameters);
        }

        /// <summary>
        /// EnterPin and RemovePin (below) open the same LanChangePinView as the set and change
        /// cases, told apart only by which flag is present.
        /// </summary>
        internal void OpenPinEnterView()
        {
            NavigationParameters navigationParameters = new NavigationParameters() { { "EnterPin", true } };
            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanChangePinViewUri, navigationParameters);
        }

        internal void OpenPinRemoveView()
        {
            NavigationParameters navigationParameters = new NavigationParameters() { { "RemovePin", true } };
            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanChangePinViewUri, navigationParameters);
        }

        /// <summary>
        /// DeviceType is fixed to "LanGateway" so the export view knows which device kind it
        /// serves.
        /// </summary>
        internal void OpenExportAstroYearDialog()
        {
            NavigationParameters navigationParameters = new NavigationParameters();
            navigationParameters.Add("DeviceType", "LanGateway");
            RegionManager.RequestNavigate("PopupRegion", ViewNames.ExportAstroYearViewUri, navigationParameters);
        }
    }
}
