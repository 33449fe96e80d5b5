/*
 * Serves one list view that shows either connected timer devices or timer templates from
 * IDataService, depending on the "TimerType" navigation parameter. Every mode switch goes through
 * OnNavigatedTo and OnNavigatedFrom, which restore and keep a separate selection for devices and
 * for templates. Changes raised by the data service refresh the list and the selected item.
 * Selecting an entry saves pending program changes, disconnects the outgoing online timer, waits,
 * selects the new timer and publishes SelectedTimerChangedEvent. The commands also delete timers,
 * import template files and start or stop the Bluetooth scan, whose timeout is reported through an
 * event.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerListUI.Controller;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Unity;
using Unity.Resolution;

namespace Welnodex.V16.Windows.TimerListUI.ViewModels
{
    public class TimerListViewModel : ViewModelBase, INavigationAware
    {
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        private readonly IEventAggregator _eventAggregator;

        #region MemberFields

        private ICommand _selectedTimerCommand;
        private ICommand _addTimerCommand;
        private ICommand _openTemplateCommand;
        private ICommand _deleteTimerCommand;
        private ICommand _startScanCommand;

        /// <summary>
        /// Last selected device, captured on leaving device mode and restored when device mode is
        /// entered again.
        /// </summary>
        private ITimer _selectedTimer;
        /// <summary>
        /// Last selected template, used the same way for template mode.
        /// </summary>
        private ITimer _selectedTemplate;

        private bool _isScanning;
        private bool _isLoading;

        /// <summary>
        /// Setting this to true shows an error message box through ThrowMessage.
        /// </summary>
        private bool _checkForBluetoothConnection;

        #endregion

        #region Properties

        /// <summary>
        /// Assigned from the data service's Devices or Templates depending on IsDevices; the view
        /// is told of each reassignment by hand.
        /// </summary>
        public ObservableCollection<ITimer> TimerList { get; set; }

        public bool IsDevices { get; set; }

        public bool HasBluetooth => WindowsVersion.HasBluetooth;

        /// <summary>
        /// Reads straight through to the data service, so it has no field and is raised by hand
        /// whenever the data service reports a change.
        /// </summary>
        public ITimer SelectedItem => _dataService.SelectedTimer;

        #endregion

        #region Commands

        /// <summary>
        /// Each command is created on first access and then reused from its field.
        /// </summary>
        public ICommand SelectedTimerCommand => _selectedTimerCommand ?? (_selectedTimerCommand = new DelegateCommand<object>(SelectedTimerChanged));
        public ICommand AddTimerCommand => _addTimerCommand ?? (_addTimerCommand = new DelegateCommand<object>(AddTimerChanged));
        public ICommand OpenTemplateCommand => _openTemplateCommand ?? (_openTemplateCommand = new DelegateCommand<object>(OpenTemplate));
        public ICommand DeleteTimerCommand => _deleteTimerCommand ?? (_deleteTimerCommand = new DelegateCommand<object>(DeleteTimer));
        public ICommand StartScanCommand => _startScanCommand ?? (_startScanCommand = new DelegateCommand<object>(StartScan));

        public bool IsScanning
        {
            get => _isScanning;
            set
            {
                _isScanning = value;
                NotifyPropertyChanged(nameof(IsScanning));
            }
        }

        public bool CheckForBluetoothConnection
        {
            get => _checkForBluetoothConnection;
            set
            {
                _checkForBluetoothConnection = value;
                if (_checkForBluetoothConnection)
                {
                    ThrowMessage();
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                NotifyPropertyChanged(nameof(IsLoading));
            }
        }

        #endregion

        #region ConstructorDestructor

        public TimerListViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator)
        {
            _container = container;
            _dataService = dataService;
            _eventAggregator = eventAggregator;

            // The "bluetooth" connection is resolved once here only to subscribe to its scan
            // timeout.
            var timerConnection = _container.Resolve<ITimerConnection>("bluetooth");
            timerConnection.ScanTimeoutElapsed += OnScanTimeoutElapsed;

            // Removing the handler before adding it keeps this instance subscribed at most once.
            _dataService.PropertyChanged -= OnDataServicePropertyChanged;
            _dataService.PropertyChanged += OnDataServicePropertyChanged;
        }

        #endregion

        #region MemberMethods

        private void OnDataServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three property names refresh the list; any other change from the data
            // service is ignored.
            if (e.PropertyName.Equals("Timer") || e.PropertyName.Equals("Templates") || e.PropertyName.Equals("SelectedTimer"))
            {
                // The collection is chosen again from the current mode, so a device view never
                // switches over to templates.
                TimerList = IsDevices ? _dataService.Devices : _dataService.Templates;
                NotifyPropertyChanged(nameof(TimerList));
                NotifyPropertyChanged(nameof(SelectedItem));
            }
        }

        private async void SelectedTimerChanged(object arg)
        {
            // IsLoading stays true across all awaited delays and is set back at the end, even when
            // the selection is skipped.
            IsLoading = true;

            // The command parameter is expected to be the ListBox itself; anything else gives
            // null, and no new timer gets selected.
            var list = arg as ListBox;

            {
                // While a connection is being made, the whole selection change is ignored and the
                // old selection stays.
                if (!(_container.Resolve<IConnectionManager>()).IsConnecting)
                {
                    // Unsaved program edits of the timer being left are saved before it is
                    // disconnected or replaced.
                    if (_dataService.SelectedTimer?.TimerProgram != null && _dataService.SelectedTimer.TimerProgram.HasChanged)
                    {
                        _dataService.SaveTimer(_dataService.SelectedTimer);
                    }

                    bool additionalDelay = false;
                    if (_dataService.SelectedTimer != null && _dataService.SelectedTimer.OnlineState)
                    {
                        // Checked before the disconnect, while the outgoing timer is still the
                        // selected one.
                        if (IsDeviceWithBluetoothConnected)
                        {
                            additionalDelay = true;
                        }

                        await _container.Resolve<IConnectionManager>().Disconnect();
                    }

                    // Even if nothing new is selected, the previously online timer has already
                    // been disconnected by this point.
                    var selectedTimer = (ITimer)list?.SelectedItem;
                    if (selectedTimer != null)
                    {
                        // With the extra delay, 300 ms pass before selecting and 1000 ms more
                        // before publishing, so 1300 ms in all; without it, only the 300 ms.
                        await Task.Delay(300);
                        _dataService.SetSelectedTimer(selectedTimer.TimerID);
                        if (additionalDelay)
                        {
                            await Task.Delay(1000);
                        }

                        _eventAggregator.GetEvent<SelectedTimerChangedEvent>().Publish(selectedTimer.TimerID);

                        // A timer named "TimerUpdate" on a machine with Bluetooth opens the
                        // firmware update popup instead of acting as an ordinary selection.
                        if (HasBluetooth && selectedTimer.Name.Equals("TimerUpdate"))
                        {
                            RegionController regionController = _container.Resolve<RegionController>();
                            // The ParameterOverride passes the selected timer to the constructor
                            // parameter named "timer" of the IFirmwareDevices implementation.
                            regionController.NavigateToFirmwareUpdate(_container.Resolve<IFirmwareDevices>(new ParameterOverride(("timer"), selectedTimer)));
                        }
                    }
                }
            }

            IsLoading = false;
        }

        /// <summary>
        /// Casts the selected timer to ITalentoDevice, so a selected timer of another type makes
        /// the cast throw, while no selection passes a null address.
        /// </summary>
        public bool IsDeviceWithBluetoothConnected => _container.Resolve<ITimerConnection>(Const.BLUETOOTH_TIMER).IsConnectedToDevice(((ITalentoDevice)_dataService.SelectedTimer)?.BluetoothAddress);

        private void AddTimerChanged(object obj)
        {
            RegionController regionController = _container.Resolve<RegionController>();
            regionController.NavigateToTimerTemplateList();
        }

        private void OpenTemplate(object obj)
        {
            // Show open dialog
            var openFileDialog = _container.Resolve<IFileSystemService>().OpenFileDialog("tsml", "xml");
            // A null or empty path means no file was chosen, and nothing is imported.
            if (!string.IsNullOrEmpty(openFileDialog))
            {
                Logger.Write(Level.Info, $"TimerListViewModel->OpenTemplate: Importing file {openFileDialog}");
                var content = _container.Resolve<IFileService>().LoadFile(openFileDialog);
                // A null result from ImportTemplate counts as failure: the user sees a message and
                // the file path is logged as an error.
                if (_dataService.ImportTemplate(content) == null)
                {
                    CustomMessageBox.ShowOK("importingFileFailed", "error", "ok", MessageBoxImage.Hand);
                    Logger.Write(Level.Error, $"TimerListViewModel->OpenTemplate: Importing file failed: {openFileDialog}");
                }
            }
        }

        private async void DeleteTimer(object obj)
        {
            if (!_container.Resolve<IConnectionManager>().IsConnecting)
            {
                // The command parameter must be the ITimer to delete; its id is kept before any
                // disconnect happens.
                ITimer timer = (ITimer)obj;
                Guid timerId = timer.TimerID;
                if (CustomMessageBox.ShowYesNo("deleteTimerQuestion", "delete", "yes", "no") == MessageBoxResult.Yes)
                {
                    // An online timer is disconnected, and that step is awaited before its data is
                    // deleted.
                    if (timer.OnlineState)
                    {
                        await DisconnectTimer(timer);
                    }
                    _dataService.DeleteTimer(timerId);
                    // The selection is cleared after every confirmed delete, even if a different
                    // timer was selected.
                    _dataService.SetSelectedTimer(Guid.Empty);
                }
            }
        }

        /// <summary>
        /// Uses the connection manager's general Disconnect when the timer is the selected one.
        /// Otherwise it drops only a direct Bluetooth link to the timer's address, and then to each
        /// extension's address.
        /// </summary>
        private async Task DisconnectTimer(ITimer timer)
        {
            if (_dataService.SelectedTimer != null)
            {
                if (_dataService.SelectedTimer.TimerID.Equals(timer.TimerID))
                {
                    await _container.Resolve<IConnectionManager>().Disconnect();
                    return;
                }
            }

            if (_container.Resolve<IConnectionManager>().BluetoothConnection.IsConnectedToDevice(((ITalentoDevice)timer).BluetoothAddress))
            {
                _container.Resolve<IConnectionManager>().BluetoothConnection.DisconnectDevice(((ITalentoDevice)timer).BluetoothAddress);

                if (timer.TimerSettings?.Extensions != null)
                {
                    foreach (IExtension extension in timer.TimerSettings.Extensions)
                    {
                        _container.Resolve<IConnectionManager>().BluetoothConnection.DisconnectDevice(((ITalentoDevice)extension).BluetoothAddress);
                    }
                }
            }
        }

        /// <summary>
        /// Toggles scanning: without Bluetooth a start request does nothing, while a stop request
        /// always goes through.
        /// </summary>
        private void StartScan(object obj)
        {
            if (!IsScanning)
            {
                if (HasBluetooth)
                {
                    IsScanning = true;
                    // Bootloader entries are deleted before each new scan starts.
                    _dataService.DeleteBootloader();
                    _container.Resolve<ITimerConnection>("bluetooth").StartBluetoothScan();
                }
            }
            else
            {
                IsScanning = false;
                _container.Resolve<ITimerConnection>("bluetooth").StopBluetoothScan();
            }
        }

        /// <summary>
        /// Saves the current selection into the field for the mode being left, so OnNavigatedTo can
        /// restore it later.
        /// </summary>
        private void StoreSelectedItem()
        {
            if (IsDevices)
            {
                _selectedTimer = _dataService.SelectedTimer;
            }
            else
            {
                _selectedTemplate = _dataService.SelectedTimer;
            }
        }

        /// <summary>
        /// Called when the scan times out; a notice appears only if no timer in the current list is
        /// online.
        /// </summary>
        private void OnScanTimeoutElapsed(object sender, EventArgs e)
        {
            IsScanning = false;
            if (TimerList.FirstOrDefault(x => x.OnlineState) == null)
            {
                // The message box is run through the application's dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.ShowOK("checkForBluetoothConnection", "information", "ok", MessageBoxImage.Information);
                });
            }
        }

        private void ThrowMessage()
        {
            CustomMessageBox.ShowOK("error", "error", "ok", MessageBoxImage.Exclamation);
        }

        #endregion

        #region INavigationAware implementation

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Any value other than "Devices", including a missing parameter, selects template
            // mode.
            var parameter = (string)navigationContext.Parameters["TimerType"];

            if (parameter == "Devices")
            {
                IsDevices = true;
                TimerList = _dataService.Devices;
                // Restores the selection stored for device mode, or clears it with Guid.Empty if
                // none was stored.
                _dataService.SetSelectedTimer(_selectedTimer?.TimerID ?? Guid.Empty);                                 
            }
            else
            {
                IsDevices = false;
                TimerList = _dataService.Templates;
                // A template that is already selected is kept; the stored template is restored
                // only when nothing is selected, a non-template is selected or a LAN timer is
                // selected.
                if ((_dataService.SelectedTimer == null) ||((_dataService.SelectedTimer != null) && !_dataService.SelectedTimer.IsTimerTemplate) || _dataService.SelectedTimer.IsLanTimer)
                {
                    _dataService.SetSelectedTimer(_selectedTemplate?.TimerID ?? Guid.Empty);
                }
            }

            foreach(ITimer item in TimerList)
            {
                // For S25 timers the shown channel count is set from the settings, so a timer with
                // 4 configured channels shows 4.
                if(item.TimerProperties.TimerType == TimerType.S25)
                {
                    item.TimerProperties.ChannelCount = item.TimerSettings.Channels.Count;
                }
            }

            NotifyPropertyChanged(nameof(IsDevices));
            NotifyPropertyChanged(nameof(TimerList));

            NotifyPropertyChanged(nameof(IsDevices));
        }

        /// <summary>
        /// Returning true makes Prism reuse this instance for every navigation, which keeps the two
        /// stored selections alive between mode switches.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Captures the selection of the mode being left before the next OnNavigatedTo restores
            // the other mode's selection.
            StoreSelectedItem();
        }

        #endregion
    }
}
