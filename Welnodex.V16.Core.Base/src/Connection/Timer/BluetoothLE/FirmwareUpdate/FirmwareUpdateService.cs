/*
 * Runs a Bluetooth LE firmware update through a DFU control point, using a package that is
 * prepared first, downloaded if needed, and whose target is reached directly or by restarting into
 * the bootloader. StartDeviceFirmwareUpdate picks the next image part from the package, subscribes
 * to control point notifications, starts a response loop and writes the start and image-size
 * commands. OnDfuControlPointValueChanged copies each notification and releases a semaphore.
 * WaitForResponce waits on that semaphore and moves a state machine forward by operation name:
 * init packet, image transfer in batches, validation, then reset or the next part. Shared counters
 * and flags link the batch writer, the loop and Cancel. Progress and status keys go out through
 * PacketReceiptConfirmed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welnodex.V16.Core.Base.Connection.HttpDownload;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE.FirmwareUpdate
{
    /// <summary>
    /// One instance drives one update at a time, because every run keeps its progress in the
    /// instance fields below.
    /// </summary>
    public class FirmwareUpdateService
    {
        private readonly IBluetoothLEService _bluetoothService;
        private readonly DFUPackageHandler _dfuPackageHandler;

        /// <summary>
        /// Sent to the device as the receipt-notification interval and also used as the batch size
        /// in SendingImage, so each confirmation from the device matches one written batch of
        /// trunks.
        /// </summary>
        private const short NUMBER_OF_PACKETS_AT_TIME = 10;
        /// <summary>
        /// Passed to Slice when the image is split into the trunks written one per characteristic
        /// write.
        /// </summary>
        private const int MAX_SIZE_PER_GROUP = 20;

        /// <summary>
        /// Set on a device error or a response timeout; WriteImage checks it before every write and
        /// stops the current batch.
        /// </summary>
        private bool _abort;

        private string _bluetoothAddress;
        private FirmwareTypeEnum _firmwareType;
        private byte[] _image;
        private bool _isWriting;
        /// <summary>
        /// The image split by Slice; _sentTimes indexes the next trunk to write.
        /// </summary>
        private byte[][] _imageTrunks;
        private byte[] _initialPackage;
        /// <summary>
        /// Four size slots in the order soft device, bootloader, application, EEPROM, sent with the
        /// image-size command.
        /// </summary>
        private int[] _initializeSizes;
        /// <summary>
        /// Written by the notification handler and read and cleared by the response loop;
        /// _responceValue holds the copied bytes of the latest notification.
        /// </summary>
        private bool _responceReceived;
        private byte[] _responceValue;

        /// <summary>
        /// Recreated for each run with count 1 and maximum 1, so the first wait in WaitForResponce
        /// returns at once; _responceReceived is still false then, so the loop just waits again.
        /// </summary>
        private SemaphoreSlim _semaphore;
        /// <summary>
        /// Bytes from an earlier validated part, added to _sendedBytes when the progress limit is
        /// checked; reset to 0 only when a run starts.
        /// </summary>
        private int _sendBytesOffset;
        /// <summary>
        /// Bytes written in the current part; a batch follows only when the device confirms exactly
        /// this count.
        /// </summary>
        private int _sendedBytes;
        /// <summary>
        /// Number of trunks that fall into full batches, e.g. 95 trunks give 90;
        /// _sendPartialPacketsNumberOfTimes holds the remainder, 5.
        /// </summary>
        private int _sendFullPackCompleteIndicator;
        /// <summary>
        /// Index of the next trunk to write, reset to 0 by InitializeUpdate for every part.
        /// </summary>
        private int _sentTimes;
        private int _sendPartialPacketsNumberOfTimes;
        /// <summary>
        /// When set, the loop holds after each receipt notification until AllowedPercentage is
        /// greater than the progress so far.
        /// </summary>
        private bool _suspendProgress;
        /// <summary>
        /// Ends both the response loop and the batch writer; set on completion, error, timeout or
        /// Cancel.
        /// </summary>
        private bool _updateComplete;
        private string _updateFilePath;
        /// <summary>
        /// Progress ceiling in percent for suspended updates, reset to 1 on every start; callers
        /// raise it to let the transfer go on.
        /// </summary>
        public int AllowedPercentage { get; set; }

        public FirmwareUpdateService(IBluetoothLEService bluetoothService)
        {
            _bluetoothService = bluetoothService;
            _dfuPackageHandler = new DFUPackageHandler();
        }

        /// <summary>
        /// Returns false at once for a null or empty path. With fromServer the path is downloaded
        /// and the local path that comes back is used. An empty result reports frmUpDownloadFailed;
        /// a package that AnalyseFile rejects reports frmUpUnpackFailed. Both messages are raised
        /// with updateStopped true.
        /// </summary>
        public async Task<bool> InitializeUpdateFiles(string dfuFilePath, bool fromServer)
        {
            if (string.IsNullOrEmpty(dfuFilePath))
            {
                return false;
            }

            _updateFilePath = dfuFilePath;
            if (fromServer)
            {
                PaketReceiptComfirmation(0, 0, "frmUpDownloadfile", false);
                _updateFilePath = await HttpDownload.HttpDownload.DownloadFile(dfuFilePath);
            }

            if (!_updateFilePath.Equals(string.Empty))
            {
                if (await _dfuPackageHandler.AnalyseFile(_updateFilePath))
                {
                    return true;
                }
                PaketReceiptComfirmation(0, 0, "frmUpUnpackFailed", true);
            }
            else
            {
                PaketReceiptComfirmation(0, 0, "frmUpDownloadFailed", true);
            }
            return false;
        }

        /// <summary>
        /// Waits with a null address because the bootloader shows no MAC address. Returns the found
        /// address, or reports frmUpNoBtload as a stop and returns null.
        /// </summary>
        public async Task<string> ConnectToBootloader()
        {
            PacketReceiptConfirmed?.Invoke(0, 0, "frmUpSearchBtload",false);
            // Bootloader shows no MAC address!
            string bluetoothAddress = await _bluetoothService.WaitForUpdateService(null);
            if (string.IsNullOrEmpty(bluetoothAddress))
            {
                PacketReceiptConfirmed?.Invoke(0, 0, "frmUpNoBtload", true);
                return null;
            }
            return bluetoothAddress;
        }

        /// <summary>
        /// When the device still runs its application it is disconnected, stale bootloader entries
        /// are removed and the update service is awaited. On iOS the same address is awaited;
        /// elsewhere the address with its last byte raised by one. When that search returns an
        /// empty address, nothing starts and no message is raised.
        /// </summary>
        public async Task StartDeviceFirmwareUpdate(string bluetoothAddress, bool timerInBootloader, bool suspendProgress = false)
        {
            Logger.SetLogLevel(Level.Info);
            var bluetoothAdd = bluetoothAddress;
            if (!timerInBootloader)
            {
                _bluetoothService.DisconnectDevice(bluetoothAddress);
                _bluetoothService.RemoveBootloaderDevices();
                PaketReceiptComfirmation(0, 0, "frmUpSearchBtload", false);
                // On other platforms the bootloader is expected at the changed address, e.g.
                // "C0:11:22:33:44:5A" becomes "C0:11:22:33:44:5B".
                bluetoothAdd = await _bluetoothService.WaitForUpdateService(ApplicationContext.Instance.IsPlatformIos()? bluetoothAddress : ConvertToNewMAC(bluetoothAddress));
                if (!bluetoothAdd.Equals(bluetoothAddress))
                {
                    _bluetoothService.RemoveDevice(bluetoothAddress);
                }
                
                if (bluetoothAdd != "")
                {
                    // With two arguments this calls the overload below, so the second argument is
                    // taken as suspendProgress.
                    await StartDeviceFirmwareUpdate(bluetoothAdd, suspendProgress);
                }
            }
            else
            {
                await StartDeviceFirmwareUpdate(bluetoothAdd, suspendProgress);
            }
        }

        /// <summary>
        /// Resets run state, creates a new semaphore and loads the next image part before touching
        /// the device. If no part can be loaded, or the address is empty, or notifications cannot
        /// be enabled, the package files are deleted and a stop message is raised. Otherwise the
        /// device answers the start commands through notifications, which the response loop handles
        /// from then on.
        /// </summary>
        public async Task StartDeviceFirmwareUpdate(string newBluetoothAddress, bool suspendProgress)
        {
            _suspendProgress = suspendProgress;
            _sendBytesOffset = 0;
            _abort = false;
            AllowedPercentage = 1;
            _semaphore = new SemaphoreSlim(1, 1);

            if (!await InitializeUpdate())
            {
                PaketReceiptComfirmation(0 , 0, "frmUpFileNotValid", true);
                _dfuPackageHandler.DeleteFiles(_updateFilePath);
                return;
            }

            if (newBluetoothAddress != "")
            {
                _bluetoothAddress = newBluetoothAddress;
                // Removing the handler before adding it keeps exactly one subscription when this
                // runs again for the next part.
                _bluetoothService.CharacteristicValueChanged -= OnDfuControlPointValueChanged;
                _bluetoothService.CharacteristicValueChanged += OnDfuControlPointValueChanged;
                _responceReceived = false;
                _updateComplete = false;
                // The loop is started without being awaited, so it runs alongside the rest of this
                // method. It is started with the flags already reset, before any command is
                // written that the device could answer.
                WaitForResponce();
                if (await _bluetoothService.EnableValueChanged(_bluetoothAddress, AConnectionProtocol.FirmwareUpdateService, AConnectionProtocol.DFUControlPoint.UUID))
                {
                    if (_firmwareType == FirmwareTypeEnum.Application)
                    {
                        PaketReceiptComfirmation(0,0, "frmUpStartAppUp", false);
                    }
                    else
                    {
                        PaketReceiptComfirmation(0,0, "frmUpStartEprmUp", false);
                    }
                    await SendUpdateInformation();
                }
                else
                {
                    PaketReceiptComfirmation(0,0, "frmUpNoNotification", true);
                    _dfuPackageHandler.DeleteFiles(_updateFilePath);
                }
            }
            else
            {
                PaketReceiptComfirmation(0, 0, "frmUpNoBtload", true);
                _dfuPackageHandler.DeleteFiles(_updateFilePath);
            }
        }

        /// <summary>
        /// Sends the active-and-reset command, reports frmUpRestarted only when that write returns
        /// true, and calls CleanUp either way.
        /// </summary>
        public async void RestartDevice()
        {
            PaketReceiptComfirmation(0, 0, "frmUpRestart", false);
            Logger.Write(Level.Info, "FirmwareUpdateService->ValidateFirmareSucceded: Firmware update complete. Send reset command");
            if (await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.ActiveAndResetCommand(_bluetoothAddress)))
            {
                PaketReceiptComfirmation(0, 0, "frmUpRestarted", false);
            }
            CleanUp();
        }

        /// <summary>
        /// Reads the package's FirmwareType as a bit mask: 1 soft device, 2 bootloader, 4
        /// application, 8 EEPROM. Soft device plus bootloader (3) is checked first, then 1, 2, 8
        /// and 4, so this order picks the part sent first when several bits are set. With no known
        /// bit set it returns false. The transfer counters are reset in every case, but
        /// _sendBytesOffset is left as it is.
        /// </summary>
        private async Task<bool> InitializeUpdate()
        {
            var initialized = false;
            if ((_dfuPackageHandler.FirmwareType & 3) == 3)
            {
                _firmwareType = FirmwareTypeEnum.Softdevice_Bootloader;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SystemInitFile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SoftdeviceBootloaderFile);
                // The combined image holds both parts, so their sizes come from the package;
                // GetSizeOfImage throws ArgumentException if either one is 0.
                _initializeSizes = GetSizeOfImage(_dfuPackageHandler.SoftDeviceSize, _dfuPackageHandler.BootloaderSize);
                initialized = true;
            }
            else if ((_dfuPackageHandler.FirmwareType & 1) > 0)
            {
                _firmwareType = FirmwareTypeEnum.SoftDevice;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SystemInitFile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SoftdeviceFile);
                _initializeSizes = GetSizeOfImage();
                initialized = true;
            }
            else if ((_dfuPackageHandler.FirmwareType & 2) > 0)
            {
                _firmwareType = FirmwareTypeEnum.BootLoader;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SystemInitFile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.BootloaderFile);
                _initializeSizes = GetSizeOfImage();
                initialized = true;
            }
            else if ((_dfuPackageHandler.FirmwareType & 8) > 0)
            {
                _firmwareType = FirmwareTypeEnum.EEPROMImage;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.EEPROMDataFile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.EEPROMImageFile);
                _initializeSizes = GetSizeOfImage();
                initialized = true;
            }
            else if ((_dfuPackageHandler.FirmwareType & 4) > 0)
            {
                _firmwareType = FirmwareTypeEnum.Application;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.ApplicationDatafile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.ApplicationImageFile);
                _initializeSizes = GetSizeOfImage();
                initialized = true;
            }
            _sentTimes = 0;
            _sendedBytes = 0;
            _sendFullPackCompleteIndicator = 0;
            _sendPartialPacketsNumberOfTimes = 0;

            return initialized;
        }

        /// <summary>
        /// Writes the start command with the firmware type, then the image sizes. The device's
        /// StartDfuSucceded reply continues the flow in WaitForResponce.
        /// </summary>
        private async Task SendUpdateInformation()
        {
            PaketReceiptComfirmation(0, 0, "frmUpImgSize", false);
            _responceReceived = false;
            await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.StartBootloader(_bluetoothAddress, _firmwareType));
            await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.ImageSize(_bluetoothAddress, _initializeSizes));
        }

        /// <summary>
        /// Each pass waits for the semaphore up to three times RECEIVE_TIMEOUT. A release with no
        /// response flagged, from the first pass or from Cancel, only loops back to check
        /// _updateComplete. The switch acts on operation[0]; operation[1] carries the confirmed
        /// byte count or the error text.
        /// </summary>
        private async Task WaitForResponce()
        {
            while (!_updateComplete)
            {
                var part = _semaphore.WaitAsync();
                if (await Task.WhenAny(part, Task.Delay(Const.RECEIVE_TIMEOUT * 3)) == part)
                {
                    if (_responceReceived)
                    {
                        _responceReceived = false;
                        var operation = DFUPackageHandler.GetOperationType(_responceValue);

                        var confirmedBytes = 0;
                        switch (operation[0])
                        {
                            // The init packet goes out as three writes in this order: start
                            // command, the init data from the package, and the complete command.
                            case "StartDfuSucceded":
                                PaketReceiptComfirmation(0, 0, "frmUpSendInit", false);
                                Logger.Write(Level.Info, "FirmwareUpdateService->StartDfuSucceded: StartDfuSucceded");
                                await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.InitialPacketStartCommand(_bluetoothAddress));
                                Logger.Write(Level.Info, "FirmwareUpdateService->StartDfuSucceded: Send init packet start command");
                                await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.InitialPacket(_bluetoothAddress, _initialPackage));
                                Logger.Write(Level.Info, "FirmwareUpdateService->StartDfuSucceded: Send init packet");
                                await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.InitialPacketCompleteCommand(_bluetoothAddress));
                                Logger.Write(Level.Info, "FirmwareUpdateService->StartDfuSucceded: Send init packet complete");
                                break;
                            case "InitialzeDFUParameterSucceded":
                                if (_firmwareType == FirmwareTypeEnum.Application)
                                {
                                    PaketReceiptComfirmation(0, 0, "frmUpUpdatingApp", false);
                                }
                                else
                                {
                                    PaketReceiptComfirmation(0, 0, "frmUpUpdatingEprm", false);
                                }
                                Logger.Write(Level.Info, "FirmwareUpdateService->InitialzeDFUParameterSucceded: InitializeDfuParameterSucceded");
                                // Asks the device to report receipt every
                                // NUMBER_OF_PACKETS_AT_TIME packets. Those reports drive
                                // SendingImage below.
                                await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.RequestPacketReceiptNotificationCommand(_bluetoothAddress, NUMBER_OF_PACKETS_AT_TIME));
                                Logger.Write(Level.Info, "FirmwareUpdateService->InitialzeDFUParameterSucceded: Send request notify command");
                                if (_firmwareType == FirmwareTypeEnum.EEPROMImage)
                                {
                                    await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.ReceiveEEPROMImageCommand(_bluetoothAddress));
                                    Logger.Write(Level.Info, "FirmwareUpdateService->InitialzeDFUParameterSucceded: Send receive eeprom image command");
                                }
                                else
                                {
                                    await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.ReceiveFirmwareImageCommand(_bluetoothAddress));
                                    Logger.Write(Level.Info, "FirmwareUpdateService->InitialzeDFUParameterSucceded: Send receive firmware image command");
                                }
                                _imageTrunks = _image.Slice(MAX_SIZE_PER_GROUP);
                                NumberOfTimes(_imageTrunks);
                                Logger.Write(Level.Info, "FirmwareUpdateService->InitialzeDFUParameterSucceded: Start sending image");
                                // Writes the first batch; each later batch starts only from a
                                // PacketReceiptNotification.
                                SendingImage(_imageTrunks);
                                break;
                            case "PacketReceiptNotification":
                                // Progress is reported against the current part's image length,
                                // not the whole package.
                                confirmedBytes = Convert.ToInt32(operation[1]);
                                PaketReceiptComfirmation(confirmedBytes, _image.Length, string.Empty, false);
                                // Waits until the batch writer has finished, so _sendedBytes holds
                                // the final count for the comparison below.
                                while (_isWriting)
                                {
                                    await Task.Delay(5);
                                }

                                if (_suspendProgress)
                                {
                                    //Limit the progress to the allowed percentage
                                    var sendedBytes = _sendBytesOffset + _sendedBytes;
                                    // E.g. TotalUpdateSize 200000, offset 0 and 50000 bytes sent
                                    // give 25; with AllowedPercentage 20 this polls every two
                                    // seconds until it reaches 26 or the update ends.
                                    var percentage = (int)(100.0 / _dfuPackageHandler.TotalUpdateSize * sendedBytes);
                                    while (AllowedPercentage <= percentage)
                                    {
                                        if (_updateComplete)
                                        {
                                            break;
                                        }
                                        await Task.Delay(2000);
                                    }
                                }

                                // Only if confirmed equals to sendedBytes, we can reset the counters and start sending again
                                // Otherwise we have to wait.
                                if (confirmedBytes == _sendedBytes)
                                {
                                    SendingImage(_imageTrunks);
                                }
                                break;
                            // All image data has arrived; EEPROM images get their own validate
                            // command, every other type the firmware one.
                            case "ReceiveFirmwareImageSucceded":
                                PaketReceiptComfirmation(0, 0, "frmUpValidate", false);
                                Logger.Write(Level.Info, "FirmwareUpdateService->ReceiveFirmwareImageSucceded: ReceivedFrimwareSucceded");
                                if (_firmwareType != FirmwareTypeEnum.EEPROMImage)
                                {
                                    await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.ValidateFirmwareCommand(_bluetoothAddress));
                                    Logger.Write(Level.Info, "FirmwareUpdateService->ReceiveFirmwareImageSucceded: Send validate firmware");
                                }
                                else
                                {
                                    await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.ValidateEEPROMCommand(_bluetoothAddress));
                                    Logger.Write(Level.Info, "FirmwareUpdateService->ReceiveFirmwareImageSucceded: Send validate eeprom");
                                }
                                break;
                            case "ValidateFirmareSucceded":
                                    PaketReceiptComfirmation(0, 0, "frmUpValSuccess", false);
                                    Logger.Write(Level.Info, "FirmwareUpdateService->ValidateFirmareSucceded: ValidationSucceded");
                                    // FirmwareSuccessful is given the finished type, and the
                                    // package's FirmwareType is read again just after; 0 there
                                    // means no part bit is left.
                                    _dfuPackageHandler.FirmwareSuccessful(_firmwareType);

                                    if (_dfuPackageHandler.FirmwareType == 0)
                                    {
                                        // Delay added for OTA card. Without delay - restart fails
                                        await Task.Delay(500);
                                        PaketReceiptComfirmation(0, 0, "frmUpRestart", false);
                                        Logger.Write(Level.Info, "FirmwareUpdateService->ValidateFirmareSucceded: Firmware update complete. Send reset command");
                                        if (await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.ActiveAndResetCommand(_bluetoothAddress)))
                                        {
                                            PaketReceiptComfirmation(0, 0, "frmUpRestarted", false);
                                        }
                                        CleanUp();
                                        FirmwareUpdateComplete?.Invoke(true);
                                        // Set after CleanUp, so the loop ends on its next check
                                        // and the waiting writer and progress hold stop too.
                                        _updateComplete = true;
                                        _responceReceived = false;
                                    }
                                    else if (_firmwareType == FirmwareTypeEnum.Softdevice_Bootloader ||
                                             _firmwareType == FirmwareTypeEnum.SoftDevice ||
                                             _firmwareType == FirmwareTypeEnum.BootLoader)
                                    {
                                        // After a soft device or bootloader update the device
                                        // restarts into the bootloader again. The same address is
                                        // reused without a bootloader search, with the progress
                                        // limit the update began with. The next part runs its own
                                        // response loop, so this one ends.
                                        await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.ActiveAndResetCommand(_bluetoothAddress));
                                        Logger.Write(Level.Info, "Bootloader and/or softdevice update complete. Send reset command. Application or EEPROM next.");
                                        await StartDeviceFirmwareUpdate(_bluetoothAddress, _suspendProgress);
                                        return;
                                    }
                                    else
                                    {
                                        // EEPROM or application part with another part still set:
                                        // the bytes of the part just validated become the offset
                                        // for the progress limit. The next part then starts on the
                                        // same connection, semaphore and loop, without a reset.
                                        _sendBytesOffset = _sendedBytes;
                                        PaketReceiptComfirmation(0, 0, "frmUpStartAppUp", false);
                                        if (!await InitializeUpdate())
                                        {
                                            PaketReceiptComfirmation(0,0, "frmUpFileNotValid", true);
                                            _dfuPackageHandler.DeleteFiles(_updateFilePath);
                                            return;
                                        }
                                        Logger.Write(Level.Info, "FirmwareUpdateService->ValidateFirmareSucceded: Init update for application");
                                        // Not awaited; the device's reply to these commands
                                        // arrives through the same loop.
                                        SendUpdateInformation();
                                    }
                                
                                break;
                            case "Error":
                                // operation[1] is logged and then raised as the message with
                                // updateStopped true.
                                Logger.Write(Level.Error, "FirmwareUpdateService->Error: " + operation[1]);
                                _abort = true;
                                _updateComplete = true;
                                CleanUp();
                                PaketReceiptComfirmation(0, 0, operation[1], true);
                                FirmwareUpdateFailed?.Invoke(true);
                                break;
                        }
                    }
                }
                else
                {
                    // No reply in time: the failure event is raised and the run is stopped and
                    // cleaned up, without a PacketReceiptConfirmed message.
                    var error = "Timeout. Wait for response";
                    Logger.Write(Level.Error, "FirmwareUpdateService->Error: " + error);
                    FirmwareUpdateFailed?.Invoke(true);
                    _abort = true;
                    _updateComplete = true;
                    CleanUp();
                }
            }
        }

        /// <summary>
        /// Status messages pass 0 for both counts; progress reports pass the byte counts with an
        /// empty message.
        /// </summary>
        private void PaketReceiptComfirmation(int sendBytes, int totalBytes, string message, bool updateStopped)
        {
            PacketReceiptConfirmed?.Invoke(sendBytes, totalBytes, message, updateStopped);
        }

        /// <summary>
        /// Fills the slot for the current type with the image length, e.g. an application of 48000
        /// bytes gives [0, 0, 48000, 0]. The combined type fills the first two slots from the given
        /// sizes. An unknown type throws ArgumentException.
        /// </summary>
        private int[] GetSizeOfImage(int softDevice = 0, int bootLoader = 0)
        {
            var size = new int[4];
            switch (_firmwareType)
            {
                case FirmwareTypeEnum.SoftDevice:
                    size[0] = _image.Length;
                    break;
                case FirmwareTypeEnum.BootLoader:
                    size[1] = _image.Length;
                    break;
                case FirmwareTypeEnum.Application:
                    size[2] = _image.Length;
                    break;
                case FirmwareTypeEnum.EEPROMImage:
                    size[3] = _image.Length;
                    break;
                case FirmwareTypeEnum.Softdevice_Bootloader:
                    if (softDevice == 0 || bootLoader == 0)
                    {
                        throw new ArgumentException();
                    }
                    size[0] = softDevice;
                    size[1] = bootLoader;
                    break;
                default:
                    throw new ArgumentException();
            }
            return size;
        }

        /// <summary>
        /// Chooses how far the next batch goes. With 95 trunks the first nine calls write 10 each
        /// while _sentTimes is below 90; at 90 the remaining 5 go out; at 95 neither branch runs.
        /// With 30 trunks the remainder is 0, so the call at 30 writes nothing.
        /// </summary>
        private void SendingImage(byte[][] trunks)
        {
            if (_sentTimes == _sendFullPackCompleteIndicator)
            {
                var limitation = _sentTimes + _sendPartialPacketsNumberOfTimes;
                WriteImage(trunks, limitation);
            }
            else if(_sentTimes < _sendFullPackCompleteIndicator)
            {
                var limitation = _sentTimes + NUMBER_OF_PACKETS_AT_TIME;
                WriteImage(trunks, limitation);
            }
        }

        /// <summary>
        /// Async void, so callers go on before the writes finish; _isWriting tells the loop when
        /// the batch is done. Each write advances the byte count and trunk index that later
        /// confirmations are checked against.
        /// </summary>
        private async void WriteImage(byte[][] trunks, int limitation)
        {
            _isWriting = true;
            while(_sentTimes < limitation && !_updateComplete)
            {
                if (_abort)
                {
                    break;
                }
                await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.PartialOfFirmwareImage(_bluetoothAddress, trunks, _sentTimes));
                _sendedBytes += trunks[_sentTimes].Length;
                _sentTimes++;
            }
            _isWriting = false;
        }

        private void NumberOfTimes(byte[][] trunks)
        {
            // Integer division drops the remainder, e.g. 95 / 10 * 10 = 90 and 95 % 10 = 5.
            _sendFullPackCompleteIndicator = trunks.Length / NUMBER_OF_PACKETS_AT_TIME * NUMBER_OF_PACKETS_AT_TIME;
            _sendPartialPacketsNumberOfTimes =trunks.Length % NUMBER_OF_PACKETS_AT_TIME;
        }

        /// <summary>
        /// Parameters: bytes confirmed so far, length of the current image, a message key (empty
        /// for pure progress), and whether the update has stopped.
        /// </summary>
        public delegate void ComfirmPacketReceiptIndication(int sizeOfBytesSent, int totalFirmwareLength, string message, bool updateStopped);

        public event ComfirmPacketReceiptIndication PacketReceiptConfirmed;

        public delegate void FirmwareUpdateCompleteIndication(bool IsComplete);

        /// <summary>
        /// Raised with true only after the last part is validated and the reset is sent.
        /// </summary>
        public event FirmwareUpdateCompleteIndication FirmwareUpdateComplete;

        public delegate void FirmwareUpdateFailedIndication(bool failed);

        /// <summary>
        /// Raised with true after an Error response or a response timeout.
        /// </summary>
        public event FirmwareUpdateCompleteIndication FirmwareUpdateFailed;

        /// <summary>
        /// Only control point notifications count. The value is copied before the flag is set, so
        /// the loop reads a stable buffer. The semaphore is released only when its count is 0,
        /// keeping it at most 1; any exception from Release, such as SemaphoreFullException from a
        /// race, is swallowed.
        /// </summary>
        private void OnDfuControlPointValueChanged(object sender, GattValueUpdatedEventArgs e)
        {
            if(e.CharacteristicUUID.Equals(AConnectionProtocol.DFUControlPoint.UUID))
            {
                _responceValue = new byte[e.Value.Length];
                Array.Copy(e.Value, 0, _responceValue, 0, e.Value.Length);
                _responceReceived = true;
                try
                {
                    if (_semaphore.CurrentCount == 0)
                    {
                        _semaphore.Release();
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Public so callers can end a run themselves. It deletes the package files, detaches the
        /// notification handler, turns notifications off if an address is known, drops bootloader
        /// device entries, refreshes the service and sets the log level back to Dev.
        /// </summary>
        public void CleanUp()
        {
            // Remove temporary directory
            _dfuPackageHandler.DeleteFiles(_updateFilePath);
            Logger.Write(Level.Info, "Stop firmware update");
            _bluetoothService.CharacteristicValueChanged -= OnDfuControlPointValueChanged;
            if (!string.IsNullOrEmpty(_bluetoothAddress))
            {
                _bluetoothService.DisableValueChanged(_bluetoothAddress, AConnectionProtocol.FirmwareUpdateService, AConnectionProtocol.DFUControlPoint.UUID);
            }
            _bluetoothService.RemoveBootloaderDevices();
            _bluetoothService.Refresh();
            Logger.SetLogLevel(Level.Dev);
        }

        /// <summary>
        /// Stops the loop and the writer through _updateComplete and releases the semaphore so the
        /// loop wakes at once rather than after the timeout. It neither calls CleanUp nor raises an
        /// event.
        /// </summary>
        public void Cancel()
        {
            _updateComplete = true;
            if (_semaphore != null)
            {
                try
                {
                    if (_semaphore.CurrentCount == 0)
                    {
                        _semaphore.Release();
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Parses colon-separated hex bytes, adds one to the last byte and rebuilds the address in
        /// upper case. "FF" becomes "00" with no carry into the byte before it. A part that is not
        /// hex makes Convert.ToByte throw FormatException.
        /// </summary>
        private string ConvertToNewMAC(string bluetoothAddress)
        {
            var mac = bluetoothAddress.Split(':').Select(b => Convert.ToByte(b, 16)).ToArray();
            mac[mac.Length - 1] ++;
            return BitConverter.ToString(mac).Replace("-", ":");
        }
    }
}
