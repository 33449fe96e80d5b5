/*
 * Runs a firmware-update dialog that works through a list of out-of-date devices one at a time.
 * Navigation supplies the list and picks the first pending device. Commands start an update either
 * from a zip file the user picks or from a server download URL. Each start attaches handlers to
 * the Bluetooth connection's progress, complete and failed events, asks the connection to flash
 * the selected timer, and starts a polling watcher that detects a stalled bootloader update. The
 * handlers feed the bound progress properties, then either move on to the next pending device or
 * end the run. Each exit path detaches the handlers again, so they are not attached twice on the
 * next start.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Windows.FirmwareUpdateUI.Controller;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.FirmwareUpdateUI.ViewModels
{
    /// <summary>
    /// View model for the firmware-update popup. Because it implements INavigationAware, Prism
    /// calls OnNavigatedTo and OnNavigatedFrom on it when navigation reaches or leaves its view.
    /// </summary>
    public class FirmwareUpdateViewModel : ViewModelBase, INavigationAware
    {
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        /// <summary>
        /// Resolved once in the constructor. All three firmware events this class listens to come
        /// from this object, and every attach and detach goes through it.
        /// </summary>
        private readonly ITimerConnection _bluetoothConnection;
        /// <summary>
        /// Replaced by the command parameter each time a command runs. It holds null when that
        /// parameter is not a ChildWindow, and CloseWindow then does nothing.
        /// </summary>
        private ChildWindow _childWindow;
        private bool _isUpdating;
        private bool _updateComplete;
        private bool _timerInBootloader;
        private string _statusMessage;
        private string _progressDetail;
        private int _progressPercentage;
        private bool _showTimerAndExtensionButtons;
        /// <summary>
        /// Loop flag for StartWatcher. Cancel, CleanUp and a progress event with UpdateStopped
        /// clear it to end the polling.
        /// </summary>
        private bool _runWatcher;
        /// <summary>
        /// Fixed at construction. It picks the B10 download route in StartUpdateViaWeb and the B10
        /// button sequence in GetBootloaderInstruction.
        /// </summary>
        private readonly bool _isTimerTypeB10;
        /// <summary>
        /// Set from the navigation parameter. OnFirmwareUpdateComplete searches its
        /// OutOfDateDevices for the next device to update.
        /// </summary>
        private IFirmwareDevices _firmwareDevices;
        /// <summary>
        /// The device currently being updated: the first one in OutOfDateDevices whose
        /// FirmwareUpdateCompleted is false. It becomes null after a failure, or once every device
        /// is done.
        /// </summary>
        private IFirmwareDevice _device;

        private ICommand _cancelCommand;
        private ICommand _startUpdateWithFileCommand;
        private ICommand _startUpdateViaWebCommand;
        private ICommand _startTimerUpdateViaWebCommand;
        private ICommand _startB10UpdateViaWebCommand;
        private ICommand _startExtensionUpdateViaWebCommand;

        public bool ShowTimerAndExtensionButtons
        {
            get { return _showTimerAndExtensionButtons; }
            set
            {
                if (_showTimerAndExtensionButtons != value)
                {
                    _showTimerAndExtensionButtons = value;
                    NotifyPropertyChanged("ShowTimerAndExtensionButtons");
                }
            }
        }

        /// <summary>
        /// Resolves the application context on every read, so it reflects the current server data.
        /// It is false when FirmwareTimer is absent or has no NewestVersion. No change notification
        /// is raised for it.
        /// </summary>
        public bool IsServerFirmwareVersionValid
        {
            get
            {
                return _container.Resolve<IApplicationContext>().FirmwareTimer?.NewestVersion != null;
            }
        }

        public bool IsServerB10FirmwareVersionValid
        {
            get
            {
                return _container.Resolve<IApplicationContext>().FirmwareB10?.NewestVersion != null;
            }
        }

        public bool IsServerExtensionFirmwareVersionValid
        {
            get
            {
                return _container.Resolve<IApplicationContext>().FirmwareChannelExtensions?.NewestVersion != null;
            }
        }

        public Visibility FirmwareUpdateCompleteMessageVisibility
        {
            get
            {
                var timer = _device?.TalentoDevice;
                OemTimerType? timerType = timer?.DeviceInfo?.OemTimerType;
                // The completion message is shown only for FMD C15 timers. It is collapsed when the
                // device or its info is missing.
                if (!(timerType == OemTimerType.FMDC15))
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Unlike ShowTimerAndExtensionButtons, this setter and the other progress setters below
        /// raise PropertyChanged even when the value has not changed.
        /// </summary>
        public bool IsUpdating
        {
            get { return _isUpdating; }
            set
            {
                _isUpdating = value;
                NotifyPropertyChanged("IsUpdating");
            }
        }

        public bool UpdateComplete
        {
            get { return _updateComplete; }
            set
            {
                _updateComplete = value;
                NotifyPropertyChanged("UpdateComplete");
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                NotifyPropertyChanged("StatusMessage");
            }
        }

        public string ProgressDetail
        {
            get { return _progressDetail; }
            set
            {
                _progressDetail = value;
                NotifyPropertyChanged("ProgressDetail");
            }
        }

        public int ProgressPercentage
        {
            get { return _progressPercentage; }
            set
            {
                _progressPercentage = value;
                NotifyPropertyChanged("ProgressPercentage");
            }
        }

        /// <summary>
        /// Builds the device label. For a timer named X with two channels, the result is the
        /// localized "timer" text followed by ": X (CH1, CH2)". For an extension with ChannelOffset
        /// 2, startChannel is 3 and channelCount keeps its default of 2, so the label ends with
        /// "(CH3, CH4)". A timer in bootloader mode yields just "TimerUpdate". The result is empty
        /// when there is no current device.
        /// </summary>
        public string DeviceText
        {
            get
            {
                var sb = new StringBuilder();
                var channelNaming = string.Empty;
                int startChannel = 1;
                int channelCount = 2;
                var bootloaderActive = false;

                if (_device != null)
                {
                    if (!_device.IsChannelExtension)
                    {   
                        var timer = _device.TalentoDevice as ITimer;
                        bootloaderActive = timer.IsBootloaderActive;

                        // A timer without TimerProperties counts as one channel, so only "(CH1)"
                        // is shown.
                        channelCount = timer.TimerProperties != null ? timer.TimerProperties.ChannelCount : 1;

                        startChannel = 1;
                        channelNaming = ResourceManagerService.GetLocalizedString("timer");
                    }
                    else
                    {
                        // ChannelOffset is shifted by one to get the displayed channel number. For
                        // example, an offset of 0 shows CH1.
                        startChannel = (_device.TalentoDevice as IChannelExtension).ChannelOffset + 1;
                        channelNaming = ResourceManagerService.GetLocalizedString("channelExtension");
                    }

                    if (bootloaderActive)
                    {
                        sb.Append("TimerUpdate");
                    }
                    else
                    {
                        sb.Append(channelNaming)
                            .Append(": ")
                            .Append(_device.TalentoDevice.BluetoothName)
                            .Append($" (CH{startChannel}");

                        // A second channel is listed only when the count is exactly 2. Any other
                        // count shows the first channel only.
                        if (channelCount == 2)
                        {
                            sb.Append($", CH{startChannel + 1}");
                        }

                        sb.Append(")");
                    }
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Rebuilt on every read from localized strings, so a language change is picked up the next
        /// time the binding reads it.
        /// </summary>
        public string BootloaderInstruction
        {
            get
            {
                return GetBootloaderInstruction();
            }
        }

        /// <summary>
        /// Lists the OEM timer types that remain after GetOldTimerTypes removes B10 and the five
        /// named types.
        /// </summary>
        public string TimerTypes
        {
            get
            {
                return GetOldTimerTypes();
            }
        }

        public string B10Type
        {
            get
            {
                return OemTimerType.B10.ToString();
            }
        }

        public string ChannelExtensionTypes
        {
            get
            {
                return ChannelExtensionType.CE2.ToString();
            }
        }

        public bool TimerInBootloader
        {
            get
            {
                return _timerInBootloader;
            }
            private set
            {
                _timerInBootloader = value;
                NotifyPropertyChanged("TimerInBootloader");
            }
        }

        /// <summary>
        /// Each command is created on first access and then cached. Every command expects the
        /// hosting ChildWindow as its parameter, so that the dialog can later be closed.
        /// </summary>
        public ICommand StartUpdateWithFileCommand => _startUpdateWithFileCommand ?? (_startUpdateWithFileCommand = new DelegateCommand<object>(StartUpdateWithFile));
        public ICommand StartUpdateViaWebCommand => _startUpdateViaWebCommand ?? (_startUpdateViaWebCommand = new DelegateCommand<object>(StartUpdateViaWeb));
        public ICommand StartTimerUpdateViaWebCommand => _startTimerUpdateViaWebCommand ?? (_startTimerUpdateViaWebCommand = new DelegateCommand<object>(StartTimerUpdateViaWeb));
        public ICommand StartB10UpdateViaWebCommand => _startB10UpdateViaWebCommand ?? (_startB10UpdateViaWebCommand = new DelegateCommand<object>(StartB10UpdateViaWeb));
        public ICommand StartExtensionUpdateViaWebCommand => _startExtensionUpdateViaWebCommand ?? (_startExtensionUpdateViaWebCommand = new DelegateCommand<object>(StartExtensionUpdateViaWeb));
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));


        /// <summary>
        /// TimerInBootloader is derived from the selected timer's name. The B10 check comes after
        /// it with &amp;&amp;, so TimerProperties is never read for a timer that is in bootloader
        /// mode.
        /// </summary>
        public FirmwareUpdateViewModel(IUnityContainer container, IDataService dataService)
        {
            this._container = container;
            this._dataService = dataService;
            this._bluetoothConnection = this._container.Resolve<IConnectionManager>().BluetoothConnection;
            TimerInBootloader = _dataService.SelectedTimer.Name.Equals("TimerUpdate");
            _isTimerTypeB10 = !TimerInBootloader && _dataService.SelectedTimer.TimerProperties.TimerType.Equals(TimerType.B10);
            ShowTimerAndExtensionButtons = false;
        }

        private void StartUpdateWithFile(object obj)
        {
            _childWindow = obj as ChildWindow;

            // Asks for a zip file. A null result, meaning nothing was chosen, starts no update.
            var file = _container.Resolve<IFileSystemService>().OpenFileDialog("zip", "");
            if (file != null)
            {
                // fromServer is false here, so the connection receives a local file path rather
                // than a URL.
                StartUpdate(file, false);
            }
        }

        /// <summary>
        /// Chooses the download route in a fixed order: the bootloader-plus-OEM-version case first,
        /// then B10, then timer versus channel extension based on the current device.
        /// </summary>
        private void StartUpdateViaWeb(object obj)
        {
            // For Welnodex in bootloader mode, the device kind cannot be told from the timer. The
            // user is shown the timer and extension buttons to choose which firmware to download
            // instead.
            if (TimerInBootloader && _container.Resolve<IApplicationContext>().OemVersion.Equals(OEMVersion.Welnodex))
            {
                // No download starts here. The user picks one of the separate timer or extension
                // commands, and that command starts the download.
                ShowTimerAndExtensionButtons = true;
                return;
            }

            if (_isTimerTypeB10)
            {
                StartB10UpdateViaWeb(obj);
                return;
            }

            if (!_device.IsChannelExtension)
            {
                StartTimerUpdateViaWeb(obj);
                return;
            }

            StartExtensionUpdateViaWeb(obj);
        }

        private void StartTimerUpdateViaWeb(object obj)
        {
            StartUpdateViaWeb(obj, FirmwareUpdateType.Timer);
        }

        private void StartB10UpdateViaWeb(object obj)
        {
            StartUpdateViaWeb(obj, FirmwareUpdateType.B10);
        }

        private void StartExtensionUpdateViaWeb(object obj)
        {
            StartUpdateViaWeb(obj, FirmwareUpdateType.Extension);
        }

        /// <summary>
        /// Shared by the three typed commands. When no URL can be obtained, nothing starts and no
        /// message is shown.
        /// </summary>
        private void StartUpdateViaWeb(object obj, FirmwareUpdateType firmwareUpdateType)
        {
            _childWindow = obj as ChildWindow;
            var firmwareUrl = GetFirmwareUrl(firmwareUpdateType);

            if (!string.IsNullOrEmpty(firmwareUrl))
            {
                StartUpdate(firmwareUrl, true);
            }
        }

        /// <summary>
        /// Maps the update type to the matching firmware entry in the application context. An
        /// unknown type falls back to the timer firmware. The result is null when that entry is
        /// missing.
        /// </summary>
        private string GetFirmwareUrl(FirmwareUpdateType firmwareUpdateType)
        {
            string firmwareUrl;
            switch (firmwareUpdateType)
            {
                case FirmwareUpdateType.Timer:
                    firmwareUrl = _container.Resolve<IApplicationContext>().FirmwareTimer?.GetDownloadUrl(null);
                    break;
                case FirmwareUpdateType.B10:
                    firmwareUrl = _container.Resolve<IApplicationContext>().FirmwareB10?.GetDownloadUrl(null);
                    break;
                case FirmwareUpdateType.Extension:
                    firmwareUrl = _container.Resolve<IApplicationContext>().FirmwareChannelExtensions?.GetDownloadUrl(null);
                    break;
                default:
                    firmwareUrl = _container.Resolve<IApplicationContext>().FirmwareTimer?.GetDownloadUrl(null);
                    break;
            }
            return firmwareUrl;
        }

        /// <summary>
        /// InitUpdate runs first so the handlers are attached before the connection can raise any
        /// event. If starting throws, CleanUp detaches them and sets UpdateComplete so the dialog
        /// leaves the updating state, and the exception message is then published.
        /// </summary>
        private void StartUpdate(string filePath, bool fromServer)
        {
            try
            {
                InitUpdate();
                // The Bluetooth address comes from the data service's selected timer, not from the
                // current device. The bootloader flag tells the connection which mode the timer is
                // in.
                _bluetoothConnection.StartDeviceFirmwareUpdate(((ITalentoDevice)_dataService.SelectedTimer).BluetoothAddress, filePath, fromServer, TimerInBootloader);
                // StartWatcher is async void. It returns at its first await, so StartUpdate
                // finishes without waiting for the polling to end.
                StartWatcher();
            }
            catch (Exception ex)
            {
                CleanUp();
                Messenger.Publish(MessageType.Exception, ex.Message, ex, false);
            }
        }

        /// <summary>
        /// Polls every 5 seconds and counts only while the timer is in bootloader mode. Three polls
        /// in a row without a change in ProgressPercentage raise an error. If progress stays at 0
        /// from the start, the count reaches 1, 2 and 3 at 5, 10 and 15 seconds, so the error
        /// appears after 15 seconds. Once progress moves, for example to 40 at 5 seconds, the count
        /// restarts from that poll.
        /// </summary>
        private async void StartWatcher()
        {
            var lastUpdateValue = 0;
            var noUpdateCount = 0;
            _runWatcher = true;

            // The exit conditions are tested only before each delay. A flag cleared during the
            // delay takes effect after the current poll.
            while (_runWatcher && !UpdateComplete)
            {

                await Task.Delay(5000);

                // Any change in the percentage resets the counter. Updates outside bootloader mode
                // never count as stalled.
                if (lastUpdateValue == ProgressPercentage && !UpdateComplete && TimerInBootloader)
                {
                    noUpdateCount++;

                    if (noUpdateCount == 3)
                    {
                        ShowErrorAndRestart(message: "error");
                        break;
                    }
                }
                else
                {
                    lastUpdateValue = ProgressPercentage;
                    noUpdateCount = 0;
                }
            }
        }

        /// <summary>
        /// Returns the dialog to its idle state, detaches the three handlers and shows a blocking
        /// OK box. It also clears TimerInBootloader, which turns off later stall counting. The
        /// watcher calls it with only a message, so the headline keeps its default.
        /// </summary>
        private void ShowErrorAndRestart(string headline = "error", string message= "error")
        {
            IsUpdating = false;
            UpdateComplete = false;
            TimerInBootloader = false;
            ProgressPercentage = 0;
            StatusMessage = "";
            ProgressDetail = "";
            _bluetoothConnection.FirmwareUpdateProgress -= OnFirmwareUpdateProgress;
            _bluetoothConnection.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            _bluetoothConnection.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;

            CustomMessageBox.ShowOK(message, headline, "ok");
        }

        /// <summary>
        /// While the type-choice buttons are shown and no update has finished, the first cancel
        /// only hides them. A later cancel closes the dialog. For a bootloader timer, it first
        /// clears the selected timer with Guid.Empty.
        /// </summary>
        private void Cancel(object obj)
        {
            if (ShowTimerAndExtensionButtons && !UpdateComplete)
            {
                ShowTimerAndExtensionButtons = false;
                return;
            }

            _childWindow = obj as ChildWindow;

            // Handlers are detached and the watcher stopped only while an update is running,
            // because InitUpdate attaches them only then.
            if (IsUpdating)
            {
                _runWatcher = false;
                _bluetoothConnection.FirmwareUpdateProgress -= OnFirmwareUpdateProgress;
                _bluetoothConnection.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
                _bluetoothConnection.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;
            }

            if (TimerInBootloader)
            {
                _dataService.SetSelectedTimer(Guid.Empty);
            }

            CloseWindow();
        }

        /// <summary>
        /// Converts the byte counts into a whole percentage, truncated by the int cast. For
        /// example, 50000 of 200000 bytes gives (100 / 200000) * 50000 = 25. Zero for either count
        /// resets progress to 0 and clears the detail text. The event message is treated as a
        /// resource key and localized.
        /// </summary>
        private async void OnFirmwareUpdateProgress(object sender, FirmwareUpdateProgressEventArgs e)
        {
            if (e.ConfirmedBytes != 0 && e.TotalFirmwareSize != 0)
            {
                this.ProgressPercentage = (int)((100d / e.TotalFirmwareSize) * e.ConfirmedBytes);
                this.ProgressDetail = $"{e.ConfirmedBytes} / {e.TotalFirmwareSize}";
            }
            else
            {
                this.ProgressPercentage = 0;
                this.ProgressDetail = "";
            }

            if (!string.IsNullOrEmpty(e.Message))
            {
                this.StatusMessage = ResourceManagerService.GetLocalizedString(e.Message);
            }

            // When the connection reports the update stopped, the watcher and handlers are
            // released at once. IsUpdating stays true for two more seconds, so the last status
            // stays on screen before the updating view is left.
            if (e.UpdateStopped)
            {
                _runWatcher = false;
                _bluetoothConnection.FirmwareUpdateProgress -= OnFirmwareUpdateProgress;
                _bluetoothConnection.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
                _bluetoothConnection.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;

                await Task.Delay(2000);
                this.IsUpdating = false;
            }
        }

        /// <summary>
        /// Marks the device as completed so the search for the next device skips it. It then
        /// deletes the bootloader, drops the current device, clears the selection and closes the
        /// dialog. After 100 ms it shows the failure box, which also resets the progress state and
        /// detaches the handlers again.
        /// </summary>
        private async void OnFirmwareUpdateFailed(object sender, EventArgs e)
        {
            _bluetoothConnection.FirmwareUpdateProgress -= OnFirmwareUpdateProgress;
            _bluetoothConnection.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            _bluetoothConnection.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;

            _bluetoothConnection.FirmwareUpdateProgress -= OnFirmwareUpdateProgress;
            _bluetoothConnection.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            _bluetoothConnection.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;

            this.IsUpdating = false;
            this._device.FirmwareUpdateCompleted = true;
            this._dataService.DeleteBootloader();
            this._device = null;
            this.UpdateComplete = true;
            _dataService.SetSelectedTimer(Guid.Empty);
            CloseWindow();
            await Task.Delay(100);
            ShowErrorAndRestart("Firmware update failed!", "Timeout error throw on firmware update");
        }

        /// <summary>
        /// Marks the finished device, deletes the bootloader and looks for the next pending device.
        /// If one exists, progress is reset and DeviceText is re-announced so the dialog names that
        /// device. No update starts here, so the next one needs another command. If none is left,
        /// UpdateComplete ends the watcher loop.
        /// </summary>
        private void OnFirmwareUpdateComplete(object sender, FirmwareUpdateCompleteEventArgs e)
        {

            this._bluetoothConnection.FirmwareUpdateProgress -= OnFirmwareUpdateProgress;
            this._bluetoothConnection.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            this._bluetoothConnection.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;

            this.IsUpdating = false;
            this._device.FirmwareUpdateCompleted = true;
            this._dataService.DeleteBootloader();
            // FirstOrDefault yields null when every device in the list has completed, which
            // selects the final branch below.
            this._device = this._firmwareDevices.OutOfDateDevices.FirstOrDefault(x => x.FirmwareUpdateCompleted == false);

            if (this._device != null)
            {
                this.IsUpdating = false;
                this.UpdateComplete = false;
                this.ProgressPercentage = 0;
                this.StatusMessage = "";
                this.ProgressDetail = "";

                this.NotifyPropertyChanged("DeviceText");
            }
            else
            {
                this.UpdateComplete = true;

                if (this.TimerInBootloader)
                {
                    _dataService.SetSelectedTimer(Guid.Empty);
                }
            }
        }

        /// <summary>
        /// Resets the progress state and attaches the three handlers. It runs on every start, so
        /// each exit path has to detach them, or the next start would attach them twice.
        /// </summary>
        private void InitUpdate()
        {
            this.IsUpdating = true;
            this.UpdateComplete = false;
            this.ProgressPercentage = 0;
            this.StatusMessage = "";
            this.ProgressDetail = "";

            this._bluetoothConnection.FirmwareUpdateProgress += OnFirmwareUpdateProgress;
            this._bluetoothConnection.FirmwareUpdateComplete += OnFirmwareUpdateComplete;
            this._bluetoothConnection.FirmwareUpdateFailed += OnFirmwareUpdateFailed;
        }

        /// <summary>
        /// Sets UpdateComplete to true, not false, so the watcher loop stops as well as the event
        /// handling.
        /// </summary>
        private void CleanUp()
        {
            this.IsUpdating = false;
            this.UpdateComplete = true;
            _runWatcher = false;
            this.ProgressPercentage = 0;
            this.StatusMessage = "";
            this.ProgressDetail = "";

            this._bluetoothConnection.FirmwareUpdateProgress -= OnFirmwareUpdateProgress;
            this._bluetoothConnection.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            this._bluetoothConnection.FirmwareUpdateFailed -= OnFirmwareUpdateFailed;
        }

        /// <summary>
        /// Hides the popup by setting IsOpen to false. It does nothing when no ChildWindow was
        /// passed in.
        /// </summary>
        private void CloseWindow()
        {
            if (_childWindow != null)
            {
                _childWindow.IsOpen = false;
            }
        }

        /// <summary>
        /// Builds five numbered, localized steps and a closing line. B10 timers use the control
        /// button and a blue LED cue. Other timers use the right-most button and a flashing screen.
        /// </summary>
        private string GetBootloaderInstruction()
        {
            var sb = new StringBuilder();

            if (!_isTimerTypeB10)
            {
                sb.AppendLine($"1. {ResourceManagerService.GetLocalizedString("pressTheResetButton")}");
                sb.AppendLine($"2. {ResourceManagerService.GetLocalizedString("pressTheRightMostButton")}");
                sb.AppendLine($"3. {ResourceManagerService.GetLocalizedString("holdFor2Seconds")}");
                sb.AppendLine($"4. {ResourceManagerService.GetLocalizedString("releaseTheResetButton")}");
                sb.AppendLine($"5. {ResourceManagerService.GetLocalizedString("releaseTheRightMostButton")}");

                sb.AppendLine(ResourceManagerService.GetLocalizedString("screenWillFlashToIndicateBootloaderMode"));
            }
            else
            {
                sb.AppendLine($"1. {ResourceManagerService.GetLocalizedString("pressTheResetButton")}");
                sb.AppendLine($"2. {ResourceManagerService.GetLocalizedString("pressTheControlButton")}");
                sb.AppendLine($"3. {ResourceManagerService.GetLocalizedString("holdFor2Seconds")}");
                sb.AppendLine($"4. {ResourceManagerService.GetLocalizedString("releaseTheResetButton")}");
                sb.AppendLine($"5. {ResourceManagerService.GetLocalizedString("releaseTheControlButton")}");

                sb.AppendLine(ResourceManagerService.GetLocalizedString("ledWillFlashBlueToIndicateBootloaderMode"));
            }
            
            

            return sb.ToString();
        }

        /// <summary>
        /// Lists every timer type for the current OEM version except B10, joined with ", ".
        /// </summary>
        private string GetTimerTypes()
        {
            var timerTypes = DeviceInfo.GetOemTimerTypesListByOemVersion(_container.Resolve<IApplicationContext>().OemVersion);

            timerTypes.RemoveAll(x => x.Equals(OemTimerType.B10));

            return string.Join(", ", timerTypes.Select(x => x.ToString()));
        }

        /// <summary>
        /// Takes the OEM version's timer types and removes B10 and the five named types. The rest
        /// are joined with ", ", giving an empty string when none remain.
        /// </summary>
        private string GetOldTimerTypes()
        {
            var timerTypes = DeviceInfo.GetOemTimerTypesListByOemVersion(_container.Resolve<IApplicationContext>().OemVersion);

            timerTypes.RemoveAll(x => x.Equals(OemTimerType.B10)
           || x.Equals(OemTimerType.FMDC15)
           || x.Equals(OemTimerType.tacticC15)
           || x.Equals(OemTimerType.tacticC25)
           || x.Equals(OemTimerType.tasuB25)
           || x.Equals(OemTimerType.topicaC15)

           );

            return string.Join(", ", timerTypes.Select(x => x.ToString()));
        }

        private string GetNewTimerTypes()
        {
            // This is fixed text and is not derived from the OEM type list.
            return "FMD C15, TACTIC C15, TACTIC C25, TOPICA C15";
        }

        /// <summary>
        /// Reads the device list from the navigation parameters and takes the first device not yet
        /// updated. The list must hold at least one such device, because First throws otherwise.
        /// The progress state is reset even when no parameter was passed.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            var tmp = navigationContext.Parameters[ParameterNames.FirmwareDevices];
            if (tmp != null)
            {
                _firmwareDevices = tmp as IFirmwareDevices;
                _device = _firmwareDevices.OutOfDateDevices.First(x => x.FirmwareUpdateCompleted == false);
            }

            IsUpdating = false;
            UpdateComplete = false;
            ProgressPercentage = 0;
            StatusMessage = "";
            ProgressDetail = "";
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this existing instance for any navigation to the
            // view, instead of creating a new one.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Removes the firmware-update view from the popup region when navigation leaves it, so
            // the next navigation creates it again.
            this._container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.FirmwareUpdateViewName);
        }
    }
}
