/*
 * Builds the write commands sent to a timer over Bluetooth LE, with one static factory per setting
 * or data item. Each factory has a PackageCreator turn its input into bytes. It then wraps them in
 * a CharacteristicWriteCommand with the device address, a service UUID taken from the protocol,
 * and the characteristic UUID looked up by CharacteristicType. Every factory that targets
 * MemoryService takes the caller's PackageCreator, so several writes of one transfer can reuse one
 * instance; every factory that targets ConfigService creates its own. None of them sends anything
 * or assigns Id, so a returned command only describes a write.
 */
using System.Globalization;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Contracts;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils;
using DaylightSavingTime = Welnodex.V16.Core.Interfaces.Utils.DaylightSavingTime;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE
{
    /// <summary>
    /// The factories keep no state and return a new command on each call; the same input yields
    /// different UUIDs under a different IConnectionProtocol.
    /// </summary>
    internal static class WriteCommandCreator
    {
        /// <summary>
        /// Sets the timer clock through the configuration service; the DateTime is passed to
        /// AssembleTimePackage as given, so no conversion between local time and UTC happens here.
        /// </summary>
        internal static ICharacteristicWriteCommand Time(IConnectionProtocol protocol, string bluetoothAddress, System.DateTime time)
        {
            var packageCreator = new PackageCreator();
            var data = packageCreator.AssembleTimePackage(time);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.Time).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Writes the direction byte to the memory service's Direction characteristic with the
        /// caller's PackageCreator; the byte is passed through as given, with no range check here.
        /// </summary>
        internal static ICharacteristicWriteCommand Direction(IConnectionProtocol protocol, string bluetoothAddress, byte directionByte, PackageCreator packageCreator)
        {
            var data = packageCreator.AssembleDirectionPackage(directionByte);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.MemoryService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.Direction).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Packs the package count for a memory-service transfer; the int is handed over unchecked,
        /// so AssemblePackageCountPackage alone determines how it fits into the payload.
        /// </summary>
        internal static ICharacteristicWriteCommand PackageCount(IConnectionProtocol protocol, string bluetoothAddress, int packageCount, PackageCreator packageCreator)
        {
            var data = packageCreator.AssemblePackageCountPackage(packageCount);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.MemoryService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.PackageCount).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Header write for a switching program on the ContentBuffer characteristic, carrying name,
        /// priority and DateRanges.Count, so a program with three ranges puts 3 into the header. A
        /// null switchingProgram or a null DateRanges throws NullReferenceException before any
        /// bytes are built.
        /// </summary>
        internal static ICharacteristicWriteCommand SwitchingProgramHeader(IConnectionProtocol protocol, string bluetoothAddress, ISwitchingProgram switchingProgram, PackageCreator packageCreator)
        {
            var data = packageCreator.AssembleProgramHeaderPackage(switchingProgram.Name, switchingProgram.Priority, switchingProgram.DateRanges.Count);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.MemoryService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ContentBuffer).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Builds one content-buffer write for a single date range; address, service and
        /// characteristic equal those of the header and time command writes, so these commands
        /// differ only in Data.
        /// </summary>
        internal static ICharacteristicWriteCommand DateRange(IConnectionProtocol protocol, string bluetoothAddress, DateRange range, PackageCreator packageCreator)
        {
            var data = packageCreator.AssembleDateRangePackage(range);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.MemoryService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ContentBuffer).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Same ContentBuffer target as the program header and date ranges; the whole ITimeCommand
        /// object is handed to AssembleTimeCommandPackage.
        /// </summary>
        internal static ICharacteristicWriteCommand TimeCommand(IConnectionProtocol protocol, string bluetoothAddress, ITimeCommand timeCommand, PackageCreator packageCreator)
        {
            var data = packageCreator.AssembleTimeCommandPackage(timeCommand);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.MemoryService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ContentBuffer).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Sends a channel name together with its channel id through the memory service's content
        /// buffer, unlike ChannelName below, which writes the name alone to the config service's
        /// ChannelName characteristic.
        /// </summary>
        internal static ICharacteristicWriteCommand ChannelNameToContentBuffer(IConnectionProtocol protocol, string bluetoothAddress, int channelId, string channelName, PackageCreator packageCreator)
        {
            var data = packageCreator.AssembleChannelNameToContentBufferPackage(channelId, channelName);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.MemoryService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ContentBuffer).UUID,
                Data = data
            };
        }

        /// <summary>
        /// From here on every factory targets ConfigService with its own new PackageCreator; the
        /// timer name is passed as given, with no length or null check here.
        /// </summary>
        internal static ICharacteristicWriteCommand DeviceName(IConnectionProtocol protocol, string bluetoothAddress, string timerName)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleTimerNamePackage(timerName);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.DeviceName).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Only cultureInfo.Name reaches the package, e.g. a German culture sends "de-DE"; a null
        /// cultureInfo throws NullReferenceException before any bytes are built.
        /// </summary>
        internal static ICharacteristicWriteCommand Language(IConnectionProtocol protocol, string bluetoothAddress, CultureInfo cultureInfo)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleLanguagePackage(cultureInfo.Name);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.Language).UUID,
                Data = data
            };
        }

        /// <summary>
        /// The display light value is an int written to the DisplaylightTime characteristic, with
        /// no range check here.
        /// </summary>
        internal static ICharacteristicWriteCommand Displaylight(IConnectionProtocol protocol, string bluetoothAddress, int displayLight)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleDisplayLightPackage(displayLight);

            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.DisplaylightTime).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Only UTCOffset of the time zone is written, and no other member of ITimeZone is read;
        /// daylight saving goes out as a separate write through DaylightSavingTime.
        /// </summary>
        internal static ICharacteristicWriteCommand TimeZone(IConnectionProtocol protocol, string bluetoothAddress, ITimeZone timeZone)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleTimeZoneOffsetPackage(timeZone.UTCOffset);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.TimeZoneOffset).UUID,
                Data = data
            };
        }

        /// <summary>
        /// The bool is the whole input; AssembleTimeFormatPackage maps true and false to the bytes
        /// sent to the TimeFormat characteristic.
        /// </summary>
        internal static ICharacteristicWriteCommand TimeFormat(IConnectionProtocol protocol, string bluetoothAddress, bool timeFormat)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleTimeFormatPackage(timeFormat);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.TimeFormat).UUID,
                Data = data
            };
        }

        /// <summary>
        /// The first day of the week arrives as an int, not a DayOfWeek, and is passed on
        /// unchecked.
        /// </summary>
        internal static ICharacteristicWriteCommand FirstDayOfWeek(IConnectionProtocol protocol, string bluetoothAddress, int firstDayOfWeek)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleFirstDayOfWeekPackage(firstDayOfWeek);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.FirstDayOfWeek).UUID,
                Data = data
            };
        }

        /// <summary>
        /// The whole DaylightSavingTime value goes to AssembleDaylightSavingTimePackage; the UTC
        /// offset is a separate write made by TimeZone.
        /// </summary>
        internal static ICharacteristicWriteCommand DaylightSavingTime(IConnectionProtocol protocol, string bluetoothAddress, DaylightSavingTime daylightSavingTime)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleDaylightSavingTimePackage(daylightSavingTime);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.DaylightSavingTime).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Writes the location as one GeoPoint to the Gps characteristic.
        /// </summary>
        internal static ICharacteristicWriteCommand Gps(IConnectionProtocol protocol, string bluetoothAddress, GeoPoint gps)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleGpsPackage(gps);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.Gps).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Writes only the channel id to the ChannelId characteristic; compare
        /// ChannelNameToContentBuffer, which packs an id together with a name.
        /// </summary>
        internal static ICharacteristicWriteCommand ChannelId(IConnectionProtocol protocol, string bluetoothAddress, int channelId)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleChannelIdPackage(channelId);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelId).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Desired and actual service hours share AssembleServiceHourCounterPackage and uint input,
        /// so equal values give equal payloads; only the characteristic UUID tells the two writes
        /// apart.
        /// </summary>
        internal static ICharacteristicWriteCommand ServiceHourCounterDesiredValue(IConnectionProtocol protocol, string bluetoothAddress, uint serviceHourCounterDesiredValue)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleServiceHourCounterPackage(serviceHourCounterDesiredValue);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ServiceHourCounterDesiredValue).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Identical to ServiceHourCounterDesiredValue except for the ServiceHourCounterActual
        /// characteristic.
        /// </summary>
        internal static ICharacteristicWriteCommand ServiceHourCounterActual(IConnectionProtocol protocol, string bluetoothAddress, uint value)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleServiceHourCounterPackage(value);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ServiceHourCounterActual).UUID,
                Data = data
            };
        }

        /// <summary>
        /// The total counter takes an int, not a uint, and uses its own assembler,
        /// AssembleTotalHourCounterPackage, targeting TotalHourCounter; negative values are not
        /// rejected here.
        /// </summary>
        internal static ICharacteristicWriteCommand ServiceHourCounterTotal(IConnectionProtocol protocol, string bluetoothAddress, int value)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleTotalHourCounterPackage(value);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.TotalHourCounter).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Writes a ChannelStateType value to the ChannelState characteristic; the enum is not
        /// validated, so an undefined value cast to ChannelStateType reaches the assembler as well.
        /// </summary>
        internal static ICharacteristicWriteCommand ChannelState(IConnectionProtocol protocol, string bluetoothAddress, ChannelStateType channelState)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleChannelStatePackage(channelState);

            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelState).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Config-service counterpart of ChannelNameToContentBuffer: only the name is packed, with
        /// no channel id.
        /// </summary>
        internal static ICharacteristicWriteCommand ChannelName(IConnectionProtocol protocol, string bluetoothAddress, string channelName)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleChannelNamePackage(channelName);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelName).UUID,
                Data = data
            };
        }


        /// <summary>
        /// The three PIN factories all write the same Pin characteristic, so only the package
        /// contents distinguish confirm, change and remove. When nativeMac is null, the timer's own
        /// bluetoothAddress is packed in its place; rotationCount and isPinEncrypted are passed
        /// straight to AssembleConfirmPinPackage.
        /// </summary>
        internal static ICharacteristicWriteCommand ConfirmPin(IConnectionProtocol protocol, string bluetoothAddress, string pin, int rotationCount, bool isPinEncrypted , string nativeMac)
        {
            var packageCreator = new PackageCreator();
            var iPhoneMacAddress = nativeMac ?? bluetoothAddress;
            var data = packageCreator.AssembleConfirmPinPackage(pin, iPhoneMacAddress, rotationCount ,isPinEncrypted);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.Pin).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Packs the new and old PIN with the same nativeMac-or-bluetoothAddress fallback as
        /// ConfirmPin; unlike ConfirmPin, it has no isPinEncrypted flag.
        /// </summary>
        internal static ICharacteristicWriteCommand ChangePin(IConnectionProtocol protocol, string bluetoothAddress, string newPin, string oldPin, int rotationCount , string nativeMac)
        {
            var packageCreator = new PackageCreator();
            var iPhoneMacAddress = nativeMac ?? bluetoothAddress;
            var data = packageCreator.AssembleChangePinPackage(newPin, oldPin, iPhoneMacAddress, rotationCount);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.Pin).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Needs the current PIN and uses the same nativeMac-or-bluetoothAddress fallback as the
        /// other PIN writes.
        /// </summary>
        internal static ICharacteristicWriteCommand RemovePin(IConnectionProtocol protocol, string bluetoothAddress, string pin, int rotationCount , string nativeMac)
        {
            var packageCreator = new PackageCreator();
            var iPhoneMacAddress = nativeMac ?? bluetoothAddress;
            var data = packageCreator.AssembleRemovePinPackage(pin, iPhoneMacAddress,  rotationCount);
            return new CharacteristicWriteCommand
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.Pin).UUID,
                Data = data
            };
        }

        /// <summary>
        /// Switches astro correction on or off through one bool written to the AstroCorrection
        /// characteristic.
        /// </summary>
        internal static ICharacteristicWriteCommand AstroCorrection(IConnectionProtocol protocol, string bluetoothAddress, bool isAstroActive)
        {
            var packageCreator = new PackageCreator();

            var data = packageCreator.AssembleAstroCorrectionPackage(isAstroActive);

            return new CharacteristicWriteCommand()
            {
                BluetoothAddress = bluetoothAddress,
                ServiceUUID = protocol.ConfigService,
                CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.AstroCorrection).UUID,
                Data = data
            };
        }
    }
}
