using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Welnodex.V16.Core.Base.Connection.Timer.Lan.FirmwareUpdate;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Newtonsoft.Json.Linq;
using System.Timers;
using Welnodex.V16.Core.Base.Devices;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Core.Base.Connection.Timer.Lan
{
    /// <summary>
    /// Owns one UDP connection and one firmware update service for its whole lifetime; both are
    /// created in the constructor and never replaced.
    /// </summary>
    public class LanConnection : ILanConnection
    {
        #region Fields

        /// <summary>
        /// Firmware update service whose PacketReceiptConfirmed and FirmwareUpdateComplete events
        /// are attached per update and detached again, so progress is forwarded only between
        /// InitFirmwareUpdateFile/StartFirmwareUpdate and completion or cleanup.
        /// </summary>
        private readonly LanFirmwareUpdateSevice _lanFirmwareUpdateservice;

        /// <summary>
        /// UDP layer used for the discovery broadcast and for pings; its three events are wired
        /// once by AddEvents.
        /// </summary>
        private readonly UdpConnection _udpConnection;

        /// <summary>
        /// Addresses whose discovery query is still running. StartLanScan replaces it with an empty
        /// list, OnLanGatewayDiscovered adds and removes entries, and CheckIfStillScanning raises
        /// NetworkScanStopped once it is empty.
        /// </summary>
        private List<string> _discoveredDevices;

        #endregion

        #region Events

        public event EventHandler<LanGatewayDiscoveredEventArgs> LanGatewayDiscovered;

        /// <summary>
        /// Raised with null arguments when the broadcast fails, with the UDP event's arguments when
        /// querying a discovered gateway throws, and with arguments holding only the address when
        /// TryFindDeviceByIpAddress fails.
        /// </summary>
        public event EventHandler<DeviceDiscoveredEventArgs> LanGatewayDiscoveryFailed;

        public event EventHandler<ConnectionErrorEventArgs> ConnectionError;

        public event EventHandler<FirmwareUpdateProgressEventArgs> FirmwareUpdateProgress;

        public event EventHandler<FirmwareUpdateCompleteEventArgs> FirmwareUpdateComplete;

        public event EventHandler<FirmwareUpdateAvailableEventArgs> FirmwareUpdateAvailable;

        /// <summary>
        /// Raised by StartLanScan and TryFindDeviceByIpAddress before any device is queried.
        /// </summary>
        public event EventHandler<EventArgs> NetworkScanStarted;

        /// <summary>
        /// Raised when no discovery query is pending, or at the end of TryFindDeviceByIpAddress
        /// whatever its outcome.
        /// </summary>
        public event EventHandler<EventArgs> NetworkScanStopped;

        #endregion

        #region Constructors

        public LanConnection()
        {
            _udpConnection = new UdpConnection();
            _lanFirmwareUpdateservice = new LanFirmwareUpdateSevice();
            // Needs _udpConnection to exist already, because it subscribes to that object's
            // events.
            AddEvents();
        }

        #endregion

        #region Public Methods
        
        public void StartLanScan()
        {
            try
            {
                // A fresh list is created before broadcasting so that OnLanGatewayDiscovered,
                // which adds to it, never finds it null once a scan has started.
                _discoveredDevices = new List<string>();
                NetworkScanStarted?.Invoke(this, new EventArgs());
                // Replies arrive asynchronously through OnLanGatewayDiscovered; this call does not
                // wait for them.
                _udpConnection.Broadcast();
                // The 5 second delay is not awaited, so StartLanScan returns at once. When the
                // delay ends, an empty pending list (no gateway answered, or all queries finished)
                // raises NetworkScanStopped; otherwise the last query to finish raises it.
                System.Threading.Tasks.Task.Delay(5000).ContinueWith(
                    (t) =>
                    {
                        CheckIfStillScanning();
                        return;
                    });
            }
            catch (Exception ex)
            {
                // Only exceptions thrown synchronously by the broadcast are caught here; they are
                // logged and not rethrown.
                Logger.WriteWithDetails(Level.Error, ex.Message);
            }
        }

        /// <summary>
        /// Returns false for an empty address or any exception; a hostname is resolved to IPv4
        /// before the UDP ping.
        /// </summary>
        public async Task<bool> PingDevice(string ipAddress)
        {
            Logger.Write(Level.Dev, "LanConnection->PingDevice: begin ping");
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }

            try
            {
                Logger.Write(Level.Dev, "LanConnection->PingDevice: get ipAddress");
                ipAddress = GetIpAddress(ipAddress);
                Logger.Write(Level.Dev, "LanConnection->PingDevice: IpAddress " + ipAddress);
                return await _udpConnection.PingDevice(ipAddress);
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(PingDevice)}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// async void, so callers cannot await it; the outcome is reported only through
        /// LanGatewayDiscovered or LanGatewayDiscoveryFailed, always followed by
        /// NetworkScanStopped.
        /// </summary>
        public async void TryFindDeviceByIpAddress(string ipAddress, string port)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return;
            }

            NetworkScanStarted?.Invoke(this, new EventArgs());
            try
            {
                var statusResult = await ReceiveStatus(ipAddress, port);
                if (statusResult.Successful)
                {
                    var lanGatewayStatus = statusResult.Result as LanGatewayStatus;
                    ILanGateway lanGateway;
                    // Full settings are read only when the gateway needs no PIN, because they are
                    // requested here without one.
                    if (!lanGatewayStatus.IsPinProtected)
                    {
                        var lanGatewayResult = await this.ReceiveSettings(ipAddress, port, null, null);
                        if (lanGatewayResult.Successful)
                        {
                            lanGateway = lanGatewayResult.Result as ILanGateway;
                            lanGateway.ApplyStatus(lanGatewayStatus);
                            LanGatewayDiscovered?.Invoke(this, new LanGatewayDiscoveredEventArgs(lanGateway));
                            // Returning here still runs the finally block, so NetworkScanStopped
                            // is raised on this path too.
                            return;
                        }
                    }

                    // Reached when the gateway is PIN-protected or the settings read failed; the
                    // gateway is then built from its status alone.
                    lanGateway = LanGateway.FromStatus(statusResult.Result as LanGatewayStatus);
                    LanGatewayDiscovered?.Invoke(this, new LanGatewayDiscoveredEventArgs(lanGateway));
                }
                else
                {
                    // Only the queried address is filled in the arguments, so handlers can tell
                    // which address failed.
                    LanGatewayDiscoveryFailed?.Invoke(this, new DeviceDiscoveredEventArgs(null, ipAddress, null, null));
                }
            }
            catch (Exception)
            {
                LanGatewayDiscoveryFailed?.Invoke(this, new DeviceDiscoveredEventArgs(null, ipAddress, null, null));
            }
            finally
            {
                NetworkScanStopped?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Sends the network configuration and, when DHCP is on, the SNTP settings first; returns
        /// the result of the network configuration call.
        /// </summary>
        public async Task<ConnectionResult> SendNetConfig(ILanGateway lanGateway, string pin)
        {
            try
            {
                // Resolves the address before checking it, so an empty resolved address (for
                // example, a lookup that gave nothing) returns failure without any request.
                var ipAddress = GetIpAddress(lanGateway.NetConfig.GetAddress());
                if (string.IsNullOrEmpty(ipAddress))
                {
                    return new ConnectionResult(false);
                }

                var port = GetPort(lanGateway.NetConfig.Port);

                // Two separate JSON bodies are built from the same configuration, one for the
                // network settings and one for SNTP.
                var jsonNetConfig = lanGateway.NetConfig.Clone().ToJSON();
                var jsonSntp = lanGateway.NetConfig.Clone().ToSntpJSON();
                if (!string.IsNullOrEmpty(pin))
                {
                    // One rotation count is fetched and used for both bodies, so both carry the
                    // PIN encrypted with the same count.
                    var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                    var rotationCount = (int)rotationCountResult.Result;
                    jsonNetConfig.AddPin(Const.PIN_TAG, lanGateway.BluetoothAddress, pin, rotationCount);
                    jsonSntp.AddPin(Const.PIN_TAG, lanGateway.BluetoothAddress, pin, rotationCount);
                }

                if (lanGateway.NetConfig.Dhcp)
                {
                    // The SNTP call's result is ignored; a failed SNTP send does not stop the
                    // network configuration from being sent.
                    await TryRestfulCall(RestFulApi.SendSntp, new ConnectionData(ipAddress, port, jsonSntp));
                }

                var result = await TryRestfulCall(RestFulApi.SendNetConfig, new ConnectionData(ipAddress, port, jsonNetConfig));

                //sendNetConfig uses the first found address, an oldAddress is not needed anymore if the call successes.
                if (result.Successful)
                {
                    lanGateway.NetConfig.OldAddress = "";
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(SendNetConfig)}:[{lanGateway.NetConfig.Address}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

        /// <summary>
        /// Sends the settings first and the network configuration only if that succeeds. With a PIN
        /// the rotation count is fetched twice, once here and once inside SendNetConfig.
        /// </summary>
        public async Task<ConnectionResult> SendSettings(ILanGateway lanGateway, string pin)
        {
            if (string.IsNullOrEmpty(lanGateway.NetConfig.GetAddress()))
            {
                return new ConnectionResult(false);
            }

            try
            {
                var ipAddress = GetIpAddress(lanGateway.NetConfig.GetAddress());
                var port = GetPort(lanGateway.NetConfig.Port);

                var jsonConfig = lanGateway.ToJSON(false);
                if (!string.IsNullOrEmpty(pin))
                {
                    var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                    var rotationCount = (int)rotationCountResult.Result;
                    // The PIN is bound to the gateway's BluetoothAddress and the current rotation
                    // count before the body is sent.
                    jsonConfig.AddPin(Const.PIN_TAG, lanGateway.BluetoothAddress, pin, rotationCount);
                }

                var result = await TryRestfulCall(RestFulApi.SendSettings, new ConnectionData(ipAddress, port, jsonConfig));
                if (!result.Successful)
                {
                    // A failed settings call is returned as is, and the network configuration is
                    // left untouched on the device.
                    return result;
                }

                // The overall result is that of SendNetConfig, which also clears OldAddress on
                // success.
                return await SendNetConfig(lanGateway, pin);
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(SendSettings)}:[{lanGateway.NetConfig.Address}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

        /// <summary>
        /// Sends a timer program for the system sysId, adding the encrypted PIN to the program JSON
        /// when a PIN is given.
        /// </summary>
        public async Task<ConnectionResult> SendProgram(ILanGateway lanGateway, string pin, string sysId, ITimerProgram timerProgram)
        {
            if (string.IsNullOrEmpty(lanGateway.NetConfig.GetAddress()))
            {
                return new ConnectionResult(false);
            }

            try
            {
                var ipAddress = GetIpAddress(lanGateway.NetConfig.GetAddress());
                var port = GetPort(lanGateway.NetConfig.Port);

                var jsonProgram = JsonParser.GenerateProgramJObject(timerProgram);
                if (!string.IsNullOrEmpty(pin))
                {
                    var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                    var rotationCount = (int)rotationCountResult.Result;
                    jsonProgram.AddPin(Const.PIN_TAG, lanGateway.BluetoothAddress, pin, rotationCount);
                }

                return await TryRestfulCall(RestFulApi.SendProgram, new ConnectionData(ipAddress, port, sysId, jsonProgram));
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(SendProgram)}:[{lanGateway.NetConfig.Address}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

		/// <summary>
		/// Unlike the other senders, this always fetches the rotation count, because the body
		/// consists only of the new PIN.
		/// </summary>
		public async Task<ConnectionResult> SetPin(string ipAddress, string port, string macAddress, string pin, string sysId)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return new ConnectionResult(false);
            }

            try
            {
                ipAddress = GetIpAddress(ipAddress);
                port = GetPort(port);
                var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                var rotationCount = (int)rotationCountResult.Result;
                var json = new JObject();
                // The PIN is stored under PIN_TAG, encrypted with the given macAddress and
                // rotation count.
                json.AddPin(Const.PIN_TAG, macAddress, pin, rotationCount);

                // Maps the system id onto the endpoint name: "-1" or the gateway constant select
                // the gateway itself, and any other value gets a "sys" prefix, so "3" becomes
                // "sys3". A null sysId throws here and the catch turns it into a failed result.
                if (sysId.Equals("-1") || sysId.Equals(Const.LAN_GATEWAY))
                {
                    sysId = Const.LAN_GATEWAY;
                }
                else
                {
                    sysId = "sys" + sysId;
                }

                return await TryRestfulCall(RestFulApi.SetPin, new ConnectionData(ipAddress, port, sysId, json));
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(SetPin)}:[{ipAddress}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

        /// <summary>
        /// The body carries both the new PIN and the old PIN, each encrypted with the same
        /// macAddress.
        /// </summary>
        public async Task<ConnectionResult> ChangePin(string ipAddress, string port, string macAddress, string pin, string oldPin, string sysId)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return new ConnectionResult(false);
            }

            try
            {
                ipAddress = GetIpAddress(ipAddress);
                port = GetPort(port);
                var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                var rotationCount = (int)rotationCountResult.Result;
                var json = new JObject();
                json.AddPin(Const.PIN_TAG, macAddress, pin, rotationCount);
                // The old PIN is encrypted with the rotation count plus 4, so a count of 10
                // encrypts the new PIN with 10 and the old PIN with 14.
                json.AddPin(Const.OLDPIN_TAG, macAddress, oldPin, rotationCount + 4);

                if (sysId.Equals("-1") || sysId.Equals(Const.LAN_GATEWAY))
                {
                    sysId = Const.LAN_GATEWAY;
                }
                else
                {
                    sysId = "sys" + sysId;
                }

                return await TryRestfulCall(RestFulApi.ChangePin, new ConnectionData(ipAddress, port, sysId, json));
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(ChangePin)}:[{ipAddress}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

		/// <summary>
		/// Sends the current PIN, encrypted with the fetched rotation count, to the RemovePin
		/// endpoint; sysId is mapped the same way as in SetPin.
		/// </summary>
		public async Task<ConnectionResult> RemovePin(string ipAddress, string port, string macAddress, string pin, string sysId)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return new ConnectionResult(false);
            }

            try
            {
                ipAddress = GetIpAddress(ipAddress);
                port = GetPort(port);
                var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                var rotationCount = (int)rotationCountResult.Result;
                var json = new JObject();
                json.AddPin(Const.PIN_TAG, macAddress, pin, rotationCount);

                if (sysId.Equals("-1") || sysId.Equals(Const.LAN_GATEWAY))
                {
                    sysId = Const.LAN_GATEWAY;
                }
                else
                {
                    sysId = "sys" + sysId;
                }
                
                return await TryRestfulCall(RestFulApi.RemovePin, new ConnectionData(ipAddress, port, sysId, json));
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(RemovePin)}:[{ipAddress}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

        /// <summary>
        /// Sends a channel state for the given system and channel, adding the encrypted PIN when
        /// one is given.
        /// </summary>
        public async Task<ConnectionResult> SendChannelState(ILanGateway lanGateway, string pin, string sysId, string channelId,
            ChannelStateType channelStateType)
        {
            if (string.IsNullOrEmpty(lanGateway.NetConfig.GetAddress()))
            {
                return new ConnectionResult(false);
            }

            try
            {
                var ipAddress = GetIpAddress(lanGateway.NetConfig.GetAddress());
                var port = GetPort(lanGateway.NetConfig.Port);

                var jsonChannelState = JsonParser.GenerateChannelStateJObject(channelStateType);
                if (!string.IsNullOrEmpty(pin))
                {
                    var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                    var rotationCount = (int)rotationCountResult.Result;
                    jsonChannelState.AddPin(Const.PIN_TAG, lanGateway.BluetoothAddress, pin, rotationCount);
                }

                return await TryRestfulCall(RestFulApi.SendChannelState, new ConnectionData(ipAddress, port, sysId, channelId, jsonChannelState));
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(SendChannelState)}:[{lanGateway.NetConfig.Address}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

		/// <summary>
		/// Calls the API directly, so there is no retry and no 10 second timeout from
		/// TryRestfulCall; exceptions are only logged, and ConnectionError is not raised.
		/// </summary>
		public async Task<ConnectionResult> ReceiveStatus(string ipAddress, string port)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return new ConnectionResult(false);
            }

            try
            {
                // The original argument is kept in ipAddress so it can be compared with the
                // resolved value below.
                var realIpAddress = GetIpAddress(ipAddress);
                port = GetPort(port);
                var statusResult = await RestFulApi.ReceiveStatus(new ConnectionData(realIpAddress, port));
                if (statusResult.Successful)
                {
                    var status = JsonParser.ParseLanGatewayStatus(statusResult.Result as JObject);
                    status.IpAddress = realIpAddress;

                    if (!realIpAddress.Equals(ipAddress))
                    {
                        status.Url = ipAddress;
                    }

                    // Stores the port after defaulting, so a null port is recorded as "80".
                    status.Port = port;
                    return new ConnectionResult(true, status);
                }

                return statusResult;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(ReceiveStatus)}:[{ipAddress}] {ex}");
                return new ConnectionResult(false);
            }
        }

        /// <summary>
        /// Reads the network configuration. A given PIN is replaced by its encrypted form,
        /// converted to a string, before being sent.
        /// </summary>
        public async Task<ConnectionResult> ReceiveNetConfig(string ipAddress, string port, string macAddress, string pin)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return new ConnectionResult(false);
            }

            try
            {
                ipAddress = GetIpAddress(ipAddress);
                port = GetPort(port);
                if (!string.IsNullOrEmpty(pin))
                {
                    var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                    var rotationCount = (int)rotationCountResult.Result;
                    pin = EncryptionHelper.EncryptPinInt32(macAddress, rotationCount, pin).ToString();
                }

                var result = await TryRestfulCall(RestFulApi.ReceiveNetConfig, new ConnectionData(ipAddress, port, pin));
                if (result.Successful)
                {
                    var netConfig = NetConfig.FromJSON((JObject)result.Result);
                    // OldAddress is the resolved IPv4, not a hostname that may have been passed
                    // in.
                    netConfig.OldAddress = ipAddress; //restore current address
                    return new ConnectionResult(true, netConfig);
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(ReceiveNetConfig)}:[{ipAddress}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

        /// <summary>
        /// Reads the settings and then the network configuration, and returns a gateway marked
        /// online only if both succeed.
        /// </summary>
        public async Task<ConnectionResult> ReceiveSettings(string ipAddress, string port, string macAddress, string pin)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return new ConnectionResult(false);
            }

            try
            {
                ipAddress = GetIpAddress(ipAddress);
                port = GetPort(port);
                // unencryptedPin starts as the plain PIN and is overwritten with the encrypted
                // value when a PIN is given; the plain value stays in pin.
                var unencryptedPin = pin;
                if (!string.IsNullOrEmpty(pin))
                {
                    var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                    var rotationCount = (int)rotationCountResult.Result;
                    unencryptedPin = EncryptionHelper.EncryptPinInt32(macAddress, rotationCount, pin).ToString();
                }

                // The settings request is made directly, without the retry and timeout of
                // TryRestfulCall.
                var result = await RestFulApi.ReceiveSettings(new ConnectionData(ipAddress, port, unencryptedPin));
                if (result.Successful)
                {
                    var lanGateway = LanGateway.FromJSON((JObject)result.Result);
                    lanGateway.LanOnlineState = true;

                    // The plain pin is passed on because ReceiveNetConfig fetches its own rotation
                    // count and encrypts it again; passing the encrypted value would encrypt it
                    // twice.
                    result = await this.ReceiveNetConfig(ipAddress, port, macAddress, pin);
                    if (result.Successful)
                    {
                        lanGateway.NetConfig = result.Result as NetConfig;
                        lanGateway.LastSync = DateTime.Now;
                        // May raise FirmwareUpdateAvailable before this method returns its result.
                        CheckFirmwareVersion(lanGateway);
                        return new ConnectionResult(true, lanGateway);
                    }
                }

                // Returns either the failed settings result or the failed network configuration
                // result.
                return result;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(ReceiveSettings)}:[{ipAddress}] {ex}");
                // ConnectionError is raised only when the exception has two levels of inner
                // exceptions, using the inner exception's inner message; otherwise the failure is
                // only logged.
                if (ex.InnerException != null && ex.InnerException.InnerException != null)
                {
                    ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.InnerException?.InnerException?.Message));
                }

                return new ConnectionResult(false);
            }
        }

        /// <summary>
        /// Reads the timer program of one system, parsing the returned JArray into a timer program
        /// on success.
        /// </summary>
        public async Task<ConnectionResult> ReceiveProgram(string ipAddress, string port, string macAddress, string pin, string sysId)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return new ConnectionResult(false);
            }

            try
            {
                ipAddress = GetIpAddress(ipAddress);
                port = GetPort(port);
                var encryptedPin = pin;
                if (!string.IsNullOrEmpty(pin))
                {
                    var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                    var rotationCount = (int)rotationCountResult.Result;
                    encryptedPin = EncryptionHelper.EncryptPinInt32(macAddress, rotationCount, pin).ToString();
                }

                var result = await TryRestfulCall(RestFulApi.ReceiveTimerProgram, new ConnectionData(ipAddress, port, sysId, encryptedPin));
                return result.Successful
                    ? new ConnectionResult(true, JsonParser.TimerProgramFromJArray((JArray)result.Result))
                    : result;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(ReceiveProgram)}:[{ipAddress}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

        /// <summary>
        /// Here sysId and channelId are integers, and the request goes directly to the API without
        /// retry; a failed call returns a new plain failure instead of the API's result.
        /// </summary>
        public async Task<ConnectionResult> ReceiveChannelState(string ipAddress, string port, string macAddress, string pin, int sysId, int channelId)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return new ConnectionResult(false);
            }

            try
            {
                ipAddress = GetIpAddress(ipAddress);
                port = GetPort(port);
                var encryptedPin = pin;
                if (!string.IsNullOrEmpty(pin))
                {
                    var rotationCountResult = await TryRestfulCall(RestFulApi.ReceiveRotationCount, new ConnectionData(ipAddress, port));
                    var rotationCount = (int)rotationCountResult.Result;
                    encryptedPin = EncryptionHelper.EncryptPinInt32(macAddress, rotationCount, pin).ToString();
                }

                var result = await RestFulApi.ReceiveChannelState(ipAddress, port, sysId, channelId, encryptedPin);
                return result.Successful
                    ? new ConnectionResult(true, JsonParser.ParseChannelState((JObject)result.Result))
                    : new ConnectionResult(false);
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(LanConnection)}->{nameof(ReceiveChannelState)}:[{ipAddress}] {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                return new ConnectionResult(false);
            }
        }

        /// <summary>
        /// Removing the handler before adding it keeps it attached only once, even if this is
        /// called repeatedly. A null or empty result from the service detaches it again, and an
        /// exception also detaches it before being rethrown.
        /// </summary>
        public async Task<string> InitFirmwareUpdateFile(string filePath, bool fromServer)
        {
            _lanFirmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
            _lanFirmwareUpdateservice.PacketReceiptConfirmed += OnPacketReceiptConfirmed;
            try
            {
                var result = await _lanFirmwareUpdateservice.InitializeUpdateFiles(filePath, fromServer);
                if (string.IsNullOrEmpty(result))
                {
                    _lanFirmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
                }

                return result;
            }
            catch (Exception)
            {
                _lanFirmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
                throw;
            }
        }

        /// <summary>
        /// Try to get bootloader version from device
        /// </summary>
        /// <param name="ipAddress">Ip address of Device</param>
        /// <returns>Version of bootloader</returns>
        public async Task<string> TryGetBootloader(string ipAddress)
        {
            // An empty address yields null instead of throwing.
            if (string.IsNullOrEmpty(ipAddress))
            {
                return null;
            }

            try 
            { 
                ipAddress = GetIpAddress(ipAddress);
                return await _lanFirmwareUpdateservice.TryGetBootloader(ipAddress);
            }
            catch (Exception) 
            {
                // On failure the progress handler is detached so no stale progress is forwarded,
                // and the exception is rethrown.
                _lanFirmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
                throw;
            }
        }

        /// <summary>
        /// Expects the progress handler to have been attached by InitFirmwareUpdateFile. The
        /// address is passed as given, without hostname resolution.
        /// </summary>
        public void StartFirmwareUpdate(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return;
            }
            try
            {
                _lanFirmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
                // The remove-then-add pair keeps one completion handler even across repeated
                // starts.
                _lanFirmwareUpdateservice.FirmwareUpdateComplete += OnFirmwareUpdateComplete;
                Logger.Write(Level.Dev, "LanConnection->StartFirmwareUpdate: Start firmware update");
                _lanFirmwareUpdateservice.StartDeviceFirmwareUpdate(address);
            }
            catch (Exception) 
            {
                // Both handlers are detached before the exception is rethrown.
                _lanFirmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
                _lanFirmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
                throw;
            }
        }

        /// <summary>
        /// Detaches both handlers before the service cleans up, so no callback raised during
        /// cleanup reaches this class's events.
        /// </summary>
        public void CleanUpFirmwareUpdate()
        {
            Logger.Write(Level.Dev, "LanConnection->CleanUpFirmwareUpdate: Clean firmware update");
            _lanFirmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
            _lanFirmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            _lanFirmwareUpdateservice.CleanUp();
        }


        public void CancelUpdate()
        {
            Logger.Write(Level.Dev, "LanConnection->CancelUpdate: Cancel firmware update");
            // Cancels first, then runs the same cleanup as CleanUpFirmwareUpdate.
            _lanFirmwareUpdateservice.Cancel();
            CleanUpFirmwareUpdate();
        }

        /// <summary>
        /// Detaches both handlers before forwarding, so another update needs InitFirmwareUpdateFile
        /// and StartFirmwareUpdate again.
        /// </summary>
        private void OnFirmwareUpdateComplete(bool isComplete)
        {
            _lanFirmwareUpdateservice.PacketReceiptConfirmed -= OnPacketReceiptConfirmed;
            _lanFirmwareUpdateservice.FirmwareUpdateComplete -= OnFirmwareUpdateComplete;
            FirmwareUpdateComplete?.Invoke(this, new FirmwareUpdateCompleteEventArgs(isComplete));
        }

        /// <summary>
        /// Only non-empty messages are logged, but every confirmation is forwarded as progress,
        /// including those with a null or empty message.
        /// </summary>
        private void OnPacketReceiptConfirmed(int linesSent, int totalLinesLength, string message, bool updateStopped)
        {
            if (message != null && message != string.Empty)
            {
                Logger.Write(Level.Info, "LanConnection->OnPacketReceiptConfirmed: Packet receipt confirmed: " + message);
            }
            FirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(linesSent, totalLinesLength, message, updateStopped));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Called once from the constructor; these subscriptions last for the object's lifetime.
        /// </summary>
        private void AddEvents()
        {
            _udpConnection.LanGatewayDiscovered += OnLanGatewayDiscovered;
            _udpConnection.BroadcastFailed += OnBroadcastFailed;
            _udpConnection.ConnectionError += OnConnectionError;
        }

        private void OnConnectionError(object sender, ConnectionErrorEventArgs e)
        {
            ConnectionError?.Invoke(this, e);
        }

        private void OnBroadcastFailed(object sender, EventArgs e)
        {
            // Forwarded with null arguments, so handlers must not rely on the arguments for this
            // case.
            LanGatewayDiscoveryFailed?.Invoke(this, null);
        }

        /// <summary>
        /// async void UDP handler. The address is listed as pending before the first await, so the
        /// 5 second check in StartLanScan sees the query as still running.
        /// </summary>
        private async void OnLanGatewayDiscovered(object sender, DeviceDiscoveredEventArgs e)
        {
            _discoveredDevices.Add(e.Address);

            try
            {
                var statusResult = await ReceiveStatus(e.Address, null);
                if (statusResult.Successful)
                {
                    var lanGatewayStatus = statusResult.Result as LanGatewayStatus;
                    ILanGateway lanGateway;
                    // For an unprotected gateway whose settings read fails, neither discovered nor
                    // failed is raised; only the pending entry is cleared.
                    if (!lanGatewayStatus.IsPinProtected)
                    {
                        var lanGatewayResult = await this.ReceiveSettings(e.Address, null, null, null);
                        if (lanGatewayResult.Successful)
                        {
                            lanGateway = lanGatewayResult.Result as ILanGateway;
                            lanGateway.ApplyStatus(lanGatewayStatus);
                            LanGatewayDiscovered?.Invoke(this, new LanGatewayDiscoveredEventArgs(lanGateway));
                        }
                    }
                    else
                    {
                        lanGateway = LanGateway.FromStatus(statusResult.Result as LanGatewayStatus);
                        // A PIN-protected gateway gets the MAC reported by the UDP reply as its
                        // BluetoothAddress, which the PIN encryption in other methods uses.
                        lanGateway.BluetoothAddress = e.NativeMac;
                        LanGatewayDiscovered?.Invoke(this, new LanGatewayDiscoveredEventArgs(lanGateway));
                    }
                }
            }
            catch (Exception)
            {
                LanGatewayDiscoveryFailed?.Invoke(this, e);
            }
            finally
            {
                // Removes every entry equal to this address, so if the same address replied twice,
                // the first query to finish clears both, and the check may raise
                // NetworkScanStopped while the second query still runs.
                _discoveredDevices.RemoveAll((x) => { return x.Equals(e.Address); });
                CheckIfStillScanning();
            }
        }

        /// <summary>
        /// Raises FirmwareUpdateAvailable when the newest known LAN firmware is greater than the
        /// device's version.
        /// </summary>
        private void CheckFirmwareVersion(ILanGateway lanGateway)
        {
            var deviceVersion = lanGateway.LanGatewayProperties.FirmwareVersion;
            if (lanGateway.LanGatewayProperties.FirmwareVersion.Contains("dev"))
            {
                // A development version keeps only the text before its first dash: "1.4.2-dev" is
                // compared as "1.4.2".
                deviceVersion = deviceVersion.Split('-')[0];
            }
            FirmwareVersion firmwareLanGateway = null;
            if (ApplicationContext.Instance.FirmwareLanGateway != null)
            {
                firmwareLanGateway = ApplicationContext.Instance.FirmwareLanGateway.NewestVersion;
            }

            // Without a known newest version nothing is raised. The event carries the unstripped
            // device version.
            if (firmwareLanGateway != null && firmwareLanGateway.IsGreaterThen(deviceVersion))
            {
                FirmwareUpdateAvailable?.Invoke(this,
                    new FirmwareUpdateAvailableEventArgs(lanGateway.Name,
                        lanGateway.LanGatewayProperties.FirmwareVersion, firmwareLanGateway.LanNumber));
            }
        }

        /// <summary>
        /// A string matching the IPv4 pattern is returned unchanged; anything else is treated as a
        /// hostname and resolved by DNS.
        /// </summary>
        private string GetIpAddress(string ipAddress)
        {
            if (!Regex.IsMatch(ipAddress, Const.REGEX_IPV4))
            {
                return HostnameToIpAddress(ipAddress);
            }

            return ipAddress;
        }

        private string GetPort(string port)
        {
            if (string.IsNullOrEmpty(port))
            {
                // A null or empty port defaults to "80".
                return "80";
            }

            return port;
        }

        /// <summary>
        /// A new DNS client is created on every lookup; the returned string is used directly as the
        /// request address.
        /// </summary>
        public static string HostnameToIpAddress(string hostname)
        {
            var client = new Sockets.Plugin.DnsClient();
            return client.GetIpForHostname(hostname);
        }

        private void CheckIfStillScanning()
        {
            // Only the count is checked, so this can raise NetworkScanStopped more than once
            // during one scan.
            if (_discoveredDevices.Count == 0)
            {
                NetworkScanStopped?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Starts the request and races it against a 10 second delay, starting a new request on
        /// each timeout. The condition tryCount++ &lt; 4 is checked after each attempt with 0 to 4,
        /// so there are at most five attempts, about 50 seconds in total.
        /// </summary>
        private static async Task<ConnectionResult> TryRestfulCall(Func<ConnectionData, Task<ConnectionResult>> action, ConnectionData connectionData)
        {
            var tryCount = 0;
            Task<ConnectionResult> restfulTask = null;

            var complete = false;
            var tasks = new List<Task>();
            do
            {
                // Timed-out requests are kept in the list, so a later WhenAny also finishes when
                // any earlier request completes.
                tasks.Add(action?.Invoke(connectionData));
                var delayTask = Task.Delay(10000); // 10s timeout
                tasks.Add(delayTask);
                if (await Task.WhenAny(tasks) != delayTask)
                {
                    // The delay is removed so the list holds only request tasks, which makes the
                    // cast below valid.
                    tasks.Remove(delayTask);
                    complete = true;
                    // The first completed task in list order is taken, which may be an earlier
                    // timed-out attempt rather than the newest one.
                    restfulTask = tasks.Cast<Task<ConnectionResult>>().ToList().FirstOrDefault(x => x.IsCompleted);
                }
                else
                {
                    tasks.Remove(delayTask);
                }
            } while (tryCount++ < 4 && !complete);

            if (restfulTask != null)
            {
                // Awaiting rethrows the exception if the completed request faulted; the callers'
                // catch blocks handle it.
                return await restfulTask;
            }
            else
            {
                // Every attempt timed out, so failure is returned without an exception.
                return new ConnectionResult(false);
            }
        }
#endregion
    }
}
