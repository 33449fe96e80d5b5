/*
 * Drives a PIN dialog with four modes, set, change, enter and remove, which OnNavigatedTo picks
 * from the navigation parameters. In enter and remove mode, PinCommand publishes the typed PIN and
 * the window through PinEnteredEvent and leaves the outcome to that event's subscribers. In set
 * and change mode, it subscribes to the Bluetooth connection's success and failure events, then
 * asks the connection to change the PIN on the selected timer. On success the timer is marked
 * protected and saved, and the window kept in _window is closed. IsProcessing is raised while a
 * device request is pending and cleared by whichever result handler runs.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.PresentationUtility.Regions;
using Welnodex.V16.Windows.TimerSettingsUI.Controller;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Windows;
using System.Windows.Input;
using Welnodex.V16.Windows.MessageService.Messaging;
using Unity;

namespace Welnodex.V16.Windows.TimerSettingsUI.ViewModels
{
    /// <summary>
    /// Class for TimerChangePinView ViewModel.
    /// </summary>
    public class TimerChangePinViewModel : ViewModelBase, INavigationAware
    {
        private IUnityContainer _container;
        private IDataService _dataService;
        private IEventAggregator _eventAggregator;
        /// <summary>
        /// Captured when a device request starts, because the success handler gets no command
        /// parameter yet must close this window.
        /// </summary>
        private ChildWindow _window;

        private ICommand _pinCommand;
        private ICommand _cancelCommand;

        /// <summary>
        /// Independent mode flags, also read by the view to pick its title and focus. Nothing here
        /// stops more than one from being set.
        /// </summary>
        private bool _setPin;
        private bool _changePin;
        private bool _enterPin;
        private bool _removePin;

        /// <summary>
        /// NewPin holds the typed PIN in every mode. OldPin is filled only when OnNavigatedTo sees
        /// change mode.
        /// </summary>
        private string _newPin;
        private string _oldPin;
        private bool _isProcessing;

        /// <summary>
        /// SetPin property.
        /// </summary>
        public bool SetPin
        {
            get => _setPin;
            set
            {
                _setPin = value;
                NotifyPropertyChanged("SetPin");
            }
        }

        /// <summary>
        /// ChangePin property.
        /// </summary>
        public bool ChangePin
        {
            get => _changePin;
            set
            {
                _changePin = value;
                NotifyPropertyChanged("ChangePin");
            }
        }

        /// <summary>
        /// EnterPin property.
        /// </summary>
        public bool EnterPin
        {
            get => _enterPin;
            set
            {
                _enterPin = value;
                NotifyPropertyChanged("EnterPin");
            }
        }

        /// <summary>
        /// RemovePin property.
        /// </summary>
        public bool RemovePin
        {
            get => _removePin;
            set
            {
                _removePin = value;
                NotifyPropertyChanged("RemovePin");
            }
        }

        /// <summary>
        /// NewPin property.
        /// </summary>
        public string NewPin
        {
            get => _newPin;
            set
            {
                _newPin = value;
                NotifyPropertyChanged("NewPin");
            }
        }

        /// <summary>
        /// OldPin property.
        /// </summary>
        public string OldPin
        {
            get => _oldPin;
            set
            {
                _oldPin = value;
                NotifyPropertyChanged("OldPin");
            }
        }

        /// <summary>
        /// IsProcessing property.
        /// </summary>
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                NotifyPropertyChanged("IsProcessing");
            }
        }

        /// <summary>
        /// PinCommand property.
        /// </summary>
        public ICommand PinCommand =>
            _pinCommand ?? (_pinCommand = new DelegateCommand<object>(VerifyPin));

        /// <summary>
        /// CancelCommand property.
        /// </summary>
        public ICommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="container">Dependency injection container.</param>
        /// <param name="dataService">Data service.</param>
        /// <param name="eventAggregator">Event aggregator.</param>
        public TimerChangePinViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator)
        {
            _container = container;
            _dataService = dataService;
            _eventAggregator = eventAggregator;
        }

        private async void VerifyPin(object obj)
        {
            // An empty PIN returns before IsProcessing is raised, so nothing is sent and the
            // dialog stays idle.
            if (string.IsNullOrEmpty(NewPin))
                return;

            IsProcessing = true;

            // Enter and remove do not contact the device here. The published array holds the PIN
            // first and the command parameter, the window, second.
            if (EnterPin || RemovePin)
            {
                _eventAggregator.GetEvent<PinEnteredEvent>().Publish(new object[] { NewPin, obj });
            }
            else
            {
                _window = (ChildWindow)obj;
                // Removing each handler before adding it keeps exactly one subscription when the
                // command runs again. Without this, a second attempt would call each handler
                // twice. Removing a handler that is not attached does nothing.
                _container.Resolve<IConnectionManager>().BluetoothConnection.PinSuccessful -= OnChangePinSuccessful;
                _container.Resolve<IConnectionManager>().BluetoothConnection.PinSuccessful += OnChangePinSuccessful;

                _container.Resolve<IConnectionManager>().BluetoothConnection.PinFailed -= OnChangePinFailed;
                _container.Resolve<IConnectionManager>().BluetoothConnection.PinFailed += OnChangePinFailed;

                // Set and change both end in this call, which uses the selected timer's Bluetooth
                // address, the new PIN and OldPin.
                _container.Resolve<IConnectionManager>().BluetoothConnection.ChangePin(_dataService.SelectedTimer.BluetoothAddress, NewPin, OldPin, null);
            }
        }

        private void OnChangePinFailed(object sender, DeviceConnectionEventArgs e)
        {
            // The message box goes through the UI dispatcher because the connection event may
            // arrive on another thread.
            Application.Current.Dispatcher.Invoke((Action)delegate
            {
                CustomMessageBox.PopUp("pinFailed", "pin", 2000);
            });

            // The dialog stays open with the typed PINs in place, so the command can be run again.
            IsProcessing = false;
        }

        private void OnChangePinSuccessful(object sender, DeviceConnectionEventArgs e)
        {
            // Once unsubscribed, a later PinSuccessful no longer reaches this view model until
            // VerifyPin subscribes again.
            _container.Resolve<IConnectionManager>().BluetoothConnection.PinSuccessful -= OnChangePinSuccessful;

            Application.Current.Dispatcher.Invoke((Action)delegate
            {
                // SetPin only chooses which message is shown. Set and change both go on to mark
                // the timer protected, save it and close the window.
                if (SetPin)
                {
                    CustomMessageBox.PopUp("pinSet", "pin", 2000);
                }
                else
                {
                    CustomMessageBox.PopUp("pinChanged", "pin", 2000);
                }

                _dataService.SelectedTimer.IsPinProtected = true;
                _dataService.SaveSelectedTimer();
                _window.IsOpen = false;
            });

            // Dispatcher.Invoke waits for the delegate, so the save and the window close finish
            // before IsProcessing is cleared.
            IsProcessing = false;
        }

        private void Cancel(object obj)
        {
            // Cancel publishes a one-element array holding the string "false", unlike VerifyPin's
            // two-element array of PIN and window, and then closes the window.
            _eventAggregator.GetEvent<PinEnteredEvent>().Publish(new object[] {"false"});
            ((ChildWindow)obj).IsOpen = false;
        }

        /// <inheritdoc />
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Because the instance is reused, every opening starts with an empty PIN and no
            // pending request.
            IsProcessing = false;
            NewPin = "";

            // Flags are set from the current navigation parameters on every navigation, so a
            // reused view model does not keep the modes from earlier navigations.
            SetPin = navigationContext.Parameters["SetPin"] != null;
            ChangePin = navigationContext.Parameters["ChangePin"] != null;
            EnterPin = navigationContext.Parameters["EnterPin"] != null;
            RemovePin = navigationContext.Parameters["RemovePin"] != null;

            if (ChangePin)
            {
                // Only change mode prefills OldPin, using the PIN stored on the selected timer.
                OldPin = _dataService.SelectedTimer.Pin;
            }
        }

        /// <inheritdoc />
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <inheritdoc />
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
