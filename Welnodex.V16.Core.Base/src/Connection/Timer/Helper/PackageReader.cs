/*
 * Turns raw byte payloads from a timer device into .NET values and domain objects: strings, dates,
 * culture, time zone, channel state, switching-program content, extension modules and broadcast
 * fields. Each public decoder takes one byte array and reads fixed offsets, so callers must pass a
 * buffer already cut to the layout that decoder expects. Text fields share one path through
 * ByteArrayToString: cut at the first zero byte, decode as Windows-1252, remap a fixed set of
 * bytes to Czech and Polish letters, then drop control characters. Content-buffer packages are
 * routed by type bits to the program-header, date-range, time-command or channel-name builders. No
 * state is kept between calls, and only the content-buffer and date-range paths catch and log
 * exceptions instead of throwing.
 */
using System;
using System.Linq;
using System.Globalization;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils.Sorting;
using Welnodex.V16.Core.Interfaces.Utils.Sorting.Comparer;
using System.Text;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using System.Collections.Generic;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;
using System.Collections.ObjectModel;

namespace Welnodex.V16.Core.Base.Connection.Timer.Helper
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls; the instance methods need an
    /// object only because they are not marked static.
    /// </summary>
    internal class PackageReader
    {
        #region externals

        /// <summary>
        /// Reads a 16-bit count with the low byte first; for example {0x34, 0x12} gives 0x1234 =
        /// 4660. Needs at least two bytes.
        /// </summary>
        internal int DisassemblePackageCount(byte[] data)
        {
            return data[1] << 8 | data[0];
        }

        internal static String DisassembleSerialNumber(byte[] data)
        {
            return ByteArrayToString(data);
        }

        internal static DeviceInfo DisassembleTimerInfo(byte[] data)
        {
            return new DeviceInfo(ByteArrayToString(data));
        }

        /// <summary>
        /// The firmware version is the first three bytes and the EEPROM version is the next three,
        /// so both decoders can read the same six-byte buffer.
        /// </summary>
        internal static String DissassembleFirmwareVersion(byte[] data)
        {
            return ByteArrayToString(SubArray(data, 0, 3));
        }

        internal static String DissassembleEEPROMVersion(byte[] data)
        {
            return ByteArrayToString(SubArray(data, 3, 3));
        }

        /// <summary>
        /// When the decoded text is empty, for example when the first byte is zero, a fixed default
        /// name is returned in its place.
        /// </summary>
        internal static String DisassembleDeviceName(byte[] data)
        {
            string deviceName = ByteArrayToString(data);
            if (!String.IsNullOrEmpty(deviceName))
            {
                return deviceName;
            } 
            else 
            {
                return "Talento";
            }
        }

        /// <summary>
        /// Reads a signed 32-bit count of seconds in host byte order and converts it to local time
        /// through ConvertFromUnixTime.
        /// </summary>
        internal static DateTime DisassembleTime(byte[] data)
        {
            return ConvertFromUnixTime(BitConverter.ToInt32(data, 0));
        }

        /// <summary>
        /// Only the first byte is read; a null buffer and any code outside 0x01 to 0x0d both give
        /// en-US.
        /// </summary>
        internal static CultureInfo DisassembleLanguage(byte[] data)
        {
            CultureInfo ci = new CultureInfo("en-US");
            if (data != null)
            {
                switch (data[0])
                {
                    case 0x01:
                        ci = new CultureInfo("de-DE");
                        break;

                    case 0x02:
                        ci = new CultureInfo("fr-FR");
                        break;

                    case 0x03:
                        ci = new CultureInfo("es-ES");
                        break;

                    case 0x04:
                        ci = new CultureInfo("pt-PT");
                        break;

                    case 0x05:
                        ci = new CultureInfo("it-IT");
                        break;

                    case 0x06:
                        ci = new CultureInfo("nl-NL");
                        break;

                    case 0x07:
                        ci = new CultureInfo("cs-CZ");
                        break;

                    case 0x08:
                        ci = new CultureInfo("sv-SE");
                        break;

                    case 0x09:
                        ci = new CultureInfo("nb-NO");
                        break;

                    case 0x0a:
                        ci = new CultureInfo("fi-FI");
                        break;

                    case 0x0b:
                        ci = new CultureInfo("da-DK");
                        break;

                    case 0x0c:
                        ci = new CultureInfo("pl-PL");
                        break;

                    case 0x0d:
                        ci = new CultureInfo("hu-HU");
                        break;

                    default:
                        ci = new CultureInfo("en-US");
                        break;
                }
            }
            return ci;
        }

        /// <summary>
        /// Returns int.MinValue as a marker for a null buffer; otherwise the result is the first
        /// byte, from 0 to 255.
        /// </summary>
        internal static int DisassembleDisplaylight(byte[] data)
        {
            if (data == null)
            {
                return int.MinValue;
            }

            return Convert.ToInt16(data[0]);
        }

        /// <summary>
        /// Byte 0 selects the mode; for the two Kalib modes bytes 1 and 2 give the summer month and
        /// day and bytes 3 and 4 the winter month and day, always in the current year. An
        /// impossible month or day makes the DateTime constructor throw, and nothing here catches
        /// it.
        /// </summary>
        internal static DaylightSavingTime DisassembleDaylightSavingTime(byte[] data)
        {
            DaylightSavingTime daylightSavingTime = new DaylightSavingTime
            {
                Mode = DaylightSavingTimeModeFromByte(data[0])
            };
            if (daylightSavingTime.Mode == DaylightSavingTimeMode.Kalib2 || daylightSavingTime.Mode == DaylightSavingTimeMode.Kalib1)
            {
                daylightSavingTime.FixedDateSummer = new DateTime(DateTime.Now.Year, (int)data[1], (int)data[2]);
                daylightSavingTime.FixedDateWinter = new DateTime(DateTime.Now.Year, (int)data[3], (int)data[4]);
            }
            return daylightSavingTime;
        }

        internal static ITimeZone DisassembleTimeZone(byte[] data)
        {
            // The 32-bit value is divided by 60 with integer division before the lookup, so any
            // remainder is dropped; 3630 becomes 60.
            return new TimeZone().TimeZoneByOffset(BitConverter.ToInt32(data, 0) / 60);
        }

        internal static bool DisassembleTimeFormat(byte[] data)
        {
            // True only when the first byte is zero; every other value gives false.
            return data[0] == 0;
        }

        /// <summary>
        /// Shifts right until the value is 0 or 1 and counts the shifts, which is the index of the
        /// highest set bit: 0x04 gives 2, 0x06 also gives 2 (0x06, 0x03, 0x01), and 0 or 1 give 0.
        /// </summary>
        internal static int DisassembleFirstDayOfWeek(byte[] data)
        {
            var firstDay = 0;
            var day = data[0];
            while ((day != 0) && (day != 1))
            {
                day >>= 1;
                firstDay++;
            }
            return firstDay;
        }

        /// <summary>
        /// Both coordinates are 16-bit values sent high byte first; reversing them before
        /// BitConverter makes them readable on a little-endian host, so bytes 0x01, 0x02 give 258.
        /// </summary>
        internal static GeoPoint DisassembleGps(byte[] data)
        {
            var latitude  = SubArray(data, 0,  2);
            var longitude = SubArray(data, 2,  2);
            
            Array.Reverse(latitude);
            Array.Reverse(longitude);
            
            var lat       = BitConverter.ToInt16(latitude,  0);
            var lon       = BitConverter.ToInt16(longitude, 0);
            
            return new GeoPoint(lat, lon);
        }

        /// <summary>
        /// Both hour counters are read in host byte order from the first four bytes, one as
        /// unsigned and one as signed.
        /// </summary>
        internal static uint DisassembleServiceHourCounterValue(byte[] data)
        {
            return BitConverter.ToUInt32(data, 0);
        }

        /// <summary>
        /// The same first byte feeds both the type and the relay flag, each through its own table.
        /// </summary>
        internal static ChannelState DisassembleChannelState(byte[] data)
        {
            return (new ChannelState
            {
                Type = ChannelTypeFromByte(data[0]),
                Relais = RelaisStateFromByte(data[0])
            });
        }

        internal static String DisassembleChannelName(byte[] data)
        {
            return ByteArrayToString(data);
        }

        internal static int DisassembleTotalHourCounter(byte[] data)
        {
            return BitConverter.ToInt32(data, 0);
        }

        /// <summary>
        /// False for a null buffer or a zero first byte; any other first byte gives true.
        /// </summary>
        internal static bool DisassembleAstroCorrection(byte[] data)
        {
            return (data != null) && data[0] != 0x00;
        }

        /// <summary>
        /// Byte 1 is the major part and byte 0 the minor part, so {3, 1} gives "1.3".
        /// </summary>
        internal static string DisassembleBootloaderVersion(byte[] data)
        {
            return String.Format("{0}.{1}", data[1], data[0]);
        }

        /// <summary>
        /// Bits 2 to 4 of byte 0 give the type and pick the content builder. Every type except
        /// channel name also gets a 9-bit package number built from bit 0 of byte 0 and all of byte
        /// 1: byte 0 = 0x05 and byte 1 = 0x10 give type 0x04 and number 0x110 = 272. Any exception
        /// is logged and the package is returned as far as it was filled.
        /// </summary>
        internal ContentBufferReadPackage DisassembleContentBufferPackage(byte[] data)
        {
            ContentBufferReadPackage package = new ContentBufferReadPackage();
            try
            {
                package.Type = (byte)(data[0] & 0x1C);
                if (package.Type == AConnectionProtocol.ChannelNameType)
                {
                    package.Content = ChannelFromByteArray(data);
                }
                else
                {
                    package.PackageNumber = ((data[0] & 1) << 8) | data[1];
                }

                if (package.Type == AConnectionProtocol.ProgramHeaderType)
                {
                    package.Content = ProgramHeaderFromByteArray(data);
                }

                if (package.Type == AConnectionProtocol.DateRangeType)
                {
                    package.Content = DateRangeFromByteArray(data);
                }

                if (package.Type == AConnectionProtocol.TimeCommandType)
                {
                    package.Content = TimeCommandFromByteArray(data);
                }
            }

            catch (Exception e)
            {
                Logger.Write(Level.Error, String.Format("{0}->{1}: {2}", "PackageReader", "DisassembleContentBufferPackage", e));
            }
            return package;
        }

        /// <summary>
        /// The input starts with a block of Bluetooth addresses followed by a block of UUIDs; slot
        /// i takes its address and UUID from position i of each block. Each slot's channel offset
        /// grows by the number of channels per extension. Every slot, empty ones included, is
        /// logged first, and only then are slots with an all-zero address removed.
        /// </summary>
        internal static List<IExtension> DisassembleTimerExtensions(byte[] bytes)
        {
            var listOfExtension = new List<IExtension>();
            var channelOffset = Const.CHANNEL_EXTENSION_START_OFFSET;

            var mac = SubArray(bytes, 0, Const.CHANNEL_EXTENSION_BLUETOOTH_ADDRESS_BLOCK);
            
            var uuids = SubArray(bytes, Const.CHANNEL_EXTENSION_BLUETOOTH_ADDRESS_BLOCK, Const.CHANNEL_EXTENSION_BLUETOOTH_UUID_BLOCK);

            var logContent = new StringBuilder().Append(Environment.NewLine + "EXTENSIONS" + Environment.NewLine);
            
            for (var i = 0; i < Const.MAX_CHANNEL_EXTENSIONS; i++)
            {
                var extension = DisassembleTimerExtension(SubArray(mac, i * Const.CHANNEL_EXTENSION_BLUETOOTH_ADDRESS_SIZE, Const.CHANNEL_EXTENSION_BLUETOOTH_ADDRESS_SIZE), channelOffset);
                var uuid = DisassembleDeviceId(SubArray(uuids, i * Const.CHANNEL_EXTENSION_BLUETOOTH_UUID_SIZE, Const.CHANNEL_EXTENSION_BLUETOOTH_UUID_SIZE));

                // A UUID string that contains the default extension name is stored as the
                // Bluetooth name instead of the device ID, so that extension's DeviceID is left
                // unset.
                if (uuid.Contains(Const.DEFAULT_CHANNELEXTENSION_NAME))
                {
                    extension.BluetoothName = uuid;
                }
                else
                {
                    extension.DeviceID = uuid;
                }

                logContent.Append("Address: " + extension.BluetoothAddress + " | UUID : " + extension.DeviceID + Environment.NewLine);

                listOfExtension.Add(extension);
                channelOffset += Const.CHANNEL_EXTENSION_NUMBER_OF_CHANNELS;
            }

            Logger.Write(Level.Info, String.Format("{0}->{1}: {2}", "PackageReader", "DisassembleTimerExtensions", logContent));

            listOfExtension.RemoveAll(x => x.BluetoothAddress.Equals("00:00:00:00:00:00"));
            return listOfExtension;
        }

        /// <summary>
        /// Reverses the byte order and writes uppercase hex with no separators, so {0x0A, 0xB1}
        /// gives "B10A".
        /// </summary>
        internal static String DisassembleDeviceId(byte[] data)
        {
            return BitConverter.ToString(data.Reverse().ToArray()).Replace("-", String.Empty).ToUpper();
        }

        /// <summary>
        /// Walks the buffer looking for tag bytes 0x02, 0x03 and 0x04, each followed by its own
        /// payload. Both out values start as empty strings, so a buffer with no tags, or one cut
        /// short, still returns defined values. Bytes that match no tag are skipped one at a time.
        /// </summary>
        internal static void DisassembleBroadcastPakage(byte[] data, out string deviceName, out string macAddress)
        {
            macAddress = "";
            deviceName = "";

            for (int i = 0; i < data.Length; i++)
            {
                switch (data[i])
                {
                    // MAC-Address
                    case 0x02:
                        byte[] byteMacAddress = new byte[6];
                        // Six MAC bytes must follow the tag; when the buffer is too short the
                        // method returns at once and keeps any values it already found.
                        if (i + byteMacAddress.Length >= data.Length)
                        {
                            return;
                        }
                        // After the copy, i points just past the MAC, and the for loop's own
                        // increment then also skips the byte after it, so that byte is never
                        // checked as a tag.
                        i++;
                        for (int k = 0; k < 6; k++)
                        {
                            byteMacAddress[k] = data[i++];
                        }
                        macAddress = ConvertByteToHex(byteMacAddress).ToUpper();
                        break;

                    // Broadcast request package
                    case 0x03:
                        byte[] broadcastByte = new byte[16];
                        i++;
                        int position = 0;
                        // Copies until the current byte is 0x0D or the next one is 0x0A, until 16
                        // bytes are taken, or until fewer than two bytes remain.
                        while (i + 1 < data.Length && position < broadcastByte.Length && data[i] != 0x0D && data[i + 1] != 0x0A)
                        {
                            broadcastByte[position++] = data[i++];
                        }
                        break;
                    // Broadcast DeviceName
                    case 0x04:
                        i++;
                        byte[] nameByteArray = new byte[16];

                        int charPosition = 0;
                        while (i + 1 < data.Length && charPosition < nameByteArray.Length && data[i] != 0x0D && data[i + 1] != 0x0A)
                        {
                            nameByteArray[charPosition++] = data[i++];
                        }

                        // Only the bytes actually copied are decoded, but the Czech and Polish
                        // check below scans all 16 slots; the unused slots are still zero.
                        deviceName = System.Text.Encoding.GetEncoding(1252).GetString(nameByteArray, 0, charPosition);
                        if(HasCzechOrPolishByte(nameByteArray))
                        {
                            deviceName = ReplaceCzechOrPolishCharacters(deviceName, nameByteArray);
                        }
                        // Returning here ends the scan, so any tags after the device name are
                        // ignored.
                        return;
                }
            }
        }

        /// <summary>
        /// Writes lowercase two-digit hex joined by colons, for example "0a:1b"; the broadcast
        /// caller changes it to uppercase.
        /// </summary>
        private static string ConvertByteToHex(byte[] byteArray)
        {
            StringBuilder hex = new StringBuilder();
            foreach (byte b in byteArray)
            {
                if (hex.Length > 0)
                {
                    hex.Append(':');
                }
                hex.Append(String.Format("{0:x2}", b));
            }
            return hex.ToString();
        }
        #endregion

        #region internals

        /// <summary>
        /// Codes that differ only in bit 3 map to the same type (0x02 and 0x0a both give Time); any
        /// value not listed gives Unknown.
        /// </summary>
        private static ChannelStateType ChannelTypeFromByte(byte data)
        {
            ChannelStateType channeltype;
            switch (data)
            {
                case 0x00:
                case 0x01:
                case 0x08:
                case 0x09:
                    channeltype = ChannelStateType.Unknown;
                    break;

                case 0x02:
                case 0x0a:
                    channeltype = ChannelStateType.Time;
                    break;

                case 0x03:
                case 0x0b:
                    channeltype = ChannelStateType.Load;
                    break;

                case 0x04:
                case 0x05:
                case 0x0c:
                case 0x0d:
                    channeltype = ChannelStateType.Astro;
                    break;

                default:
                    channeltype = ChannelStateType.Unknown;
                    break;
            }
            return channeltype;
        }

        /// <summary>
        /// Only 0x01, 0x02 and 0x04 report the relay as on, so 0x0a or 0x0c give false even though
        /// their type matches that of 0x02 or 0x04.
        /// </summary>
        private static Boolean RelaisStateFromByte(byte data)
        {
            Boolean relaisState = false;

            if (data == 0x01 || data == 0x02 || data == 0x04)
            {
                relaisState = true;
            }
            return relaisState;
        }

        /// <summary>
        /// The name is taken from bytes 2 to 12 and the priority from byte 13, so the package needs
        /// at least 14 bytes.
        /// </summary>
        private ISwitchingProgram ProgramHeaderFromByteArray(byte[] data)
        {
            return new SwitchingProgram
            {
                Name = ByteArrayToString(SubArray(data, 2, 11)),
                Priority = data[13]
            };
        }

        /// <summary>
        /// Start date is in bytes 2 to 4 and end date in bytes 5 to 7, each as year, month, day
        /// with the year counted from DateRangeYearOffset. A year or month of 0xff marks a
        /// wildcard. A wildcard month becomes January so the date can be built, while a wildcard
        /// year stays 0xff plus the offset. Day values have no wildcard handling.
        /// </summary>
        private DateRange DateRangeFromByteArray(byte[] data)
        {
            var dateRange = new DateRange();

            try
            {
                var startYear = data[2];
                var startMonth = data[3];
                var startDay = data[4];

                dateRange.StartYearIsWildcard = startYear == 0xff;
                dateRange.StartMonthIsWildcard = startMonth == 0xff;

                if (dateRange.StartMonthIsWildcard)
                {
                    startMonth = 1;
                }

                dateRange.StartDate = new DateTime(startYear + AConnectionProtocol.DateRangeYearOffset, startMonth, startDay, 0, 0, 0, 0);

                var endYear = data[5];
                var endMonth = data[6];
                var endDay = data[7];

                dateRange.EndYearIsWildcard = endYear == 0xff;
                dateRange.EndMonthIsWildcard = endMonth == 0xff;

                if (dateRange.EndMonthIsWildcard)
                {
                    endMonth = 1;
                }

                dateRange.EndDate = new DateTime(endYear + AConnectionProtocol.DateRangeYearOffset, endMonth, endDay, 0, 0, 0, 0);
            }

            catch (Exception e)
            {
                // If a date cannot be built, the error is logged and the range is returned with
                // only the fields set so far; if the start date fails, none of the end fields are
                // set.
                Logger.Write(Level.Error, e.ToString());
            }

            return dateRange;
        }

        /// <summary>
        /// Layout: byte 0 holds the astro flags, byte 2 the command and time type, byte 3 the
        /// channel mask, byte 4 the signed offset, byte 5 the weekday mask, bytes 6 and 7 the time,
        /// bytes 8 to 10 the duration and bytes 11 to 13 the pause.
        /// </summary>
        private ITimeCommand TimeCommandFromByteArray(byte[] data)
        {
            ITimeCommand timeCommand = new TimeCommand
            {
                AstroCorrection = AstroCorrectionFromByte(data[0]),
                Type = TimeCommandTypeFromByte(data[2]),
                TimeType = TimeTypeFromByte(data[2]),
                Channels = ChannelsFromByte(data[3]),
                Offset = OffsetFromByte(data[4]),
                WeekDays = WeekdaysFromByte(data[5])
            };

            if (timeCommand.TimeType == TimeType.Time)
            {
                // The time is present only when the time type is Time; for Sunset or Sunrise it is
                // left unset.
                timeCommand.Time = TimeSpanFromByte(SubArray(data, 6, 2));
            }

            // Only Impulse and Cycle commands carry a duration and a pause; for other types both
            // keep their default values.
            if (timeCommand.Type == CommandType.Impulse || timeCommand.Type == CommandType.Cycle)
            {
                timeCommand.Duration = TimeSpanFromByte(SubArray(data, 8, 3));
                timeCommand.Pause = TimeSpanFromByte(SubArray(data, 11, 3));
            }

            return timeCommand;
        }

        /// <summary>
        /// Returns a two-element string array, the channel number from byte 1 and the name, boxed
        /// as object to fit the package's Content.
        /// </summary>
        private object ChannelFromByteArray(byte[] data)
        {
            return new[]
            {
              // channel
              Convert.ToString(data[1]),
              // name
              ByteArrayToString(SubArray(data, 2, data.Length))
            };
        }

        /// <summary>
        /// Bit 7 switches correction on; bit 5 then adds 2 and bit 6 adds 1. For example, 0xE0 is
        /// active with 2 + 1 = 3, and 4 is returned.
        /// </summary>
        private int AstroCorrectionFromByte(byte data)
        {
            int astroType = (int)AstroCorrection.None;
            if (IsAstroCorrectionActive(data))
            {
                var astroOffsetTime = 0;
                if ((data & (1 << 5)) > 0)
                {
                    astroOffsetTime += 2;
                }
                if ((data & (1 << 6)) > 0)
                {
                    astroOffsetTime += 1;
                }
                astroType = astroOffsetTime;
            }

            // The +1 applies in both branches, so the inactive result is None + 1.
            return astroType + 1;
        }

        private Boolean IsAstroCorrectionActive(byte data)
        {
            return (byte)(data >> 7) == 1;
        }

        /// <summary>
        /// Only the low five bits count. 0x11 and 0x09 are the On and Off bits with bit 0 also set
        /// and give the random variants; any other pattern gives None.
        /// </summary>
        private CommandType TimeCommandTypeFromByte(byte data)
        {
            CommandType commandType;

            switch ((byte)(data & 0x1F))
            {
                case 0x10:
                    commandType = CommandType.On;
                    break;
                case 0x04:
                    commandType = CommandType.Impulse;
                    break;
                case 0x08:
                    commandType = CommandType.Off;
                    break;
                case 0x02:
                    commandType = CommandType.Cycle;
                    break;
                case 0x11:
                    commandType = CommandType.RandomOn;
                    break;
                case 0x09:
                    commandType = CommandType.RandomOff;
                    break;
                default:
                    commandType = CommandType.None;
                    break;
            }

            return commandType;
        }

        /// <summary>
        /// Bit 6 alone means Sunrise and bit 5 alone means Sunset; neither bit, or both together
        /// (0x60), fall to Time.
        /// </summary>
        private TimeType TimeTypeFromByte(byte data)
        {
            TimeType timeType;
            switch ((byte)(data & 0x60))
            {
                case 0x40:
                    timeType = TimeType.Sunrise;
                    break;
                case 0x20:
                    timeType = TimeType.Sunset;
                    break;
                default:
                    timeType = TimeType.Time;
                    break;
            }

            return timeType;
        }

        /// <summary>
        /// Bit i set means channel i, counting from zero, so 0x05 gives channels 0 and 2, kept in
        /// ascending order by the comparer.
        /// </summary>
        private SortedObservableCollection<int> ChannelsFromByte(byte data)
        {
            var channels = new SortedObservableCollection<int>(new IntegerComparer());

            for (int i = 0; i < 8; i++)
            {
                if ((byte) (data & 0x01) == 0x01)
                {
                    channels.Add(i);
                }
                data >>= 1;
            }
            return channels;
        }

        /// <summary>
        /// Sign-extends one byte to a 16-bit value by filling the high byte with 0xff when bit 7 is
        /// set; on a little-endian host 0xF6 gives -10 and 0x0A gives 10.
        /// </summary>
        private int OffsetFromByte(byte data)
        {
            var offset = new byte[2] { 0x00, 0x00 };

            offset[0] = data;
            if ((data & 0x80) == 0x80)
            {
                offset[1] = 0xff;
            }

            return BitConverter.ToInt16(offset, 0);
        }

        /// <summary>
        /// Bit i maps to DayOfWeek value i, where 0 is Sunday, so 0x41 gives Sunday and Saturday;
        /// bit 7 is never read.
        /// </summary>
        private ObservableCollection<DayOfWeek> WeekdaysFromByte(byte data)
        {
            var weekdays = new ObservableCollection<DayOfWeek>();

            for (int i = 0; i < 7; i++)
            {
                if ((byte) (data & 0x01) == 0x01)
                {
                    weekdays.Add((DayOfWeek)Enum.Parse(typeof(DayOfWeek), Convert.ToString(i)));
                }

                data >>= 1;
            }

            return weekdays;
        }

        /// <summary>
        /// Uses the four-argument TimeSpan constructor (days, hours, minutes, seconds). The top
        /// three bits of byte 0 go in unshifted as days, its low five bits as hours, byte 1's low
        /// six bits as minutes, and for three-byte input byte 2's low six bits as seconds; two-byte
        /// input has zero seconds.
        /// </summary>
        private TimeSpan TimeSpanFromByte(byte[] data)
        {
            return new TimeSpan(((data[0] & 0xE0)),
                ((data[0] & 0x1F)),
                ((data[1] & 0x3F)),
                ((data.Length == 3) ? ((data[2] & 0x3F)) : 0));
        }

        private static DaylightSavingTimeMode DaylightSavingTimeModeFromByte(byte modeByte)
        {
            switch (modeByte)
            {
                case 0x01: return DaylightSavingTimeMode.AutoEurope;
                case 0x02: return DaylightSavingTimeMode.AutoUSA;
                case 0x03: return DaylightSavingTimeMode.Kalib1;
                case 0x04: return DaylightSavingTimeMode.Kalib2;
                default: return DaylightSavingTimeMode.None;
            }
        }

        /// <summary>
        /// The epoch value has Kind Unspecified, which ToLocalTime treats as UTC, so the result is
        /// the device's UTC second count shown in this machine's time zone.
        /// </summary>
        private static DateTime ConvertFromUnixTime(int timeOffset)
        {
            var dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            dtDateTime = dtDateTime.AddSeconds(timeOffset);
            return dtDateTime.ToLocalTime();
        }

        /// <summary>
        /// Array.Copy throws if index plus length runs past the source, so every fixed-offset
        /// decoder above fails on a buffer that is too short.
        /// </summary>
        private static byte[] SubArray(byte[] data, int index, int length)
        {
            var result = new byte[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        /// <summary>
        /// Decoding stops before the first zero byte; for example {0x41, 0x42, 0x00, 0x43} gives
        /// "AB". A null buffer gives an empty string.
        /// </summary>
        private static String ByteArrayToString(byte[] data)
        {
            if (data != null)
            {
                var length = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] == 0x00)
                    {
                        break;
                    }
                    length++;
                }

                String resultString = System.Text.Encoding.GetEncoding(1252).GetString(data, 0, length);
                // The check looks at the whole array, bytes after the zero terminator included,
                // but the replacement only touches positions inside the decoded text.
                if (HasCzechOrPolishByte(data))
                {
                    resultString = ReplaceCzechOrPolishCharacters(resultString, data);
                }
                // Removing control characters runs after the replacement, because the replacement
                // matches each character to the byte at the same index.
                resultString = new string(resultString.Where(c => !char.IsControl(c)).ToArray());
                Logger.Write(Level.Dev, "PackageReader->ByteArrayToString Byte to string: "+ resultString);
                return resultString;
            }
            return "";
        }
        /// <summary>
        /// The logged byte stream is each byte in reversed order written in decimal with no
        /// separators, so it is not the same as the colon-separated hex address.
        /// </summary>
        private static IChannelExtension DisassembleTimerExtension(byte[] extensionData, int channelOffset)
        {
            var sb = new StringBuilder();
            foreach (byte b in extensionData.Reverse().ToArray())
            {
                sb.Append(b);
            }

            Logger.Write(Level.Dev, String.Format("{0}->{1}: ByteStream {2}", "PackageReader", "DisassembleTimerExtension", sb));

            var extension = new ChannelExtension(Const.CHANNEL_EXTENSION_NUMBER_OF_CHANNELS, channelOffset)
            {
                BluetoothAddress = DisassembleTimerExtensionBluetoothAddress(extensionData)
            };
            
            // NativeMac starts equal to the decoded address and is not linked to it afterwards.
            extension.NativeMac = extension.BluetoothAddress;
            
            Logger.Write(Level.Dev, "PackageReader->DisassembleTimerExtension: ExtensionAddress: " + extension.BluetoothAddress);
            
            return extension;
        }

        /// <summary>
        /// Reverses the bytes and joins uppercase hex pairs with colons, so {0x11, 0x22, 0x33,
        /// 0x44, 0x55, 0x66} gives "66:55:44:33:22:11"; an all-zero input gives the address that
        /// DisassembleTimerExtensions filters out.
        /// </summary>
        private static String DisassembleTimerExtensionBluetoothAddress(byte[] data)
        {
            return BitConverter.ToString(data.Reverse().ToArray()).Replace("-", ":");
        }

        private static bool HasCzechOrPolishByte(byte[] data)
        {
            // Test if data contains "ě,ý,Č,č,š,ř,Ž,ž,ę,Ś,ą,Ł,ł,ń,ź,ć"
            return data.Intersect(new byte[] {0x80, 0xfd, 0x8d, 0x9d, 0x9a, 0x8f, 0x8e, 0x9e, 0x90, 0x81, 0x82, 0x83, 0x84, 0x85, 0x86, 0x8c}).Any();
        }

        /// <summary>
        /// Works by position: Windows-1252 decodes one character per byte, so character i comes
        /// from byte i and can be replaced in place.
        /// </summary>
        private static string ReplaceCzechOrPolishCharacters(string str, byte[] byteArray)
        {
            var buffer = new StringBuilder(str);
            for (int i = 0; i < buffer.Length; i++)
            {
                if (IsCzechOrPolishByte(byteArray[i]))
                {
                    buffer[i] = GetCharacterOfCzechOrPolishByte(byteArray[i]);
                }
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Must list the same bytes as HasCzechOrPolishByte and the switch below, or some bytes
        /// would be detected but not replaced, or the other way round.
        /// </summary>
        private static bool IsCzechOrPolishByte(byte b)
        {
            return (new byte[] {0x80, 0xfd, 0x8d, 0x9d, 0x9a, 0x8f, 0x8e, 0x9e, 0x90, 0x81, 0x82, 0x83, 0x84, 0x85, 0x86, 0x8c}).Contains(b);
        }

        /// <summary>
        /// The space returned by the default branch is only reached for a byte outside the set,
        /// which the caller already excludes.
        /// </summary>
        private static char GetCharacterOfCzechOrPolishByte(byte b)
        {
            switch ((int)b)
            {
                case 0x80: return 'ě';
                case 0xfd: return 'ý';
                case 0x8D: return 'Č';
                case 0x9D: return 'č';
                case 0x9A: return 'š';
                case 0x8f: return 'ř';
                case 0x8E: return 'Ž';
                case 0x9E: return 'ž';
                case 0x90: return 'ę';
                case 0x81: return 'Ś';
                case 0x82: return 'ą';
                case 0x83: return 'Ł';
                case 0x84: return 'ł';
                case 0x85: return 'ń';
                case 0x86: return 'ź';
                case 0x8C: return 'ć';
                default: return ' ';
            }
        }
        #endregion
    }
}
