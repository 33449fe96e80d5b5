/*
 * Runs a dialog that sends the selected timer's program either to every timer in its group or,
 * outside group mode, through a published SendProgramEvent. In group mode, CheckPinState first
 * requires every gateway in the group to be reachable. It then prompts, one gateway at a time, for
 * PINs that are missing, waiting on a TaskCompletionSource completed by PinEnteredEvent. After
 * that, InitTransmission subscribes to the connection manager's status event and the program is
 * sent. OnTransmissionStatus tracks progress until the reported count equals the group's timer
 * count, and then StopTransmission unsubscribes and clears temporary PINs. The shared _removeView
 * flag decides whether navigating away removes this view from "PopupRegion".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.StatusbarUI.Controller;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.StatusbarUI.ViewModels
{
    public class TransmitDialogViewModel : ViewModelBase, INavigationAware
    {
        #region Member

        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IConnectionManager _connectionManager;

        private bool _transmitToGroup;
        private bool _transmitting;
        private bool _transmissionComplete;
        private int _progressPercentage;
        private string _progressMessage;
        private string _progressText;
        /// <summary>
        /// Holds the group's timer count and is the denominator for progress. InitTransmission sets
        /// it and StopTransmission sets it back to 0.
        /// </summary>
        private int _timerCount;
        /// <summary>
        /// This is false only while a PIN prompt temporarily replaces this view in the popup
        /// region. That keeps OnNavigatedFrom from discarding the dialog while it waits.
        /// </summary>
        private bool _removeView = true;

        private ICommand _transmitCommand;
        private ICommand _cancelCommand;

        /// <summary>
        /// A fresh instance is created for each gateway prompt. The PinEnteredEvent handler sets
        /// its result to true when a PIN is entered and false when it is declined.
        /// </summary>
        private TaskCompletionSource<bool> _tcs;

        #endregion Member

        #region Constructors

        public TransmitDialogViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator)
        {
            _container = container;
            _dataService = dataService;
            _eventAggregator = eventAggregator;
            _connectionManager = _container.Resolve<IConnectionManager>();

            FailedTransmissionList = new ObservableCollection<string>();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Both commands are created on first access and cached, so bindings always get the same
        /// instance.
        /// </summary>
        public ICommand TransmitCommand => _transmitCommand ?? (_transmitCommand = new DelegateCommand<object>(Transmit));
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));

        public bool TransmitToGroup
        {
            get => _transmitToGroup;
            set
            {
                _transmitToGroup = value;
                NotifyPropertyChanged("TransmitToGroup");
            }
        }
        public bool Transmitting
        {
            get => _transmitting;
            set
            {
                _transmitting = value;
                NotifyPropertyChanged("Transmitting");
            }
        }
        public bool TransmissonComplete
        {
            get => _transmissionComplete;
            set
            {
                _transmissionComplete = value;
                NotifyPropertyChanged("TransmissonComplete");
            }
        }

        public int ProgressPercentage
        {
            get => _progressPercentage;
            set
            {
                _progressPercentage = value;
                NotifyPropertyChanged("ProgressPercentage");
            }
        }
        public string ProgressMessage
        {
            get => _progressMessage;
            set
            {
                _progressMessage = value;
                NotifyPropertyChanged("ProgressMessage");
            }
        }
        public string ProgressText
        {
            get => _progressText;
            set
            {
                _progressText = value;
                NotifyPropertyChanged("ProgressText");
            }
        }
        public ChildWindow Window { get; set; }
        public ObservableCollection<string> FailedTransmissionList { get; set; }

        #endregion Properties

        #region Command Executes

        private void Transmit(object obj)
        {
            // In group mode, the group is found from the currently selected timer. Otherwise the
            // single send is left to whatever subscribes to SendProgramEvent, which gets a null
            // payload.
            if (TransmitToGroup)
            {
                var group = _dataService.GetGroupByTimerId(_dataService.SelectedTimer.TimerID);

                TransmitProgramToGroup(group);
            }
            else
            {
                _eventAggregator.GetEvent<SendProgramEvent>().Publish(null);
            }
        }

        #endregion Command Executes

        #region Private methodes

        /// <summary>
        /// Transmission starts only if every gateway passed the check and all PIN prompts were
        /// answered. On failure with a hosting window, a localized "notAllLanAccessable" message is
        /// shown and the window is closed. Without a window, the flag is only restored so the view
        /// is removed on the next navigation away.
        /// </summary>
        private async void TransmitProgramToGroup(IGroup group)
        {
            if (await CheckPinState(group))
            {
                InitTransmission(group);
                _connectionManager.SendProgramToGroup(group, _dataService.SelectedTimer.TimerProgram);
            }
            else
            {
                if (Window != null)
                {
                    CustomMessageBox.Show("notAllLanAccessable");
                    Window.IsOpen = false;
                }
                else
                {
                    _removeView = true;
                }
            }
        }

        private async Task<bool> CheckPinState(IGroup group)
        {
            ChildWindow window;
            var lanListWithoutPin = new List<ILanGateway>();
            // A timer with no gateway, or with a gateway offline on both LAN and AWS, ends the
            // check at once with false.
            foreach (var timerId in group.TimerList)
            {
                var lanGw = _dataService.GetLanGatewayByTimerId(timerId);
                if (lanGw == null)
                {
                    return false;
                }
                if (!lanGw.LanOnlineState && !lanGw.AwsOnlineState)
                {
                    return false;
                }
                // Only LAN-online, PIN-protected gateways without a stored PIN need a prompt. For
                // example, a gateway reachable only through AWS is not prompted. A gateway shared
                // by several timers is added once per timer.
                if (lanGw.LanOnlineState && lanGw.IsPinProtected && string.IsNullOrEmpty(lanGw.Pin))
                {
                    lanListWithoutPin.Add(lanGw);
                }
            }

            if (lanListWithoutPin.Count > 0)
            {
                window = null;
                foreach (var lanGateway in lanListWithoutPin)
                {

                    _tcs = new TaskCompletionSource<bool>();
                    // The PIN view sends a string in obj[0], and the literal "false" means
                    // declined. An entered PIN is kept as TemporaryPin until StopTransmission
                    // clears it.
                    Action<object[]> action = obj =>
                    {
                        var tmpPin = obj[0] as string;
                        if (!tmpPin.Equals("false"))
                        {
                            lanGateway.TemporaryPin = tmpPin;
                            _tcs.TrySetResult(true);
                        }
                        else
                        {
                            _tcs.TrySetResult(false);
                        }
                        if (Window != null)
                        {
                            window = obj[1] as ChildWindow;
                        }
                    };

                    // This is cleared before the PIN view takes over the popup region.
                    // OnNavigatedFrom then keeps this dialog alive.
                    _removeView = false;

                    _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(action);
                    _container.Resolve<RegionController>().OpenPinEnterView(lanGateway.LanGatewayId);
                    await Task.WhenAll(_tcs.Task);
                    // Unsubscribing after each prompt stops a later PinEnteredEvent from reaching
                    // a handler whose task is already complete.
                    _eventAggregator.GetEvent<PinEnteredEvent>().Unsubscribe(action);

                    // A single declined PIN stops the remaining prompts and fails the whole check.
                    if (!_tcs.Task.Result)
                    {
                        if (Window != null)
                        {
                            Window.IsOpen = false;
                        }
                        return false;
                    }
                }

                // Returns the popup region to this dialog after all PINs are collected.
                // IsNavigationTarget returns true, so the existing instance is reused.
                _container.Resolve<RegionController>().OpenTransmitDialog();
            }

            _removeView = true;

            return true;
        }

        private void InitTransmission(IGroup group)
        {
            ProgressPercentage = 0;
            _timerCount = group.TimerList.Count;

            // Subscribing here, before SendProgramToGroup is called, means no status event from
            // the send is missed.
            AddLanEvents();

            Transmitting = true;
        }

        private void StopTransmission()
        {
            // Temporary PINs are cleared on every known gateway, not just those in the group.
            foreach (var lanGateway in _dataService.LanGateways)
            {
                lanGateway.TemporaryPin = null;
            }

            ProgressPercentage = 0;
            _timerCount = 0;

            RemoveLanEvents();

            Transmitting = false;
            TransmissonComplete = true;
        }

        private void AddLanEvents()
        {
            _connectionManager.TransmissionStatus += OnTransmissionStatus;
        }

        private void RemoveLanEvents()
        {
            _connectionManager.TransmissionStatus -= OnTransmissionStatus;
        }

        #endregion Private methodes

        #region Event callbacks

        private void OnTransmissionStatus(object sender, TransmissionEventArgs e)
        {
            // For example, 3 of 4 transmissions done gives "3/4" and 100*3/4 = 75. Multiplying
            // before the integer division keeps the result from dropping to 0.
            ProgressText = string.Format("{0}/{1}", e.TranmissionCount, _timerCount);
            ProgressPercentage = 100 * e.TranmissionCount / _timerCount;

            var message = e.Translate ? ResourceManagerService.GetLocalizedString(e.Message) : e.Message;

            // When no timer name is given, the progress line shows only the event's message.
            if (e.TimerName != null)
            {
                ProgressMessage = e.GatewayName + " - " + e.TimerName + ": " + message;
            }
            else
            {
                ProgressMessage = e.Message;
            }
            
            // Each failure is added as its own line, so failures from earlier events stay listed.
            if (!e.Successful)
            {
                FailedTransmissionList.Add(e.GatewayName + " - " + e.TimerName + ": " + message);
            }

            // The run ends only when the reported count exactly equals the group's timer count.
            if (e.TranmissionCount == _timerCount)
            {
                StopTransmission();
            }
        }

        private void Cancel(object obj)
        {
            Window.IsOpen = false;
        }

        #endregion Event callbacks

        #region Navigation interface methodes

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // With a GroupId, the group transmission starts right away, and the value must be a
            // Guid. Without one, the dialog stays idle in group mode until TransmitCommand runs.
            var groupIdObject = navigationContext.Parameters["GroupId"];
            if (groupIdObject != null)
            {
                TransmitToGroup = true;
                Transmitting = true;
                TransmitProgramToGroup(_dataService.GetGroupById((Guid)groupIdObject));
            }
            else
            {
                TransmitToGroup = true;
                Transmitting = false;
            }

        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true always reuses the existing instance, so the state survives the return
            // from the PIN view.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // The dialog is removed from the popup region except while a PIN prompt holds it open.
            if (_removeView)
            {
                _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.TransmitDialogViewName);
            }
        }

        #endregion Navigation interface methodes
    }
}
