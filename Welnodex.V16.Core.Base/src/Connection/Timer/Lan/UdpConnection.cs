using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Logging;

namespace Welnodex.V16.Core.Base.Connection.Timer.Lan
{
    /// <summary>
    /// UDP side of the LAN gateway: the discovery broadcast (any datagram to the discovery port is
    /// answered with the gateway's name and MAC address, one per line), the ping (the same request
    /// sent to one address) and the bootloader commands of a firmware update.
    /// </summary>
    public class UdpConnection
    {
        #region Fields

        private UdpClient _bootloaderClient;
        private Task<UdpReceiveResult> _pendingReceive;

        #endregion

        #region Properties

        /// <summary>
        /// Port the gateways answer discovery requests on.
        /// </summary>
        public static int DiscoveryPort { get; set; } = 30303;

        /// <summary>
        /// Port the gateway bootloader listens on.
        /// </summary>
        public static int BootloaderPort { get; set; } = 6234;

        /// <summary>
        /// Milliseconds the broadcast waits for answers.
        /// </summary>
        public static int DiscoveryTimeout { get; set; } = 4000;

        #endregion

        #region Events

        public event EventHandler<DeviceDiscoveredEventArgs> LanGatewayDiscovered;

        public event EventHandler<EventArgs> BroadcastFailed;

        public event EventHandler<ConnectionErrorEventArgs> ConnectionError;

        #endregion

        #region Public Methods

        /// <summary>
        /// Sends the discovery request to the broadcast address and raises LanGatewayDiscovered for
        /// every answer that arrives within DiscoveryTimeout.
        /// </summary>
        public async void Broadcast()
        {
            try
            {
                using (var client = new UdpClient(0) { EnableBroadcast = true })
                {
                    var request = Encoding.ASCII.GetBytes("D");
                    await client.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Broadcast, DiscoveryPort));
                    var timeout = Task.Delay(DiscoveryTimeout);
                    while (true)
                    {
                        var receive = client.ReceiveAsync();
                        if (await Task.WhenAny(receive, timeout) != receive)
                        {
                            break;
                        }
                        var answer = ParseAnswer(receive.Result.Buffer);
                        LanGatewayDiscovered?.Invoke(this, new DeviceDiscoveredEventArgs(answer[0],
                            receive.Result.RemoteEndPoint.Address.ToString(), null, answer[1]));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(UdpConnection)}->{nameof(Broadcast)}: {ex}");
                ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(ex.Message));
                BroadcastFailed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// True when the gateway at the address answers the discovery request within two seconds.
        /// </summary>
        public async Task<bool> PingDevice(string ipAddress)
        {
            using (var client = new UdpClient(0))
            {
                var request = Encoding.ASCII.GetBytes("D");
                await client.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Parse(ipAddress), DiscoveryPort));
                var receive = client.ReceiveAsync();
                return await Task.WhenAny(receive, Task.Delay(2000)) == receive && !receive.IsFaulted;
            }
        }

        public Task InitBootloaderCommunication()
        {
            CloseBootloaderCommunication();
            _bootloaderClient = new UdpClient(0);
            return Task.CompletedTask;
        }

        public void CloseBootloaderCommunication()
        {
            _bootloaderClient?.Dispose();
            _bootloaderClient = null;
            _pendingReceive = null;
        }

        /// <summary>
        /// Sends one command to the bootloader and returns its answer, or null when none arrives
        /// within timeout milliseconds.
        /// </summary>
        public async Task<byte[]> SendCommandToBootloader(string ipAddress, byte[] command, int timeout, bool writeLog = true)
        {
            try
            {
                if (writeLog)
                {
                    Logger.Write(Level.Dev, $"{nameof(UdpConnection)}->{nameof(SendCommandToBootloader)}: {BitConverter.ToString(command)}");
                }
                // An answer that came in after an earlier timeout is dropped before sending.
                if (_pendingReceive != null && _pendingReceive.IsCompleted)
                {
                    _pendingReceive = null;
                }
                await _bootloaderClient.SendAsync(command, command.Length, new IPEndPoint(IPAddress.Parse(ipAddress), BootloaderPort));
                // One receive stays pending across a timeout, so no answer is taken by a lost receive.
                _pendingReceive ??= _bootloaderClient.ReceiveAsync();
                if (await Task.WhenAny(_pendingReceive, Task.Delay(timeout)) == _pendingReceive)
                {
                    var received = _pendingReceive;
                    _pendingReceive = null;
                    return received.IsFaulted ? null : received.Result.Buffer;
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, $"{nameof(UdpConnection)}->{nameof(SendCommandToBootloader)}: {ex.Message}");
                return null;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// [0] name, [1] MAC address.
        /// </summary>
        private static string[] ParseAnswer(byte[] buffer)
        {
            var lines = Encoding.ASCII.GetString(buffer).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            return new[] { lines.Length > 0 ? lines[0].Trim() : null, lines.Length > 1 ? lines[1].Trim() : null };
        }

        #endregion
    }
}
