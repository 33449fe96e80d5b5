/*
 * Drives a combined firmware update of a LAN gateway and a Bluetooth device from a popup view. A
 * command picks a local zip or a download URL. StartUpdate then prepares both connections, finds
 * both bootloaders in parallel and starts the two transfers. The connections report back through
 * progress and completion events, which InitUpdate attaches and CleanUp or the handlers themselves
 * remove. The two updating flags are the shared state that decides when the whole update counts as
 * complete. Navigation stops LAN auto scan on entry, and Cancel restarts it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Windows.FirmwareUpdateUI.Controller;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.FirmwareUpdateUI.ViewModels
{
    /// <summary>
    /// Implements INavigationAware so each arrival resets the display state and leaving drops the
    /// view from the popup region; IsNavigationTarget returning true lets an existing instance be
    /// reused for any navigation request.
    /// </summary>
    public class LanFirmwareUpdateViewModel : ViewModelBase, INavigationAware
    {
        #region Private Fields

        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        private readonly IEventAggregator _eventAggregator;
        private ILanConnection _lanConnection;
        private ITimerConnection _bleConnection;


        /// <summary>
        /// Taken from the parameter of the last command run; it stays null when that parameter is
        /// not a ChildWindow, and then CloseWindow does nothing.
        /// </summary>
        private ChildWindow _childWindow;
        /// <summary>
        /// Both flags are true from InitUpdate until the matching completion, stop or clean-up;
        /// UpdateComplete is set only after both have cleared through the completion handlers.
        /// </summary>
        private bool _isBleUpdating;
        private bool _isLanUpdating;
        private bool _updateComplete;
        private string _statusMessage;
        private string _progressDetail;
        private int _progressPercentage;
        private string _lanStatusMessage;
        private string _lanProgressDetail;
        private int _lanProgressPercentage;

        #endregion

        #region Getter/Setter

        public bool IsBleUpdating
        {
            get => _isBleUpdating;
            set
            {
                _isBleUpdating = value;
                NotifyPropertyChanged("IsBleUpdating");
            }
        }

        public bool IsLanUpdating
        {
            get => _isLanUpdating;
            set
            {
                _isLanUpdating = value;
                NotifyPropertyChanged("IsLanUpdating");
            }
        }

        public bool UpdateComplete
        {
            get => _updateComplete;
            set
            {
                _updateComplete = value;
                NotifyPropertyChanged("UpdateComplete");
            }
        }

        public string BleStatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyPropertyChanged("BleStatusMessage");
            }
        }

        public string BleProgressDetail
        {
            get => _progressDetail;
            set
            {
                _progressDetail = value;
                NotifyPropertyChanged("BleProgressDetail");
            }
        }

        public int BleProgressPercentage
        {
            get => _progressPercentage;
            set
            {
                _progressPercentage = value;
                NotifyPropertyChanged("BleProgressPercentage");
            }
        }

        public string LanStatusMessage
        {
            get => _lanStatusMessage;
            set
            {
                _lanStatusMessage = value;
                NotifyPropertyChanged("LanStatusMessage");
            }
        }

        public string LanProgressDetail
        {
            get => _lanProgressDetail;
            set
            {
                _lanProgressDetail = value;
                NotifyPropertyChanged("LanProgressDetail");
            }
        }

        public int LanProgressPercentage
        {
            get => _lanProgressPercentage;
            set
            {
                _lanProgressPercentage = value;
                NotifyPropertyChanged("LanProgressPercentage");
            }
        }

        /// <summary>
        /// Rebuilt on every read, so it always uses the current localization.
        /// </summary>
        public string BootloaderInstruction
        {
            get => GetBootloaderInstruction();
        }

        #endregion
        

        #region Commands

        private ICommand _cancelCommand;
        /// <summary>
        /// Each command is created on first access via ??= and reused afterwards; each handler
        /// treats its parameter as the hosting ChildWindow.
        /// </summary>
        public ICommand StartUpdateWithFileCommand => _startUpdateWithFileCommand ??= new DelegateCommand<object>(this.StartUpdateWithFile);
        private ICommand _startUpdateWithFileCommand;
        public ICommand StartUpdateViaWebCommand => _startUpdateViaWebCommand ??= new DelegateCommand<object>(this.StartUpdateViaWeb);
        private ICommand _startUpdateViaWebCommand;

        public ICommand CancelCommand => _cancelCommand ??= new DelegateCommand<object>(this.Cancel);

        #endregion


        #region Constructors
        public LanFirmwareUpdateViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator)
        {
            _container = container;
            _dataService = dataService;
            _eventAggregator = eventAggregator;

            // The LAN and Bluetooth connections are captured once here; the same manager is
            // resolved again later to start or stop LAN auto scan.
            _lanConnection = _container.Resolve<IConnectionManager>().LanConnection;
            _bleConnection = _container.Resolve<IConnectionManager>().BluetoothConnection;
        }

        #endregion

        #region Create View Functions

        private void StartUpdateWithFile(object obj)
        {
            _childWindow = obj as ChildWindow;

            string filePath = _container.Resolve<IFileSystemService>().OpenFileDialog("zip", "");

            // A null path starts nothing and changes no state.
            if (filePath != null)
            {
                StartUpdate(filePath, false);
            }
        }

        private void StartUpdateViaWeb(object obj)
        {
            _childWindow = obj as ChildWindow;

            // The null-conditional call yields null when no LAN gateway firmware source is set, so
            // that case and an empty URL both leave the view idle.
            string filePath = _container.Resolve<IApplicationContext>().FirmwareLanGateway?.GetDownloadUrl();
            if (!string.IsNullOrEmpty(filePath))
            {
                StartUpdate(filePath, true);
            }
        }
        

        /// <summary>
        /// Because the method is async void, exceptions from the awaited calls are caught here
        /// rather than returned to the command; any exception resets the view through CleanUp and
        /// publishes its message.
        /// </summary>
        private async void StartUpdate(string filePath, bool fromServer)
        {
            try
            {
                // Handlers are attached before any connection call, which is why every failure
                // path below calls CleanUp to detach them again.
                InitUpdate();

                // The LAN connection prepares the package from the local path or URL, as told by
                // fromServer, and returns the path the Bluetooth connection then loads; an empty
                // path or a false Bluetooth result ends the attempt with a readFileFailed error.
                var bleFilePath = await _lanConnection.InitFirmwareUpdateFile(filePath, fromServer);
                if (string.IsNullOrEmpty(bleFilePath) || !await _bleConnection.InitFirmwareUpdateFile(bleFilePath))
                {
                    Messenger.Publish(MessageType.Error, "readFileFailed");
                    CleanUp();
                    return;
                }

                // Both bootloader searches run concurrently; the casts below rely on both methods
                // returning Task<string>, the first giving the gateway's IP address and the second
                // the device's MAC address, with an empty or null result counting as not found.
                var tasks = new List<Task> { _lanConnection.TryGetBootloader(_dataService.SelectedLanGateway.NetConfig.Address), _bleConnection.TryGetBootloader() };
                await Task.WhenAll(tasks.ToArray());
            
                var ipAddress = ((Task<string>)tasks[0]).Result;
                var bleMacAddress = ((Task<string>)tasks[1]).Result; 
                
                // Both addresses are required, and on a miss the connection-side state is cleared
                // as well as the view's. A found Bluetooth bootloader with no LAN one adds the
                // firewall hint; any other miss reports only noBootloaderFound.
                if (string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(bleMacAddress))
                {
                    _lanConnection.CleanUpFirmwareUpdate();
                    _bleConnection.CleanUpFirmwareUpdate();
                    CleanUp();
                    
                    if (!string.IsNullOrEmpty(bleMacAddress))
                    {
                        // firewall is blocking the connection
                        Messenger.Publish(MessageType.Error, new[] { "noBootloaderFound", "firewallCheck" });
                        return;
                    }
                    
                    Messenger.Publish(MessageType.Error, "noBootloaderFound");
                    return;
                }
                
                // Waits two seconds after both bootloaders are found, then starts the LAN transfer
                // before the Bluetooth one.
                await Task.Delay(2000);
                _lanConnection.StartFirmwareUpdate(ipAddress);
                _bleConnection.StartDeviceFirmwareUpdate(bleMacAddress, true);
            }
            catch (Exception e)
            {
                CleanUp();
                Messenger.Publish(MessageType.Error, e.Message, e);
            }
        }

        /// <summary>
        /// Resets the view only while an update is running, then always restarts LAN auto scan,
        /// undoing OnNavigatedTo, and closes the window.
        /// </summary>
        private void Cancel(object obj)
        {
            _childWindow = obj as ChildWindow;
            if (IsBleUpdating || IsLanUpdating)
            {
                CleanUp();
            }

            _container.Resolve<IConnectionManager>().StartLanAutoScan();
            CloseWindow();
        }

        /// <summary>
        /// Marks both sides as updating, clears all progress text and attaches the four handlers;
        /// CleanUp mirrors it with the flags false.
        /// </summary>
        private void InitUpdate()
        {
            IsBleUpdating = true;
            IsLanUpdating = true;
            UpdateComplete = false;
            BleProgressPercentage = 0;
            BleStatusMessage = "";
            BleProgressDetail = "";
            LanProgressPercentage = 0;
            LanStatusMessage = "";
            LanProgressDetail = "";
            _lanConnection.FirmwareUpdateProgress += OnFirmwareUpdateLanProgress;
            _lanConnection.FirmwareUpdateComplete += OnFirmwareUpdateLanComplete;
            _bleConnection.FirmwareUpdateProgress += OnFirmwareUpdateBleProgress;
            _bleConnection.FirmwareUpdateComplete += OnFirmwareUpdateBleComplete;
        }

        private void CleanUp()
        {
            IsBleUpdating = false;
            IsLanUpdating = false;
            UpdateComplete = false;
            BleProgressPercentage = 0;
            BleStatusMessage = "";
            BleProgressDetail = "";
            LanProgressPercentage = 0;
            LanStatusMessage = "";
            LanProgressDetail = "";
            _lanConnection.FirmwareUpdateProgress -= OnFirmwareUpdateLanProgress;
            _lanConnection.FirmwareUpdateComplete -= OnFirmwareUpdateLanComplete;
            _bleConnection.FirmwareUpdateProgress -= OnFirmwareUpdateBleProgress;
            _bleConnection.FirmwareUpdateComplete -= OnFirmwareUpdateBleComplete;
        }

        private void CloseWindow()
        {
            if(_childWindow != null)
                _childWindow.IsOpen = false;
        }

        /// <summary>
        /// The percentage is truncated: 512 of 2048 bytes gives (100.0 / 2048) * 512 = 25. A zero
        /// byte count or size shows 0 and blank detail instead of computing from a zero size.
        /// </summary>
        private async void OnFirmwareUpdateBleProgress(object sender, FirmwareUpdateProgressEventArgs e)
        {
            if (e.ConfirmedBytes != 0 && e.TotalFirmwareSize != 0)
            {
                BleProgressPercentage = (int)((100.0 / e.TotalFirmwareSize) * e.ConfirmedBytes);
                BleProgressDetail =  $"{e.ConfirmedBytes} / {e.TotalFirmwareSize}";
            }
            else
            {
                BleProgressPercentage = 0;
                BleProgressDetail = "";
            }

            // Messages are resource keys that are localized before display; an empty message
            // leaves the previous status text in place.
            if (!string.IsNullOrEmpty(e.Message))
            {
                BleStatusMessage = ResourceManagerService.GetLocalizedString(e.Message);
            }

            // On a stop, this side detaches its own handlers, waits 1.5 seconds and cancels both
            // transfers; UpdateComplete stays false.
            if (e.UpdateStopped)
            {
                _bleConnection.FirmwareUpdateProgress -= OnFirmwareUpdateBleProgress;
                _bleConnection.FirmwareUpdateComplete -= OnFirmwareUpdateBleComplete;
                await Task.Delay(1500);
                CancelUpdates();
            }
        }

        /// <summary>
        /// Cancels both connections even when only one side reported a stop, so a stop on either
        /// side ends the whole update.
        /// </summary>
        private void CancelUpdates()
        {
            _lanConnection.CancelUpdate();
            _bleConnection.CancelUpdate();
            IsLanUpdating = false;
            IsBleUpdating = false;
        }

        private async void OnFirmwareUpdateLanProgress(object sender, FirmwareUpdateProgressEventArgs e)
        {
            if (e.ConfirmedBytes != 0 && e.TotalFirmwareSize != 0)
            {
                LanProgressPercentage = (int)((100.0 / e.TotalFirmwareSize) * e.ConfirmedBytes);
                LanProgressDetail =  $"{e.ConfirmedBytes} / {e.TotalFirmwareSize}"; 
                // The Bluetooth side gets an allowed percentage one below the LAN percentage, e.g.
                // 24 when LAN is at 25; a LAN completion raises it to 100.
                _bleConnection.SetAllowedPercentage((int)((100.0 / e.TotalFirmwareSize) * e.ConfirmedBytes) -1);
            }
            else
            {
                LanProgressPercentage = 0;
                LanProgressDetail = "";
            }

            if (!string.IsNullOrEmpty(e.Message))
            {
                LanStatusMessage = ResourceManagerService.GetLocalizedString(e.Message);
            }

            if (e.UpdateStopped)
            {
                _lanConnection.FirmwareUpdateProgress -= OnFirmwareUpdateLanProgress;
                _lanConnection.FirmwareUpdateComplete -= OnFirmwareUpdateLanComplete;
                await Task.Delay(1500);
                CancelUpdates();
            }
        }

        /// <summary>
        /// After a 1.5 second wait this side clears its flag; since each completion handler checks
        /// the other flag only after clearing its own, the later of the two calls UpdateCompleted.
        /// </summary>
        private async void OnFirmwareUpdateBleComplete(object sender, FirmwareUpdateCompleteEventArgs e)
        {
            _bleConnection.FirmwareUpdateProgress -= OnFirmwareUpdateBleProgress;
            _bleConnection.FirmwareUpdateComplete -= OnFirmwareUpdateBleComplete;
            await Task.Delay(1500);
                
            IsBleUpdating = false;
            if (!IsLanUpdating)
            {
                UpdateCompleted();
            }
        }
        
        private async void OnFirmwareUpdateLanComplete(object sender, FirmwareUpdateCompleteEventArgs e)
        {
            // Raises the Bluetooth allowed percentage to 100 first, since no further LAN progress
            // will raise it.
            _bleConnection.SetAllowedPercentage(100);
            _lanConnection.FirmwareUpdateProgress -= OnFirmwareUpdateLanProgress;
            _lanConnection.FirmwareUpdateComplete -= OnFirmwareUpdateLanComplete;
            await Task.Delay(1500);
            
            IsLanUpdating = false;
            if (!IsBleUpdating)
            {
                UpdateCompleted();
            }
        }

        /// <summary>
        /// Runs once both sides have finished; the device restart goes only through the Bluetooth
        /// connection.
        /// </summary>
        private void UpdateCompleted()
        {
            _bleConnection.RestartDeviceAfterFirmwareUpdate();
            UpdateComplete = true;
        }


        /// <summary>
        /// Five numbered localized steps followed by an unnumbered closing line, each added with
        /// AppendLine, so the text ends with a line break.
        /// </summary>
        private string GetBootloaderInstruction()
        {
            StringBuilder instructionBuilder = new StringBuilder();
            instructionBuilder.AppendLine("1. " + ResourceManagerService.GetLocalizedString("pressTheResetButton"));
            instructionBuilder.AppendLine("2. " + ResourceManagerService.GetLocalizedString("pressTheRightMostButton"));
            instructionBuilder.AppendLine("3. " + ResourceManagerService.GetLocalizedString("holdFor2Seconds"));
            instructionBuilder.AppendLine("4. " + ResourceManagerService.GetLocalizedString("releaseTheResetButton"));
            instructionBuilder.AppendLine("5. " + ResourceManagerService.GetLocalizedString("releaseTheRightMostButton"));
            instructionBuilder.AppendLine(ResourceManagerService.GetLocalizedString("screenWillFlashToIndicateBootloaderMode"));
            return instructionBuilder.ToString();
        }

        #endregion

        #region INavigationAware Interface

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Stops LAN auto scan while the view is shown and resets all display state, without
            // touching event subscriptions.
            _container.Resolve<IConnectionManager>().StopLanAutoScan();
            IsBleUpdating = false;
            IsLanUpdating = false;
            UpdateComplete = false;
            BleProgressPercentage = 0;
            BleStatusMessage = "";
            BleProgressDetail = "";
            LanProgressPercentage = 0;
            LanStatusMessage = "";
            LanProgressDetail = "";
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Removes this view from the popup region under its registered name when navigating
            // away.
            _container.Resolve<RegionController>().RemoveView(RegionNames.PopupRegion, ViewNames.LanFirmwareUpdateViewName);
        }

        #endregion
    }
}
