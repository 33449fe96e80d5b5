/*
 * Turns JSON from a LAN gateway into timer, status, channel and program objects, and builds the
 * JSON sent back. Which systems and channels are present is given by bit masks: bit i of sys_cnt
 * means an object under sys{i} (bits 0–4), and set bits of ch_avail mark available channels. Full
 * timers come from the shared DataManager.Instance, either a gateway timer already known by serial
 * or a clone of a template, and their fields are then overwritten from the JSON. ParseSysCount and
 * the collection overload of ParseAvailableChannels rebuild such masks from objects.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Newtonsoft.Json.Linq;

namespace Welnodex.V16.Core.Base.Connection.Timer.Helper
{
    internal class JsonParser
    {
        /// <summary>
        /// count is a bit mask, not a number of timers: for count 5 (binary 101) only sys0 and sys2
        /// are parsed, and their SystemCount becomes 0 and 2, so ParseSysCount can rebuild the same
        /// mask.
        /// </summary>
        internal static IEnumerable<ITimer> ParseConnectedTimers(int count, JObject jObject)
        {
            var connectedTimers = new List<ITimer> { };
            for (int i = 0; i < 5; i++)
            {
                if (IsBitSet((byte)count, i))
                {
                    var timer = ParseTimer((JObject)jObject[$"sys{i}"]);
                    timer.SystemCount = i;
                    connectedTimers.Add(timer);
                }
            }
            return connectedTimers;
        }

        /// <summary>
        /// With no serial, a clone of the Unknown-type template is returned, marked as from status,
        /// and no other field is read. With a serial, a gateway timer with the same serial is
        /// reused as the same object and updated in place; otherwise the template matching the type
        /// decoded from ver_var is cloned. IsLanTimer is set on every path.
        /// </summary>
        private static ITimer ParseTimer(JObject jObject)
        {
            ITimer timer = null;
            if (string.IsNullOrEmpty((string)jObject["serial"]))
            {
                timer = DataManager.Instance.TemplateTimerList.FirstOrDefault(x => x.TimerProperties.OemTimerType == OemTimerType.Unknown).Clone();
                timer.IsTimerTemplate = false;
                timer.IsFromStatus = true;
                
            }
            else  // interpret device info and create a timer
            {
                DeviceInfo deviceinfo = new DeviceInfo((string)jObject["ver_var"]);
                // If no gateway is selected or its settings are null, the lifted comparison is
                // false, so the template branch runs.
                if (DataManager.Instance.SelectedLanGateway?.LanGatewaySettings?.ConnectedTimers.Count > 0 &&
                    DataManager.Instance.SelectedLanGateway.LanGatewaySettings.ConnectedTimers.Any(x => x.SerialNumber?.Equals((string)jObject["serial"]) ?? false))
                {
                    timer = DataManager.Instance.SelectedLanGateway.LanGatewaySettings.ConnectedTimers.First(x => x.SerialNumber?.Equals((string)jObject["serial"]) ?? false);
                }
                else
                {
                    timer = DataManager.Instance.TemplateTimerList.FirstOrDefault(x => x.TimerProperties.OemTimerType == deviceinfo.OemTimerType).Clone();
                    timer.IsTimerTemplate = false;
                }

                timer.Name = (string)jObject["sys_name"];
                timer.SerialNumber = (string)jObject["serial"];
                timer.BluetoothAddress = (string)jObject["blemac"];
                // The channel count is the number of set bits in the ch_avail mask.
                timer.TimerProperties.ChannelCount = ParseAvailableChannels((int)jObject["ch_avail"]);
                timer.TimerSettings = ParseTimerSettings(jObject);
                // A missing protected field becomes -1, which leaves the PIN flags untouched.
                ParseProtectedState(timer, (jObject["protected"] != null) ? (int)jObject["protected"] : -1);
            }

            timer.IsLanTimer = true;
            return timer;
        }

        /// <summary>
        /// 0 means no PIN, 1 a PIN set and stored, 2 a PIN set but not stored; any other value
        /// changes nothing.
        /// </summary>
        private static void ParseProtectedState(ITimer timer, int isProtected)
        {
            switch (isProtected)
            {
                case 0:
                    timer.IsPinProtected = false;
                    timer.IsPinStored = false;
                    break;
                case 1:
                    timer.IsPinProtected = true;
                    timer.IsPinStored = true;
                    break;
                case 2:
                    timer.IsPinProtected = true;
                    timer.IsPinStored = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Any non-zero protected value counts as PIN protected. sys_cnt is optional, and when it
        /// is absent Systems stays empty. Each system is read from the nested systems object with
        /// the same mask scheme as ParseConnectedTimers.
        /// </summary>
        internal static LanGatewayStatus ParseLanGatewayStatus(JObject obj)
        {
            var status = new LanGatewayStatus
            {
                Name = (string)obj["dev_name"],
                MacAddress = (string)obj["mac"],
                RotationCount = (int)obj["shift"],
                IsPinProtected = (int)obj["protected"] != 0,
                Systems = new List<ITimer>(),
            };

            if (obj["sys_cnt"] != null)
            {
                var count = (int)obj["sys_cnt"];
                for (int i = 0; i < 5; i++)
                {
                    if (IsBitSet((byte)count, i))
                    {
                        var timer = ParseTimerFromStatus((JObject)obj["systems"][$"sys{i}"]);
                        timer.SystemCount = i;
                        status.Systems.Add(timer);
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Builds a fresh timer marked online from the name and PIN state only, consulting neither
        /// templates nor the gateway's known timers.
        /// </summary>
        private static ITimer ParseTimerFromStatus(JObject jObject)
        {
            var timer = new Base.Timer((string)jObject["sys_name"])
            {
                IsFromStatus = true,
                IsLanTimer = true,
                OnlineState = true,
            };
            ParseProtectedState(timer, (jObject["protected"] != null) ? (int)jObject["protected"] : -1);
            return timer;
        }

        /// <summary>
        /// Counts the set bits in the low eight bits: 0x13 (binary 10011) gives 3; higher bits are
        /// dropped by the byte cast.
        /// </summary>
        internal static int ParseAvailableChannels(int value)
        {
            int count = 0;
            for (int i = 0; i < 8; i++)
            {
                if (IsBitSet((byte)value, i))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Sets bit ChannelIdWithOffset for each channel, so offsets 0, 1 and 3 give 11 (binary
        /// 1011). Duplicate ids set the same bit, and an id of 8 or more shifts out of the byte and
        /// adds nothing.
        /// </summary>
        internal static int ParseAvailableChannels(ObservableCollection<IChannel> channels)
        {
            var result = 0;
            foreach (var channel in channels)
            {
                byte value = (byte)(1 << channel.ChannelIdWithOffset);
                result = (byte)(result | value);
            }
            return result;
        }

        private static bool IsBitSet(byte value, int index) => (value & (1 << index)) != 0;

        /// <summary>
        /// mode is cast straight to the enum, and the relay counts as on only when state is exactly
        /// 1.
        /// </summary>
        internal static ChannelState ParseChannelState(JObject jObject)
        {
            var channelState = new ChannelState
            {
                Type = (ChannelStateType)(int)jObject["mode"],
                Relais = (int)jObject["state"] == 1,
            };
            return channelState;
        }

        /// <summary>
        /// Only ch1 and ch2 become base channels; extension channels come from the same channels
        /// object, selected by ch_avail. A missing astro_corr, or any value other than 1, leaves
        /// astro correction off.
        /// </summary>
        private static ITimerSettings ParseTimerSettings(JObject jObject)
        {
            var timerChannels = ParseTimerChannels((JObject)jObject["channels"]);
            var timerSettings = new TimerSettings
            {
                TimerChannels = new ObservableCollection<IChannel>
                {
                    timerChannels[0],
                    timerChannels[1],
                },
                Extensions = ParseExtensions((int)jObject["ch_avail"], (JObject)jObject["channels"]),
                IsAstroActive = ((jObject["astro_corr"] != null) ? (int)jObject["astro_corr"] == 1 : false)
            };
            return timerSettings;
        }

        /// <summary>
        /// Only bits 2, 4 and 6 are tested, and each set bit i adds one extension filled from keys
        /// ch{i+1} and ch{i+2}. For ch_avail 0x17 (binary 10111) bits 2 and 4 are set, giving
        /// extensions for ch3/ch4 and ch5/ch6.
        /// </summary>
        private static List<IExtension> ParseExtensions(int count, JObject jObject)
        {
            var extensions = new List<IExtension> { };
            for (int i = 2; i < 8; i += 2)
            {
                if (IsBitSet((byte)count, i))
                {
                    var extension = new ChannelExtension(2, i);
                    extension.Channels[0].Name = (string)jObject[$"ch{i + 1}"]["name"];
                    extension.Channels[0].ServiceHourCounterActual = (uint)jObject[$"ch{i + 1}"]["svc_cnt"];
                    extension.Channels[0].ServiceHourCounter = (uint)jObject[$"ch{i + 1}"]["svc_tgt"];
                    extension.Channels[1].Name = (string)jObject[$"ch{i + 2}"]["name"];
                    extension.Channels[1].ServiceHourCounterActual = (uint)jObject[$"ch{i + 2}"]["svc_cnt"];
                    extension.Channels[1].ServiceHourCounter = (uint)jObject[$"ch{i + 2}"]["svc_tgt"];
                    extensions.Add(extension);
                }
            }
            return extensions;
        }

        /// <summary>
        /// Channel ids 0 and 1 read keys ch1 and ch2, one higher than the id.
        /// </summary>
        private static ObservableCollection<IChannel> ParseTimerChannels(JObject jObject)
        {
            var channels = new ObservableCollection<IChannel> { };
            for (int i = 0; i < 2; i++)
            {
                channels.Add(new Channel(i)
                {
                    Name = (string)jObject[$"ch{i + 1}"]["name"],
                    ServiceHourCounterActual = (uint)jObject[$"ch{i + 1}"]["svc_cnt"],
                    ServiceHourCounter = (uint)jObject[$"ch{i + 1}"]["svc_tgt"],
                });
            }
            return channels;
        }

        /// <summary>
        /// Dequeues every package in generation order, which is the order TimerProgramFromJArray
        /// later reassembles.
        /// </summary>
        internal static JObject GenerateProgramJObject(ITimerProgram timerProgram)
        {
            var BLEPackageCues = QueueGenerator.GenerateByteQueue(timerProgram);
            var data = new JArray();
            while (BLEPackageCues.Count > 0)
            {
                data.Add(BLEPackageCues.Dequeue());
            }
            return new JObject
            {
                ["data"] = data
            };
        }

        internal static JObject GenerateChannelStateJObject(ChannelStateType channelStateType)
        {
            var jObject = new JObject
            {
                ["mode"] = (int)channelStateType
            };
            return jObject;
        }

        /// <summary>
        /// Each token is converted to a byte array (Newtonsoft decodes a base64 string token) and
        /// disassembled, keeping array order in the queue that QueueParser consumes.
        /// </summary>
        internal static ITimerProgram TimerProgramFromJArray(JArray data)
        {
            var packageReader = new PackageReader();
            var programPackages = new Queue<ContentBufferReadPackage>();
            foreach (var token in data)
            {
                var programBytes = (byte[])token; 
                programPackages.Enqueue(packageReader.DisassembleContentBufferPackage(programBytes));
            }
            return QueueParser.TimerProgramFromQueue(programPackages);
        }

        /// <summary>
        /// Rebuilds the sys_cnt mask: timers with SystemCount 0 and 2 give 5. Timers sharing a
        /// SystemCount set one bit, and values of 8 or more add nothing after the byte cast.
        /// </summary>
        internal static int ParseSysCount(ObservableCollection<ITimer> connectedTimers)
        {
            var result = 0;
            foreach (var connectedTimer in connectedTimers)
            {
                byte value = (byte)(1 << connectedTimer.SystemCount);
                result = (byte)(result | value);
            }
            return result;
        }
    }
}
