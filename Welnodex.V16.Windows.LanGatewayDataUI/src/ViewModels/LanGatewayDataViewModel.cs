/*
 * Exposes the data service's selected LAN gateway and an hours:minutes clock string for binding.
 * It forwards the service's change notification for the selected gateway and refreshes the clock
 * once a second.
 */
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using System;
using System.Timers;
using Unity;

namespace Welnodex.V16.Windows.LanGatewayDataUI.ViewModels
{
    public class LanGatewayDataViewModel : ViewModelBase
    {
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;

        public ILanGateway SelectedLanGateway => _dataService.SelectedLanGateway;
        public string CurrentTime { get; set; }

        public LanGatewayDataViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;

            _dataService = dataService;
            _dataService.PropertyChanged += (s, e) =>
            {
                // Only the SelectedLanGateway change is forwarded; every other service property
                // change is ignored.
                if (e.PropertyName == nameof(IDataService.SelectedLanGateway))
                {
                    NotifyPropertyChanged(nameof(SelectedLanGateway));
                }
            };

            // Set before the timer starts so the clock shows at once instead of after the first
            // tick one second later.
            this.CurrentTime = DateTime.Now.ToString("HH:mm");
            this.NotifyPropertyChanged(nameof(CurrentTime));

            // Ticking every 1000 ms against an HH:mm format means a minute change appears within
            // about a second; Elapsed runs on a thread-pool thread, not the UI thread.
            var tmr = new Timer
            {
                Interval = 1000
            };
            tmr.Elapsed += tmr_Elapsed;
            tmr.Start();
        }

        private void tmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            CurrentTime = DateTime.Now.ToString("HH:mm");
            this.NotifyPropertyChanged(nameof(CurrentTime));
        }
    }
}
