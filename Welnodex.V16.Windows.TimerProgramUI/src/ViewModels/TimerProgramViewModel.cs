/*
 * Shows the data service's selected timer and a clock string to the view, and raises change
 * notifications so bindings stay current. A one-second timer rewrites the clock. When navigation
 * arrives with a timer selected, the region controller sets up its views; if the request carries a
 * NewTimerProgram parameter, it also opens the switching-program name dialog.
 */
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.TimerProgramUI.Controller;
using Prism.Regions;
using System;
using System.Timers;
using Unity;

namespace Welnodex.V16.Windows.TimerProgramUI.ViewModels
{
    public class TimerProgramViewModel : ViewModelBase, INavigationAware
    {
        readonly IUnityContainer _container;
        readonly IDataService _dataService;
        /// <summary>
        /// Reads through to the data service on each access, so its change notice must come from
        /// the handler wired in the constructor.
        /// </summary>
        public ITimer SelectedTimer => _dataService.SelectedTimer;
        public string CurrentTime { get; set; }

        public TimerProgramViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
            // The data service raises the change under its own name, so it is raised again here
            // for bindings to this view model.
            _dataService.PropertyChanged += (s, e) => { if (e.PropertyName == "SelectedTimer") NotifyPropertyChanged("SelectedTimer"); };
            // Set once up front so the clock shows before the first tick a second later, e.g.
            // "14:05" in 24-hour form.
            CurrentTime = DateTime.Now.ToString("HH:mm");
            NotifyPropertyChanged("CurrentTime");
            Timer tmr = new Timer(1000);
            tmr.Elapsed += tmr_Elapsed;
            tmr.Start();
        }
        private void tmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            CurrentTime = DateTime.Now.ToString("HH:mm");
            NotifyPropertyChanged("CurrentTime");
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (SelectedTimer != null)
            {
                RegionController regionController = _container.Resolve<RegionController>();
                regionController.InitializeViews();
                // A missing key yields null, so an ordinary navigation skips the dialog.
                if (navigationContext.Parameters["NewTimerProgram"] != null)
                    _container.Resolve<RegionController>().OpenSwitchingProgramNameDialog();
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this instance for every navigation to the view.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
