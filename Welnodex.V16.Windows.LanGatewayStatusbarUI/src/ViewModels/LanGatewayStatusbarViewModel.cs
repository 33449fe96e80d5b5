/*
 * Backs the LAN gateway status bar. It exposes the data service's selected gateway and reads
 * settings from it or sends settings to it, over the LAN connection when the gateway is LAN-online
 * and otherwise over the AWS connection. Two commands and two aggregator events start these flows;
 * the send event first waits until the gateway answers a status request on the LAN. When a
 * transfer fails with HTTP 403, the view model subscribes to PinEnteredEvent and opens the PIN
 * view; the handler then unsubscribes itself and retries with the entered PIN and the child
 * window. IsTransmitting is set while a transfer runs.
 */
using Prism.Events;
using Prism.Commands;
using Unity;
using System.Windows.Input;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Email;
using System.Linq;
using Welnodex.V16.Core.Interfaces.Services;
using System.ComponentModel;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Windows.PresentationUtility.Email;
using System.Threading.Tasks;
using Welnodex.V16.Core.Interfaces.PLC;
using Welnodex.V16.Windows.PresentationUtility.Events;
using System.Net;
using Welnodex.V16.Windows.PresentationUtility.Statics;
using Welnodex.V16.Windows.PresentationUtility.Names;
using System.Windows;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Windows.LanGatewayStatusbarUI.Controller;
using MahApps.Metro.SimpleChildWindow;

namespace Welnodex.V16.Windows.LanGatewayStatusbarUI.ViewModels
{
    public class LanGatewayStatusbarViewModel : ViewModelBase
    {
        /// <summary>
        /// IConnectionManager and RegionController are resolved from this container at each call
        /// instead of being injected.
        /// </summary>
        private readonly IUnityContainer _container;

        private IEventAggregator _eventAggregator;

        private IDataService _dataService;

        private bool _isTransmitting;

        #region Properties

        /// <summary>
        /// Reads through to the data service on every access; OnDataServicePropertyChanged raises
        /// the change notification for bindings.
        /// </summary>
        public ILanGateway SelectedLanGateway { get => _dataService.SelectedLanGateway; }

        public bool IsEMailClientInstalled => EMail.DefaultEmailClientExists;

        public bool HasBluetooth => WindowsVersion.HasBluetooth;

        public bool IsTransmitting
        {
            get => _isTransmitting;

            set
            {
                _isTransmitting = value;
                // Raised on every set, even when the value has not changed.
                NotifyPropertyChanged(nameof(IsTransmitting));
            }
        }
        #endregion

        #region Commands
        private ICommand _sendLanGatewayCommand;
        /// <summary>
        /// Created once on first access; the command parameter is ignored by SendLanGateway.
        /// </summary>
        public ICommand SendLanGatewayCommand => _sendLanGatewayCommand ?? (_sendLanGatewayCommand = new DelegateCommand<object>(SendLanGateway));

        private ICommand _receiveLanGatewayCommand;
        public ICommand ReceiveLanGatewayCommand => _receiveLanGatewayCommand ?? (_receiveLanGatewayCommand = new DelegateCommand<object>(ReceiveLanGateway));

        #endregion


        #region Constructor
        public LanGatewayStatusbarViewModel(IUnityContainer container, IEventAggregator eventAggregator,
            IDataService dataService)
        {
            _container = container;

            _eventAggregator = eventAggregator;

            _dataService = dataService;

            // The receive event shares its handler with the receive command. The send event goes
            // to the delayed path, which checks reachability before sending.
            _eventAggregator.GetEvent<ReceiveLanGatewaySettingsEvent>().Subscribe(ReceiveLanGateway);
            _eventAggregator.GetEvent<SendLanGatewaySettingsEvent>().Subscribe(SendLanGatewayDelayed);

            _dataService.PropertyChanged += OnDataServicePropertyChanged;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Tries up to 10 rounds with no pause between them. Each round pings the address and, if
        /// the ping succeeds, requests status; exceptions from the status call are swallowed so the
        /// next round still runs. For example, if status first succeeds in round 3, the loop breaks
        /// with tryCount at 2 and the LAN send starts. After 10 failed rounds, IsTransmitting is
        /// only cleared.
        /// </summary>
        private async void SendLanGatewayDelayed(object obj)
        {
            IsTransmitting = true;
            var tryCount = 0;
            bool isOnline = false;

            do
            {
                if (await _container.Resolve<IConnectionManager>().LanConnection.PingDevice(SelectedLanGateway.NetConfig.GetAddress()))
                {
                    try
                    {
                        if ((await _container.Resolve<IConnectionManager>()
                               .LanConnection.ReceiveStatus(SelectedLanGateway.NetConfig.GetAddress(),
                               SelectedLanGateway.NetConfig.Port)).Successful)
                        {
                            isOnline = true;
                            break;
                        }
                    }
                    catch {}
                }

                // Both a failed ping and a failed status request count as one try.
                tryCount++;
            } while (tryCount < 10);

            if (isOnline)
            {
                // onlyLan forces the LAN path even when LanOnlineState is false. No PIN is passed,
                // so a Forbidden reply leads SendSettings into the PIN flow.
                SendSettings(null, null, true);
            }
            else
            {
                IsTransmitting = false;
            }
           
        }

        /// <summary>
        /// Refuses to send while any connected timer is PIN protected without a stored PIN.
        /// Otherwise it sends with the gateway's stored PIN, which may be empty.
        /// </summary>
        private async void SendLanGateway(object obj)
        {
            if (IsConnectedTimerLocked(SelectedLanGateway))
            {
                CustomMessageBox.ShowOK("lockedTimers", "error", "ok");
            }
            else
            {
                SendSettings(SelectedLanGateway.Pin, null, false);
            }
        }

        /// <summary>
        /// An empty timer list gives false; otherwise the result is true when at least one timer is
        /// PIN protected but has no stored PIN. This is the same rule TimerIsLocked applies.
        /// </summary>
        private bool IsConnectedTimerLocked(ILanGateway selectedLanGateway)
        {          
            if(selectedLanGateway.LanGatewaySettings.ConnectedTimers != null && selectedLanGateway.LanGatewaySettings.ConnectedTimers.Count == 0)
            {
                return false;
            }

            if(selectedLanGateway.LanGatewaySettings.ConnectedTimers.Any(x =>  x.IsPinProtected && !x.IsPinStored))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// values[0] carries the PIN text and values[1] the child window; the literal "false" means
        /// entry was cancelled. It unsubscribes first so one entry is handled once; a further 403
        /// in SendSettings subscribes again.
        /// </summary>
        private async void OnPinEnteredSend(object[] values)
        {
            var pin = values[0] as string;
            _eventAggregator.GetEvent<PinEnteredEvent>().Unsubscribe(OnPinEnteredSend);

            if (!pin.Equals("false"))
            {
                SendSettings(pin, values[1], false);
            }          
        }

        /// <summary>
        /// For a PIN-protected gateway with no stored PIN, the PIN is asked for first and
        /// OnPinEnteredReceive continues the read with it.
        /// </summary>
        private async void ReceiveLanGateway(object obj)
        {
            if(SelectedLanGateway.IsPinProtected && string.IsNullOrEmpty(SelectedLanGateway.Pin))
            {
                _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredReceive);
                _container.Resolve<RegionController>().OpenPinEnterView();
                return;
            }
           
            ReceiveSettings(SelectedLanGateway.Pin);
        }

        private void OnPinEnteredReceive(object[] values)
        {
            var pin = values[0] as string;
            _eventAggregator.GetEvent<PinEnteredEvent>().Unsubscribe(OnPinEnteredReceive);

            if (!pin.Equals("false"))
            {
                ReceiveSettings(pin, values[1]);
            }
        }

        /// <summary>
        /// LAN is used when LanOnlineState is true and AWS only otherwise; with neither state set,
        /// nothing is read. The finally block clears IsTransmitting on every return, including the
        /// 403 branch, which has only opened the PIN view. A failed result whose Result is null
        /// shows no message.
        /// </summary>
        private async void ReceiveSettings(string pin, object childwindow = null)
        {
            try
            {
                if (SelectedLanGateway.LanOnlineState)
                {
                    if (!string.IsNullOrEmpty(SelectedLanGateway.NetConfig.GetAddress()))
                    {
                        IsTransmitting = true;
                        var res = await _container.Resolve<IConnectionManager>().LanConnection.ReceiveSettings(
                           SelectedLanGateway.NetConfig.GetAddress(), SelectedLanGateway.NetConfig.Port,
                           SelectedLanGateway.NetConfig.MacAddress, pin);

                        if (!res.Successful)
                        {
                            if (res.Result != null)
                            {
                                // On failure, Result holds the HTTP status; Forbidden is treated
                                // as a rejected or missing PIN.
                                if (((HttpStatusCode)res.Result) == HttpStatusCode.Forbidden)
                                {
                                    // The "pinFailed" popup appears only when a PIN was actually
                                    // tried, either from the child window or a stored one. The
                                    // 2000 ms wait equals the popup's duration, so the PIN view
                                    // opens after the popup is gone.
                                    if(childwindow != null || !string.IsNullOrEmpty(pin))
                                    {
                                        CustomMessageBox.PopUp("pinFailed", "transmit", 2000);
                                        await Task.Delay(2000);
                                    }
                                   
                                    _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredReceive);
                                    _container.Resolve<RegionController>().OpenPinEnterView();
                                    return;
                                }
                                else
                                {
                                    CustomMessageBox.Show("failedToReadData", "error");
                                    if (childwindow != null)
                                    {
                                        (childwindow as ChildWindow).IsOpen = false;
                                    }
                                    return;
                                }
                            }
                        }
                        else
                        {                            
                            var selectedLw = res.Result as ILanGateway;

                            // For gateways flagged IsFromStatus, the read object replaces the
                            // stored entry: status is copied onto it, the old entry is deleted,
                            // and the new one is added and selected, so SelectedLanGateway then
                            // returns the new object. Otherwise the read settings are merged into
                            // the existing object.
                            if (SelectedLanGateway.IsFromStatus)
                            {
                                selectedLw.ApplyStatus(SelectedLanGateway);

                                _dataService.DeleteLanGateway(SelectedLanGateway.LanGatewayId);
                                _dataService.AddLanGateway(selectedLw);
                                _dataService.SetSelectedLanGateway(selectedLw.LanGatewayId);
                            }
                            else
                            {
                                SelectedLanGateway.OverrideSettings(selectedLw);
                            }

                            // Saves whichever gateway is selected at this point, so in the
                            // replacement case it is the new object.
                            _dataService.SaveSelectedLanGateway();

                            if (childwindow != null)
                            {
                                (childwindow as ChildWindow).IsOpen = false;
                            }

                            CustomMessageBox.PopUp("readsuccess", "transmit", 2000);
                            return;
                            
                        }
                    }
                    else
                    {
                        CustomMessageBox.Show("noIpAdr", "error");
                        return;
                    }
                }
                else if (SelectedLanGateway.AwsOnlineState)
                {
                    // The AWS read takes only the gateway id and no PIN, so this branch never
                    // enters the PIN flow.
                    IsTransmitting = true;
                    var res = await _container.Resolve<IConnectionManager>().AwsConnection.ReceiveSettings(SelectedLanGateway.LanGatewayId);
                    if (res.Successful)
                    {
                        SelectedLanGateway.OverrideSettings(res.Result as ILanGateway);
                        _dataService.SaveSelectedLanGateway();
                        CustomMessageBox.PopUp("readsuccess", "transmit", 2000);
                        return;
                    }
                    else
                    {
                        CustomMessageBox.Show("failedToReadData", "error");
                    }
                }              
            }
            finally 
            { 
                IsTransmitting = false;
            }
        }

        /// <summary>
        /// LAN is chosen when LanOnlineState is true or onlyLan is set. Otherwise AWS is used, but
        /// only when no connected timer is locked. IsTransmitting is cleared at the end of each
        /// path.
        /// </summary>
        private async void SendSettings(string pin, object childwindow = null, bool onlyLan = false)
        {
            IsTransmitting = true;

            ConnectionResult res = null;

            if (SelectedLanGateway.LanOnlineState || onlyLan)
            {
                res = await _container.Resolve<IConnectionManager>().LanConnection.SendSettings(SelectedLanGateway, pin);
            }
            else
            {
                if(!TimerIsLocked(SelectedLanGateway))
                {
                    res = await _container.Resolve<IConnectionManager>().AwsConnection.SendSettings(SelectedLanGateway);
                }
                else
                {
                    CustomMessageBox.Show("oneOrMoreTimerLocked", "error");
                    IsTransmitting = false;
                    return;
                }
            }
            

            // A failure whose Result is null shows no message and only clears IsTransmitting.
            if (!res.Successful)
            {
                if (res.Result != null)
                {
                    // The type test also accepts a Result that is not a status code; that case
                    // falls through to the generic sending error.
                    if (res.Result is HttpStatusCode statusCode && statusCode == HttpStatusCode.Forbidden)
                    {
                        if (childwindow != null || !string.IsNullOrEmpty(pin))
                        {
                            CustomMessageBox.PopUp("pinFailed", "transmit", 2000);
                            await Task.Delay(2000);
                        }
                        
                        // The send handler is subscribed here, so the entered PIN retries the send
                        // and not a read.
                        _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredSend);
                        _container.Resolve<RegionController>().OpenPinEnterView();
                    }
                    else
                    {
                        CustomMessageBox.Show("sendingError", "error");
                        if (childwindow != null)
                        {
                            (childwindow as ChildWindow).IsOpen = false;
                        }
                    }
                }
            }
            else
            {
                if (childwindow != null)
                {
                    (childwindow as ChildWindow).IsOpen = false;
                }

                // The data service is told about the updated gateway only after a successful send.
                _dataService.LanGatewayUpdated(SelectedLanGateway);
                CustomMessageBox.PopUp("transmitsuccess", "transmit", 2000);
            }

            IsTransmitting = false;
        }

        /// <summary>
        /// Returns true at the first connected timer that is PIN protected without a stored PIN; an
        /// empty list returns false.
        /// </summary>
        private static bool TimerIsLocked(ILanGateway selectedLanGateway)
        {
            foreach(var conTimer in selectedLanGateway.LanGatewaySettings.ConnectedTimers)
            {
                if(conTimer.IsPinProtected && !conTimer.IsPinStored)
                {
                    return true;
                }
            }
            return false;
        }

        private void OnDataServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the SelectedLanGateway change is forwarded; other data service properties are
            // ignored.
            if (e.PropertyName.Equals("SelectedLanGateway"))
            {
                NotifyPropertyChanged(nameof(SelectedLanGateway));                
            }
        }
        #endregion
    }
}
