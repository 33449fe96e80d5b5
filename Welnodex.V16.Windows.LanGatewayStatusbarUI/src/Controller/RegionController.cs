/*
 * Sets up navigation for the LAN gateway status bar. The constructor keeps the container and
 * region manager, assigns the view's relative URI and registers LanGatewayStatusbarView under a
 * string key so Prism can build it by name. OpenPinEnterView later uses the same region manager to
 * show the PIN view in the popup region.
 */
using Prism.Regions;
using Unity;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.LanGatewayStatusbarUI.Views;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System;

namespace Welnodex.V16.Windows.LanGatewayStatusbarUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        #region Fields
        private readonly IUnityContainer _container;
        #endregion


        #region Constructor
        /// <summary>
        /// Region Controller manages the Region Activation/-Deactivation in Prism.
        /// </summary>
        /// <param name="container"></param>
        /// <param name="regionManager"></param>
        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _container = container;
            // RegionManager comes from the base class, and OpenPinEnterView navigates with it.
            RegionManager = regionManager;

            // Register uris
            ViewNames.LanGatewayStatusbarViewUri = new Uri("/LanGatewayStatusbarView", UriKind.Relative);

            // Register views
            _container.RegisterType<object, LanGatewayStatusbarView>("LanGatewayStatusbarView");
        }
        #endregion

        internal void OpenPinEnterView()
        {
            // EnterPin is set to true and SysCount to -1; the view that receives them decides what
            // they mean.
            var parameters = new NavigationParameters { { "EnterPin", true }, { "SysCount", -1 } };
            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanChangePinViewUri, parameters);
        }
    }
}
