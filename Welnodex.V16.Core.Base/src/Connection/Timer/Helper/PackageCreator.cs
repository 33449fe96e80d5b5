/*
 * Turns timer settings, program entries and PIN operations into the byte arrays written to device
 * characteristics. Each Assemble method takes a fresh zero-filled buffer sized for its
 * characteristic type, fills the fields it needs and returns it, so any byte it does not set goes
 * out as 0. Program header, date range and time command packages share the current package id: set
 * PackageId first, because the setter caches its split bytes and these builders read only the
 * cached values. Names go through Windows-1252 encoding, with fixed bytes swapped in for certain
 * Czech and Polish letters.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using static Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols.AConnectionProtocol;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Protocols;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Enums;

namespace Welnodex.V16.Core.Base.Connection.Timer.Helper
{
    internal class PackageCreator
    {
        /// <summary>
        /// Cached bit 8 of PackageId (only 0 or 1), ORed into the first byte of program header,
        /// date range and time command packages.
        /// </summary>
        private byte _highByte;
        /// <summary>
        /// Cached low eight bits of PackageId, written as the second byte of the content-buffer
        /// packages that carry the id.
        /// </summary>
        private byte _lowByte;
        private ushort _packageId;

        /// <summary>
        /// The setter recomputes both cached bytes, so the id must be set before any builder that
        /// reads them; e.g. 300 (0x12C) gives high byte 1 and low byte 0x2C.
        /// </summary>
        internal ushort PackageId
        {
            get => _packageId;
            set
            {
                _packageId = value;
                _highByte = CalculateHighByte(value);
                _lowByte = CalculateLowByte(value);
            }
        }

        //
        // Assemble Charateristic Characteristic
        //

        internal byte[] AssembleDirectionPackage(byte directionByte)
        {
            // Only the first byte is set; any further bytes of the Direction buffer stay 0.
            var data = GetByteArrayByCharactertic(CharacteristicType.Direction);
            data[0] = directionByte;

            return data;
        }

        /// <summary>
        /// Writes the count little-endian into two bytes, e.g. 300 becomes 0x2C, 0x01; bits above
        /// 16 are dropped, so 65536 is sent as 0.
        /// </summary>
        internal byte[] AssemblePackageCountPackage(int packageCount)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.PackageCount);
            data[0] = (byte)packageCount;
            data[1] = (byte)(packageCount >> 8);

            return data;
        }

        /// <summary>
        /// Sends the moment as Unix seconds in four little-endian bytes, converted to UTC first.
        /// </summary>
        internal byte[] AssembleTimePackage(DateTime time)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.Time);
            Array.Copy(IntTo4Byte(ConvertToUnixTimeInSeconds(time)), 0, data, 0, 4);

            return data;
        }

        /// <summary>
        /// The offset is treated as hours and sent as whole minutes: 5.5 gives 330 and -3.5 gives
        /// -210, which is stored as a little-endian two's complement int in the first four bytes.
        /// </summary>
        internal byte[] AssembleTimeZoneOffsetPackage(double timezoneOffset)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.TimeZoneOffset);
            Array.Copy(IntTo4Byte(Convert.ToInt32(timezoneOffset * 60)), 0, data, 0, 4);

            return data;
        }

        /// <summary>
        /// The flag is inverted on the wire: 24-hour mode sends 0, 12-hour mode sends 1.
        /// </summary>
        internal byte[] AssembleTimeFormatPackage(bool time24hMode)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.TimeFormat);
            data[0] = (byte)(time24hMode ? 0 : 1);

            return data;
        }

        /// <summary>
        /// Sends the day as a single set bit, e.g. 1 gives 0x02; a value of 8 or more shifts past
        /// the byte and becomes 0.
        /// </summary>
        internal byte[] AssembleFirstDayOfWeekPackage(int firstDayOfWeek)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.FirstDayOfWeek);
            data[0] = (byte)(1 << firstDayOfWeek);

            return data;
        }

        /// <summary>
        /// Byte 0 combines the header type, bit 8 of the package id in bit 0, and bit 1 as a flag
        /// that at least one date range follows. The name fills bytes 2 to 12 zero-padded, so
        /// ProgramHeaderNameLength must be at least 11, and the buffer must have at least 14 bytes
        /// for the priority.
        /// </summary>
        internal byte[] AssembleProgramHeaderPackage(string programName, int priority, int dateRangeCount)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.ContentBuffer);
            data[0] = (byte)(ProgramHeaderType | _highByte);

            if (dateRangeCount > 0)
                data[0] |= 2;

            data[1] = _lowByte;
            Array.Copy(NameToByteArray(programName, ProgramHeaderNameLength), 0, data, 2, 11);

            // Only the low three bits of the priority are kept, so 9 is sent as 1.
            data[13] = (byte)(priority & 7);

            return data;
        }

        /// <summary>
        /// Same id header as the program header; the following bytes carry start and end dates,
        /// where a wildcard flag replaces the year or month with WildcardValue, but the day is
        /// always written.
        /// </summary>
        internal byte[] AssembleDateRangePackage(DateRange range)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.ContentBuffer);
            data[0] = (byte)(DateRangeType | _highByte);
            data[1] = _lowByte;

            // Start Date - Bit 0 - 15 - 7Bit Year Offset 4Bit Month 5Bit Day
            data[2] = range.StartYearIsWildcard ? WildcardValue : IntToByte(range.StartDate.Year - DateRangeYearOffset);
            data[3] = range.StartMonthIsWildcard ? WildcardValue : IntTo4Bit(range.StartDate.Month);
            data[4] = IntTo5Bit(range.StartDate.Day);

            // End Date - Bit 0 - 15 - 7Bit Year Offset 4Bit Month 5Bit Day
            data[5] = range.EndYearIsWildcard ? WildcardValue : IntToByte(range.EndDate.Year - DateRangeYearOffset);
            data[6] = range.EndMonthIsWildcard ? WildcardValue : IntTo4Bit(range.EndDate.Month);
            data[7] = IntTo5Bit(range.EndDate.Day);

            return data;
        }

        /// <summary>
        /// Builds one program step in the content buffer. Bytes 0 and 1 carry the id, bytes 2 and 3
        /// the command type and channels, and byte 5 the weekdays. The offset, clock time and
        /// duration/pause fields are written only for the cases that use them and stay 0 otherwise,
        /// so the buffer needs at least 14 bytes.
        /// </summary>
        internal byte[] AssembleTimeCommandPackage(ITimeCommand timeCommand)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.ContentBuffer);

            // Own Packet ID and Packet Type Low Byte

            // Astro Correction - Bit 8 - 9 Earlier = 0, kind of = 1, later = 2
            data[0] = AstroCorrectionToByte(timeCommand.AstroCorrection, timeCommand);
            data[1] = _lowByte;

            // Packet Type Low Byte

            //
            //    Bit 4 Astro Time / Time Time
            //    Bit 5 Duration
            //    Bit 6 Pause
            //    Bit 7 Duration + Pause
            //    Bit 10 Off
            //    Bit 11 On
            //
            data[2] = TypesToByte(timeCommand.Type, timeCommand.TimeType);

            //
            // Bit 12 Channel 1
            // Bit 13 Channel 2
            // Bit 14 Channel 3
            // Bit 15 Channel 4
            //
            data[3] = ChannelsToByte(timeCommand.Channels);

            // On - Off Astro Time / On Off  Time - Bit 16 - 31 Offset (-64 to 60) in 5 Min
            if (timeCommand.TimeType != TimeType.Time ||
                timeCommand.Type == CommandType.RandomOn ||
                timeCommand.Type == CommandType.RandomOff)
            {
                // A plain clock-time On or Off has no offset; astro times and random commands do.
                data[4] = OffsetToByte(timeCommand.Offset);
            }

            // Bit 16 - 23 - Week Days - Bit 16 = Sunday ... Bit 22 = Saturday
            data[5] = WeekDaysToByte(timeCommand.WeekDays);

            // On - Off Time - Time Time - Bit 24 - 29 Hour Offset - Bit 30 - 31 empty
            if (timeCommand.TimeType == TimeType.Time)
            {
                data[6] = IntTo5Bit(timeCommand.Time.Hours);
                data[7] = IntTo6Bit(timeCommand.Time.Minutes);
            }

            // Duration - Pause - Duration and Pause - Bit 24 - 31 - Bit 27 - 29 Day / Bit 24 - 26 Hour
            if (timeCommand.Type == CommandType.Cycle ||
                timeCommand.Type == CommandType.Impulse)
            {
                // Each of duration and pause takes three bytes: days and hours packed into one,
                // then minutes and seconds masked to six bits.
                data[8] = DayAndHourToByte(timeCommand.Duration.Days, timeCommand.Duration.Hours);
                data[9] = IntTo6Bit(timeCommand.Duration.Minutes);
                data[10] = IntTo6Bit(timeCommand.Duration.Seconds);

                data[11] = DayAndHourToByte(timeCommand.Pause.Days, timeCommand.Pause.Hours);
                data[12] = IntTo6Bit(timeCommand.Pause.Minutes);
                data[13] = IntTo6Bit(timeCommand.Pause.Seconds);
            }

            return data;
        }

        /// <summary>
        /// Shifts the stored value down by one before casting it to the enum, then compares against
        /// None. A nonzero correction value is produced only for clock-time commands: enum value n
        /// gives n * 32 + 128, so 1 gives 160 (0xA0). Any other time type keeps 0, and the type and
        /// id bit are then ORed in. Convert.ToByte throws an OverflowException for n of 4 or more,
        /// or below -4.
        /// </summary>
        private byte AstroCorrectionToByte(int astroCorrection, ITimeCommand command)
        {
            AstroCorrection AstroTimeOffset = (AstroCorrection)astroCorrection - 1;
            byte correction = 0;

            if (AstroTimeOffset != AstroCorrection.None)
            {
                int offset = 0;
                if (command.TimeType == TimeType.Time)
                {
                    offset = ((int)AstroTimeOffset * 32) + 128;
                }

                correction = Convert.ToByte(offset);
            }

            correction = (byte)(correction | TimeCommandType | _highByte);
            return correction;
        }

        /// <summary>
        /// Unlike the program packages, byte 0 is only the type and byte 1 holds the channel id,
        /// not the package id; the name starts at byte 2.
        /// </summary>
        internal byte[] AssembleChannelNameToContentBufferPackage(int channelId, string channelName)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.ContentBuffer);
            data[0] = ChannelNameType;
            data[1] = (byte)channelId;
            Array.Copy(NameToByteArray(channelName, ChannelNameLength), 0, data, 2, ChannelNameLength);

            return data;
        }

        /// <summary>
        /// The name is truncated or zero-padded to exactly DeviceNameLength bytes.
        /// </summary>
        internal byte[] AssembleTimerNamePackage(string timerName)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.DeviceName);
            Array.Copy(NameToByteArray(timerName, DeviceNameLength), 0, data, 0, DeviceNameLength);

            return data;
        }

        /// <summary>
        /// An unknown culture name is sent as 0, the same as en-US.
        /// </summary>
        internal byte[] AssembleLanguagePackage(string cultureInfoName)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.Language);
            data[0] = CultureInfoNameToByte(cultureInfoName);

            return data;
        }

        /// <summary>
        /// Convert.ToByte throws an OverflowException for values outside 0 to 255, so out-of-range
        /// input fails here rather than wrapping.
        /// </summary>
        internal byte[] AssembleDisplayLightPackage(int displayLight)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.DisplaylightTime);
            data[0] = Convert.ToByte(displayLight);

            return data;
        }

        /// <summary>
        /// The mode goes in byte 0; only the two Kalib modes also send fixed summer and winter
        /// dates as month and day in bytes 1 to 4, so other modes leave those bytes 0.
        /// </summary>
        internal byte[] AssembleDaylightSavingTimePackage(DaylightSavingTime daylightSavingTime)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.DaylightSavingTime);
            data[0] = DaylightSavingTimeModeToByte(daylightSavingTime.Mode);

            if (daylightSavingTime.Mode == DaylightSavingTimeMode.Kalib1 ||
                daylightSavingTime.Mode == DaylightSavingTimeMode.Kalib2)
            {
                data[1] = (byte)daylightSavingTime.FixedDateSummer.Month;
                data[2] = (byte)daylightSavingTime.FixedDateSummer.Day;

                data[3] = (byte)daylightSavingTime.FixedDateWinter.Month;
                data[4] = (byte)daylightSavingTime.FixedDateWinter.Day;
            }

            return data;
        }

        /// <summary>
        /// Each coordinate is rounded to the nearest integer (ties to even), narrowed to a 16-bit
        /// signed value, and then byte-reversed. Convert.ToInt16 throws outside -32768 to 32767. On
        /// a little-endian platform the reversal makes both fields big-endian, so 300 becomes 0x01,
        /// 0x2C, unlike the little-endian counters elsewhere in this class.
        /// </summary>
        internal byte[] AssembleGpsPackage(GeoPoint gps)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.Gps);

            var longitude = BitConverter.GetBytes(Convert.ToInt16(Math.Round(gps.Longitude)));
            Array.Reverse(longitude);

            var latitude = BitConverter.GetBytes(Convert.ToInt16(Math.Round(gps.Latitude)));
            Array.Reverse(latitude);

            // Longitude takes bytes 0 and 1, latitude bytes 2 and 3.
            Array.Copy(longitude, data, 2);
            Array.Copy(latitude, 0, data, 2, 2);

            return data;
        }

        internal byte[] AssembleChannelIdPackage(int channelId)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.ChannelId);
            data[0] = (byte)channelId;

            return data;
        }

        /// <summary>
        /// Not sized from the characteristic table: the result is the four raw bytes of the value
        /// in platform byte order.
        /// </summary>
        internal byte[] AssembleServiceHourCounterPackage(uint serviceHourCounterValue)
        {
            return BitConverter.GetBytes(serviceHourCounterValue);
        }

        /// <summary>
        /// Same as the service counter: four raw bytes of a signed int in platform byte order.
        /// </summary>
        internal byte[] AssembleTotalHourCounterPackage(int totalServiceHourCounterValue)
        {
            return BitConverter.GetBytes(totalServiceHourCounterValue);
        }

        internal byte[] AssembleChannelStatePackage(ChannelStateType channelState)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.ChannelState);
            data[0] = ChannelStateToByte(channelState);

            return data;
        }

        /// <summary>
        /// Same name handling as the content-buffer channel name, but written to its own
        /// characteristic starting at byte 0.
        /// </summary>
        internal byte[] AssembleChannelNamePackage(string channelName)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.ChannelName);
            Array.Copy(NameToByteArray(channelName, ChannelNameLength), 0, data, 0, ChannelNameLength);

            return data;
        }

        /// <summary>
        /// The encrypted path gives five bytes: command 85 followed by four encrypted bytes. The
        /// plain path sends the PIN parsed as a four-byte int in platform byte order; text that
        /// does not parse is sent as 65535 instead.
        /// </summary>
        internal byte[] AssembleConfirmPinPackage(string pin, string macAddress, int rotationCount, bool isPinEncrypted)
        {
            byte[] data;

            if (isPinEncrypted)
            {
                var encryptedNewPin = EncryptionHelper.EncryptPin(macAddress, rotationCount, pin);
                data = CreatePin(85, encryptedNewPin);
            }
            else
            {
                data = int.TryParse(pin, out int extPin) ?
                    BitConverter.GetBytes(extPin) :
                    BitConverter.GetBytes(65535);
            }

            return data;
        }

        /// <summary>
        /// Without an old PIN the package is five bytes, command 78 plus the encrypted new PIN.
        /// With an old PIN it is nine bytes, and the old PIN is encrypted with the rotation count
        /// raised by 4.
        /// </summary>
        internal byte[] AssembleChangePinPackage(string newPin, string oldPin, string macAddress, int rotationCount)
        {
            byte[] data;

            if (string.IsNullOrEmpty(oldPin))
            {
                var encryptedNewPin = EncryptionHelper.EncryptPin(macAddress, rotationCount, newPin);
                data = CreatePin(78, encryptedNewPin);
            }
            else
            {
                var encryptedNewPin = EncryptionHelper.EncryptPin(macAddress, rotationCount, newPin);
                var encryptedOldPin = EncryptionHelper.EncryptPin(macAddress, rotationCount + 4, oldPin);
                data = CreatePin(78, encryptedNewPin, encryptedOldPin);
            }

            return data;
        }


        /// <summary>
        /// Takes the first four characters and keeps each one's low byte; a PIN shorter than four
        /// characters makes Substring throw an ArgumentOutOfRangeException.
        /// </summary>
        private static byte[] PinToBytes(string pin)
        {
            byte[] passwordBytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                char subByte = pin.Substring(i, 1)[0];
                passwordBytes[i] = (byte)subByte;
            }
            return passwordBytes;
        }

        /// <summary>
        /// Five bytes: command 68 followed by the encrypted current PIN.
        /// </summary>
        internal byte[] AssembleRemovePinPackage(string pin, string macAddress, int rotationCount)
        {
            var encryptedOldPin = EncryptionHelper.EncryptPin(macAddress, rotationCount, pin);

            return CreatePin(68, encryptedOldPin);
        }

        internal byte[] AssembleAstroCorrectionPackage(bool isAstroActive)
        {
            var data = GetByteArrayByCharactertic(CharacteristicType.AstroCorrection);
            data[0] = (byte)(isAstroActive ? 1 : 0);

            return data;
        }

        /// <summary>
        /// The new array is zero-filled, which is what lets every builder leave unused fields at 0.
        /// </summary>
        private byte[] GetByteArrayByCharactertic(CharacteristicType type)
        {
            return new byte[CharacteristicByteSize[type]];
        }

        private byte CalculateHighByte(ushort id)
        {
            // Masks with 256, so only bit 8 survives and the result is 0 or 1; bits 9 to 15 of the
            // id are not carried.
            return (byte)((id & 256) >> 8);
        }

        private byte CalculateLowByte(ushort id)
        {
            return (byte)(id & 255);
        }

        /// <summary>
        /// Truncates to maxLength characters before encoding. Windows-1252 gives one byte per
        /// character, so the encoded bytes always fit, and the rest of the array stays 0 as
        /// padding. A null name throws on Length.
        /// </summary>
        private byte[] NameToByteArray(string name, int maxLength)
        {
            string subName = name;

            if (subName.Length > maxLength)
                subName = subName.Substring(0, maxLength);

            var bname = StringToByteArray(subName);

            byte[] data = new byte[maxLength];
            Array.Copy(bname, 0, data, 0, bname.Length);

            return data;
        }

        /// <summary>
        /// These masks keep the low n bits and silently wrap larger values, e.g. 33 through the
        /// five-bit mask gives 1.
        /// </summary>
        private byte IntTo3Bit(int value)
        {
            return (byte)(value & 7);
        }

        private byte IntTo4Bit(int value)
        {
            return (byte)(value & 15);
        }

        private byte IntTo5Bit(int value)
        {
            return (byte)(value & 31);
        }

        private byte IntTo6Bit(int value)
        {
            return (byte)(value & 63);
        }

        private byte IntToByte(int value)
        {
            return (byte)(value & 255);
        }

        /// <summary>
        /// Little-endian order: 0x12345678 becomes 78 56 34 12. It returns Array so it can be
        /// passed straight to Array.Copy.
        /// </summary>
        private Array IntTo4Byte(int value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }

        /// <summary>
        /// Days go in the top three bits and hours in the low five: 2 days 5 hours gives (2
        /// &lt;&lt; 5) | 5 = 0x45. Days of 8 or more wrap.
        /// </summary>
        private byte DayAndHourToByte(int days, int hours)
        {
            return (byte)(IntTo3Bit(days) << 5 | IntTo5Bit(hours));
        }

        //
        //    Bit 4 Astro Time / Time Time
        //    Bit 5 Duration
        //    Bit 6 Pause
        //    Bit 7 Duration + Pause
        //    Bit 10 Off
        //    Bit 11 On
        //
        private byte TypesToByte(CommandType commandType, TimeType timeType)
        {
            // A command type not in the switch keeps 0 here, and only the sunrise or sunset bit
            // can then be added.
            byte type = 0;

            switch (commandType)
            {
                case CommandType.On: type = 0x10; //16 = bit 4
                    break;

                case CommandType.Off: type = 0x8; //8 = bit 5
                    break;

                case CommandType.Impulse: type = 0x4; //4 = bit 6
                    break;

                case CommandType.Cycle: type = 0x2; //2 = bit 7
                    break;

                // RandomOn and RandomOff share the base bit with On and Off, plus bit 0.
                case CommandType.RandomOn: type = 0x11; //16 + 1 = bit 11
                    break;

                case CommandType.RandomOff: type = 0x9; //8 + 1 = bit 10
                    break;
            }

            // Clock-time commands add no time-type bit, so a plain On stays 0x10 while a sunrise
            // On becomes 0x50.
            if (timeType == TimeType.Sunrise) //64 = bit 10
                type = (byte)(type | 0x40);

            if (timeType == TimeType.Sunset) // 32 = bit 11
                type = (byte)(type | 0x20);

            return type;
        }

        //
        //    Bit 0 Channel 1
        //    Bit 1 Channel 2
        //    Bit 2 Channel 3
        //    Bit 3 Channel 4
        //
        private byte ChannelsToByte(ObservableCollection<int> channels)
        {
            // Each channel number sets bit n, so channels {0, 2} give 0x05. Duplicates are
            // harmless because of the OR, an empty collection gives 0, and numbers of 8 or more
            // shift out of the byte.
            byte channel = 0;

            foreach (var item in channels)
            {
                byte bitValue = (byte)(1 << item);
                channel = (byte)(channel | bitValue);
            }

            return channel;
        }

        private byte OffsetToByte(int offset)
        {
            // Keeps element 0 of the 16-bit value, which on a little-endian platform is the low
            // byte, so -1 is sent as 0xFF.
            var offsetByte = BitConverter.GetBytes((short)offset);
            return offsetByte[0];
        }

        //
        // Bit 0 Sunday
        // Bit 1 Monday
        // Bit 2 Tuesday
        // Bit 3 Wednesday
        // Bit 4 Thursday
        // Bit 5 Friday
        // Bit 6 Saturday
        //
        private byte WeekDaysToByte(ObservableCollection<DayOfWeek> weekdays)
        {
            // Bit 7 is never set, and duplicates or an empty collection need no special handling.
            byte weekday = 0x00;

            if (weekdays.Contains(DayOfWeek.Sunday))
                weekday = (byte)(weekday | 0x1);

            if (weekdays.Contains(DayOfWeek.Monday))
                weekday = (byte)(weekday | 0x2);

            if (weekdays.Contains(DayOfWeek.Tuesday))
                weekday = (byte)(weekday | 0x4);

            if (weekdays.Contains(DayOfWeek.Wednesday))
                weekday = (byte)(weekday | 0x8);

            if (weekdays.Contains(DayOfWeek.Thursday))
                weekday = (byte)(weekday | 0x10);

            if (weekdays.Contains(DayOfWeek.Friday))
                weekday = (byte)(weekday | 0x20);

            if (weekdays.Contains(DayOfWeek.Saturday))
                weekday = (byte)(weekday | 0x40);

            return weekday;
        }

        private byte ChannelStateToByte(ChannelStateType channelState)
        {
            byte channelStateByte = 0x00;

            // A state not listed in the switch is sent as 0, the same as AUTO.
            switch (channelState)
            {
                case ChannelStateType.AUTO:
                    channelStateByte = 0x00;
                    break;

                case ChannelStateType.OVR:
                    channelStateByte = 0x1;
                    break;

                case ChannelStateType.FixON:
                    channelStateByte = 0x2;
                    break;

                case ChannelStateType.FixOFF:
                    channelStateByte = 0x3;
                    break;
            }

            return channelStateByte;
        }

        private byte DaylightSavingTimeModeToByte(DaylightSavingTimeMode dayligthSavingTimeMode)
        {
            // Any mode not in the switch is sent as 0.
            byte daylightSavingTimeModeByte = 0x00;

            switch (dayligthSavingTimeMode)
            {
                case DaylightSavingTimeMode.AutoEurope:
                    daylightSavingTimeModeByte = 0x1;
                    break;

                case DaylightSavingTimeMode.AutoUSA:
                    daylightSavingTimeModeByte = 0x2;
                    break;

                case DaylightSavingTimeMode.Kalib1:
                    daylightSavingTimeModeByte = 0x3;
                    break;

                case DaylightSavingTimeMode.Kalib2:
                    daylightSavingTimeModeByte = 0x4;
                    break;
            }

            return daylightSavingTimeModeByte;
        }

        /// <summary>
        /// Encodes as Windows-1252, then overwrites the listed Czech and Polish letters in place.
        /// This relies on the encoding giving exactly one byte per character, so string index i
        /// matches byte index i.
        /// </summary>
        private byte[] StringToByteArray(string str)
        {
            byte[] byteArray = Encoding.GetEncoding(1252).GetBytes(str);

            // The cheap scan skips the per-character pass for the usual strings with none of these
            // letters.
            if (HasCzechOrPolishCharacters(str))
            {
                byteArray = ReplaceCzechOrPolishCharacters(str, byteArray);
            }

            return byteArray;
        }

        /// <summary>
        /// ToUniversalTime treats an Unspecified time as local. Convert.ToInt32 rounds fractional
        /// seconds and throws an OverflowException for moments past the signed 32-bit range.
        /// </summary>
        private int ConvertToUnixTimeInSeconds(DateTime time)
        {
            var unixTimeStampStart = new DateTime(1970, 01, 01, 0, 0, 0, 0);

            return Convert.ToInt32((time.ToUniversalTime() - unixTimeStampStart).TotalSeconds);
        }

        /// <summary>
        /// Layout is the command byte, then four bytes of the new PIN, then four bytes of the old
        /// PIN when one is given. Each encrypted array must hold at least four bytes.
        /// </summary>
        private byte[] CreatePin(byte command, byte[] encryptedNewPin, byte[] encryptedOldPin = null)
        {
            var data = encryptedOldPin == null ? new byte[5] : new byte[9];
            data[0] = command;
            Array.Copy(encryptedNewPin, 0, data, 1, 4);
            if (encryptedOldPin != null)
            {
                Array.Copy(encryptedOldPin, 0, data, 5, 4);
            }

            return data;
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "de-de" or a null name falls to the default
        /// and is sent as 0.
        /// </summary>
        public byte CultureInfoNameToByte(string cultureInfoName)
        {
            byte cultureInfoNameByte;
            switch (cultureInfoName)
            {
                case "en-US":
                    cultureInfoNameByte = 0;
                    break;
                case "de-DE":
                    cultureInfoNameByte = 1;
                    break;
                case "fr-FR":
                    cultureInfoNameByte = 2;
                    break;
                case "es-ES":
                    cultureInfoNameByte = 3;
                    break;
                case "pt-PT":
                    cultureInfoNameByte = 4;
                    break;
                case "it-IT":
                    cultureInfoNameByte = 5;
                    break;
                case "nl-NL":
                    cultureInfoNameByte = 6;
                    break;
                case "cs-CZ":
                    cultureInfoNameByte = 7;
                    break;
                case "sv-SE":
                    cultureInfoNameByte = 8;
                    break;
                case "nb-NO":
                    cultureInfoNameByte = 9;
                    break;
                case "fi-FI":
                    cultureInfoNameByte = 10;
                    break;
                case "da-DK":
                    cultureInfoNameByte = 11;
                    break;
                case "pl-PL":
                    cultureInfoNameByte = 12;
                    break;
                case "hu-HU":
                    cultureInfoNameByte = 13;
                    break;
                default:
                    cultureInfoNameByte = 0;
                    break;
            }

            return cultureInfoNameByte;
        }

        private bool HasCzechOrPolishCharacters(string str)
        {
            // This character list must stay the same as the one in IsCzechOrPolishCharacter and
            // the cases in GetByteOfCzechOrPolishCharacter; a letter listed here but missing from
            // the switch would be sent as 0x00.
            return str.IndexOfAny(new char[] { 'ě', 'ý', 'Č', 'č', 'š', 'ř', 'Ž', 'ž', 'ę', 'Ś', 'ą', 'Ł', 'ł', 'ń', 'ź', 'ć' }) != -1;
        }

        /// <summary>
        /// Writes into the same array it receives rather than a copy, and returns that array.
        /// </summary>
        private byte[] ReplaceCzechOrPolishCharacters(string str, byte[] byteArray)
        {
            byte[] tupleArray = byteArray;
            for (int i = 0; i < str.Length; i++)
            {
                if (IsCzechOrPolishCharacter(str[i]))
                {
                    tupleArray[i] = GetByteOfCzechOrPolishCharacter(str[i]);
                }
            }
            return tupleArray;
        }


        private bool IsCzechOrPolishCharacter(char c)
        {
            return new char[] { 'ě', 'ý', 'Č', 'č', 'š', 'ř', 'Ž', 'ž', 'ę', 'Ś', 'ą', 'Ł', 'ł', 'ń', 'ź', 'ć' }.Contains(c);
        }

        /// <summary>
        /// Returns 0x00 for any character without a case.
        /// </summary>
        private byte GetByteOfCzechOrPolishCharacter(char c)
        {
            byte b = 0x00;
            switch (c)
            {
                case 'ě':
                    b = 0x80;
                    break;
                case 'ý':
                    b = 0xFD;
                    break;
                case 'Č':
                    b = 0x8D;
                    break;
                case 'č':
                    b = 0x9D;
                    break;
                case 'š':
                    b = 0x9A;
                    break;
                case 'ř':
                    b = 0x8F;
                    break;
                case 'Ž':
                    b = 0x8E;
                    break;
                case 'ž':
                    b = 0x9E;
                    break;
                case 'ę':
                    b = 0x90;
                    break;
                case 'Ś':
                    b = 0x81;
                    break;
                case 'ą':
                    b = 0x82;
                    break;
                case 'Ł':
                    b = 0x83;
                    break;
                case 'ł':
                    b = 0x84;
                    break;
                case 'ń':
                    b = 0x85;
                    break;
                case 'ź':
                    b = 0x86;
                    break;
                case 'ć':
                    b = 0x8C;
                    break;
            }
            return b;
        }
    }
}
