/*
 * Updates a device's firmware over UDP through its bootloader. Callers first run
 * InitializeUpdateFiles to fetch and analyse the image, then TryGetBootloader, which opens the
 * bootloader communication and probes the device. StartDeviceFirmwareUpdate then erases flash,
 * writes each data chunk in order and sends the jump-to-application command. Progress, status keys
 * and errors are reported through PacketReceiptConfirmed, and success through
 * FirmwareUpdateComplete, while Cancel sets a flag that the write loop checks between chunks.
 */
using System;
using System.Threading.Tasks;
using Welnodex.V16.Core.Base.Connection.HttpDownload;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Core.Base.Connection.Timer.Lan.FirmwareUpdate
{
    public class LanFirmwareUpdateSevice
    {
        private readonly LanDFUPackageHandler _lanDFUPackageHandler;
        private readonly UdpConnection _udpConnection;
        /// <summary>
        /// Reset by InitializeUpdateFiles. A run that stops on this flag returns without calling
        /// CleanUp, so the bootloader communication and the update file stay in place.
        /// </summary>
        private bool _cancel;
        private string _updateFilePath;

        public event FirmwareUpdateCompleteIndication FirmwareUpdateComplete;

        public event ComfirmPacketReceiptIndication PacketReceiptConfirmed;

        public LanFirmwareUpdateSevice()
        {
            _lanDFUPackageHandler = new LanDFUPackageHandler();
            _udpConnection = new UdpConnection();
            _cancel = false;
        }

        /// <summary>
        /// With fromServer set, dfuFilePath is treated as a download source and replaced by the
        /// local path, and an empty result is reported as a download failure. Returns the analysis
        /// error text if there is one, otherwise null.
        /// </summary>
        public async Task<string> InitializeUpdateFiles(string dfuFilePath, bool fromServer)
        {
            _cancel = false;
            _updateFilePath = dfuFilePath;
            if (fromServer)
            {
                _updateFilePath = await HttpDownload.HttpDownload.DownloadFile(dfuFilePath);
            }

            if (!_updateFilePath.Equals(string.Empty))
            {
                var errorFromAnalysis = await _lanDFUPackageHandler.AnalyseFile(_updateFilePath);
                if (!string.IsNullOrEmpty(errorFromAnalysis))
                {
                    return errorFromAnalysis;
                }
                PacketReceiptConfirmed?.Invoke(0, 0, "frmUpUnpackFailed", true);
            }
            else
            {
                PacketReceiptConfirmed?.Invoke(0, 0, "frmUpDownloadFailed", true);
            }
            return null;
        }

        /// <summary>
        /// Being async void, callers can neither await it nor see its exceptions, so every outcome
        /// is reported through the events; caught exceptions are reported with updateStopped true
        /// and followed by CleanUp.
        /// </summary>
        public async void StartDeviceFirmwareUpdate(string ipAddress)
        {
            try
            {
                Logger.Write(Level.Info,
                    $"{nameof(LanFirmwareUpdateSevice)}->{nameof(StartDeviceFirmwareUpdate)}: Delete Flash");
                PacketReceiptConfirmed?.Invoke(0, 0, "frmUpDelFlash", false);
                if (await TryEraseFlash(ipAddress))
                {
                    await Task.Delay(2500);
                    Logger.Write(Level.Info,
                        $"{nameof(LanFirmwareUpdateSevice)}->{nameof(StartDeviceFirmwareUpdate)}: Update Firmware");
                    PacketReceiptConfirmed?.Invoke(0, 0, "frmUpUpdatingApp", false);
                    // Counts the bytes of chunks acknowledged so far; after three 256-byte chunks
                    // it reports 768 against DataSize.
                    int currentDataCount = 0;
                    for (var i = 0; i < _lanDFUPackageHandler.Data.Count; i++)
                    {
                        if (_cancel)
                        {
                            return;
                        }
                        // A chunk that fails all its retries ends the run, reported as
                        // frmUpLostCon.
                        if (!await TrySendProgram(ipAddress, _lanDFUPackageHandler.ProgramFlashCommand(_lanDFUPackageHandler.Data[i])))
                        {
                            Logger.Write(Level.Info,
                                $"{nameof(LanFirmwareUpdateSevice)}->{nameof(StartDeviceFirmwareUpdate)}: Lost connection");
                            PacketReceiptConfirmed?.Invoke(0, 0, "frmUpLostCon", true);
                            return;
                        }
                        currentDataCount += _lanDFUPackageHandler.Data[i].Length;
                        PacketReceiptConfirmed?.Invoke(currentDataCount, _lanDFUPackageHandler.DataSize);
                    }
                    if (_cancel)
                    {
                        return;
                    }
                    await _udpConnection.SendCommandToBootloader(ipAddress, _lanDFUPackageHandler.JumpToApplicationCommand(), 5000);
                    PacketReceiptConfirmed?.Invoke(_lanDFUPackageHandler.DataSize, _lanDFUPackageHandler.DataSize);
                    if (_cancel)
                    {
                        return;
                    }
                    PacketReceiptConfirmed?.Invoke(0, 0, "frmUpRestart", false);
                    FirmwareUpdateComplete?.Invoke(true);
                    CleanUp();
                }
                else
                {
                    Logger.Write(Level.Info,
                        $"{nameof(LanFirmwareUpdateSevice)}->{nameof(StartDeviceFirmwareUpdate)}: Lost connection");
                    PacketReceiptConfirmed?.Invoke(0, 0, "frmUpLostCon", true);
                }
            }
            catch (Exception e)
            {
                Logger.Write(Level.Info, $"{nameof(LanFirmwareUpdateSevice)}->{nameof(StartDeviceFirmwareUpdate)}: {e}");
                PacketReceiptConfirmed?.Invoke(0, 0, e.Message, true);
                CleanUp();
            }
        }

        /// <summary>
        /// Runs after success or an exception; it closes the bootloader communication and deletes
        /// the update file.
        /// </summary>
        public void CleanUp()
        {
            _udpConnection.CloseBootloaderCommunication();
            _lanDFUPackageHandler.DeleteFile();
        }

        public void Cancel()
        {
            Logger.Write(Level.Info, $"{nameof(LanFirmwareUpdateSevice)}->{nameof(Cancel)}: Cancel Lan Update");
            _cancel = true;
        }

        /// <summary>
        /// Makes up to 15 probes with the version command, and any non-null reply counts as
        /// reached.
        /// </summary>
        private async Task<bool> TryReachBootloader(string ipAddress)
        {
            for (int i = 0; i < 15; i++)
            {
                if (await _udpConnection.SendCommandToBootloader(ipAddress, _lanDFUPackageHandler.BootloaderVersionCommand(), 2000) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes up to five erase attempts, and a non-null reply counts as success.
        /// </summary>
        private async Task<bool> TryEraseFlash(string ipAddress)
        {
            for (int i = 0; i < 5; i++)
            {
                if (await _udpConnection.SendCommandToBootloader(ipAddress, _lanDFUPackageHandler.EraseFlashCommand(), 3000) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes up to 50 attempts per chunk; the third argument grows by one per retry, from 70 to
        /// 119, and false is passed as the fourth.
        /// </summary>
        private async Task<bool> TrySendProgram(string ipAddress, byte[] data)
        {
            for (int i = 0; i < 50; i++)
            {
                if (await _udpConnection.SendCommandToBootloader(ipAddress, data, 70 + i, false) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the bootloader communication that StartDeviceFirmwareUpdate relies on. Returns
        /// ipAddress when the device answers; otherwise it closes the communication, reports
        /// frmUpNoBtload and returns null.
        /// </summary>
        public async Task<string> TryGetBootloader(string ipAddress)
        {
            PacketReceiptConfirmed?.Invoke(0, 0, "frmUpSearchBtload", false);
            await _udpConnection.InitBootloaderCommunication();
            if (await TryReachBootloader(ipAddress))
            {
                return ipAddress;
            }
            _udpConnection.CloseBootloaderCommunication();
            PacketReceiptConfirmed?.Invoke(0, 0, "frmUpNoBtload", true);
            return null;
        }

        /// <summary>
        /// Plain progress calls leave message empty, and updateStopped true marks messages that end
        /// the update.
        /// </summary>
        public delegate void ComfirmPacketReceiptIndication(int linesSent, int totalLinesLength, string message = "", bool updateStopped = false);

        public delegate void FirmwareUpdateCompleteIndication(bool IsComplete);
    }
}
