/*
 * Runs a Bluetooth LE firmware update through a DFU control point characteristic, one image at a
 * time. InitializeUpdateFiles gets and unpacks the package. StartDeviceFirmwareUpdate then moves
 * the device into its bootloader if needed, loads the next image with InitializeUpdate, subscribes
 * to control-point notifications, starts the WaitForResponse loop and sends the start and size
 * commands. The notification handler stores each response and releases a one-slot semaphore. The
 * loop wakes on that release, dispatches on the response type and sends the next commands, with
 * image chunks going out in groups of ten. After each validation the next flagged image is sent;
 * when none is left the device is reset and CleanUp runs. Progress and status keys reach the
 * caller through PacketReceiptConfirmed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using static Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols.AConnectionProtocol;
using Level = Welnodex.V16.Core.Interfaces.Common.Level;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE.FirmwareUpdate
{
    public class FirmwareUpdateServiceNew
    {
        public delegate void FirmwareUpdateCompleteIndication(bool IsComplete);
        public event FirmwareUpdateCompleteIndication FirmwareUpdateComplete;
        public delegate void FirmwareUpdateFailedIndication(bool failed);
        public event FirmwareUpdateCompleteIndication FirmwareUpdateFailed;
        /// <summary>
        /// Reports progress as bytes confirmed against total image length, or a status key with
        /// zero counts; updateStopped is true when the update has ended on a failure.
        /// </summary>
        public delegate void ComfirmPacketReceiptIndication(int sizeOfBytesSent, int totalFirmwareLength, string message, bool updateStopped);
        public event ComfirmPacketReceiptIndication PacketReceiptConfirmed;

        /// <summary>
        /// Number of chunks written per group; the device is also asked for a receipt notification
        /// after this many packets, which gates the next group.
        /// </summary>
        private const short NUMBER_OF_PACKETS_AT_TIME = 10;
        private const int MAX_SIZE_PER_GROUP = 20;
        private readonly Interfaces.Common.IBluetoothLEServiceNew _bluetoothService;
        private readonly DFUPackageHandler _dfuPackageHandler;
        /// <summary>
        /// Set by a device error or a timeout so that a running WriteImage loop stops before its
        /// next chunk.
        /// </summary>
        private bool _abort;
        private string _bluetoothAddress;
        private FirmwareTypeEnum _firmwareType;
        private Guid _id;
        private byte[] _image;
        /// <summary>
        /// The current image split into chunks; _sentTimes indexes the next chunk to write.
        /// </summary>
        private byte[][] _imageTrunks;
        private byte[] _initialPackage;
        /// <summary>
        /// Four size slots sent with the image size command, filled by GetSizeOfImage.
        /// </summary>
        private int[] _initialSizes;
        /// <summary>
        /// True while a WriteImage loop is running, so the receipt handler waits for it to finish
        /// before it compares byte counts.
        /// </summary>
        private bool _isWriting;
        /// <summary>
        /// Set by the notification handler and cleared by the loop, so each semaphore wake-up
        /// handles a response once.
        /// </summary>
        private bool _responseReceived;
        private byte[] _responseValue;
        private SemaphoreSlim _semaphore;
        /// <summary>
        /// Bytes of images already finished in this session, added to _sendedBytes so the suspend
        /// percentage counts over the whole package.
        /// </summary>
        private int _sendBytesOffset;
        private int _sendedBytes;
        /// <summary>
        /// Chunk index where the last full group of ten ends; the remaining chunks are sent as one
        /// partial group from there.
        /// </summary>
        private int _sendFullPackCompleteIndicator;
        private int _sendPartialPacketsNumberOfTimes;
        private int _sentTimes;
        /// <summary>
        /// When true, sending pauses at each receipt notification until AllowedPercentage is above
        /// the overall percentage sent.
        /// </summary>
        private bool _suspendProgress;
        private bool _updateComplete;
        /// <summary>
        /// Blocks duplicate handling of a validation success for one timer interval.
        /// </summary>
        private bool _successLock;

        private System.Timers.Timer _successLockTimer;

        private string _updateFilePath;

        public FirmwareUpdateServiceNew(Interfaces.Common.IBluetoothLEServiceNew bluetoothService)
        {
            _bluetoothService = bluetoothService;
            _dfuPackageHandler = new DFUPackageHandler();
            // A 1000 ms interval; it is started on a validation success and its handler clears
            // _successLock.
            _successLockTimer = new System.Timers.Timer(1000);
        }

        /// <summary>
        /// Unsubscribes itself, so each validation success adds exactly one handler and clears the
        /// lock once.
        /// </summary>
        private void SuccessLockTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _successLockTimer.Elapsed -= SuccessLockTimerElapsed;
            _successLock = false;
        }

        /// <summary>
        /// Upper bound for progress while suspending. It is reset to 1 at each start, so with
        /// suspendProgress set the caller must raise it for sending to go on.
        /// </summary>
        public int AllowedPercentage { get; set; }



        /// <summary>
        /// Returns true only when a package path is available and AnalyseFile accepts it. With
        /// fromServer the path is treated as a download source and replaced by the downloaded file
        /// path; an empty result is reported as a failed download.
        /// </summary>
        public async Task<bool> InitializeUpdateFiles(string dfuFilePath, bool fromServer)
        {
            if (string.IsNullOrEmpty(dfuFilePath))
                return false;

            _updateFilePath = dfuFilePath;

            if (fromServer)
            {
                PaketReceiptComfirmation(0, 0, "frmUpDownloadfile", false);
                _updateFilePath = await HttpDownload.HttpDownload.DownloadFile(dfuFilePath);
            }

            if (!_updateFilePath.Equals(string.Empty))
            {
                if (await _dfuPackageHandler.AnalyseFile(this._updateFilePath))
                    return true;
                else
                    PaketReceiptComfirmation(0, 0, "frmUpUnpackFailed", true);
            }
            else
                PaketReceiptComfirmation(0, 0, "frmUpDownloadFailed", true);

            return false;
        }

        /// <summary>
        /// Waits for a device offering the update service with no specific id. It returns that id,
        /// or Guid.Empty after reporting that no bootloader was found.
        /// </summary>
        public async Task<Guid> ConnectToBootloader()
        {
            if (PacketReceiptConfirmed != null)
                PacketReceiptConfirmed(0, 0, "frmUpSearchBtload", false);

            Guid updateId = await _bluetoothService.WaitForUpdateService(Guid.Empty);

            if (updateId.Equals(Guid.Empty))
            {
                if (PacketReceiptConfirmed != null)
                    PacketReceiptConfirmed(0, 0, "frmUpNoBtload", true);

                return Guid.Empty;
            }
            return updateId;
        }

        /// <summary>
        /// When the device is not yet in its bootloader, it is disconnected and the update service
        /// is awaited under a new id. On iOS the same id is used; otherwise the id's last byte is
        /// incremented. The original device entry is removed if the id changed.
        /// </summary>
        public async Task StartDeviceFirmwareUpdate(Guid id, bool timerInBootloader, bool suspendProgress = false)
        {
            Logger.SetLogLevel(Level.Informational);
            Guid newId = id;

            if (!timerInBootloader)
            {
                await _bluetoothService.DisconnectDevice(id);

                PaketReceiptComfirmation(0, 0, "frmUpSearchBtload", false);
                newId = await _bluetoothService.WaitForUpdateService(ApplicationContext.Instance.IsPlatformIos() ? id : ConvertToNewMAC(id));

                if (!newId.Equals(id))
                    _bluetoothService.RemoveDevice(id);

                if (newId != Guid.Empty)
                    await StartDeviceFirmwareUpdate(newId, suspendProgress);
            }
            else
                await StartDeviceFirmwareUpdate(newId, suspendProgress);

        }

        /// <summary>
        /// Prepares one update run: resets progress and the semaphore, loads the next image, hooks
        /// notifications, then sends the start and size commands. Any failure is reported with
        /// updateStopped set and the package files are deleted.
        /// </summary>
        public async Task StartDeviceFirmwareUpdate(Guid newId, bool suspendProgress)
        {
            _suspendProgress = suspendProgress;

            _sendBytesOffset = 0;
            AllowedPercentage = 1;
            // The initial count of 1 lets WaitForResponse's first wait return at once; with
            // _responseReceived false it just loops, and from then on it waits for a notification
            // release.
            _semaphore = new SemaphoreSlim(1, 1);

            if (!await InitializeUpdate())
            {
                PaketReceiptComfirmation(0, 0, "frmUpFileNotValid", true);
                _dfuPackageHandler.DeleteFiles(_updateFilePath);
            }
            else if (!newId.Equals(Guid.Empty))
            {
                this._id = newId;

                // Removing before adding keeps one subscription when this method runs again for
                // the next image.
                _bluetoothService.CharacteristicValueChanged -= OnDfuControlPointValueChanged;
                _bluetoothService.CharacteristicValueChanged += OnDfuControlPointValueChanged;

                _responseReceived = false;
                _updateComplete = false;

                // Not awaited, so the loop is waiting before notifications are enabled and the
                // first command is written.
                WaitForResponse();

                if (await _bluetoothService.EnableValueChanged(this._id, FirmwareUpdateService, DFUControlPoint.UUID))
                {
                    Console.WriteLine("?????????????????????????????????????????????????????????????????????????");
                    if (_firmwareType == FirmwareTypeEnum.Application)
                        PaketReceiptComfirmation(0, 0, "frmUpStartAppUp", false);
                    else
                        PaketReceiptComfirmation(0, 0, "frmUpStartEprmUp", false);

                    await SendUpdateInformation();
                }
                else
                {
                    PaketReceiptComfirmation(0, 0, "frmUpNoNotification", true);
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
        /// Sends the activate-and-reset command, reports whether the write succeeded, then releases
        /// notifications and files through CleanUp.
        /// </summary>
        public async void RestartDevice()
        {
            PaketReceiptComfirmation(0, 0, "frmUpRestart", false);
            Logger.Write(Level.Informational, "FirmwareUpdateService->ValidateFirmareSucceded: Firmware update complete. Send reset command");
            if (await _bluetoothService.WriteCharacteristic(
                UpdateCommandCreator.ActiveAndResetCommand(_id)))
                PaketReceiptComfirmation(0, 0, "frmUpRestarted", false);

            CleanUp();
        }

        #region private functions

        /// <summary>
        /// Picks the next image by bit flags in the handler's FirmwareType: 3 (softdevice and
        /// bootloader together) first, then 1, 2, 8 and 4. For example, a value of 12 loads the
        /// EEPROM image now and the application on a later call. Returns false when none of these
        /// bits is set.
        /// </summary>
        private async Task<bool> InitializeUpdate()
        {
            var fwStarted = false;
            if ((_dfuPackageHandler.FirmwareType & 3) == 3)
            {
                _firmwareType = FirmwareTypeEnum.Softdevice_Bootloader;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SystemInitFile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SoftdeviceBootloaderFile);
                _initialSizes = GetSizeOfImage(_dfuPackageHandler.SoftDeviceSize, _dfuPackageHandler.BootloaderSize);
                fwStarted = true;
            }
            else if ((_dfuPackageHandler.FirmwareType & 1) > 0)
            {
                _firmwareType = FirmwareTypeEnum.SoftDevice;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SystemInitFile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SoftdeviceFile);
                _initialSizes = GetSizeOfImage();
                fwStarted = true;
            }
            else if ((_dfuPackageHandler.FirmwareType & 2) > 0)
            {
                _firmwareType = FirmwareTypeEnum.BootLoader;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.SystemInitFile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.BootloaderFile);
                _initialSizes = GetSizeOfImage();
                fwStarted = true;
            }
            else if ((_dfuPackageHandler.FirmwareType & 8) > 0)
            {
                _firmwareType = FirmwareTypeEnum.EEPROMImage;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.EEPROMDataFile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.EEPROMImageFile);
                _initialSizes = GetSizeOfImage();
                fwStarted = true;
            }

            else if ((_dfuPackageHandler.FirmwareType & 4) > 0)
            {
                _firmwareType = FirmwareTypeEnum.Application;
                _initialPackage = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.ApplicationDatafile);
                _image = await _dfuPackageHandler.ReadToBytes(_dfuPackageHandler.ApplicationImageFile);
                _initialSizes = GetSizeOfImage();
                fwStarted = true;
            }

            // Chunk and byte counters restart for each image; only _sendBytesOffset carries over
            // between images.
            _sentTimes = 0;
            _sendedBytes = 0;
            _sendFullPackCompleteIndicator = 0;
            _sendPartialPacketsNumberOfTimes = 0;

            return fwStarted;
        }

        /// <summary>
        /// Writes the start-bootloader command for the current firmware type, followed by the image
        /// size slots; the device's reply arrives through the notification handler.
        /// </summary>
        private async Task SendUpdateInformation()
        {
            PaketReceiptComfirmation(0, 0, "frmUpImgSize", false);
            _responseReceived = false;
            //Starting firmware update
            if (await _bluetoothService.WriteCharacteristic(
                UpdateCommandCreator.StartBootloader(_id, _firmwareType)))
                _responseReceived = true;

            //Send image size
            await _bluetoothService.WriteCharacteristic(
                UpdateCommandCreator.ImageSize(_id, _initialSizes));
        }

        /// <summary>
        /// Response state machine that runs until _updateComplete is set. Each pass waits for a
        /// semaphore release from a notification or from Cancel, then handles the stored response
        /// by its type string.
        /// </summary>
        private async Task WaitForResponse()
        {
            while (!_updateComplete)
            {
                var waitTask = _semaphore.WaitAsync();
                // With no release within three times RECEIVE_TIMEOUT, the update is failed,
                // aborted and cleaned up.
                if (await Task.WhenAny(waitTask, Task.Delay(Const.RECEIVE_TIMEOUT * 3)) == waitTask)
                {
                    if (_responseReceived)
                    {
                        _responseReceived = false;
                        // Element 0 is the response type and element 1 its value: confirmed bytes
                        // for a receipt notification, the message for an error.
                        var importantResponse = DFUPackageHandler.GetOperationType(_responseValue);

                        switch (importantResponse[0])
                        {
                            // Start accepted: the init packet is sent as a start command, the
                            // packet itself, and a complete command, in that order.
                            case "StartDfuSucceded":
                                PaketReceiptComfirmation(0, 0, "frmUpSendInit", false);
                                Logger.Write(Level.Informational, "FirmwareUpdateService->StartDfuSucceded: StartDfuSucceded");
                                //Send initial package
                                await _bluetoothService.WriteCharacteristic(
                                    UpdateCommandCreator.InitialPacketStartCommand(_id));
                                Logger.Write(Level.Informational, "FirmwareUpdateService->StartDfuSucceded: Send init packet start command");

                                await _bluetoothService.WriteCharacteristic(
                                    UpdateCommandCreator.InitialPacket(_id, _initialPackage));
                                Logger.Write(Level.Informational, "FirmwareUpdateService->StartDfuSucceded: Send init packet");

                                await _bluetoothService.WriteCharacteristic(
                                    UpdateCommandCreator.InitialPacketCompleteCommand(_id));
                                Logger.Write(Level.Informational, "FirmwareUpdateService->StartDfuSucceded: Send init packet complete");
                                break;
                            // Init packet accepted: receipt notifications are requested every ten
                            // packets, the receive command matching the image type is sent, and
                            // then the first group of chunks is written.
                            case "InitialzeDFUParameterSucceded":
                                if (_firmwareType == FirmwareTypeEnum.Application)
                                    PaketReceiptComfirmation(0, 0, "frmUpUpdatingApp", false);
                                else
                                    PaketReceiptComfirmation(0, 0, "frmUpUpdatingEprm", false);

                                Logger.Write(Level.Informational, "FirmwareUpdateService->InitialzeDFUParameterSucceded: InitializeDfuParameterSucceded");

                                await _bluetoothService.WriteCharacteristic(
                                    UpdateCommandCreator.RequestPacketReceiptNotificationCommand(_id, NUMBER_OF_PACKETS_AT_TIME));
                                Logger.Write(Level.Informational, "FirmwareUpdateService->InitialzeDFUParameterSucceded: Send request notify command");
                                if (_firmwareType == FirmwareTypeEnum.EEPROMImage)
                                {
                                    await _bluetoothService.WriteCharacteristic(
                                        UpdateCommandCreator.ReceiveEEPROMImageCommand(_id));
                                    Logger.Write(Level.Informational, "FirmwareUpdateService->InitialzeDFUParameterSucceded: Send receive eeprom image command");
                                }
                                else
                                {
                                    await _bluetoothService.WriteCharacteristic(
                                        UpdateCommandCreator.ReceiveFirmwareImageCommand(_id));
                                    Logger.Write(Level.Informational, "FirmwareUpdateService->InitialzeDFUParameterSucceded: Send receive firmware image command");
                                }

                                // Splitting and group counts are computed here, once per image,
                                // before the first write.
                                _imageTrunks = _image.Slice(MAX_SIZE_PER_GROUP);
                                NumberOfTimes(_imageTrunks);

                                Logger.Write(Level.Informational, "FirmwareUpdateService->InitialzeDFUParameterSucceded: Start sending image");

                                SendingImage(_imageTrunks);
                                break;
                            // Reports progress, waits for any running write group to finish,
                            // optionally pauses, then sends the next group only if the device has
                            // confirmed every byte written so far.
                            case "PacketReceiptNotification":
                                var confirmedBytes = Convert.ToInt32(importantResponse[1]);
                                PaketReceiptComfirmation(confirmedBytes, _image.Length, string.Empty, false);

                                while (_isWriting)
                                {
                                    await Task.Delay(5);
                                }

                                if (_suspendProgress)
                                {
                                    var sendBytes = _sendBytesOffset + _sendedBytes;
                                    // Example: with TotalUpdateSize 50000 and 10000 bytes sent,
                                    // percentage is 20, so this waits in 2 s steps until
                                    // AllowedPercentage is 21 or more, or the update completes.
                                    var percentage = (int)((100.0 / _dfuPackageHandler.TotalUpdateSize) * (sendBytes));
                                    while (AllowedPercentage <= percentage)
                                    {
                                        if (_updateComplete)
                                            break;

                                        await Task.Delay(2000);
                                    }
                                }

                                if (confirmedBytes == _sendedBytes)
                                {
                                    SendingImage(_imageTrunks);
                                }
                                break;
                            // Whole image received: asks the device to validate it, with the
                            // EEPROM or the firmware command depending on the image type.
                            case "ReceiveFirmwareImageSucceded":
                                PaketReceiptComfirmation(0, 0, "frmUpValidate", false);
                                Logger.Write(Level.Informational, "FirmwareUpdateService->ReceiveFirmwareImageSucceded: ReceivedFrimwareSucceded");

                                if (_firmwareType == FirmwareTypeEnum.EEPROMImage)
                                {
                                    await _bluetoothService.WriteCharacteristic(
                                        UpdateCommandCreator.ValidateEEPROMCommand(_id));
                                    Logger.Write(Level.Informational, "FirmwareUpdateService->ReceiveFirmwareImageSucceded: Send validate eeprom");
                                }
                                else
                                {
                                    await _bluetoothService.WriteCharacteristic(
                                        UpdateCommandCreator.ValidateFirmwareCommand(_id));
                                    Logger.Write(Level.Informational, "FirmwareUpdateService->ReceiveFirmwareImageSucceded: Send validate firmware");
                                }
                                break;
                            case "ValidateFirmareSucceded":
                                // A repeated success within the one-second lock window is ignored.
                                if (_successLock)
                                    break;

                                PaketReceiptComfirmation(0, 0, "frmUpValSuccess", false);
                                _successLock = true;
                                _successLockTimer.Elapsed += SuccessLockTimerElapsed;
                                _successLockTimer.Start();

                                Logger.Write(Level.Informational, "FirmwareUpdateService->ValidateFirmareSucceded: ValidationSucceded");
                                _dfuPackageHandler.FirmwareSuccessful(_firmwareType);

                                // Checked after FirmwareSuccessful records this image; zero means
                                // no image type remains flagged, so the device is reset and the
                                // update ends.
                                if (_dfuPackageHandler.FirmwareType == 0)
                                {
                                    await Task.Delay(500);

                                    PaketReceiptComfirmation(0, 0, "frmUpRestart", false);
                                    Logger.Write(Level.Informational, "FirmwareUpdateService->ValidateFirmareSucceded: Firmware update complete. Send reset command");
                                    if (await _bluetoothService.WriteCharacteristic(
                                        UpdateCommandCreator.ActiveAndResetCommand(_id)))
                                        PaketReceiptComfirmation(0, 0, "frmUpRestarted", false);

                                    CleanUp();
                                    FirmwareUpdateComplete?.Invoke(true);
                                    _updateComplete = true;
                                    _responseReceived = false;
                                }
                                else if (_firmwareType == FirmwareTypeEnum.Softdevice_Bootloader || _firmwareType == FirmwareTypeEnum.SoftDevice || _firmwareType == FirmwareTypeEnum.BootLoader)
                                {
                                    await _bluetoothService.WriteCharacteristic(UpdateCommandCreator.ActiveAndResetCommand(_id));
                                    Logger.Write(Level.Informational, "Bootloader and/or softdevice update complete. Send reset command. Application or EEPROM next.");
                                    await StartDeviceFirmwareUpdate(_id, _suspendProgress);
                                    return;
                                }
                                else
                                {
                                    // Application or EEPROM next without a reset: the offset keeps
                                    // the suspend percentage cumulative, and the same loop handles
                                    // the new image's responses.
                                    _sendBytesOffset = _sendedBytes;

                                    PaketReceiptComfirmation(0, 0, "frmUpStartAppUp", false);

                                    if (!await InitializeUpdate())
                                    {
                                        PaketReceiptComfirmation(0, 0, "frmUpFileNotValid", true);
                                        _dfuPackageHandler.DeleteFiles(_updateFilePath);
                                        return;
                                    }
                                    Logger.Write(Level.Informational, "FirmwareUpdateService->ValidateFirmareSucceded: Init update for application");

                                    await SendUpdateInformation();
                                }
                                break;
                            // Device-reported error: stops writing and the loop, cleans up, and
                            // raises FirmwareUpdateComplete before reporting the error text as
                            // stopped.
                            case "Error":
                                Logger.Write(Level.Error, "FirmwareUpdateService->Error: " + importantResponse[1]);
                                _abort = true;
                                _updateComplete = true;
                                CleanUp();
                                FirmwareUpdateComplete?.Invoke(true);
                                PaketReceiptComfirmation(0, 0, importantResponse[1], true);
                                break;
                        }
                    }
                }
                else
                {
                    var timeoutResponse = "Timeout. Wait for response";
                    Logger.Write(Level.Error, "FirmwareUpdateService->Error: " + timeoutResponse);
                    FirmwareUpdateFailed?.Invoke(true);
                    _abort = true;
                    _updateComplete = true;
                    CleanUp();
                }
            }
        }

        /// <summary>
        /// Raises PacketReceiptConfirmed only when it has subscribers.
        /// </summary>
        private void PaketReceiptComfirmation(int sendBytes, int totalBytes, string message, bool updateStopped)
        {
            PacketReceiptConfirmed?.Invoke(sendBytes, totalBytes, message, updateStopped);
        }

        /// <summary>
        /// Fills the slots as softdevice, bootloader, application and EEPROM at indices 0 to 3. For
        /// example, a combined image with sizes 100000 and 20000 gives {100000, 20000, 0, 0}.
        /// </summary>
        private int[] GetSizeOfImage(int softDevice = 0, int bootLoader = 0)
        {
            var image = new int[4];

            switch (_firmwareType)
            {
                case FirmwareTypeEnum.SoftDevice:
                    image[0] = _image.Length;
                    break;
                case FirmwareTypeEnum.BootLoader:
                    image[1] = _image.Length;
                    break;
                case FirmwareTypeEnum.Application:
                    image[2] = _image.Length;
                    break;
                case FirmwareTypeEnum.EEPROMImage:
                    image[3] = _image.Length;
                    break;
                case FirmwareTypeEnum.Softdevice_Bootloader:
                    // The combined image needs both part sizes; a zero for either throws
                    // ArgumentException.
                    if (softDevice == 0 || bootLoader == 0)
                        throw new ArgumentException();

                    image[0] = softDevice;
                    image[1] = bootLoader;
                    break;
                default:
                    throw new ArgumentException();
            }

            return image;
        }

        /// <summary>
        /// Example with 205 chunks: the full-group limit is 200 and the partial count is 5. While
        /// _sentTimes is below 200, groups of ten are written; at exactly 200 the last five are
        /// written; past 200 nothing is sent.
        /// </summary>
        private void SendingImage(byte[][] trunks)
        {
            if (_sentTimes == _sendFullPackCompleteIndicator)
            {
                var numberOfTimes = _sentTimes + _sendPartialPacketsNumberOfTimes;
                WriteImage(trunks, numberOfTimes);
            }
            else if (_sentTimes < _sendFullPackCompleteIndicator)
            {
                var numberOfTimes = _sentTimes + NUMBER_OF_PACKETS_AT_TIME;
                WriteImage(trunks, numberOfTimes);
            }
        }

        /// <summary>
        /// Async void, so callers continue at once; _isWriting tells the receipt handler when the
        /// group is done. It writes chunks from _sentTimes up to the limit, stopping early on abort
        /// or completion.
        /// </summary>
        private async void WriteImage(byte[][] trunks, int limitation)
        {
            _isWriting = true;
            while (_sentTimes < limitation && !_updateComplete)
            {
                if (_abort)
                    break;

                await _bluetoothService.WriteCharacteristic(
                    UpdateCommandCreator.PartialOfFirmwareImage(_id, trunks, _sentTimes));

                // The byte count is what receipt notifications are compared against before the
                // next group is sent.
                _sendedBytes += trunks[_sentTimes].Length;
                _sentTimes++;
            }
            _isWriting = false;
        }

        private void NumberOfTimes(byte[][] trunks)
        {
            // Integer division rounds down to whole groups, e.g. 205 / 10 * 10 = 200, with 205 %
            // 10 = 5 left over.
            _sendFullPackCompleteIndicator = trunks.Length / NUMBER_OF_PACKETS_AT_TIME * NUMBER_OF_PACKETS_AT_TIME;
            _sendPartialPacketsNumberOfTimes = trunks.Length % NUMBER_OF_PACKETS_AT_TIME;
        }

        /// <summary>
        /// Only control-point values are handled. The value is copied into a new array, then the
        /// flag is set before the semaphore is released, so the woken loop sees the flag.
        /// </summary>
        private void OnDfuControlPointValueChanged(object sender, Interfaces.Utils.Connection.Events.GattValueUpdatedEventArgs e)
        {
            if (e.CharacteristicUUID.Equals(DFUControlPoint.UUID))
            {
                _responseValue = new byte[e.Value.Length];
                Array.Copy(e.Value, 0, _responseValue, 0, e.Value.Length);

                _responseReceived = true;

                try
                {
                    // Releasing only at count zero keeps the one-slot semaphore from exceeding its
                    // maximum; any exception from Release is swallowed.
                    if (_semaphore.CurrentCount == 0)
                        _semaphore.Release();
                }
                catch { }
            }
        }
        #endregion

        /// <summary>
        /// Deletes the package files, unhooks and disables control-point notifications for the
        /// current id, refreshes the Bluetooth service, and sets logging back to Debug after the
        /// Informational level used during the update.
        /// </summary>
        public void CleanUp()
        {
            _dfuPackageHandler.DeleteFiles(_updateFilePath);
            Logger.Write(Level.Informational, "Stop firmware update");
            _bluetoothService.CharacteristicValueChanged -= OnDfuControlPointValueChanged;
            if (_id != null && !_id.Equals(Guid.Empty))
                _bluetoothService.DisableValueChanged(_id, FirmwareUpdateService, DFUControlPoint.UUID);

            _bluetoothService.Refresh();
            Logger.SetLogLevel(Level.Debug);
        }

        /// <summary>
        /// Setting _updateComplete stops both the response loop and any write loop; the release
        /// wakes a loop that is waiting so it can exit.
        /// </summary>
        public void Cancel()
        {
            _updateComplete = true;
            if (_semaphore != null)
                try
                {
                    if (_semaphore.CurrentCount == 0)
                        _semaphore.Release();
                }
                catch { }
        }

        /// <summary>
        /// Increments the last byte of the id's byte array, wrapping 0xFF to 0x00 through the byte
        /// cast.
        /// </summary>
        private Guid ConvertToNewMAC(Guid id)
        {
            var tempId = id.ToByteArray();
            tempId[tempId.Length - 1] = (byte)(tempId[tempId.Length - 1] + 1);
            return new Guid(tempId);
        }

        /// <summary>
        /// Parses colon-separated hex bytes, increments the last byte and rejoins them with colons
        /// in upper case, e.g. "00:11:22:33:44:5a" becomes "00:11:22:33:44:5B".
        /// </summary>
        private string ConvertToNewMAC(string bluetoothAddress)
        {
            var tempArray = bluetoothAddress
                .Split(':')
                .Select(b => Convert.ToByte(b, 16))
                .ToArray();
            tempArray[tempArray.Length - 1]++;
            var returnValue = BitConverter.ToString(tempArray).Replace("-", ":");
            return returnValue;
        }
    }
}
