/*
 * Registers the timer control popup view and sends the popup region to other views. The
 * constructor keeps the region manager, sets the timer control view's relative URI and registers
 * TimerControlView for navigation.
 */
using Prism.Regions;
using System;
using Unity;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.TimerControlUI.Views;

namespace Welnodex.V16.Windows.TimerControlUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            RegionManager = regionManager;

            ViewNames.TimerControlViewUri = new Uri("/TimerControlView", UriKind.Relative);

            // The registration name matches the URI path "TimerControlView", because Prism
            // resolves a navigation target by that name.
            container.RegisterType<object, TimerControlView>("TimerControlView");
        }

        internal void NavigateToFirmwareUpdate(IFirmwareDevices firmwareDevices)
        {
            NavigationParameters parameters = new NavigationParameters
            {
                { ParameterNames.FirmwareDevices, firmwareDevices }
            };

            // The firmware devices travel as a navigation parameter, so the target view reads them
            // from its navigation context.
            RegionManager.RequestNavigate("PopupRegion", ViewNames.FirmwareUpdateViewUri, parameters);
        }
    }
}
