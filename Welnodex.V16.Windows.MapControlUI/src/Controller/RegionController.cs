/*
 * Returns the user from the map view to whichever settings view is currently loaded, optionally
 * carrying a chosen location as navigation parameters. The constructor publishes the map view's
 * URI and registers the view so Prism can resolve it by name. Both NavigateBack overloads go
 * through Navigate, which picks the target region and passes the request to NavigateToRegion.
 */
using System;
using System.Linq;
using Welnodex.V16.Windows.MapControlUI.Views;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using MapControl;
using Prism.Regions;
using Unity;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.MapControlUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        /// <summary>
        /// Used only to register the map view during construction.
        /// </summary>
        private readonly IUnityContainer _container;


        public RegionController(IUnityContainer container, IRegionManager regionManager) : base()
        {
            _container = container;
            RegionManager = regionManager;

            // Builds a relative URI of "/" followed by the view string and stores it in the static
            // ViewNames, where other navigation code can read it.
            ViewNames.MapControlViewUri = new Uri(@"/" + ViewNames.MapControlViewUriString, UriKind.Relative);
            // Registering the view as object under its view name lets Prism create a
            // MapControlView when a navigation request names it.
            _container.RegisterType<object, MapControlView>(ViewNames.MapControlViewName);
        }

        /// <summary>
        ///  Navigate back to the open settings view (timer settings, gateway settings or main settings) without parameters.
        /// </summary>
        internal void NavigateBack()
        {
            Navigate(null);
        }

        /// <summary>
        ///  Navigate back to the open settings view (timer settings, gateway settings or main settings), passing the selected location.
        /// </summary>
        internal void NavigateBack(Location location)
        {

            // The keys "Latitude" and "Longitude" must match what the target settings view reads;
            // a null location passes no parameters, as NavigateBack() does.
            NavigationParameters parameter = location == null ? null : new NavigationParameters
            {
                { "Latitude", location.Latitude },
                { "Longitude", location.Longitude }
            };
            Navigate(parameter);
        }

        private void Navigate(NavigationParameters parameter)
        {
            // The views are dynamic, so ViewName and IsLoaded are bound at runtime, and a view
            // lacking either member fails then rather than at compile time.
            dynamic timerController = RegionManager.Regions["TimerSettingsRegion"].Views.FirstOrDefault(x => ((dynamic)x).ViewName == ViewNames.TimerSettingsViewName);
            // The gateway region is queried only when it is registered; otherwise its candidate is
            // null and that branch is skipped.
            dynamic gatewayController = RegionManager.Regions.ContainsRegionWithName("LanGatewaySettingsRegion") ? RegionManager.Regions["LanGatewaySettingsRegion"].Views.FirstOrDefault(x => ((dynamic)x).ViewName == ViewNames.LanGatewaySettingsViewName) : null;
            dynamic regionController = RegionManager.Regions["MainRegion"].Views.FirstOrDefault(x => ((dynamic)x).ViewName == ViewNames.SettingsViewName);
            // Priority is timer settings, then gateway settings, then main settings; if none of
            // the three views is loaded, nothing is navigated.
            if (timerController != null && timerController.IsLoaded)
            {
                NavigateToRegion("TimerSettingsRegion", ViewNames.TimerSettingsViewUri, parameter);
            }
            else if (gatewayController != null && gatewayController.IsLoaded)
            {
                NavigateToRegion("LanGatewaySettingsRegion", ViewNames.LanGatewaySettingsViewUri, parameter);

            }
            else if (regionController != null && regionController.IsLoaded)
            {

                NavigateToRegion("MainRegion", ViewNames.SettingsViewUri, parameter);
            }
        }

        private void NavigateToRegion(string regionName, Uri viewUri, NavigationParameters parameter = null)
        {
            // A null parameter takes the overload without parameters, which is how NavigateBack()
            // and a null location reach the target.
            if (parameter != null)
            {
                RegionManager.RequestNavigate(regionName, viewUri, parameter);
            }
            else
            {
                RegionManager.RequestNavigate(regionName, viewUri);
            }
        }
    }
}
