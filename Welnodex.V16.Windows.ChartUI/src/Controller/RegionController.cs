/*
 * Sets the chart view URI and registers ChartView with the container on construction.
 * ShowChartOnRegion reuses the ChartRegion view whose ViewName matches, or resolves and adds a new
 * one, before activating it; print preview navigates PopupRegion with the image and parameters.
 */
using System;
using System.Linq;
using Welnodex.V16.Windows.ChartUI.Views;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Prism.Events;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.ChartUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;
        private IEventAggregator _eventAggregator;

        public RegionController(IUnityContainer container, IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            _container = container;
            RegionManager = regionManager;
            _eventAggregator = eventAggregator;

            // Writes a shared static value, so the relative URI /ChartView is set each time a
            // controller is built.
            ViewNames.ChartViewUri = new Uri(string.Format("/{0}", "ChartView"), UriKind.Relative);

            // The named registration lets the container resolve ChartView under the key ChartView.
            _container.RegisterType<object, ChartView>("ChartView");
        }

        internal void ShowChartOnRegion(string chartName)
        {
            // ViewName is read dynamically, so every view in the region needs that property.
            dynamic chartviewToSearch = RegionManager.Regions["ChartRegion"].Views.FirstOrDefault(x => ((dynamic)x).ViewName == chartName);

            if (chartviewToSearch == null)
            {
                // The override feeds chartName to the constructor parameter of that name.
                chartviewToSearch = _container.Resolve<ChartView>(new Unity.Resolution.ParameterOverride("chartName", chartName));
                RegionManager.AddToRegion("ChartRegion", chartviewToSearch);
            }

            RegionManager.Regions["ChartRegion"].Activate(chartviewToSearch);
        }


        internal void NavigateToPrintPreviewView(System.Windows.Media.Imaging.BitmapImage chartImage, Core.Interfaces.Helper.ChartParameter chartParameters)
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("ChartImage", chartImage);
            navigationParameters.Add("ChartParameters", chartParameters);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.PrintPreviewViewUri, navigationParameters);
        }

    }
}
