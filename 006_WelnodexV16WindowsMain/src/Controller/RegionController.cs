using Prism.Regions;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.Main.Controller
{
    /// <summary>
    /// Routes views into three Prism regions: "MainRegion" for whole screens, "TimerListRegion" for
    /// the list pane and "TimerDataRegion" for the detail pane. Region names must match the names
    /// registered in XAML.
    /// </summary>
    public class RegionController
    {
        private readonly IRegionManager _regionManager;

        public RegionController(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        internal void NavigateToSettings()
        {
            _regionManager.RequestNavigate(
                "MainRegion",
                ViewNames.SettingsViewUri);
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
