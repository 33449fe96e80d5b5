/*
 * A dialog view model that sets, changes, enters or removes a PIN, either for the selected gateway
 * or at the timer level, depending on SystemCount. OnNavigatedTo clears every mode flag and PIN,
 * then rebuilds the state from the navigation parameters. The change command (VerifyPin) takes one
 * of three paths: it hands the new PIN to PinEnteredEvent subscribers, stores it locally, or calls
 * the device through PerformPinOperation. PerformPinOperation marks the gateway or timer as
 * protected, saves it and closes the window. Both commands expect the hosting ChildWindow as their
 * parameter, because they cast it in order to close the dialog.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Events;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Unity;

namespace Welnodex.V16.Windows.LanGatewaySettingsUI.ViewModels
{
    public class LanChangePinViewModel : ViewModelBase, INavigationAware
    {
        #region Members
        /// <summary>
        /// Used to resolve IConnectionManager anew on each PIN operation, rather than holding one
        /// from construction.
        /// </summary>
        private IUnityContainer _container;
        private IDataService _dataService;
        private IEventAggregator _eventAggregator;
        private ICommand _changePinCommand;
        private ICommand _cancelCommand;
        /// <summary>
        /// The four mode flags are set independently from navigation parameters, so more than one
        /// can be true at the same time.
        /// </summary>
        private bool _setPin;
        private bool _changePin;
        private bool _enterPin;
        private bool _removePin ;
        private string _oldPin;
        private string _newPin;
        private bool _isProcessing;
        #endregion

        #region Properties
        /// <summary>
        /// Stays -1 unless a SysCount parameter was given. Comparing it with
        /// Const.LANGATEWAY_SYSTEMCOUNT picks gateway-level over timer-level handling, and it is
        /// also sent as a string to the connection calls.
        /// </summary>
        public int SystemCount { get; set; }

        /// <summary>
        /// True if Pin is to set.
        /// </summary>
        public bool SetPin
        {
            get
            {
                return _setPin;
            }
            set
            {
                _setPin = value;
                NotifyPropertyChanged("SetPin");
            }
        }

        /// <summary>
        /// True if Pin is changed.
        /// </summary>
        public bool ChangePin
        {
            get
            {
                return _changePin;
            }
            set
            {
                _changePin = value;
                NotifyPropertyChanged("ChangePin");
            }
        }

        /// <summary>
        /// True if Pin is entered.
        /// </summary>
        public bool EnterPin
        {
            get
            {
                return _enterPin;
            }
            set
            {
                _enterPin = value;
                NotifyPropertyChanged("EnterPin");
            }
        }
        /// <summary>
        /// True if Pin is removed.
        /// </summary>
        public bool RemovePin
        {
            get
            {
                return _removePin;
            }
            set
            {
                _removePin = value;
                NotifyPropertyChanged("RemovePin");
            }
        }
        /// <summary>
        /// True if Pin is to keep.
        /// </summary>
        public bool KeepPin { get; set; }

        /// <summary>
        /// Oldly/Unset entered Pin number.
        /// </summary>
        public string OldPin
        {
            get
            {
                return _oldPin;
            }
            set
            {
                _oldPin = value;
                NotifyPropertyChanged("OldPin");
            }
        }

        /// <summary>
        /// Newly/Set entered Pin number.
        /// </summary>
        public string NewPin
        {
            get
            {
                return _newPin;
            }
            set
            {
                _newPin = value;
                NotifyPropertyChanged("NewPin");
            }
        }

        /// <summary>
        /// True if Pin is processing.
        /// </summary>
        public bool IsProcessing
        {
            get
            {
                return _isProcessing;
            }
            set
            {
                _isProcessing = value;
                NotifyPropertyChanged("IsProcessing");
            }
        }

        /// <summary>
        /// LanGateway name.
        /// </summary>
        public string LanGatewayName { get; set; }
        #endregion

        #region Commands
        /// <summary>
        /// Created lazily once and reused afterwards; the parameter passed at execution is the
        /// ChildWindow hosting the view.
        /// </summary>
        public ICommand ChangePinCommand
        {
            get
            {
                return _changePinCommand ?? (_changePinCommand = new DelegateCommand<object>(VerifyPin));
            }
        }
        public ICommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));
            }
        }
        #endregion

        public LanChangePinViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator)
        {
            _container = container;
            _dataService = dataService;
            _eventAggregator = eventAggregator;
        }

        #region Methods
        /// <summary>
        /// An empty or null NewPin makes the command do nothing. If OnNavigatedTo resolved a
        /// gateway name from a LanGatewayId, the PIN is only published as [NewPin, window], and no
        /// storage or device call follows.
        /// </summary>
        private async void VerifyPin(object obj)
        {
            if (!string.IsNullOrEmpty(NewPin))
            {
                if (!string.IsNullOrEmpty(LanGatewayName))
                {
                    _eventAggregator.GetEvent<PinEnteredEvent>().Publish(new object[] { NewPin, obj });
                    return;
                }
                IsProcessing = true;
                var lanGateway = _dataService.SelectedLanGateway;
                // At the gateway count the stored Pin is first cleared and is then set back only
                // if KeepPin is true. For example, KeepPin true with NewPin "1234" leaves Pin as
                // "1234", while KeepPin false leaves it null.
                if (SystemCount == Const.LANGATEWAY_SYSTEMCOUNT)
                {
                    lanGateway.Pin = null;
                }
                if (KeepPin)
                {
                    lanGateway.Pin = NewPin;
                }

                
                // When entering a PIN at gateway level, the gateway is marked protected and saved
                // locally with no device call, and the PIN is then published.
                if (EnterPin && SystemCount == Const.LANGATEWAY_SYSTEMCOUNT)
                {
                    lanGateway.IsPinProtected = true;
                    _dataService.SaveSelectedLanGateway();
                    _eventAggregator.GetEvent<PinEnteredEvent>().Publish(new object[] { NewPin, obj });
                }
                else if (RemovePin)
                {
                    // In remove mode only the event is published here; nothing is saved and no
                    // device is contacted.
                    _eventAggregator.GetEvent<PinEnteredEvent>().Publish(new object[] { NewPin, obj });

                }
                else
                {
                    // Awaiting the call means IsProcessing is cleared only after the device call
                    // has completed.
                    await PerformPinOperation(lanGateway, obj);
                    IsProcessing = false;
                }
            }


        }
        /// <summary>
        /// ChangePin mode sends both the new and the old PIN through ChangePin; every other mode
        /// uses SetPin with the new PIN alone. The gateway address, port and Bluetooth address come
        /// from the gateway passed in, and SystemCount goes out as its decimal string, so -1
        /// becomes "-1".
        /// </summary>
        private async Task PerformPinOperation(ILanGateway lanGateway, object obj)
        {
            ConnectionResult result;

            if (ChangePin)
            {
                result = await _container.Resolve<IConnectionManager>().LanConnection.ChangePin(lanGateway.NetConfig.GetAddress(),
                                                                                                lanGateway.NetConfig.Port,
                                                                                                lanGateway.BluetoothAddress,
                                                       
                                                                                                NewPin,
                                                                                                OldPin,
                                                                                                SystemCount.ToString()

                    );

            }
            else
            {
                result = await _container.Resolve<IConnectionManager>().LanConnection.SetPin(lanGateway.NetConfig.GetAddress(),
                                                                                                lanGateway.NetConfig.Port,
                                                                                                lanGateway.BluetoothAddress,
                                                                                                NewPin,
                                                                                                SystemCount.ToString()

                    );
            }

            // On success, a SystemCount other than the gateway constant marks the selected timer
            // as both protected and stored. Otherwise the gateway itself is marked protected, and
            // either one is saved through the data service.
            if (result.Successful)
            {
                if (SystemCount != Const.LANGATEWAY_SYSTEMCOUNT)
                {
                    _dataService.SelectedTimer.IsPinProtected = true;
                    _dataService.SelectedTimer.IsPinStored = true;
                    _dataService.SaveSelectedTimer();
                }
                else
                {
                    lanGateway.IsPinProtected = true;
                    _dataService.SaveSelectedLanGateway();
                }

                // Only set mode shows the set message; change mode, and any other flag
                // combination, shows the changed message.
                if (SetPin)
                {
                    CustomMessageBox.PopUp("pinSet", "successful", 2000);
                }
                else
                {
                    CustomMessageBox.PopUp("pinChanged", "successful", 2000);
                }

                ((ChildWindow)obj).IsOpen = false;
            }
            else
            {
                // On failure the window stays open, so the PINs can be entered again.
                CustomMessageBox.PopUp("pinFailed", "error", 2000);
            }
        }
        /// <summary>
        /// Publishes a one-element array holding the string "false", unlike the two-element [pin,
        /// window] payload from VerifyPin, and then closes the window it was given.
        /// </summary>
        private void Cancel(object obj)
        {
            _eventAggregator.GetEvent<PinEnteredEvent>().Publish(new object[] {"false" });
            ((ChildWindow)obj).IsOpen = false;
        }
        #endregion

        #region Region Management
        /// <summary>
        /// Mode flags are cleared here, then set to true from whichever parameters are present.
        /// SystemCount is -1 when SysCount is absent.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            IsProcessing = false;
            NewPin = string.Empty;
            SystemCount = -1;
            SetPin = ChangePin = EnterPin = RemovePin = false;
            KeepPin = false;
            OldPin = string.Empty;
            // Only the presence of each parameter counts; its value is ignored.
            if (navigationContext.Parameters["SetPin"] != null)
            {
                SetPin = true;
            }

            if (navigationContext.Parameters["ChangePin"] != null)
            {
                ChangePin = true;
            }

            if (navigationContext.Parameters["EnterPin"] != null)
            {
                EnterPin = true;
            }

            if (navigationContext.Parameters["RemovePin"] != null)
            {
                RemovePin = true;
            }

            var sc = navigationContext.Parameters["SysCount"];
            if (sc != null)
            {
                // The SysCount parameter must hold a boxed int for this cast to succeed.
                SystemCount = ((int)sc);
            }

            // Reset on every navigation so that a gateway id from an earlier visit cannot send
            // VerifyPin down the publish-only path. An id that matches no gateway also leaves the
            // name null, through the null-conditional access.
            LanGatewayName = null;
            var lanGatewayId = navigationContext.Parameters["LanGatewayId"];
            if (lanGatewayId != null)
            {
                var lgw = _dataService.GetLanGatewayById((Guid)lanGatewayId);
                LanGatewayName = lgw?.Name;
                NotifyPropertyChanged("LanGatewayName");
            }

            // Outside set mode at gateway level, a PIN already stored on the selected gateway is
            // shown as the old PIN. KeepPin is then raised so that VerifyPin writes the new PIN
            // back to the gateway.
            if (!SetPin && SystemCount == Const.LANGATEWAY_SYSTEMCOUNT)
            {
                if (!string.IsNullOrEmpty(_dataService.SelectedLanGateway?.Pin))
                {
                    OldPin = _dataService.SelectedLanGateway.Pin;
                    KeepPin = true;
                }
            }
        }
        /// <summary>
        /// The existing instance is always reused; the per-visit state is rebuilt in OnNavigatedTo.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) { return true; }
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        #endregion
    }
}
