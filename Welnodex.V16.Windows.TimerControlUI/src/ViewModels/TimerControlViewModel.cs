/*
 * Backs the timer control popup. On navigation it takes the selected timer, reads its serial
 * number and clock over Bluetooth, and refreshes channel data for the timer and each channel
 * extension. It then flattens every channel into one list, with a parallel array holding each
 * position's Bluetooth address so state changes reach the right device. Date and time editors
 * share one _selectedDate. Firmware update can first pull the timer program as a backup.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Regions;
using MahApps.Metro.SimpleChildWindow;
using Unity;
using Unity.Resolution;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Windows.PresentationUtility.Data.Service;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerControlUI.Controller;
using Welnodex.V16.Windows.MessageService.Messaging;

namespace Welnodex.V16.Windows.TimerControlUI.ViewModels
{
    public class TimerControlViewModel : ViewModelBase, INavigationAware
    {
        IDataService _dataService;
        IConnectionManager _connectionManager;
        IUnityContainer _container;

        ITimer _timer;
        DateTime _selectedDate;
        ObservableCollection<IChannel> _channels;
        /// <summary>
        /// Address of the device owning each Channels entry, at the same index. It has eight slots,
        /// so a ninth channel throws IndexOutOfRangeException inside InitializeTimerControl's
        /// catch.
        /// </summary>
        string[] _bluetoothAddresseStrings;
        bool _isLoading;

        bool _errorOccured;

        ICommand _sendSystemTimeToDeviceCommand;
        ICommand _sendTimeToDeviceCommand;
        ICommand _updateFirmwareCommand;
        ICommand _channelStateCommand;
        ICommand _closeCommand;

        IFirmwareDevices _devices;
        public IFirmwareDevices FirmwareDevices
        {
            get { return _devices; }
            private set
            {
                _devices = value;
                NotifyPropertyChanged(nameof(FirmwareDevices));
            }
        }

        public ITimer Timer
        {
            get { return _timer; }
            set
            {
                _timer = value;
                NotifyPropertyChanged(nameof(Timer));
            }
        }

        /// <summary>
        /// Reads and writes the timer's settings directly, so _timer must be set before a binding
        /// reads it; OnNavigatedTo assigns _timer first.
        /// </summary>
        public bool SyncDateTime
        {
            get { return _timer.TimerSettings.TimeSync; }
            set
            {
                Timer.TimerSettings.TimeSync = value;
                NotifyPropertyChanged(nameof(SyncDateTime));
            }
        }

        /// <summary>
        /// Only the calendar day comes from the new value; the stored hour, minute and second stay,
        /// and milliseconds become zero.
        /// </summary>
        public DateTime SelectedDate
        {
            get { return _selectedDate; }
            set
            {
                _selectedDate = MergeDateInSelectedDate(value);

                NotifyPropertyChanged(nameof(SelectedDate));
            }
        }

        /// <summary>
        /// Only the clock part comes from the new value: a stored 08:30:00 set with 14:05:10 keeps
        /// its day and becomes 14:05:10.
        /// </summary>
        public DateTime SelectedTime
        {
            get { return SelectedDate; }
            set
            {
                _selectedDate = MergeTimeInSelectedDate(value);

                NotifyPropertyChanged(nameof(SelectedTime));
            }
        }

        public ObservableCollection<IChannel> Channels
        {
            get { return _channels; }
            set
            {
                _channels = value;
                NotifyPropertyChanged(nameof(Channels));
            }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                NotifyPropertyChanged(nameof(IsLoading));
            }
        }

        public bool ErrorOccured
        {
            get { return _errorOccured; }
            set
            {
                _errorOccured = value;
                NotifyPropertyChanged(nameof(ErrorOccured));
            }
        }

        /// <summary>
        /// Each command is built on first read and cached, so bindings always get the same
        /// instance.
        /// </summary>
        public ICommand SendTimeToDeviceCommand => _sendTimeToDeviceCommand ?? (_sendTimeToDeviceCommand = new DelegateCommand<object>(SendTimeToDevice));
        public ICommand SendSystemTimeToDeviceCommand => _sendSystemTimeToDeviceCommand ?? (_sendSystemTimeToDeviceCommand = new DelegateCommand<object>(SendSystemTimeToDevice));

        public ICommand UpdateFirmwareCommand => _updateFirmwareCommand ?? (_updateFirmwareCommand = new DelegateCommand<object>(UpdateFirmware));
        public ICommand ChannelStateCommand => _channelStateCommand ?? (_channelStateCommand = new DelegateCommand<object[]>(ChangeChannelState));
        public ICommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand<object>(Close));

        /// <summary>
        /// _selectedDate shows the local time until InitializeTimerControl replaces it with the
        /// device's clock.
        /// </summary>
        public TimerControlViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
            _connectionManager = _container.Resolve<IConnectionManager>();

            _selectedDate = DateTime.Now;
        }

        /// <summary>
        /// Runs as async void from OnNavigatedTo, so all failures are caught here and reported via
        /// Messenger. IsLoading is cleared after success or failure.
        /// </summary>
        private async void InitializeTimerControl()
        {
            IsLoading = true;

            try
            {
                _timer.SerialNumber = await _connectionManager.BluetoothConnection.ReadSerialNumber(_timer.BluetoothAddress);
                NotifyPropertyChanged(nameof(Timer));
                _selectedDate = await _connectionManager.BluetoothConnection.ReadTime(_timer.BluetoothAddress);
                NotifyPropertyChanged(nameof(SelectedDate));
                NotifyPropertyChanged(nameof(SelectedTime));

                // ParameterOverride fills the constructor parameter named "timer" with the current
                // timer, so this must follow reading the serial number.
                FirmwareDevices = _container.Resolve<IFirmwareDevices>(new ParameterOverride("timer", _timer));

                await _dataService.UpdateChannelsData(_connectionManager, Timer.BluetoothAddress, Timer.TimerSettings.TimerChannels);

                ObservableCollection<IChannel> channels = new ObservableCollection<IChannel>();
                _bluetoothAddresseStrings = new string[8];

                // offset runs across the timer and every extension, so each address lands at the
                // channel's index in the list. For example, four timer channels and two extension
                // channels fill indices 0–3 with the timer's address and 4–5 with the extension's.
                int offset = 0;
                int i;

                foreach (IChannel channel in Timer.TimerSettings.TimerChannels)
                {
                    channels.Add(channel);
                    i = offset;
                    offset++;
                    _bluetoothAddresseStrings[i] = Timer.BluetoothAddress;
                }

                // Extensions may be null, and extensions that are not IChannelExtension add no
                // channels.
                if (Timer.TimerSettings.Extensions != null)
                {
                    foreach (IExtension extension in Timer.TimerSettings.Extensions)
                    {
                        if(extension is IChannelExtension channelExtension)
                        {
                            await _dataService.UpdateChannelsData(_connectionManager, channelExtension.BluetoothAddress, channelExtension.Channels);

                            foreach (IChannel channel in channelExtension.Channels)
                            {
                                channels.Add(channel);
                                i = offset;
                                offset++;
                                _bluetoothAddresseStrings[i] = channelExtension.BluetoothAddress;
                            }
                        }
                        
                    }
                }

                // Assigned only after every channel is gathered, so a failure part-way leaves the
                // earlier Channels value in place.
                Channels = channels;
            }
            catch(Exception e)
            {
                Messenger.Publish(MessageType.Error, "failedLoadDevice", e);
                ErrorOccured = true;
            }

            IsLoading = false;
        }

        /// <summary>
        /// channelId is the position in the flattened list. It rereads that channel from its owning
        /// device and ends the loading state that ChangeChannelState started.
        /// </summary>
        private async void UpdateChannelStates(int channelId)
        {
            IChannel channel = Channels[channelId];

            await _dataService.UpdateChannelData(_connectionManager, _bluetoothAddresseStrings[channelId], channel);

            NotifyPropertyChanged(nameof(Channels));

            ObservableCollection<IChannel> channels = _channels;

            // The items changed but the collection did not, so swapping in null and then the same
            // collection makes bindings re-read every channel.
            Channels = null;

            Channels = channels;

            IsLoading = false;
        }

        private void SendTimeToDevice(object obj)
        {
            try
            {
                // Sends _selectedDate as last set by the editors or read from the device.
                _connectionManager.BluetoothConnection.SendTime(_timer.BluetoothAddress, _selectedDate);
            }
            catch (Exception e)
            {
                Messenger.Publish(MessageType.Error, "failedLoadDevice", e);
            }
        }

        private void SendSystemTimeToDevice(object obj)
        {
            try
            {
                // Sends the current system time converted to UTC, ignoring _selectedDate.
                _connectionManager.BluetoothConnection.SendTime(_timer.BluetoothAddress, DateTime.Now.ToUniversalTime());
            }
            catch (Exception e)
            {
                Messenger.Publish(MessageType.Error, "failedLoadDevice", e);
            }
        }

        /// <summary>
        /// No goes straight to firmware update. Yes closes the child window passed as the command
        /// parameter and backs up first, with navigation done in OnTimerProgramReceived. Cancel
        /// does nothing.
        /// </summary>
        private void UpdateFirmware(object obj)
        {
            MessageBoxResult result = CustomMessageBox.ShowYesNoCancel("backUpRequired", "info", "PullFromTimer", "next", "cancel");

            if (result == MessageBoxResult.No)
            {
                _container.Resolve<RegionController>().NavigateToFirmwareUpdate(FirmwareDevices);
            }
            if (result == MessageBoxResult.Yes)
            {
                ((ChildWindow)obj).IsOpen = false;
                ReceiveTimerProgram();
            }
        }

        private void ReceiveTimerProgram()
        {
            try
            {
                // The handler is attached before the receive starts, so the completion event
                // reaches it.
                _connectionManager.TimerProgramReceived += OnTimerProgramReceived;
                _connectionManager.ReceiveTimerSettingsAndTimerProgram();
            }
            catch(Exception e)
            {
                Messenger.Publish(MessageType.Error, "failedLoadDevice", e);
            }
        }

        private void OnTimerProgramReceived(object sender, TimerProgramReceivedEventArgs e)
        {
            // Detaching first makes each backup navigate once, even when several backups are
            // requested.
            _connectionManager.TimerProgramReceived -= OnTimerProgramReceived;

            _container.Resolve<RegionController>().NavigateToFirmwareUpdate(FirmwareDevices);
        }

        /// <summary>
        /// obj comes from the view as [channel index within its device, that device's offset,
        /// state]; both numbers must be boxed ints. The address index is offset + channelId, and
        /// the device receives channelId + 1. For example, channel 1 of an extension at offset 4
        /// uses address index 5 and channel number 2.
        /// </summary>
        private async void ChangeChannelState(object[] obj)
        {
            if (obj != null)
            {
                IsLoading = true;

                int channelId = (int)obj[0];
                int offset = (int)obj[1];

                if (await _connectionManager.BluetoothConnection.WriteChannelState(_bluetoothAddresseStrings[offset + channelId], channelId + 1, (ChannelStateType)obj[2], default))
                {
                    // On success UpdateChannelStates clears IsLoading after the refresh; on
                    // failure it is cleared here instead.
                    UpdateChannelStates(offset + channelId);
                    NotifyPropertyChanged(nameof(Channels));
                }
                else
                {
                    IsLoading = false;
                }
            }
        }

        private void Close(object obj)
        {
            ((ChildWindow)obj).IsOpen = false;
        }

        private DateTime MergeDateInSelectedDate(DateTime value)
        {
            return new DateTime(value.Year, value.Month, value.Day, _selectedDate.Hour, _selectedDate.Minute, _selectedDate.Second);
        }

        private DateTime MergeTimeInSelectedDate(DateTime value)
        {
            return new DateTime(_selectedDate.Year, _selectedDate.Month, _selectedDate.Day, value.Hour, value.Minute, value.Second);
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // _timer must be set before the SyncDateTime notice and initialization, since both
            // read it.
            _timer = _dataService.SelectedTimer;
            NotifyPropertyChanged(nameof(SyncDateTime));

            InitializeTimerControl();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse an existing instance of this view for any request to
            // it.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // NavigateToFirmwareUpdate also uses PopupRegion, so leaving for that view removes
            // this one from the region.
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.TimerControlViewName);
        }
    }
}
