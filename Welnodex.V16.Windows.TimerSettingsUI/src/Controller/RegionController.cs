/*
 * Turns timer-settings UI requests into Prism navigations into the region named "PopupRegion", and
 * each navigation passes keys that tell the target view which mode to open in. The constructor
 * must run before any Open method that uses the three timer view URIs, because it writes those
 * URIs into the static ViewNames and registers the matching views in the Unity container. Timer
 * PIN methods target TimerChangePinViewUri, while LAN PIN methods target LanChangePinViewUri and
 * also pass SysCount. The map opener reads MapControlViewUri from ViewNames without setting it.
 */
using System;
using Unity;
using Prism.Regions;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.TimerSettingsUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;

        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _container = container;
            RegionManager = regionManager;

            // ViewNames is static, so these values are shared with every other reader of those
            // properties, and a second construction overwrites them with equal values.
            ViewNames.TimerSettingsViewUri = new Uri("/TimerSettingsView", UriKind.Relative);
            ViewNames.TimerChangePinViewUri = new Uri("/TimerChangePinView", UriKind.Relative);
            ViewNames.ExportAstroYearViewUri = new Uri("/ExportAstroYearView", UriKind.Relative);

            // Each view is registered as object under the name that matches its URI path, so Prism
            // can resolve, for example, /TimerChangePinView to a TimerChangePinView instance.
            _container.RegisterType<object, Views.TimerSettingsView>("TimerSettingsView");
            _container.RegisterType<object, Views.TimerChangePinView>("TimerChangePinView");
            _container.RegisterType<object, Views.ExportAstroYearView>("ExportAstroYearView");
        }


        internal void OpenSearchMap()
        {
            RegionManager.RequestNavigate("PopupRegion", ViewNames.MapControlViewUri);
        }

        internal void OpenExportAstroYearDialog()
        {
            NavigationParameters navigationParam = new NavigationParameters();
            // "Timer" under DeviceType is the only parameter the export dialog receives from here.
            navigationParam.Add("DeviceType", "Timer");

            RegionManager.RequestNavigate("PopupRegion", ViewNames.ExportAstroYearViewUri, navigationParam);
        }

        internal void OpenChangePinTimer(bool setPin)
        {
            NavigationParameters navigationParam = new NavigationParameters();
            // Exactly one mode key is added: true gives SetPin=true and false gives
            // ChangePin=true, so the view never sees both keys.
            if (setPin)
                navigationParam.Add("SetPin", setPin);
            else
                navigationParam.Add("ChangePin", true);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.TimerChangePinViewUri, navigationParam);
        }

        internal void OpenPinEnterViewTimer()
        {
            NavigationParameters navigationParam = new NavigationParameters();
            navigationParam.Add("EnterPin", true);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.TimerChangePinViewUri, navigationParam);
        }

        internal void OpenPinRemoveViewTimer()
        {
            NavigationParameters navigationParam = new NavigationParameters();
            navigationParam.Add("RemovePin", true);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.TimerChangePinViewUri, navigationParam);
        }

        internal void OpenChangePinLan(int sysCount, bool setPin)
        {
            NavigationParameters navigationParam = new NavigationParameters();
            if (setPin)
                navigationParam.Add("SetPin", setPin);
            else
                navigationParam.Add("ChangePin", true);

            // Example: OpenChangePinLan(3, false) sends ChangePin=true and SysCount=3.
            navigationParam.Add("SysCount", sysCount);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanChangePinViewUri, navigationParam);
        }

        internal void OpenPinEnterViewLan(int sysCount)
        {
            NavigationParameters navigationParam = new NavigationParameters();
            navigationParam.Add("EnterPin", true);
            navigationParam.Add("SysCount", sysCount);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanChangePinViewUri, navigationParam);
        }

        internal void OpenPinRemoveViewLan(int sysCount)
        {
            NavigationParameters navigationParam = new NavigationParameters();
            navigationParam.Add("RemovePin", true);
            navigationParam.Add("SysCount", sysCount);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.LanChangePinViewUri, navigationParam);
        }
    }
}
