/*
 * Backs the settings screen of the timer that the data service has selected, reading and writing
 * almost every bound property straight through SelectedTimer.TimerSettings instead of keeping
 * copies. Change notifications follow the data service's PropertyChanged and Prism's
 * TabSelectionChangedEvent, and are held back with _contentChanged while the settings tab is
 * hidden. Commands either open dialogs through a resolved RegionController or send LAN gateway
 * requests and write the results into the channel list. Pin removal is a chain of steps: RemovePin
 * subscribes to PinEnteredEvent and opens a dialog, the handler unsubscribes and calls the LAN or
 * Bluetooth removal, and for Bluetooth the outcome arrives later through the PinSuccessful and
 * PinFailed events.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.TimerSettingsUI.Controller;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Unity;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Globalization;

namespace Welnodex.V16.Windows.TimerSettingsUI.ViewModels
{
    /// <summary>
    /// Viewmodel of the timer settings view
    /// </summary>
    public class TimerSettingsViewModel : ViewModelBase, INavigationAware
    {
        /// <summary>
        /// reference to container
        /// </summary>
        private readonly IUnityContainer _container;
        /// <summary>
        /// Reference to the data service
        /// </summary>
        private readonly IDataService _dataService;
        /// <summary>
        /// Event aggregator of prism
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Bluetooth connection
        /// </summary>
        private readonly ITimerConnection _bluetoothConnection;
        /// <summary>
        /// childwindow
        /// </summary>
        private ChildWindow _childWindow;
        /// <summary>
        /// Flag to check if settings tab is selected
        /// </summary>
        private bool _isTabSelected;
        /// <summary>
        /// Flag to check if content has changed
        /// </summary>
        private bool _contentChanged;
        /// <summary>
        /// SearchMapCommand
        /// </summary>
        private ICommand _searchMapCommand;
        /// <summary>
        /// ExportAstroCommand
        /// </summary>
        private ICommand _exportAstroCommand;
        /// <summary>
        /// ResetActualHourCounterCommand
        /// </summary>
        private ICommand _resetActualHourCounterCommand;
        /// <summary>
        /// UpdateChannelStateCommand
        /// </summary>
        private ICommand _updateChannelStateCommand;
        /// <summary>
        /// ChangePinCommand
        /// </summary>
        private ICommand _changePinCommand;
        /// <summary>
        /// RemovePinCommand
        /// </summary>
        private ICommand _removePinCommand;
        /// <summary>
        /// Channel State command
        /// </summary>
        private ICommand _channelStateCommand;

        /// <summary>
        /// Available Languages
        /// </summary>
        public List<CultureInfo> Languages => ResourceManagerService.SupportedTimerLanguages;

        /// <summary>
        /// Selected Language
        /// </summary>
        public CultureInfo SelectedLanguage
        {
            // Yields null when no timer or settings are selected, so the binding shows no
            // selection instead of throwing.
            get => TimerSettings?.Language;
            set
            {
                // There is no null check here, so the setter needs a selected timer with settings;
                // the value goes straight into that timer's settings object.
                TimerSettings.Language = value;
                NotifyPropertyChanged(nameof(SelectedLanguage));
            }
        }

        /// <summary>
        /// Flag to check if there have been setting errors
        /// </summary>
        public bool SettingErrors { get; set; }
        /// <summary>
        /// Property to encapsulate datservice and get selected timer
        /// </summary>
        public ITimer SelectedTimer => _dataService.SelectedTimer;
        /// <summary>
        /// Property to encapsulate datservice and get selected LAN Gateway
        /// </summary>
        public ILanGateway SelectedLanGateway => _dataService.SelectedLanGateway;
        /// <summary>
        /// Property to encapsulate datservice and get and timer settings of the selected timer
        /// </summary>
        public ITimerSettings TimerSettings
        {
            get
            {
                // Nothing is cached: each read goes through the data service, so switching the
                // selected timer changes this value as soon as a notification is raised.
                return SelectedTimer?.TimerSettings;
            }
            set
            {
                // With no selected timer the assignment is dropped and no notification is raised.
                if (SelectedTimer != null)
                {
                    SelectedTimer.TimerSettings = value;
                    NotifyPropertyChanged(nameof(TimerSettings));
                }
            }
        }

        /// <summary>
        /// Ofset to utc timer
        /// </summary>
        public int TimeZoneOffset
        {
            // Falls back to an offset of 0 when there are no settings; only TimerSettings is
            // null-checked, not its TimeZone.
            get => TimerSettings?.TimeZone.UTCOffset ?? 0;
            set
            {
                if (TimerSettings != null)
                {
                    // Turns the integer offset into a time zone object through a freshly resolved
                    // ITimeZone, so the stored zone is whatever TimeZoneByOffset returns for that
                    // offset.
                    TimerSettings.TimeZone = _container.Resolve<ITimeZone>().TimeZoneByOffset(value);
                    NotifyPropertyChanged(nameof(TimeZoneOffset));
                }
            }
        }

        /// <summary>
        /// Display Light time
        /// </summary>
        public bool DisplaylightTime
        {
            // DisplayLight equal to 120 reads as false and any other value reads as true, e.g. 255
            // or 200 give true; with no settings the result is false.
            get => !(TimerSettings is null) && !(_dataService.SelectedTimer.TimerSettings.DisplayLight == 120);
            set
            {
                // The UI can therefore only ever store 255 (true) or 120 (false).
                TimerSettings.DisplayLight = value ? 255 : 120;
                NotifyPropertyChanged(nameof(DisplaylightTime));
            }
        }

        /// <summary>
        /// Time 24h Mode
        /// </summary>
        public bool Time24hMode
        {
            // With no settings this reports true, while the other flags here default to false.
            get => TimerSettings is null || TimerSettings.Time24hMode;
            set
            {
                TimerSettings.Time24hMode = value;
                NotifyPropertyChanged(nameof(Time24hMode));
            }
        }

        /// <summary>
        /// Astro Mode
        /// </summary>
        public bool IsAstroActive
        {
            // Reports false when no settings exist; otherwise it mirrors the stored flag.
            get => !(TimerSettings is null) && _dataService.SelectedTimer.TimerSettings.IsAstroActive;
            set
            {
                TimerSettings.IsAstroActive = value;
                NotifyPropertyChanged(nameof(IsAstroActive));
            }
        }

        /// <summary>
        /// Shows if a ble device is connected
        /// </summary>
        public bool IsDeviceWithBluetoothConnected
        {
            get
            {
                // LAN timers report their OnlineState. Any other timer is checked against the
                // Bluetooth connection registered under Const.BLUETOOTH_TIMER, using its Bluetooth
                // address.
                if (SelectedTimer != null)
                {
                    if (!SelectedTimer.IsLanTimer)
                    {
                        // The hard cast needs every non-LAN timer to implement ITalentoDevice,
                        // because a cast failure throws before the null-conditional runs.
                        return _container.Resolve<ITimerConnection>(Const.BLUETOOTH_TIMER).IsConnectedToDevice(((ITalentoDevice)SelectedTimer)?.BluetoothAddress);
                    }
                    else
                    {
                        return SelectedTimer.OnlineState;
                    }
                }
                else
                {
                    // With no selected timer, no device counts as connected.
                    return false;
                }
            }
        }

        /// <summary>
        /// List of timezones
        /// </summary>
        public List<ITimeZone> TimeZones { get; set; }

        /// <summary>
        /// Property to encapsulate timer settings channels
        /// </summary>
        public ObservableCollection<IChannel> Channels => TimerSettings?.Channels;

        /// <summary>
        /// Gets the search map command or initialize it
        /// </summary>
        public ICommand SearchMapCommand
        {
            get
            {
                // The command is created once on first read and cached, so bindings keep getting
                // the same instance; the other command properties below follow the same pattern.
                return _searchMapCommand ?? (_searchMapCommand = new DelegateCommand<object>(OpenSearchMap));
            }
        }

        /// <summary>
        /// Gets the export astro command or initialize it
        /// </summary>
        public ICommand ExportAstroCommand
        {
            get
            {
                return _exportAstroCommand ?? (_exportAstroCommand = new DelegateCommand<object>(ExportAstro));
            }
        }

        /// <summary>
        /// Gets the reset actual hour counter command or initialize it
        /// </summary>
        public ICommand ResetActualHourCounterCommand
        {
            get
            {
                return _resetActualHourCounterCommand ?? (_resetActualHourCounterCommand = new DelegateCommand<object>(HandleResetActualHourCounterCommand));
            }
        }

        /// <summary>
        /// Gets the update channel state command or initialize it
        /// </summary>
        public ICommand UpdateChannelStateCommand
        {
            get
            {
                return _updateChannelStateCommand ?? (_updateChannelStateCommand = new DelegateCommand<object>(HandleUpdateChannelStateCommand));
            }
        }

        /// <summary>
        /// Gets the change pin command or initialize it
        /// </summary>
        public ICommand ChangePinCommand
        {
            get
            {
                return _changePinCommand ?? (_changePinCommand = new DelegateCommand<object>(ChangePin));
            }
        }

        /// <summary>
        /// Gets the remove pin command or initialize it
        /// </summary>
        public ICommand RemovePinCommand
        {
            get
            {
                return _removePinCommand ?? (_removePinCommand = new DelegateCommand<object>(RemovePin));
            }
        }

        /// <summary>
        /// Gets the channel state command or initialize it
        /// </summary>
        public ICommand ChannelStateCommand
        {
            get
            {
                // Unlike the other commands this one takes an object array: element 0 is the
                // channel index and element 1 the ChannelStateType, as unpacked in
                // ChangeChannelState.
                return _channelStateCommand ?? (_channelStateCommand = new DelegateCommand<object[]>(ChangeChannelState));
            }
        }

        /// <summary>
        /// Initializes a new instance of the TimerSettingsViewModel class.
        /// </summary>
        public TimerSettingsViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator)
        {
            _container = container;
            _dataService = dataService;
            _eventAggregator = eventAggregator;
            SettingErrors = false;
            // Settings pushed from a device arrive through this connection's TimerSettingsReceived
            // event and are handled by OnTimerSettingsReceived.
            _bluetoothConnection = container.Resolve<ITimerConnection>("bluetooth");
            _bluetoothConnection.TimerSettingsReceived += OnTimerSettingsReceived;
            // Changes of the selected timer or gateway in the data service drive the refresh
            // logic, gated by the tab flag that the next subscription maintains.
            _dataService.PropertyChanged += OnDataservicePropertyChanged;
            _eventAggregator.GetEvent<TabSelectionChangedEvent>().Subscribe(OnTabSelectionChanged);
        }

        /// <summary>
        /// Eventhandler for changed data service properties
        /// </summary>
        private void OnDataservicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A new selected timer refreshes every binding at once while the tab is visible;
            // otherwise the view is only marked stale.
            if (e.PropertyName == nameof(_dataService.SelectedTimer))
            {
                if (_isTabSelected)
                {
                    UpdateProperties();
                }
                else
                {
                    _contentChanged = true;
                }
            }

            // A gateway change only needs the channel list rebuilt when visible, but when hidden
            // it sets the same flag, which later triggers a full UpdateProperties.
            if (e.PropertyName == nameof(_dataService.SelectedLanGateway))
            {
                if (_isTabSelected)
                {
                    TimerSettings?.UpdateChannels();
                    NotifyPropertyChanged(nameof(Channels));
                }
                else
                {
                    _contentChanged = true;
                }
            }
        }

        /// <summary>
        /// Eventhandler for selected tab
        /// </summary>
        /// <param name="param"></param>
        private void OnTabSelectionChanged(string param)
        {
            // The tab name must match exactly; any other tab name marks this view as hidden.
            if (param.Equals("SettingsTab"))
            {
                _isTabSelected = true;

                // The deferred refresh runs once when the tab is shown and the flag is then
                // cleared, so repeated tab switches without new changes do no extra work.
                if (_contentChanged)
                {
                    UpdateProperties();
                    _contentChanged = false;
                }
            }
            else
            {
                _isTabSelected = false;
            }
        }

        /// <summary>
        /// Method to update the viewmodel properties
        /// </summary>
        private void UpdateProperties()
        {
            // Every bound property is computed from SelectedTimer and has no backing field, so
            // each name must be raised for the view to re-read it. IsDeviceWithBluetoothConnected
            // is included so that the connection state is queried again.
            NotifyPropertyChanged(nameof(SelectedTimer));
            NotifyPropertyChanged(nameof(SelectedLanGateway));
            NotifyPropertyChanged(nameof(TimerSettings));
            NotifyPropertyChanged(nameof(Channels));
            NotifyPropertyChanged(nameof(DisplaylightTime));
            NotifyPropertyChanged(nameof(IsAstroActive));
            NotifyPropertyChanged(nameof(Time24hMode));
            NotifyPropertyChanged(nameof(TimeZoneOffset));
            NotifyPropertyChanged(nameof(SelectedLanguage));
            NotifyPropertyChanged(nameof(IsDeviceWithBluetoothConnected));
        }

        /// <summary>
        /// Method is called when user clicks on search map
        /// </summary>
        /// <param name="obj"></param>
        private void OpenSearchMap(object obj)
        {
            // The dialog is opened by a RegionController resolved from the container on every
            // call.
            _container.Resolve<RegionController>().OpenSearchMap();
        }

        /// <summary>
        /// Method is called when user clicks on export astro csv / pdf
        /// </summary>
        private void ExportAstro(object obj)
        {
            _container.Resolve<RegionController>().OpenExportAstroYearDialog();
        }

        /// <summary>
        /// Method is called when user clicks on reset actual hour channel
        /// </summary>
        /// <param name="obj"></param>
        private void HandleResetActualHourCounterCommand(object obj)
        {
            // The parameter is the channel index; a null parameter is ignored.
            if (obj != null)
            {
                // Unboxing needs a boxed int, and the value is used as a position in Channels.
                var channelID = (int)obj;
                // Only the local channel object changes: the displayed counter is zeroed and
                // ResetServiceHourCountActual is set; nothing is sent to a device here.
                TimerSettings.Channels[channelID].ServiceHourCounterActual = 0;
                TimerSettings.Channels[channelID].ResetServiceHourCountActual = true;
                // Rebuilding the channels and raising Channels makes the list show the zeroed
                // counter.
                TimerSettings.UpdateChannels();
                NotifyPropertyChanged(nameof(Channels));
            }
        }

        /// <summary>
        /// Method is called when user clicks fetch led timer status
        /// </summary>
        /// <param name="obj"></param>
        private async void HandleUpdateChannelStateCommand(object obj)
        {
            if (obj != null)
            {
                // The index is used both as the channel number sent to the gateway and as the
                // position in Channels when the answer is stored.
                int channelIDWithOffset = (int)obj;
                // A gateway address is required; an empty address shows the noIpAdr message and
                // sends nothing.
                if (!string.IsNullOrEmpty(SelectedLanGateway.NetConfig.GetAddress()))
                {
                    // The stored gateway pin is used first and TemporaryPin only when it is null
                    // or empty, e.g. an empty Pin with a temporary one set sends the temporary
                    // pin.
                    string pin = string.IsNullOrEmpty(SelectedLanGateway.Pin) ? SelectedLanGateway.TemporaryPin : SelectedLanGateway.Pin;
                    // The request identifies the timer behind the gateway by its SystemCount and
                    // names the channel by its index; the handler resumes after the awaited
                    // answer.
                    var result = await _container.Resolve<IConnectionManager>().LanConnection.ReceiveChannelState(SelectedLanGateway.NetConfig.GetAddress(),
                        SelectedLanGateway.NetConfig.Port, SelectedLanGateway.NetConfig.MacAddress, pin, SelectedTimer.SystemCount, channelIDWithOffset);

                    if (result.Successful)
                    {
                        // A successful result carries a ChannelState whose Relais and Type are
                        // copied into RelaisStatus and State.
                        var channelstate = result.Result as ChannelState;
                        TimerSettings.Channels[channelIDWithOffset].RelaisStatus = channelstate.Relais;
                        TimerSettings.Channels[channelIDWithOffset].State = channelstate.Type;
                        NotifyPropertyChanged(nameof(Channels));
                        // The refresh time is stored as text in the short date and time pattern
                        // ("g") of the current culture.
                        TimerSettings.Channels[channelIDWithOffset].LastStateUpdate = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
                        // Rebuilding the channels after the timestamp is set makes the list show
                        // the new time along with the new state.
                        TimerSettings.UpdateChannels();
                        NotifyPropertyChanged(nameof(Channels));
                    }
                    else
                    {
                        // The message box is given keys, not display text, for both the body and
                        // the title.
                        CustomMessageBox.Show("failedToReadData", "error");
                    }
                }
                else
                {
                    CustomMessageBox.Show("noIpAdr", "error");
                }
            }
        }

        /// <summary>
        /// Method to save timer
        /// </summary>
        public void SaveTimer()
        {
            // Only non-LAN timers are saved here; with no selection or a LAN timer the method does
            // nothing.
            if (SelectedTimer != null && !SelectedTimer.IsLanTimer)
            {
                if (Channels != null)
                {
                    // Each channel's name and counters are written to the entry at its
                    // ChannelIdWithOffset position, so that id must be a valid index into
                    // Channels.
                    foreach (IChannel channel in TimerSettings.Channels)
                    {
                        int id = channel.ChannelIdWithOffset;
                        TimerSettings.Channels[id].Name = channel.Name;
                        TimerSettings.Channels[id].ServiceHourCounter = channel.ServiceHourCounter;
                        TimerSettings.Channels[id].ServiceHourCounterActual = channel.ServiceHourCounterActual;
                    }
                }

                // Normalises the stored value through the flag, e.g. a stored 200 reads as true
                // and is saved as 255.
                _dataService.SelectedTimer.TimerSettings.DisplayLight = DisplaylightTime ? 255 : 120;
                _dataService.SelectedTimer.TimerSettings.Time24hMode = Time24hMode;
                // After this assignment TimerSettings returns the clone, because the getter reads
                // SelectedTimer.TimerSettings; later edits in the view go to the clone.
                _dataService.SelectedTimer.TimerSettings = TimerSettings.Clone();
                _dataService.SelectedTimer.Name = SelectedTimer.Name;
                // The timer is saved before the channel names are updated.
                _dataService.SaveSelectedTimer();
                _dataService.UpdateChannelNames();
            }
        }

        /// <summary>
        /// Method is called when TimerSettingsReceived bluetooth event is triggered
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimerSettingsReceived(object sender, TimerSettingsReceivedEventArgs e)
        {
            // The settings were already replaced on the selected timer, so these notifications
            // make the bindings read the new object.
            NotifyPropertyChanged(nameof(SelectedTimer));
            NotifyPropertyChanged(nameof(TimerSettings));
            // Each value is written back through its setter, which stores it again and raises that
            // property's notification; the DisplayLight write also normalises it to 255 or 120.
            DisplaylightTime = !(TimerSettings.DisplayLight == 120);
            Time24hMode = TimerSettings.Time24hMode;
            IsAstroActive = TimerSettings.IsAstroActive;
            TimeZoneOffset = TimerSettings.TimeZone.UTCOffset;
            // The language is cloned so the setter stores its own CultureInfo instance rather than
            // the received one.
            SelectedLanguage = (CultureInfo)TimerSettings.Language.Clone();
            // The channels are rebuilt last, after all scalar settings have been applied.
            TimerSettings.UpdateChannels();
            NotifyPropertyChanged(nameof(Channels));
        }

        /// <summary>
        /// Method is called when Change Pin command is executed
        /// </summary>
        /// <param name="obj"></param>
        private void ChangePin(object obj)
        {
            // The second argument is true unless the timer already counts as pin protected. For
            // LAN timers the pin must also be stored, e.g. a protected LAN timer with no stored
            // pin passes true.
            if (SelectedTimer.IsLanTimer)
            {
                if (SelectedTimer.IsPinProtected && SelectedTimer.IsPinStored)
                {
                    _container.Resolve<RegionController>().OpenChangePinLan(SelectedTimer.SystemCount, false);
                }
                else
                {
                    _container.Resolve<RegionController>().OpenChangePinLan(SelectedTimer.SystemCount, true);
                }
            }
            else
            {
                if (SelectedTimer.IsPinProtected)
                {
                    _container.Resolve<RegionController>().OpenChangePinTimer(false);
                }
                else
                {
                    _container.Resolve<RegionController>().OpenChangePinTimer(true);
                }
            }
        }

        /// <summary>
        /// Method is called when Remove Pin command is executed
        /// </summary>
        /// <param name="obj"></param>
        private void RemovePin(object obj)
        {
            // The subscription is made before the dialog opens so the entered pin reaches the
            // handler. A LAN timer without pin protection does nothing, while a Bluetooth timer
            // always opens the dialog.
            if (SelectedTimer.IsLanTimer)
            {
                if (SelectedTimer.IsPinProtected)
                {
                    _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredRemovePinLAN);
                    _container.Resolve<RegionController>().OpenPinRemoveViewLan(SelectedTimer.SystemCount);
                }
            }
            else
            {
                _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredRemovePinBLE);
                _container.Resolve<RegionController>().OpenPinRemoveViewTimer();
            }
        }

        /// <summary>
        /// Method is called when channel state has been changed
        /// </summary>
        /// <param name="obj"></param>
        private async void ChangeChannelState(object[] obj)
        {
            // A null parameter skips the request, but the channel refresh at the end still runs.
            if (obj != null)
            {
                int channelIDWithOffset = (int)obj[0];
                // Unboxing needs element 0 to be a boxed int and element 1 a boxed
                // ChannelStateType.
                ChannelStateType type = (ChannelStateType)obj[1];

                // An empty gateway address shows noIpAdr and sends nothing; the pin is chosen as
                // in HandleUpdateChannelStateCommand.
                if (!string.IsNullOrEmpty(SelectedLanGateway.NetConfig.GetAddress()))
                {
                    string pin = string.IsNullOrEmpty(SelectedLanGateway.Pin) ? SelectedLanGateway.TemporaryPin : SelectedLanGateway.Pin;

                    // Unlike ReceiveChannelState, this call takes the whole gateway object and
                    // passes the system count and channel index as strings.
                    var result = await _container.Resolve<IConnectionManager>().LanConnection.SendChannelState(SelectedLanGateway, pin,
                        SelectedTimer.SystemCount.ToString(), channelIDWithOffset.ToString(), type);
                    if (result.Successful)
                    {
                        // The local state is changed only after the gateway confirms; on failure
                        // the previous State stays.
                        SelectedTimer.TimerSettings.Channels[channelIDWithOffset].State = type;
                    }
                    else
                    {
                        CustomMessageBox.Show("failedTransmissions", "error");
                    }
                }
                else
                {
                    CustomMessageBox.Show("noIpAdr", "error");
                }
            }

            // Runs on every path, so the list is rebound from the stored State whether the send
            // succeeded, failed or never happened.
            TimerSettings.UpdateChannels();
            NotifyPropertyChanged(nameof(Channels));
        }

        /// <summary>
        /// Method to remove timer pin
        /// </summary>
        /// <param name="pin"></param>
        /// <param name="childwindow"></param>
        private async void RemoveLanTimerPin(string pin, object childwindow)
        {
            // Passes the gateway address, port and MAC with the given pin, and names the timer by
            // its SystemCount as a string.
            var result = await _container.Resolve<IConnectionManager>().LanConnection.RemovePin(SelectedLanGateway.NetConfig.GetAddress(),
                SelectedLanGateway.NetConfig.Port, SelectedLanGateway.NetConfig.MacAddress, pin, SelectedTimer.SystemCount.ToString());

            // A failure whose Result is null does nothing at all: no message is shown and the
            // window stays open.
            if (!result.Successful)
            {
                if (result.Result != null)
                {
                    // Forbidden leads to another pin prompt: the handler is subscribed again and
                    // the pin entry dialog opens, so the user can retry.
                    if ((HttpStatusCode)result.Result == HttpStatusCode.Forbidden)
                    {
                        _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredRemovePinLAN);
                        _container.Resolve<RegionController>().OpenPinEnterViewLan(SelectedTimer.SystemCount);
                    }
                    else
                    {
                        // Any other status shows an error and closes the dialog that supplied the
                        // pin, if one was passed.
                        CustomMessageBox.Show("failedToReadData", "error");

                        if (childwindow != null)
                        {
                            (childwindow as ChildWindow).IsOpen = false;
                        }
                    }
                }
            }
            else
            {
                // On success both pin flags are cleared and the timer is saved before the UI is
                // updated.
                SelectedTimer.IsPinProtected = false;
                SelectedTimer.IsPinStored = false;
                _dataService.SaveSelectedTimer();

                // The popup and the window close run through the WPF dispatcher.
                Application.Current.Dispatcher.Invoke(new Action(delegate ()
                {
                    CustomMessageBox.PopUp("pinRemoved", "pin", 2000);

                    if (childwindow != null)
                    {
                        (childwindow as ChildWindow).IsOpen = false;
                    }
                }));
            }
        }

        /// <summary>
        /// Method to invoke on pin entered remove lan timer
        /// </summary>
        /// <param name="values"></param>
        private void OnPinEnteredRemovePinLAN(object[] values)
        {
            // Element 0 is the entered pin and element 1 the child window; the handler
            // unsubscribes first, so each subscription handles only one entry.
            var pin = values[0] as string;
            _eventAggregator.GetEvent<PinEnteredEvent>().Unsubscribe(OnPinEnteredRemovePinLAN);
            // The string "false" marks a cancelled entry, and then nothing is sent.
            if (!pin.Equals("false"))
            {
                RemoveLanTimerPin(pin, values[1]);
            }
        }

        /// <summary>
        /// Method to remove pin of ble timer
        /// </summary>
        /// <param name="pin"></param>
        /// <param name="childWindow"></param>
        private void RemoveBleTimerPin(string pin, object childWindow)
        {
            // The window is kept in a field because the result comes later, in
            // OnRemovePinSuccessful.
            _childWindow = (ChildWindow)childWindow;
            // Removing before adding keeps exactly one subscription, even when this runs again
            // after a failed attempt left the handlers attached.
            _container.Resolve<IConnectionManager>().BluetoothConnection.PinSuccessful -= OnRemovePinSuccessful;
            _container.Resolve<IConnectionManager>().BluetoothConnection.PinSuccessful += OnRemovePinSuccessful;

            _container.Resolve<IConnectionManager>().BluetoothConnection.PinFailed -= OnRemovePinFailed;
            _container.Resolve<IConnectionManager>().BluetoothConnection.PinFailed += OnRemovePinFailed;
            // The result is not returned here; it arrives through the PinSuccessful or PinFailed
            // events.
            _container.Resolve<IConnectionManager>().BluetoothConnection.RemovePin(((ITalentoDevice)SelectedTimer).BluetoothAddress, pin, ((ITalentoDevice)SelectedTimer).NativeMac);
        }

        /// <summary>
        /// Method to invoke when remove pin failed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRemovePinFailed(object sender, DeviceConnectionEventArgs e)
        {
            // After a failure the pin event handler is subscribed again, while the connection
            // handlers stay attached, so the next entered pin retries the removal.
            _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredRemovePinBLE);
            Application.Current.Dispatcher.Invoke(new Action(delegate ()
            {
                CustomMessageBox.PopUp("pinFailed", "pin", 2000);
            }));
        }

        /// <summary>
        /// Method to invoke on pin entered ble remove pin
        /// </summary>
        /// <param name="values"></param>
        private void OnPinEnteredRemovePinBLE(object[] values)
        {
            // Same array layout and "false" cancel value as the LAN handler.
            var pin = values[0] as string;
            _eventAggregator.GetEvent<PinEnteredEvent>().Unsubscribe(OnPinEnteredRemovePinBLE);
            if (!pin.Equals("false"))
            {
                RemoveBleTimerPin(pin, values[1]);
            }
            else
            {
                // A cancel detaches both connection handlers, which a failed attempt would
                // otherwise leave attached.
                _container.Resolve<IConnectionManager>().BluetoothConnection.PinSuccessful -= OnRemovePinSuccessful;
                _container.Resolve<IConnectionManager>().BluetoothConnection.PinFailed -= OnRemovePinFailed;
            }
        }

        /// <summary>
        /// Method to invoke on pin remove ble timer success
        /// </summary>
        private void OnRemovePinSuccessful(object sender, DeviceConnectionEventArgs e)
        {
            // Detaches both handlers first, so later pin events on the connection are no longer
            // routed here.
            _container.Resolve<IConnectionManager>().BluetoothConnection.PinSuccessful -= OnRemovePinSuccessful;
            _container.Resolve<IConnectionManager>().BluetoothConnection.PinFailed -= OnRemovePinFailed;
            // Only IsPinProtected is cleared here, whereas the LAN path also clears IsPinStored.
            SelectedTimer.IsPinProtected = false;
            _dataService.SaveSelectedTimer();
            Application.Current.Dispatcher.Invoke(new Action(delegate ()
            {
                CustomMessageBox.PopUp("pinRemoved", "pin", 2000);

                // Closes the window that RemoveBleTimerPin stored, if there is one.
                if (_childWindow != null)
                {
                    _childWindow.IsOpen = false;
                }
            }));
        }

        /// <summary>
        /// Method is called when navigation to map view is completed
        /// </summary>
        /// <param name="navigationContext"></param>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A Latitude parameter means the map returned coordinates; without it this is an
            // ordinary navigation to the view.
            var lat = navigationContext.Parameters["Latitude"];
            if (lat != null)
            {
                var lon = navigationContext.Parameters["Longitude"];
                // Both parameters are unboxed as double, and GeoPoint receives longitude first,
                // then latitude.
                TimerSettings.Gps = new GeoPoint((double)lon, (double)lat);
                NotifyPropertyChanged(nameof(TimerSettings));
            }
            else
            {
                // The time zone list is rebuilt and raised on each ordinary navigation.
                TimeZones = new List<ITimeZone>(_container.Resolve<ITimeZone>().GetTimeZoneList());
                NotifyPropertyChanged(nameof(TimeZones));
                if (TimerSettings != null)
                {
                    // Writing through the setters normalises DisplayLight, e.g. a stored 200
                    // becomes 255, and raises both notifications.
                    DisplaylightTime = !(TimerSettings.DisplayLight == 120);
                    Time24hMode = TimerSettings.Time24hMode;
                }
            }
        }

        /// <summary>
        /// Method to invoke when navigation occurs
        /// </summary>
        /// <param name="navigationContext"></param>
        /// <returns></returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true makes Prism reuse this instance for every navigation to the view, so
            // its subscriptions and flags persist.
            return true;
        }

        /// <summary>
        /// Method to invoke when navigation is completed
        /// </summary>
        /// <param name="navigationContext"></param>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }
    }
}
