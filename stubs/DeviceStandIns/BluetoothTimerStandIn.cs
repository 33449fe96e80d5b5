// Stand-in for a Bluetooth LE timer and the radio between it and the program: it implements
// IBluetoothLEService over one simulated timer. What is written to a characteristic is kept and
// answered on reads; per-channel values follow the selected channel id; the memory service keeps
// the program packages; the PIN commands are checked like the device does; and the DFU service of
// the timer's bootloader (timer address with the last byte plus one) takes a firmware update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;

namespace DeviceStandIns
{
    public class BluetoothTimerStandIn : IBluetoothLEService
    {
        #region Fields

        private static readonly CharacteristicType[] ChannelTypes =
        {
            CharacteristicType.ChannelName, CharacteristicType.ChannelState, CharacteristicType.ServiceHourCounterDesiredValue,
            CharacteristicType.ServiceHourCounterActual, CharacteristicType.TotalHourCounter
        };

        private readonly object _lock = new object();
        private readonly AConnectionProtocol _protocol;
        private readonly Dictionary<string, byte[]> _values = new Dictionary<string, byte[]>();
        private readonly HashSet<Guid> _notifying = new HashSet<Guid>();
        private readonly List<byte[]> _receivingPackages = new List<byte[]>();
        private int _channelId;
        private int _readPosition;
        private bool _connected;
        private bool _bootloaderConnected;
        private bool _pinConfirmed;

        // DFU state
        private int _prnInterval;
        private int _expectedImageSize;
        private bool _receivingInitPacket;
        private bool _receivingImage;
        private bool _imageSizePending;
        private int _packetsSinceNotification;
        private readonly List<byte> _initPacket = new List<byte>();
        private readonly List<byte> _image = new List<byte>();

        #endregion

        public BluetoothTimerStandIn(AConnectionProtocol protocol, string address, string name, string serialNumber)
        {
            _protocol = protocol;
            Address = address;
            Name = name;
            var mac = address.Split(':').Select(x => Convert.ToByte(x, 16)).ToArray();
            mac[mac.Length - 1]++;
            BootloaderAddress = BitConverter.ToString(mac).Replace("-", ":");

            SetValue(CharacteristicType.DeviceName, Name);
            SetValue(CharacteristicType.SerialNumber, serialNumber);
        }

        #region Properties

        public string Address { get; }
        public string Name { get; }
        public string BootloaderAddress { get; }

        /// <summary>
        /// The PIN the timer holds, or null when it has none.
        /// </summary>
        public string Pin { get; set; }

        /// <summary>
        /// Rotation count the PIN key is rotated by; it moves on after each PIN command.
        /// </summary>
        public int RotationCount { get; private set; } = 3;

        /// <summary>
        /// The program packages the timer holds, as written.
        /// </summary>
        public List<byte[]> ProgramPackages { get; private set; } = new List<byte[]>();

        /// <summary>
        /// The firmware image the bootloader took last, after validation and reset.
        /// </summary>
        public byte[] InstalledFirmware { get; private set; }

        /// <summary>
        /// Bytes answered on the bootloader's version and timer type characteristics.
        /// </summary>
        public byte[] BootloaderVersion { get; set; } = { 1, 0 };
        public byte[] BootloaderTimerType { get; set; } = { 1 };

        #endregion

        #region Events

        public event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler<DeviceConnectionEventArgs> DeviceConnectionFailed;
        public event EventHandler<EventArgs> ScanTimeoutElapsed;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceDisconnected;
        public event EventHandler<EventArgs> AllDeviceDisconnected;
        public event EventHandler<DeviceDisconnectedEventArgs> DeviceOffline;
        public event EventHandler<ProgressEventArgs> WriteProgress;
        public event EventHandler<GattValueUpdatedEventArgs> CharacteristicValueChanged;

        #endregion

        #region Device

        /// <summary>
        /// Sets a characteristic's value as the timer's firmware would (name, serial number,
        /// version, available channels ...); text is written as zero padded ASCII.
        /// </summary>
        public void SetValue(CharacteristicType type, object value, int channel = 0)
        {
            var size = AConnectionProtocol.CharacteristicByteSize[type];
            var bytes = value as byte[] ?? new byte[size];
            if (value is string text)
            {
                Array.Copy(System.Text.Encoding.ASCII.GetBytes(text), bytes, Math.Min(text.Length, size));
            }
            lock (_lock)
            {
                _values[Key(_protocol.GetCharacteristic(type).UUID, ChannelTypes.Contains(type) ? channel : 0)] = bytes;
            }
        }

        #endregion

        #region IBluetoothLEService

        public Task<bool> IsBluetoothEnabled() => Task.FromResult(true);

        public bool CheckConnectionSupport() => true;

        public void Refresh()
        {
        }

        public void RemoveDevice(string bluetoothAddress)
        {
        }

        public void RemoveBootloaderDevices()
        {
            _bootloaderConnected = false;
        }

        public void StartBluetoothScan(List<Guid> devicesToScan)
        {
            Raise(() =>
            {
                DeviceDiscovered?.Invoke(this, new DeviceDiscoveredEventArgs(Name, Address, _protocol.ConfigService.ToString(), null));
                ScanTimeoutElapsed?.Invoke(this, EventArgs.Empty);
            });
        }

        public void StopBluetoothScan()
        {
        }

        public bool IsConnectedTo(string bluetoothAddress)
        {
            return (bluetoothAddress == Address && _connected) || (bluetoothAddress == BootloaderAddress && _bootloaderConnected);
        }

        public void ConnectToDevice(string bluetoothAddress)
        {
            if (bluetoothAddress == Address)
            {
                _connected = true;
                _pinConfirmed = false;
                Raise(() => DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs(Name, Address)));
            }
            else if (bluetoothAddress == BootloaderAddress)
            {
                _bootloaderConnected = true;
                Raise(() => DeviceConnected?.Invoke(this, new DeviceConnectedEventArgs("TimerUpdate", BootloaderAddress)));
            }
            else
            {
                Raise(() => DeviceConnectionFailed?.Invoke(this, new DeviceConnectionEventArgs(null, bluetoothAddress)));
            }
        }

        public void DisconnectDevice(string bluetoothAddress)
        {
            if (IsConnectedTo(bluetoothAddress))
            {
                _connected &= bluetoothAddress != Address;
                _bootloaderConnected &= bluetoothAddress != BootloaderAddress;
                Raise(() => DeviceDisconnected?.Invoke(this, new DeviceDisconnectedEventArgs(Name, bluetoothAddress)));
            }
        }

        public void DisconnectAll()
        {
            _connected = false;
            _bootloaderConnected = false;
            Raise(() => AllDeviceDisconnected?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// The timer's bootloader advertises its DFU service; it is found when asked for its
        /// address or for any bootloader (null).
        /// </summary>
        public Task<string> WaitForUpdateService(string bluetoothAddress)
        {
            if (bluetoothAddress != null && bluetoothAddress != BootloaderAddress)
            {
                return Task.FromResult("");
            }

            _bootloaderConnected = true;
            return Task.FromResult(BootloaderAddress);
        }

        public Task<bool> EnableValueChanged(string bluetoothAddress, Guid serviceUUID, Guid characteristicUUID)
        {
            if (!IsConnectedTo(bluetoothAddress))
            {
                return Task.FromResult(false);
            }
            lock (_lock)
            {
                _notifying.Add(characteristicUUID);
            }
            return Task.FromResult(true);
        }

        public void DisableValueChanged(string bluetoothAddress, Guid serviceUUID, Guid characteristicUUID)
        {
            lock (_lock)
            {
                _notifying.Remove(characteristicUUID);
            }
        }

        public Task<bool> WriteCharacteristic(ICharacteristicWriteCommand writeCommand)
        {
            if (!IsConnectedTo(writeCommand.BluetoothAddress))
            {
                return Task.FromResult(false);
            }

            lock (_lock)
            {
                if (writeCommand.ServiceUUID == AConnectionProtocol.FirmwareUpdateService)
                {
                    return Task.FromResult(WriteDfu(writeCommand.CharacteristicUUID, writeCommand.Data));
                }

                var type = _protocol.Characteristics.First(x => x.UUID == writeCommand.CharacteristicUUID).Type;
                switch (type)
                {
                    case CharacteristicType.Pin:
                        HandlePinCommand(writeCommand.Data);
                        break;
                    case CharacteristicType.ChannelId:
                        _channelId = writeCommand.Data[0];
                        break;
                    case CharacteristicType.Direction:
                        if (writeCommand.Data[0] == AConnectionProtocol.DirectionWrite)
                        {
                            _receivingPackages.Clear();
                        }
                        _readPosition = 0;
                        break;
                    case CharacteristicType.ContentBuffer:
                        _receivingPackages.Add(writeCommand.Data);
                        ProgramPackages = _receivingPackages.ToList();
                        Notify(_protocol.GetCharacteristic(CharacteristicType.PackageCounter).UUID,
                            BitConverter.GetBytes((short)_receivingPackages.Count));
                        break;
                }

                _values[Key(writeCommand.CharacteristicUUID, ChannelTypes.Contains(type) ? _channelId : 0)] = writeCommand.Data;
            }
            return Task.FromResult(true);
        }

        public async Task<bool> WriteCharacteristicQueue(Queue<ICharacteristicWriteCommand> queue, int overheadCount)
        {
            if (queue == null || queue.Count == 0)
            {
                return false;
            }

            var total = queue.Count - overheadCount;
            var written = 0;
            while (queue.Count > 0)
            {
                if (!await WriteCharacteristic(queue.Dequeue()))
                {
                    return false;
                }
                WriteProgress?.Invoke(this, new ProgressEventArgs(total, ++written));
            }
            return true;
        }

        public Task<byte[]> ReadSettingsCharacteristic(IConnectionProtocol protocol, string bluetoothAddress, CharacteristicType type)
        {
            return ReadSettingsCharacteristic(bluetoothAddress, protocol, type);
        }

        public Task<byte[]> ReadSettingsCharacteristic(string bluetoothAddress, IConnectionProtocol protocol, CharacteristicType type)
        {
            if (!IsConnectedTo(bluetoothAddress))
            {
                return Task.FromResult<byte[]>(null);
            }

            lock (_lock)
            {
                if (type == CharacteristicType.Pin)
                {
                    var state = !string.IsNullOrEmpty(Pin) && !_pinConfirmed ? AConnectionProtocol.PinRequired : AConnectionProtocol.PinSuccessful;
                    return Task.FromResult(new byte[] { state, (byte)RotationCount, 0, 0, 0 });
                }

                var characteristic = protocol.GetCharacteristic(type);
                return Task.FromResult(_values.TryGetValue(Key(characteristic.UUID, ChannelTypes.Contains(type) ? _channelId : 0), out var value)
                    ? value
                    : new byte[characteristic.Bytes]);
            }
        }

        /// <summary>
        /// The package count answers how many program packages are held; each content buffer read
        /// answers the next package.
        /// </summary>
        public Task<byte[]> ReadMemoryCharacteristic(IConnectionProtocol protocol, string bluetoothAddress, CharacteristicType type)
        {
            if (!IsConnectedTo(bluetoothAddress))
            {
                return Task.FromResult<byte[]>(null);
            }

            lock (_lock)
            {
                if (type == CharacteristicType.PackageCount)
                {
                    return Task.FromResult(BitConverter.GetBytes((short)ProgramPackages.Count));
                }
                if (type == CharacteristicType.ContentBuffer)
                {
                    return Task.FromResult(_readPosition < ProgramPackages.Count ? ProgramPackages[_readPosition++] : null);
                }
                return ReadSettingsCharacteristic(bluetoothAddress, protocol, type);
            }
        }

        public Task<byte[]> ReadBootloaderVersionCharacteristic(string bluetoothAddress)
        {
            return Task.FromResult(IsConnectedTo(bluetoothAddress) ? BootloaderVersion : null);
        }

        public Task<byte[]> ReadBootloaderTimerTypeCharacteristic(string bluetoothAddress)
        {
            return Task.FromResult(IsConnectedTo(bluetoothAddress) ? BootloaderTimerType : null);
        }

        #endregion

        #region PIN

        /// <summary>
        /// 85 confirms, 78 sets or changes (old PIN encoded with rotation count + 4), 68 removes.
        /// The answer (PinSuccessful/PinFailed) is notified on the PIN characteristic.
        /// </summary>
        private void HandlePinCommand(byte[] data)
        {
            var pin = DecryptPin(Address, data, 1, RotationCount);
            var success = false;
            switch (data[0])
            {
                case 85:
                    success = string.IsNullOrEmpty(Pin) || pin == Pin;
                    _pinConfirmed |= success;
                    break;
                case 78:
                    var oldPin = data.Length >= 9 ? DecryptPin(Address, data, 5, RotationCount + 4) : null;
                    success = string.IsNullOrEmpty(Pin) || oldPin == Pin;
                    if (success)
                    {
                        Pin = pin;
                    }
                    break;
                case 68:
                    success = pin == Pin;
                    if (success)
                    {
                        Pin = null;
                    }
                    break;
            }

            RotationCount = (RotationCount + 1) % 8;
            Notify(_protocol.GetCharacteristic(CharacteristicType.Pin).UUID,
                new[] { success ? AConnectionProtocol.PinSuccessful : AConnectionProtocol.PinFailed });
        }

        /// <summary>
        /// The key is the XOR of the address bytes rotated left by the rotation count; each PIN
        /// character is XORed with the key, which turns one bit further per character. The LAN
        /// gateway's PIN is encrypted the same way.
        /// </summary>
        internal static string DecryptPin(string address, byte[] data, int offset, int rotationCount)
        {
            var key = address.Split(':').Select(x => Convert.ToByte(x, 16)).Aggregate((a, b) => (byte)(a ^ b));
            key = RotateLeft(key, rotationCount);
            var pin = new char[4];
            for (var i = 0; i < 4; i++)
            {
                pin[i] = (char)(data[offset + i] ^ key);
                key = RotateLeft(key, 1);
            }
            return new string(pin);
        }

        private static byte RotateLeft(byte value, int count)
        {
            count %= 8;
            return (byte)((value << count) | (value >> (8 - count)));
        }

        #endregion

        #region DFU

        /// <summary>
        /// Control point: 1 start (+ image type, sizes follow on the packet characteristic),
        /// 2 init packet (0 start, 1 complete), 8 packet receipt notification interval,
        /// 3 receive image, 4 validate (CRC-16 of the image against the init packet's last two
        /// bytes), 5 activate and reset. Answers are [0x10, operation, status], receipts
        /// [0x11, bytes received (4 bytes)].
        /// </summary>
        private bool WriteDfu(Guid characteristic, byte[] data)
        {
            if (!_bootloaderConnected)
            {
                return false;
            }

            if (characteristic == AConnectionProtocol.DFUPacket.UUID)
            {
                if (_imageSizePending)
                {
                    _imageSizePending = false;
                    _expectedImageSize = Enumerable.Range(0, data.Length / 4).Sum(i => BitConverter.ToInt32(data, i * 4));
                    DfuAnswer(1, 1);
                }
                else if (_receivingInitPacket)
                {
                    _initPacket.AddRange(data);
                }
                else if (_receivingImage)
                {
                    _image.AddRange(data);
                    if (_image.Count >= _expectedImageSize)
                    {
                        _receivingImage = false;
                        DfuAnswer(3, (byte)(_image.Count == _expectedImageSize ? 1 : 4));
                    }
                    else if (_prnInterval > 0 && ++_packetsSinceNotification >= _prnInterval)
                    {
                        _packetsSinceNotification = 0;
                        Notify(AConnectionProtocol.DFUControlPoint.UUID, new byte[] { 0x11 }.Concat(BitConverter.GetBytes(_image.Count)).ToArray());
                    }
                }
                return true;
            }

            switch (data[0])
            {
                case 1:
                    _imageSizePending = true;
                    _initPacket.Clear();
                    _image.Clear();
                    break;
                case 2:
                    _receivingInitPacket = data[1] == 0;
                    if (data[1] == 1)
                    {
                        DfuAnswer(2, 1);
                    }
                    break;
                case 8:
                    _prnInterval = BitConverter.ToInt16(data, 1);
                    break;
                case 3:
                    _receivingImage = true;
                    _packetsSinceNotification = 0;
                    break;
                case 4:
                    DfuAnswer(4, (byte)(_initPacket.Count >= 2 && Crc16(_image.ToArray()) == BitConverter.ToUInt16(_initPacket.ToArray(), _initPacket.Count - 2) ? 1 : 5));
                    break;
                case 5:
                    InstalledFirmware = _image.ToArray();
                    break;
            }
            return true;
        }

        private void DfuAnswer(byte operation, byte status)
        {
            Notify(AConnectionProtocol.DFUControlPoint.UUID, new byte[] { 0x10, operation, status });
        }

        /// <summary>
        /// CRC-16 (polynomial 0xA001 reflected, initial value 0).
        /// </summary>
        public static ushort Crc16(byte[] bytes)
        {
            ushort crc = 0;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        #endregion

        #region Private Methods

        private static string Key(Guid uuid, int channel) => uuid + "/" + channel;

        /// <summary>
        /// Notifies the value when notifications of the characteristic are on; in order, off the
        /// caller's thread, like the radio does.
        /// </summary>
        private void Notify(Guid characteristic, byte[] value)
        {
            if (_notifying.Contains(characteristic))
            {
                Raise(() => CharacteristicValueChanged?.Invoke(this, new GattValueUpdatedEventArgs(characteristic, value)));
            }
        }

        private Task _lastEvent = Task.CompletedTask;

        private void Raise(Action action)
        {
            lock (_lock)
            {
                _lastEvent = _lastEvent.ContinueWith(_ => action(), TaskScheduler.Default);
            }
        }

        #endregion
    }
}
