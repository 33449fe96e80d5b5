using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.StatusbarUI.Controller;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Prism.Commands;
using Prism.Events;
using Unity;

namespace Welnodex.V16.Windows.StatusbarUI.ViewModels
{
    /// <summary>
    /// Statusbar of the selected timer: reads its program from the timer and sends it to the timer
    /// (a Bluetooth timer through the connection manager, a LAN timer through its gateway), and
    /// opens the print preview, the apply template and the control dialog. A Bluetooth timer that
    /// asks for its PIN gets the PIN view.
    /// </summary>
    public class StatusbarViewModel : ViewModelBase
    {
        #region Member

        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IConnectionManager _connectionManager;

        private bool _isTransmitting;

        private ICommand _receiveCommand;
        private ICommand _sendCommand;
        private ICommand _printCommand;
        private ICommand _applyTemplateCommand;
        private ICommand _controlCommand;

        #endregion Member

        #region Constructors

        public StatusbarViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator)
        {
            _container = container;
            _dataService = dataService;
            _eventAggregator = eventAggregator;
            _connectionManager = _container.Resolve<IConnectionManager>();

            _connectionManager.PinRequired += OnPinRequired;
            // The transmit dialog's single-timer send ends here.
            _eventAggregator.GetEvent<SendProgramEvent>().Subscribe(Send);
            _dataService.PropertyChanged += OnDataServicePropertyChanged;
        }

        #endregion Constructors

        #region Properties

        public ITimer SelectedTimer => _dataService.SelectedTimer;

        public bool IsTransmitting
        {
            get => _isTransmitting;
            set
            {
                _isTransmitting = value;
                NotifyPropertyChanged(nameof(IsTransmitting));
            }
        }

        public ICommand ReceiveCommand => _receiveCommand ?? (_receiveCommand = new DelegateCommand<object>(Receive));
        public ICommand SendCommand => _sendCommand ?? (_sendCommand = new DelegateCommand<object>(OpenSend));
        public ICommand PrintCommand => _printCommand ?? (_printCommand = new DelegateCommand<object>(Print));
        public ICommand ApplyTemplateCommand => _applyTemplateCommand ?? (_applyTemplateCommand = new DelegateCommand<object>(ApplyTemplate));
        public ICommand ControlCommand => _controlCommand ?? (_controlCommand = new DelegateCommand<object>(OpenControl));

        #endregion Properties

        #region Command Executes

        private async void Receive(object obj)
        {
            if (SelectedTimer.IsLanTimer)
            {
                TransmitLanTimer(true, null);
            }
            else if (await ConnectTimer())
            {
                _connectionManager.ReceiveTimerSettingsAndTimerProgram();
            }
        }

        /// <summary>
        /// A LAN timer in a group gets the transmit dialog, which offers the single timer or its
        /// whole group; every other timer is sent to at once.
        /// </summary>
        private void OpenSend(object obj)
        {
            if (SelectedTimer.IsLanTimer && _dataService.IsTimerInGroup(SelectedTimer.TimerID))
            {
                _container.Resolve<RegionController>().OpenTransmitDialog();
            }
            else
            {
                Send(obj);
            }
        }

        private async void Send(object obj)
        {
            if (SelectedTimer.IsLanTimer)
            {
                TransmitLanTimer(false, null);
            }
            else if (await ConnectTimer())
            {
                _connectionManager.SendTimerSettingsAndTimerProgram();
            }
        }

        private void Print(object obj)
        {
            _container.Resolve<RegionController>().NavigateToPrintPreviewView();
        }

        private void ApplyTemplate(object obj)
        {
            _container.Resolve<RegionController>().OpenApplyTemplateDialog(SelectedTimer.TimerID);
        }

        /// <summary>
        /// The control dialog reads the timer over Bluetooth, so the timer is connected first.
        /// </summary>
        private async void OpenControl(object obj)
        {
            if (await ConnectTimer())
            {
                _container.Resolve<RegionController>().OpenControlDialog();
            }
        }

        #endregion Command Executes

        #region Private methodes

        /// <summary>
        /// Connects the selected Bluetooth timer unless it is connected; the connection manager
        /// reports the end of connecting (connected, offline, failed or a cancelled PIN) through
        /// ConnectingStopped.
        /// </summary>
        private async Task<bool> ConnectTimer()
        {
            if (_connectionManager.IsTimerConnected)
            {
                return true;
            }

            var stopped = new TaskCompletionSource<bool>();
            EventHandler onStopped = (s, e) => stopped.TrySetResult(_connectionManager.IsTimerConnected);
            _connectionManager.ConnectingStopped += onStopped;
            try
            {
                if (!await _connectionManager.Connect())
                {
                    return _connectionManager.IsTimerConnected;
                }

                return await stopped.Task;
            }
            finally
            {
                _connectionManager.ConnectingStopped -= onStopped;
            }
        }

        /// <summary>
        /// Reads or sends the selected LAN timer's program through its gateway: over LAN when the
        /// gateway answers there, else through the cloud (whose read answer the data service takes).
        /// A refused PIN opens the PIN entry, and the entered PIN starts the same job again.
        /// </summary>
        private async void TransmitLanTimer(bool receive, string pin, object childWindow = null)
        {
            ITimer timer = SelectedTimer;
            ILanGateway lanGateway = _dataService.GetLanGatewayByTimerId(timer.TimerID);
            if (lanGateway == null || (!lanGateway.LanOnlineState && !lanGateway.AwsOnlineState))
            {
                CustomMessageBox.Show("lanGatewayOffline", "error");
                return;
            }

            pin = pin ?? (string.IsNullOrEmpty(lanGateway.Pin) ? lanGateway.TemporaryPin : lanGateway.Pin);
            ConnectionResult result;

            IsTransmitting = true;
            if (lanGateway.LanOnlineState)
            {
                result = receive
                    ? await _connectionManager.LanConnection.ReceiveProgram(lanGateway.NetConfig.GetAddress(), lanGateway.NetConfig.Port,
                        lanGateway.NetConfig.MacAddress, pin, timer.SystemCount.ToString())
                    : await _connectionManager.LanConnection.SendProgram(lanGateway, pin, timer.SystemCount.ToString(), timer.TimerProgram);
            }
            else
            {
                result = receive
                    ? await _connectionManager.AwsConnection.ReceiveProgram(lanGateway.LanGatewayId.ToString(), timer.SystemCount)
                    : await _connectionManager.AwsConnection.SendProgram(lanGateway.LanGatewayId.ToString(), timer.SystemCount, timer.TimerProgram);
            }
            IsTransmitting = false;

            if (result.Successful)
            {
                if (result.Result is ITimerProgram program)
                {
                    timer.TimerProgram = program;
                    _dataService.SaveTimer(timer);
                }

                ChildWindowHelper.Close(childWindow);
                CustomMessageBox.PopUp(receive ? "readsuccess" : "transmitsuccess", "transmit", 2000);
            }
            else if (result.Message != null && result.Message.Contains("Forbidden"))
            {
                if (receive)
                {
                    _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredReceive);
                }
                else
                {
                    _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredSend);
                }
                _container.Resolve<RegionController>().OpenPinEnterView(timer.SystemCount);
            }
            else
            {
                ChildWindowHelper.Close(childWindow);
                CustomMessageBox.Show(receive ? "failedToReadData" : "sendingError", "error");
            }
        }

        #endregion Private methodes

        #region Event callbacks

        /// <summary>
        /// One answer per prompt; "false" means the entry was cancelled.
        /// </summary>
        private void OnPinEnteredReceive(object[] values)
        {
            _eventAggregator.GetEvent<PinEnteredEvent>().Unsubscribe(OnPinEnteredReceive);
            if (!"false".Equals(values[0]))
            {
                TransmitLanTimer(true, values[0] as string, values[1]);
            }
        }

        private void OnPinEnteredSend(object[] values)
        {
            _eventAggregator.GetEvent<PinEnteredEvent>().Unsubscribe(OnPinEnteredSend);
            if (!"false".Equals(values[0]))
            {
                TransmitLanTimer(false, values[0] as string, values[1]);
            }
        }

        /// <summary>
        /// Raised by the Bluetooth connection off the UI thread while connecting; the PIN view
        /// answers through the connection manager.
        /// </summary>
        private void OnPinRequired(object sender, DeviceConnectionEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => _container.Resolve<RegionController>().OpenPinView(e.TimerName));
        }

        private void OnDataServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_dataService.SelectedTimer))
            {
                NotifyPropertyChanged(nameof(SelectedTimer));
            }
        }

        #endregion Event callbacks
    }
}
