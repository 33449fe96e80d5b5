/*
 * Builds Bluetooth LE characteristic write commands that carry timer settings and
 * switching-program data, without sending anything itself. Each method asks a PackageCreator to
 * encode its value into bytes and wraps them in a CharacteristicWriteCommand. The command holds
 * the caller's device id, a service UUID from the protocol, and the characteristic UUID looked up
 * by CharacteristicType. Every method that targets MemoryService receives its PackageCreator from
 * the caller, so one instance can be passed through a whole program upload. Every ConfigService
 * method creates its own.
 */
using System;
using System.Linq;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Base.Extensions;
using Welnodex.V16.Core.Interfaces;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils;
using ITimeZone = Welnodex.V16.Core.Interfaces.Common.ITimeZone;

namespace Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE
{
	/// <summary>
	/// Stateless factory: all methods are static and return a new command object on each call, so
	/// callers can build commands in any order and queue them independently.
	/// </summary>
	internal static class WriteCommandCreatorNew
	{
		/// <summary>
		/// Encodes the given DateTime as it is, with no conversion to UTC or local time here, and
		/// targets the config service's time characteristic.
		/// </summary>
		internal static ICharacteristicWriteCommand Time(IConnectionProtocol protocol, Guid id, DateTime time)
        {
			PackageCreator packageCreator = new PackageCreator();
			byte[] writedata = packageCreator.AssembleTimePackage(time);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.TimeCharacteristic).UUID,
				Data = writedata
			};
		}

		/// <summary>
		/// First of the memory-service writes; the direction byte is handed to the assembler
		/// unchanged, so its meaning is defined by PackageCreator and the device.
		/// </summary>
		internal static ICharacteristicWriteCommand Direction(IConnectionProtocol protocol, Guid id, byte directionByte, PackageCreator packageCreator)
		{
			var data = packageCreator.AssembleDirectionPackage(directionByte);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.MemoryService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.DirectionCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Writes the package count to its own characteristic on the memory service, separate from
		/// the bypass characteristic that the program payload writes use.
		/// </summary>
		internal static ICharacteristicWriteCommand PackageCount(IConnectionProtocol protocol, Guid id, int packageCount, PackageCreator packageCreator)
		{
			byte[] data = packageCreator.AssemblePackageCountPackage(packageCount);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.MemoryService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.PackageCountCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// The header carries the program's name, priority and the number of entries in DateRanges.
		/// Counting is done on the list at the moment of the call, so ranges added afterwards are
		/// not reflected. A null DateRanges or switchingProgram throws here before any bytes are
		/// built.
		/// </summary>
		internal static ICharacteristicWriteCommand SwitchingProgramHeader(IConnectionProtocol protocol, Guid id, ISwitchingProgram switchingProgram, PackageCreator packageCreator)
		{
			// For a program with three date ranges, the count passed in is 3, matching three later
			// DateRange commands if the caller builds one per range.
			byte[] data = packageCreator.AssembleProgramHeaderPackage(switchingProgram.Name, switchingProgram.Priority, switchingProgram.DateRanges.Count);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.MemoryService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelNameToBufferBypassCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Encodes a single date range; programs with several ranges need one command per range.
		/// </summary>
		internal static ICharacteristicWriteCommand DateRange(IConnectionProtocol protocol, Guid id, DateRange range, PackageCreator packageCreator)
		{
			byte[] data = packageCreator.AssembleDateRangePackage(range);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.MemoryService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelNameToBufferBypassCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Encodes one time command of a switching program into the shared bypass characteristic on
		/// the memory service.
		/// </summary>
		internal static ICharacteristicWriteCommand TimeCommand(IConnectionProtocol protocol, Guid id, ITimeCommand timeCommand, PackageCreator packageCreator)
		{
			byte[] data = packageCreator.AssembleTimeCommandPackage(timeCommand);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.MemoryService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelNameToBufferBypassCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Both the channel id and the name go into one payload, unlike ChannelId and ChannelName
		/// further down, which write to separate config characteristics.
		/// </summary>
		internal static ICharacteristicWriteCommand ChannelNameToContentBuffer(IConnectionProtocol protocol, Guid id, int channelId, string channelName, PackageCreator packageCreator)
		{
			byte[] data = packageCreator.AssembleChannelNameToContentBufferPackage(channelId, channelName);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.MemoryService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelNameToBufferBypassCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Sets the advertised or displayed device name through the config service's device-name
		/// characteristic.
		/// </summary>
		internal static ICharacteristicWriteCommand DeviceName(IConnectionProtocol protocol, Guid id, string timerName)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleTimerNamePackage(timerName);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.DeviceNameCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Only CultureInfo.Name is encoded, for example "de-DE" for German (Germany); calendar and
		/// number formats of the culture are not sent.
		/// </summary>
		internal static ICharacteristicWriteCommand Language(IConnectionProtocol protocol, Guid id, System.Globalization.CultureInfo cultureInfo)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleLanguagePackage(cultureInfo.Name);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.LanguageCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// The brightness value is passed to the assembler as an int with no range check here.
		/// </summary>
		internal static ICharacteristicWriteCommand Displaylight(IConnectionProtocol protocol, Guid id, int displayLight)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleDisplayLightPackage(displayLight);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.DisplayLightCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Only UTCOffset of the time zone is encoded; any other members of ITimeZone are not read.
		/// </summary>
		internal static ICharacteristicWriteCommand TimeZone(IConnectionProtocol protocol, Guid id, ITimeZone timeZone)
		{
			
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleTimeZoneOffsetPackage(timeZone.UTCOffset);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.TimeZoneOffsetCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// A single bool selects the time format; which value means 12-hour or 24-hour is decided
		/// inside the assembler.
		/// </summary>
		internal static ICharacteristicWriteCommand TimeFormat(IConnectionProtocol protocol, Guid id, bool timeFormat)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleTimeFormatPackage(timeFormat);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.TimeFormatCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// The first day of the week is given as a plain int, with no mapping from DayOfWeek in
		/// this method.
		/// </summary>
		internal static ICharacteristicWriteCommand FirstDayOfWeek(IConnectionProtocol protocol, Guid id, int firstDayOfWeek)
		{

			PackageCreator packageCreator = new PackageCreator();

			byte[] data = packageCreator.AssembleFirstDayOfWeekPackage(firstDayOfWeek);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.FirstDayOfWeekCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// The daylight-saving rule object is encoded whole by the assembler and written to the
		/// config service.
		/// </summary>
		internal static ICharacteristicWriteCommand DaylightSavingTime(IConnectionProtocol protocol, Guid id, DaylightSavingTime daylightSavingTime)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleDaylightSavingTimePackage(daylightSavingTime);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.DaylightSavingTime).UUID,
				Data = data
			};
		}

		/// <summary>
		/// The GeoPoint is encoded by the assembler, giving the device the location it needs for
		/// features such as the astro correction below.
		/// </summary>
		internal static ICharacteristicWriteCommand Gps(IConnectionProtocol protocol, Guid id, GeoPoint gps)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleGpsPackage(gps);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.GpsCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Selects which channel later config writes such as ChannelState or ChannelName refer to,
		/// if the device applies them to the selected channel.
		/// </summary>
		internal static ICharacteristicWriteCommand ChannelId(IConnectionProtocol protocol, Guid id, int channelId)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleChannelIdPackage(channelId);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelIdSelectionCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Uses the same assembler as ServiceHourCounterActual; the two commands differ only in the
		/// target characteristic, here ServiceHourCounterCyclicalValue.
		/// </summary>
		internal static ICharacteristicWriteCommand ServiceHourCounterDesiredValue(IConnectionProtocol protocol, Guid id, uint serviceHourCounterDesiredValue)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleServiceHourCounterPackage(serviceHourCounterDesiredValue);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ServiceHourCounterCyclicalValue).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Sends a uint through the same encoding as the desired value but to the
		/// ServiceHourCounterActual characteristic.
		/// </summary>
		internal static ICharacteristicWriteCommand ServiceHourCounterActual(IConnectionProtocol protocol, Guid id, uint value)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleServiceHourCounterPackage(value);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ServiceHourCounterActual).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Takes an int rather than a uint and uses a separate assembler, so its byte layout may
		/// differ from the other two hour-counter commands.
		/// </summary>
		internal static ICharacteristicWriteCommand ServiceHourCounterTotal(IConnectionProtocol protocol, Guid id, int value)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleTotalHourCounterPackage(value);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.HourCounterTotalEager).UUID,
				Data = data
			};
		}

		/// <summary>
		/// The ChannelStateType enum value is encoded by the assembler and written to the
		/// channel-state characteristic.
		/// </summary>
		internal static ICharacteristicWriteCommand ChannelState(IConnectionProtocol protocol, Guid id, ChannelStateType channelState)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleChannelStatePackage(channelState);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelStateCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Writes a channel name directly to the config service, without the channel id that
		/// ChannelNameToContentBuffer includes.
		/// </summary>
		internal static ICharacteristicWriteCommand ChannelName(IConnectionProtocol protocol, Guid id, string channelName)
		{
			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleChannelNamePackage(channelName);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.ChannelNameCharacteristic).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Confirms a PIN; the PIN, a MAC string, the rotation count and the encrypted flag all go
		/// into one PinManagement payload.
		/// </summary>
		internal static ICharacteristicWriteCommand ConfirmPin(IConnectionProtocol protocol, Guid id, string pin,
			int rotationCount, bool isPinEncrypted, string nativeMac)
		{
			PackageCreator packageCreator = new PackageCreator();
			// When the platform gives no native MAC, the device Guid's string form is used in its
			// place, for example "3f2504e0-4f89-11d3-9a0c-0305e82c3301", so the payload is built
			// on either path.
			string mac = nativeMac ?? id.ToString();
			byte[] data = packageCreator.AssembleConfirmPinPackage(pin, mac, rotationCount, isPinEncrypted);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.PinManagement).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Carries both the new and the old PIN in one write; unlike ConfirmPin, it takes no
		/// encrypted flag.
		/// </summary>
		internal static ICharacteristicWriteCommand ChangePin(IConnectionProtocol protocol, Guid id, string newPin, string oldPin, int rotationCount, string nativeMac)
		{
			PackageCreator packageCreator = new PackageCreator();
			// Same MAC fallback as in ConfirmPin: a null nativeMac falls back to the Guid string.
			string mac = nativeMac ?? id.ToString();
			byte[] data = packageCreator.AssembleChangePinPackage(newPin, oldPin, mac, rotationCount);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.PinManagement).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Removes the PIN using the current PIN, MAC and rotation count; all three PIN commands
		/// share the PinManagement characteristic and differ only in payload.
		/// </summary>
		internal static ICharacteristicWriteCommand RemovePin(IConnectionProtocol protocol, Guid id, string pin,
			int rotationCount, string nativeMac)
		{
			PackageCreator packageCreator = new PackageCreator();
			// Same fallback to id.ToString() when nativeMac is null.
			string mac = nativeMac ?? id.ToString();
			byte[] data = packageCreator.AssembleRemovePinPackage(pin, mac, rotationCount);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.PinManagement).UUID,
				Data = data
			};
		}

		/// <summary>
		/// Turns astro correction on or off with a single bool; the location it relies on is set
		/// separately through Gps.
		/// </summary>
		internal static ICharacteristicWriteCommand AstroCorrection(IConnectionProtocol protocol, Guid id,
			bool isAstroActive)
		{

			PackageCreator packageCreator = new PackageCreator();
			byte[] data = packageCreator.AssembleAstroCorrectionPackage(isAstroActive);

			return new CharacteristicWriteCommand
			{
				Id = id,
				ServiceUUID = protocol.ConfigService,
				CharacteristicUUID = protocol.GetCharacteristic(CharacteristicType.AstroCorrectionCharacteristic).UUID,
				Data = data
			};
		}
	}
}
