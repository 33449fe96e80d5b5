/*
 * Sets up navigation for the status bar's popup dialogs and opens them on request. The constructor
 * writes three relative view URIs into the shared ViewNames and registers the matching view types
 * by name in the container. Each Open and Navigate method then asks the region manager to navigate
 * the "PopupRegion" region to one of these URIs. Some navigations also pass parameters that the
 * target view reads when it is navigated to.
 */
using System;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.StatusbarUI.Views;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.StatusbarUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;

        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _container = container;
            RegionManager = regionManager;

            // These URIs are written into static ViewNames fields, so every reader of ViewNames
            // sees them once this constructor has run. Each path after the slash matches a
            // registration name below, which is how navigation finds the view.
            ViewNames.StatusbarViewUri = new Uri("/StatusbarView", UriKind.Relative);
            ViewNames.PinViewUri = new Uri("/PinView", UriKind.Relative);
            ViewNames.TransmitDialogViewUri = new Uri("/TransmitDialogView", UriKind.Relative);


            // Prism navigation resolves a view as object by the name taken from the URI. Without
            // these named registrations, a RequestNavigate to "/StatusbarView", "/PinView" or
            // "/TransmitDialogView" would find no view to create.
            container.RegisterType<object, StatusbarView>("StatusbarView");
            container.RegisterType<object, PinView>("PinView");
            container.RegisterType<object, TransmitDialogView>("TransmitDialogView");
        }

        internal void NavigateToPrintPreviewView()
        {
            RegionManager.RequestNavigate("PopupRegion", ViewNames.PrintPreviewViewUri);
        }

        internal void OpenApplyTemplateDialog(Guid timerId)
        {
            var param = new NavigationParameters();
            param.Add("TimerId", timerId);
            RegionManager.RequestNavigate("PopupRegion", ViewNames.ApplyTemplateViewUri, param);
        }

        internal void OpenControlDialog()
        {
            RegionManager.RequestNavigate("PopupRegion", ViewNames.TimerControlViewUri);
        }

        internal void OpenPinView(string message)
        {
            var param = new NavigationParameters();
            param.Add("Message", message);
            RegionManager.RequestNavigate("PopupRegion", ViewNames.PinViewUri, param);
        }

        internal void OpenTransmitDialog()
        {
            RegionManager.RequestNavigate("PopupRegion", ViewNames.TransmitDialogViewUri);
        }

        /// <summary>
        /// Opens the PIN view in enter mode with no gateway id. SysCount defaults to -1 when the
        /// caller passes nothing.
        /// </summary>
        internal void OpenPinEnterView(int sysCount = -1)
        {
            var param = new NavigationParameters();
            param.Add("EnterPin", true);
            param.Add("SysCount", sysCount);
            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanChangePinViewUri, param);
        }

        /// <summary>
        /// Opens the same PIN view for one LAN gateway. The view receives EnterPin=true, the
        /// gateway's id and SysCount fixed at -1.
        /// </summary>
        internal void OpenPinEnterView(Guid lanGatewayId)
        {
            var param = new NavigationParameters();
            param.Add("EnterPin", true);
            param.Add("LanGatewayId", lanGatewayId);
            param.Add("SysCount", -1);
            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanChangePinViewUri, param);
        }
    }
}
