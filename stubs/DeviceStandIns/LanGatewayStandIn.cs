// Stand-in for a LAN gateway on 127.0.0.1: the REST interface (status, config, netconfig, sntp,
// program and channel state per system, set/change/clear PIN) on an HTTP port the caller
// chooses, the UDP discovery answer (name and MAC address, one per line) and the UDP bootloader
// (read boot info, erase flash, program flash with HEX records, jump to application) that takes
// a firmware update. What is posted is kept and answered on the GETs; PINs are checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;

namespace DeviceStandIns
{
    public class LanGatewayStandIn : IDisposable
    {
        #region Fields

        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        private const byte DLE = 0x10;

        private readonly object _lock = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly UdpClient _discovery;
        private readonly UdpClient _bootloader;
        private readonly Dictionary<string, JsonNode> _documents = new Dictionary<string, JsonNode>();
        private readonly Dictionary<string, string> _pins = new Dictionary<string, string>();
        private readonly List<byte[]> _flash = new List<byte[]>();

        #endregion

        /// <summary>
        /// Starts the gateway; systems lists the system numbers (0..4) with a timer attached.
        /// </summary>
        public LanGatewayStandIn(string name, string macAddress, int httpPort, int discoveryPort, int bootloaderPort, params int[] systems)
        {
            Name = name;
            MacAddress = macAddress;
            Systems = systems;

            _listener.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            _listener.Start();
            _discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, discoveryPort));
            _bootloader = new UdpClient(new IPEndPoint(IPAddress.Loopback, bootloaderPort));

            _ = ServeHttp();
            _ = ServeDiscovery();
            _ = ServeBootloader();
        }

        #region Properties

        public string Name { get; }
        public string MacAddress { get; }
        public int[] Systems { get; }

        /// <summary>
        /// Rotation count the PIN key is rotated by; it moves on after each PIN check.
        /// </summary>
        public int Shift { get; private set; } = 2;

        /// <summary>
        /// True once the bootloader jumped to an application it was given.
        /// </summary>
        public bool ApplicationStarted { get; private set; }

        /// <summary>
        /// The HEX records programmed into the flash since the last erase.
        /// </summary>
        public List<byte[]> Flash
        {
            get
            {
                lock (_lock)
                {
                    return _flash.ToList();
                }
            }
        }

        #endregion

        #region REST

        private async Task ServeHttp()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    var body = context.Request.HasEntityBody
                        ? await new StreamReader(context.Request.InputStream).ReadToEndAsync()
                        : null;
                    int status;
                    string answer;
                    lock (_lock)
                    {
                        status = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath,
                            context.Request.QueryString["data"], body, out answer);
                    }
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(answer ?? "");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private int Handle(string method, string path, string queryPin, string body, out string answer)
        {
            answer = null;
            var json = body != null ? JsonNode.Parse(body).AsObject() : null;

            if (path == "/status")
            {
                var systems = new JsonObject();
                foreach (var system in Systems)
                {
                    systems["sys" + system] = new JsonObject
                    {
                        ["sys_name"] = "System " + system,
                        ["protected"] = _pins.ContainsKey("sys" + system) ? 1 : 0
                    };
                }
                answer = new JsonObject
                {
                    ["dev_name"] = Name,
                    ["mac"] = MacAddress,
                    ["shift"] = Shift,
                    ["protected"] = _pins.ContainsKey(Const.LAN_GATEWAY) ? 1 : 0,
                    ["sys_cnt"] = Systems.Sum(x => 1 << x),
                    ["systems"] = systems
                }.ToJsonString();
                return 200;
            }

            var match = Regex.Match(path, @"^/(setpin|changepin|clrpin)/(\w+)$");
            if (match.Success && method == "POST")
            {
                return HandlePin(match.Groups[1].Value, match.Groups[2].Value, json);
            }

            // The gateway's documents need the gateway PIN, a system's program and channels that
            // system's PIN.
            var owner = Const.LAN_GATEWAY;
            match = Regex.Match(path, @"^/systems/(\d+)/");
            if (match.Success)
            {
                owner = "sys" + match.Groups[1].Value;
            }

            var pin = method == "GET" ? queryPin : (string)json?[Const.PIN_TAG]?.ToString();
            if (!CheckPin(owner, pin))
            {
                return 403;
            }

            if (method == "GET")
            {
                if (!_documents.TryGetValue(path, out var document))
                {
                    return 404;
                }
                answer = document.ToJsonString();
                return 200;
            }

            json.Remove(Const.PIN_TAG);
            if (path.Contains("/channels/"))
            {
                // The relay is on only in the fixed-on mode; the program drives it otherwise, and
                // the stand-in runs no program.
                json["state"] = (int)json["mode"] == (int)ChannelStateType.FixON ? 1 : 0;
            }
            _documents[path] = json;
            return 200;
        }

        /// <summary>
        /// setpin sets a PIN where none is, changepin needs the old one (encoded with shift + 4),
        /// clrpin needs the current one.
        /// </summary>
        private int HandlePin(string command, string owner, JsonObject json)
        {
            var pin = DecryptPin((uint)json[Const.PIN_TAG], Shift);
            _pins.TryGetValue(owner, out var current);
            var allowed = command == "setpin"
                ? current == null
                : command == "changepin"
                    ? json[Const.OLDPIN_TAG] != null && DecryptPin((uint)json[Const.OLDPIN_TAG], Shift + 4) == current
                    : pin == current;
            Shift = (Shift + 1) % 8;
            if (!allowed)
            {
                return 403;
            }

            if (command == "clrpin")
            {
                _pins.Remove(owner);
            }
            else
            {
                _pins[owner] = pin;
            }
            return 200;
        }

        private bool CheckPin(string owner, string encryptedPin)
        {
            if (!_pins.TryGetValue(owner, out var current))
            {
                return true;
            }

            var valid = uint.TryParse(encryptedPin, out var value) && DecryptPin(value, Shift) == current;
            Shift = (Shift + 1) % 8;
            return valid;
        }

        /// <summary>
        /// Decrypted as the Bluetooth timer does, with the MAC address and the shift; each PIN
        /// character is one byte of the little endian number.
        /// </summary>
        private string DecryptPin(uint encrypted, int shift)
        {
            return BluetoothTimerStandIn.DecryptPin(MacAddress, BitConverter.GetBytes(encrypted), 0, shift);
        }

        #endregion

        #region UDP

        private async Task ServeDiscovery()
        {
            while (true)
            {
                UdpReceiveResult request;
                try
                {
                    request = await _discovery.ReceiveAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var answer = Encoding.ASCII.GetBytes(Name + "\r\n" + MacAddress + "\r\n");
                await _discovery.SendAsync(answer, answer.Length, request.RemoteEndPoint);
            }
        }

        private async Task ServeBootloader()
        {
            while (true)
            {
                UdpReceiveResult request;
                try
                {
                    request = await _bootloader.ReceiveAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var content = Unframe(request.Buffer);
                if (content == null)
                {
                    continue;
                }

                byte[] answer;
                lock (_lock)
                {
                    switch (content[0])
                    {
                        case 0x01:
                            answer = new byte[] { 0x01, 1, 0 };
                            break;
                        case 0x02:
                            _flash.Clear();
                            ApplicationStarted = false;
                            answer = new byte[] { 0x02 };
                            break;
                        case 0x03:
                            var record = content.Skip(1).ToArray();
                            // A HEX record's bytes, checksum included, add up to zero.
                            if (record.Length < 5 || record.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                            {
                                continue;
                            }
                            _flash.Add(record);
                            answer = new byte[] { 0x03 };
                            break;
                        case 0x05:
                            ApplicationStarted = _flash.Count > 0;
                            answer = new byte[] { 0x05 };
                            break;
                        default:
                            continue;
                    }
                }
                var frame = Frame(answer);
                await _bootloader.SendAsync(frame, frame.Length, request.RemoteEndPoint);
            }
        }

        /// <summary>
        /// Returns the command and data of a frame (SOH, DLE-escaped bytes with CRC-16, EOT), or
        /// null when the frame or its CRC is broken.
        /// </summary>
        private static byte[] Unframe(byte[] frame)
        {
            if (frame.Length < 4 || frame[0] != SOH || frame[frame.Length - 1] != EOT)
            {
                return null;
            }

            var content = new List<byte>();
            for (var i = 1; i < frame.Length - 1; i++)
            {
                if (frame[i] == DLE)
                {
                    i++;
                }
                content.Add(frame[i]);
            }

            var data = content.Take(content.Count - 2).ToArray();
            var crc = BitConverter.ToUInt16(content.Skip(content.Count - 2).ToArray(), 0);
            return data.Length > 0 && BluetoothTimerStandIn.Crc16(data) == crc ? data : null;
        }

        private static byte[] Frame(byte[] data)
        {
            var content = data.Concat(BitConverter.GetBytes(BluetoothTimerStandIn.Crc16(data)));
            var frame = new List<byte> { SOH };
            foreach (var b in content)
            {
                if (b == SOH || b == EOT || b == DLE)
                {
                    frame.Add(DLE);
                }
                frame.Add(b);
            }
            frame.Add(EOT);
            return frame.ToArray();
        }

        #endregion

        public void Dispose()
        {
            _listener.Close();
            _discovery.Dispose();
            _bootloader.Dispose();
        }
    }
}
