/*
 * Runs one PIN prompt from opening to close. OnNavigatedTo resets the message, PIN and busy flag.
 * ConfirmPin keeps the hosting child window and subscribes to the connection manager's outcome
 * events for one attempt. Each outcome, and cancelling, unsubscribes again, so only the attempt in
 * progress reacts. Leaving the view takes it out of the popup region, so the next request builds a
 * new one.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.StatusbarUI.Controller;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.StatusbarUI.ViewModels
{
    /// <summary>
    /// PIN entry for a Bluetooth timer that asked for its PIN while connecting: the PIN goes to the
    /// timer through the connection manager, whose PinSuccessful closes the view and whose
    /// PinFailed asks again. Cancelling disconnects the timer, which ends the connecting.
    /// </summary>
    public class PinViewModel : ViewModelBase, INavigationAware
    {
        #region Member

        private readonly IUnityContainer _container;
        private readonly IConnectionManager _connectionManager;

        private string _message;
        private string _pin;
        /// <summary>
        /// True from sending a PIN until PinFailed or the next navigation resets it.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// Set from the command parameter by ConfirmPin; OnPinSuccessful closes this window.
        /// </summary>
        private ChildWindow _window;

        private ICommand _pinCommand;
        private ICommand _cancelCommand;

        #endregion Member

        #region Constructors

        public PinViewModel(IUnityContainer container)
        {
            _container = container;
            _connectionManager = _container.Resolve<IConnectionManager>();
        }

        #endregion Constructors

        #region Properties

        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                NotifyPropertyChanged(nameof(Message));
            }
        }

        public string Pin
        {
            get => _pin;
            set
            {
                _pin = value;
                NotifyPropertyChanged(nameof(Pin));
            }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                NotifyPropertyChanged(nameof(IsProcessing));
            }
        }

        public ICommand PinCommand => _pinCommand ?? (_pinCommand = new DelegateCommand<object>(ConfirmPin));
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));

        #endregion Properties

        #region Command Executes

        /// <summary>
        /// The timer tells with its PIN request whether it takes the PIN encrypted; the connection
        /// manager keeps that in the timer's UseNewPinHandling.
        /// </summary>
        private void ConfirmPin(object obj)
        {
            // An empty entry sends nothing and leaves the view waiting for input.
            if (string.IsNullOrEmpty(Pin))
                return;

            _window = (ChildWindow)obj;
            IsProcessing = true;
            // Handlers are attached before the PIN is sent, so an answer that comes back during
            // the call is still caught.
            AddPinEvents();
            _connectionManager.ConfirmBlePin(Pin, _connectionManager.Timer.UseNewPinHandling);
        }

        /// <summary>
        /// Handlers go first, so an outcome of a PIN still in flight no longer touches the closed
        /// view.
        /// </summary>
        private async void Cancel(object obj)
        {
            RemovePinEvents();
            ((ChildWindow)obj).IsOpen = false;
            await _connectionManager.Disconnect();
        }

        #endregion Command Executes

        #region Private methodes

        private void AddPinEvents()
        {
            // Removing first keeps a single subscription per handler when the user confirms again
            // after a failure.
            RemovePinEvents();
            _connectionManager.PinSuccessful += OnPinSuccessful;
            _connectionManager.PinFailed += OnPinFailed;
        }

        private void RemovePinEvents()
        {
            _connectionManager.PinSuccessful -= OnPinSuccessful;
            _connectionManager.PinFailed -= OnPinFailed;
        }

        #endregion Private methodes

        #region Event callbacks

        private void OnPinSuccessful(object sender, DeviceConnectionEventArgs e)
        {
            RemovePinEvents();
            // IsOpen is set through the UI dispatcher; closing the window makes PopupRegionHost
            // remove the view from its region.
            Application.Current.Dispatcher.Invoke(() => _window.IsOpen = false);
        }

        /// <summary>
        /// The view stays open for another try.
        /// </summary>
        private void OnPinFailed(object sender, DeviceConnectionEventArgs e)
        {
            // The next ConfirmPin subscribes again, so each try gets exactly one answer.
            RemovePinEvents();
            Message = ResourceManagerService.GetLocalizedString("MainResource", "pinFailed");
            Pin = string.Empty;
            IsProcessing = false;
        }

        #endregion Event callbacks

        #region Navigation interface methodes

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A missing or non-string "Message" parameter leaves the message empty.
            Message = navigationContext.Parameters["Message"] as string;
            Pin = string.Empty;
            IsProcessing = false;
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets navigation reuse an existing view instance instead of creating
            // another.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Without this removal the old view would stay in the region and be shown again on the
            // next request.
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.PinViewName);
        }

        #endregion Navigation interface methodes
    }
}
