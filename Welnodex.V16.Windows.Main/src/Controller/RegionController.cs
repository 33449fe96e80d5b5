using System;
using Prism.Regions;
using Unity;
using Welnodex.V16.Windows.Main.Views;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.Main.Controller
{
    /// <summary>
    /// Routes views into three Prism regions: "MainRegion" for whole screens, "TimerListRegion" for
    /// the list pane and "TimerDataRegion" for the detail pane, and opens the map search in
    /// "PopupRegion". Region names must match the names registered in XAML.
    /// </summary>
    public class RegionController
    {
        private readonly IRegionManager _regionManager;

        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _regionManager = regionManager;

            // The URI and the registration name must both be the class name, or navigation to the
            // settings view will not find it.
            ViewNames.SettingsViewUri = new Uri($"/{nameof(SettingsView)}", UriKind.Relative);
            container.RegisterType<object, SettingsView>(nameof(SettingsView));
        }

        internal void NavigateToSettings()
        {
            _regionManager.RequestNavigate(
                "MainRegion",
                ViewNames.SettingsViewUri);
        }

        /// <summary>
        /// Opens the map search as a popup; it returns the location to the settings view.
        /// </summary>
        internal void OpenSearchMap()
        {
            _regionManager.RequestNavigate("PopupRegion", ViewNames.MapControlViewUri);
        }

        internal void NavigateToTimerOverview()
        {
            _regionManager.RequestNavigate(
                "MainRegion",
                ViewNames.TimerOverviewViewUri);
        }


        internal void NavigateToTimerList(string timerType)
        {
            var navigationParameters = new NavigationParameters();
            // The target view reads the timer type back under the key "TimerType", so both sides
            // must use the same key.
            navigationParameters.Add("TimerType", timerType);
         
            _regionManager.RequestNavigate(
                "TimerListRegion",
                ViewNames.TimerListViewUri,
                navigationParameters);
        }


        internal void NavigateToTimerProgram()
        {
            _regionManager.RequestNavigate(
                "TimerDataRegion",
                ViewNames.TimerProgramViewUri);
        }

        /// <summary>
        /// Shares the list pane with the timer list, so the gateway list replaces it.
        /// </summary>
        internal void NavigateToLanGatewayList()
        {
            _regionManager.RequestNavigate(
                "TimerListRegion",
                ViewNames.LanGatewayListViewUri);
        }

        /// <summary>
        /// Shares the detail pane with the timer program view.
        /// </summary>
        internal void NavigateToLanGatewayData()
        {
            _regionManager.RequestNavigate(
                "TimerDataRegion",
                ViewNames.LanGatewayDataViewUri);
        }
    }
}
