/*
 * Sets up the timer program screen through Prism regions. The constructor stores the region
 * manager, assigns the TimerProgramView URI and registers that view by name in the Unity
 * container. InitializeViews then fills the status bar, data, chart and settings regions.
 * OpenSwitchingProgramNameDialog shows the name dialog in the popup region.
 */
using System;
using System.Linq;
using Prism.Events;
using Prism.Regions;
using Welnodex.V16.Windows.ChartUI.Views;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerProgramUI.Views;
using Unity;
using Unity.Resolution;

namespace Welnodex.V16.Windows.TimerProgramUI.Controller
{
  public class RegionController: RegionControllerBase
    {
     #region Variables
  
        private readonly IUnityContainer _container;
    
       private IEventAggregator _eventAggregator;
     
       #endregion      
  
     #region Constructor

        public RegionController(IUnityContainer container,
                           IRegionManager regionManager,
                           IEventAggregator eventAggregator)

        {
            _container = container;
            RegionManager = regionManager;
            _eventAggregator = eventAggregator;
            // The name used at registration matches the URI text after the slash, so a navigation
            // request to this URI can resolve TimerProgramView by that name.
            ViewNames.TimerProgramViewUri = new Uri(@"/TimerProgramView", UriKind.Relative);
            _container.RegisterType<object, TimerProgramView>("TimerProgramView");
   
        }

        #endregion

        #region Methods
  
        internal void InitializeViews()
        {  
         
            RegionManager.RequestNavigate("StatusbarRegion", ViewNames.StatusbarViewUri);
            RegionManager.RequestNavigate("TimerProgramDataRegion", ViewNames.TimerProgramDataViewUri);
            // The override hands "YearChart" to the chartName constructor parameter; the chart is
            // added and activated directly rather than navigated to. A year chart already in the
            // region is reused, so each call does not add another.
            ChartView View = RegionManager.Regions["ChartRegion"].Views.OfType<ChartView>().FirstOrDefault(x => x.ViewName == "YearChart");
            if (View == null)
            {
                View = _container.Resolve<ChartView>(new ParameterOverride("chartName", "YearChart"));
                RegionManager.AddToRegion("ChartRegion", View);
            }
            // Activation runs even when an existing chart was found, so a reused year chart
            // becomes the active view again.
            RegionManager.Regions["ChartRegion"].Activate(View);
            RegionManager.RequestNavigate("TimerSettingsRegion", ViewNames.TimerSettingsViewUri);
        }

        internal void OpenSwitchingProgramNameDialog()
        {
            // The request only starts navigation; nothing here waits for or reads the dialog's
            // outcome.
            RegionManager.RequestNavigate("PopupRegion", ViewNames.SwitchingProgramNameViewUri);
        }
  
        #endregion
    }
}
