/*
 * Stores the region manager on the base class, sets the shared relative URIs for the two firmware
 * update views from their names, and registers both views in the Unity container under those
 * names.
 */
using System;
using Welnodex.V16.Windows.FirmwareUpdateUI.Views;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.FirmwareUpdateUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        #region Private Fields

        private readonly IUnityContainer _container;

        #endregion

        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _container = container;

            RegionManager = regionManager;

            ViewNames.FirmwareUpdateViewUri = new Uri($"/{ViewNames.FirmwareUpdateViewName}", UriKind.Relative);
            ViewNames.LanFirmwareUpdateViewUri = new Uri($"/{ViewNames.LanFirmwareUpdateViewName}", UriKind.Relative);

            // Each view is registered as object under its view name, which is the form Prism's
            // name-based region navigation asks the container for.
            _container.RegisterType<object, FirmwareUpdateView>(ViewNames.FirmwareUpdateViewName);
            _container.RegisterType<object, LanFirmwareUpdateView>(ViewNames.LanFirmwareUpdateViewName);
        }
    }
}
