/*
 * Static helpers for timers, LAN gateways, channels and switching programs. They copy app settings
 * into timer settings, build per-id file paths under the folders exposed by
 * ApplicationContext.Instance.FileSystem, and find gateways in
 * DataManager.Instance.LanGatewayList. They also refresh channel state over a Bluetooth
 * connection, rebuild channel extension lists, generate unused names, import a timer template from
 * XML and derive a timer id from a MAC address. The class holds no state; every method works on
 * its arguments or on those singletons.
 */
using Welnodex.V16.Core.Base.Me.Common;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Welnodex.V16.Core.Base.Helper
{
    public static class DataHelper
    {
        /// <summary>
        /// DaylightSavingTime goes through TimerSettings.CopyDaylightSavingTime and Gps through
        /// Clone rather than plain assignment. A null GeoData leaves Gps null, and the language is
        /// resolved through GetAppLanguageOrDefault instead of being copied as is.
        /// </summary>
        public static void ApplyAppSettingsToTimerSettings(ITimerSettings timerSettings, IApplicationSettings appSettings)
        {
            timerSettings.TimeZone = appSettings.TimeZone;
            timerSettings.Time24hMode = appSettings.Time24hMode;
            timerSettings.DaylightSavingTime = TimerSettings.CopyDaylightSavingTime(appSettings.DaylightSavingTime);
            timerSettings.Gps = appSettings.GeoData?.Clone();
            timerSettings.FirstDayOfWeek = appSettings.FirstDayOfWeek;
            timerSettings.DisplayLight = appSettings.DisplayLightSwitchOff;
            timerSettings.Language = Languages.Instance.GetAppLanguageOrDefault(appSettings.Language);
        }

        public static string GetLanGatewayPathById(Guid lanGatewayId)
        {
            // Gateway, timer and group files all share Const.TIMER_FILE_EXTENSION and differ only
            // by folder; the name is the Guid in its default hyphenated format, a dot and the
            // extension.
            return Path.Combine(ApplicationContext.Instance.FileSystem.LanGatewayFolderPath, string.Format("{0}.{1}", lanGatewayId, Const.TIMER_FILE_EXTENSION));
        }

        public static string GetTimerPathById(Guid timerId)
        {
            return Path.Combine(ApplicationContext.Instance.FileSystem.TimerFolderPath, string.Format("{0}.{1}", timerId, Const.TIMER_FILE_EXTENSION));
        }

        public static string GetGroupsPathById(Guid groupId)
        {
            return Path.Combine(ApplicationContext.Instance.FileSystem.GroupsFolderPath, string.Format("{0}.{1}", groupId, Const.TIMER_FILE_EXTENSION));
        }

        public static string GetLanGatewayPathByTimerId(Guid timerId)
        {
            var lanGatewayId = GetLanGatewayIdByTimerId(timerId);
            return Path.Combine(ApplicationContext.Instance.FileSystem.LanGatewayFolderPath, string.Format("{0}.{1}", lanGatewayId, Const.TIMER_FILE_EXTENSION));
        }

        /// <summary>
        /// Gives Guid.Empty when no gateway lists the timer, so callers cannot tell "not found"
        /// from a gateway whose id is empty.
        /// </summary>
        public static Guid GetLanGatewayIdByTimerId(Guid timerId)
        {
            return GetLanGatewayByTimerId(timerId)?.LanGatewayId ?? Guid.Empty;
        }

        public static ILanGateway GetLanGatewayByTimerId(Guid timerId)
        {
            // Returns the first gateway in list order whose ConnectedTimers has the timer id; if
            // several list it, later ones are ignored, and null is returned when none do.
            return DataManager.Instance.LanGatewayList.FirstOrDefault(x =>
                x.LanGatewaySettings.ConnectedTimers.FirstOrDefault(timer => timer.TimerID.Equals(timerId)) != null);
        }

        public static bool HasTimerChannelExtensions(ITimer timer)
        {
            // True only for a non-template S25 timer with at least one extension;
            // TimerSettings.Extensions is read without a null check.
            return !timer.IsTimerTemplate &&
                   timer.TimerProperties.TimerType == TimerType.S25 &&
                   timer.TimerSettings.Extensions.Count > 0;
        }

        /// <summary>
        /// Channels are read one after another, each awaited before the next. An exception stops
        /// the loop, leaves later channels with their old values, and is logged at Fatal without
        /// being rethrown; a null collection only logs start and end.
        /// </summary>
        public static async Task UpdateChannelsData(IConnectionManager connection, string bluetoothAddress, ObservableCollection<IChannel> channels)
        {
            Logger.Write(Level.Dev, "GetChannelData start");
            try
            {
                if (channels != null)
                {
                    foreach (IChannel channel in channels)
                    {
                        await UpdateChannelData(connection, bluetoothAddress, channel);
                    }
                }
            }
            catch (global::System.Exception e)
            {
                Logger.Write(Level.Fatal, "GetChannelData Exception" + e.Message);
            }

            Logger.Write(Level.Dev, "GetChannelData end");
        }

        /// <summary>
        /// Same flow as the address-based overload, but the device is addressed by Guid through
        /// IConnectionManagerNew.
        /// </summary>
        public static async Task UpdateChannelsData(IConnectionManagerNew connection, Guid id, ObservableCollection<IChannel> channels)
        {
            Logger.Write(Level.Dev, "GetChannelData start");
            try
            {
                if (channels != null)
                {
                    foreach (IChannel channel in channels)
                    {
                        await UpdateChannelData(connection, id, channel);
                    }
                }
            }
            catch (global::System.Exception e)
            {
                Logger.Write(Level.Fatal, "GetChannelData Exception" + e.Message);
            }

            Logger.Write(Level.Dev, "GetChannelData end");
        }

        /// <summary>
        /// Rebuilds the extensions so they cover the channels above the main ones in blocks of two.
        /// Example: 2 main channels and channelCount 6 give i = 2 and 4, so ChannelExtension(2, 2)
        /// and ChannelExtension(2, 4); channelCount 7 adds a third at 6. A channelCount at or below
        /// the start leaves the list empty.
        /// </summary>
        public static void UpdateChannelExtensions(ITimer timer, int channelCount)
        {
            if (timer?.TimerSettings == null)
                return;

            ITimerSettings timerSettings = timer.TimerSettings;
            if (timerSettings.Extensions == null)
            {
                timerSettings.Extensions = new List<IExtension>();
            }
            else
            {
                // Clearing keeps the existing list instance rather than replacing it.
                timerSettings.Extensions.Clear();
            }

            ObservableCollection<IChannel> mainChannels = timerSettings.TimerChannels;
            // With no TimerChannels collection the extensions start at channel 2.
            int startNumber = (mainChannels != null ? mainChannels.Count : 2);
            int offset = 2;
            for (int i = startNumber; i < channelCount; i += offset)
            {
                ChannelExtension channelExtension = new ChannelExtension(offset, i);
                timerSettings.Extensions.Add(channelExtension);
            }

            // Runs after the extension list is complete, so UpdateChannels sees the new set.
            timerSettings.UpdateChannels();
        }

        public static async Task UpdateChannelData(IConnectionManager connection, string bluetoothAddress, IChannel channel)
        {
            // Reads by ChannelNr, while the log line shows ChannelNrWithOffset.
            var channelState = await connection.BluetoothConnection.ReadChannelState(bluetoothAddress, channel.ChannelNr);

            if (channelState != null)
            {
                Logger.Write(Level.Dev, $"ChannelNrWithOffset {channel.ChannelNrWithOffset} State {channelState.Type} Relais {channelState.Relais}");
                channel.IsAvailable = true;
                channel.State = channelState.Type;
                channel.RelaisStatus = channelState.Relais;
            }
            else
            {
                // A null state marks the channel unavailable but leaves State and RelaisStatus at
                // their previous values.
                channel.IsAvailable = false;
            }
        }

        public static async Task UpdateChannelData(IConnectionManagerNew connection, Guid id, IChannel channel)
        {
            var channelState = await connection.BluetoothConnection.ReadChannelState(id, channel.ChannelNr);

            if (channelState != null)
            {
                Logger.Write(Level.Dev, $"ChannelNrWithOffset {channel.ChannelNrWithOffset} State {channelState.Type} Relais {channelState.Relais}");
                channel.IsAvailable = true;
                channel.State = channelState.Type;
                channel.RelaisStatus = channelState.Relais;
            }
            else
            {
                channel.IsAvailable = false;
            }
        }

        public static bool CheckTimerType(ITimer timer, TimerType type)
        {
            // A null timer or TimerProperties makes the lifted comparison false, so no exception
            // is thrown.
            return timer?.TimerProperties?.TimerType == type;
        }

        /// <summary>
        /// Returns programName followed by the smallest number from 1 upward that no program uses.
        /// Example: with "P1" and "P2" present it gives "P3"; with only "P2" present it gives "P1".
        /// A null list gives programName + "1".
        /// </summary>
        public static string DefaultProgramName(string programName, ObservableCollection<ISwitchingProgram> switchingPrograms)
        {
            int index = 1;
            if (switchingPrograms != null)
            {
                while (switchingPrograms.Count((ISwitchingProgram x) => x.Name.Equals($"{programName}{index}")) != 0)
                {
                    index++;
                }
            }

            return $"{programName}{index}";
        }

        /// <summary>
        /// If exactly one timer has the name, it is returned unchanged; with none the loop never
        /// runs and it is also returned unchanged. With two or more, "(1)", "(2)" and so on are
        /// tried until a free one is found.
        /// </summary>
        public static string DefaultTimerName(string timerName, ObservableCollection<ITimer> timerList)
        {
            if (timerList.Count((ITimer x) => x.Name == timerName) == 1)
            {
                return timerName;
            }

            int index = 1;
            string newTimerName = timerName;
            while (timerList.Any(x => x.Name == newTimerName))
            {
                string indexText = $"({index})";
                newTimerName = timerName + indexText;
                // Keeps names at 15 characters. Example: "KitchenTimerABC" (15) plus "(1)" is 18,
                // so it is cut to 12 characters, giving "KitchenTimer(1)".
                if (newTimerName.Length > 15)
                {
                    newTimerName = newTimerName.Substring(0, 15 - indexText.Length);
                    newTimerName += indexText;
                }

                index++;
            }

            return newTimerName;
        }

        /// <summary>
        /// Checks run in this order: the text starts with "&lt;Timer&gt;", a data service is given,
        /// and the parsed timer has a known TimerType or OemTimerType. Each failure logs and
        /// returns null before anything is added.
        /// </summary>
        public static ITimer ImportTemplate(string xml, IDataService dataService)
        {
            if (!xml.StartsWith("<Timer>"))
            {
                Logger.Write(Level.Warning, "Invalid file - could not import template");
                return null;
            }

            if (dataService == null)
            {
                Logger.Write(Level.Fatal, "Invalid data service - could not import template");
                return null;
            }

            ITimer timer = ImportTemplateFile(xml);
            if (timer.TimerProperties.TimerType == TimerType.Unknown && timer.TimerProperties.OemTimerType == OemTimerType.Unknown)
            {
                Logger.Write(Level.Fatal, "Invalid timer type - could not import template");
                return null;
            }

            // A known OemTimerType takes precedence; TimerType is only used to find the template
            // when the OEM type is Unknown.
            ITimer defaultTimer = timer.TimerProperties.OemTimerType != OemTimerType.Unknown
                 ? dataService.TemplateTimer.FirstOrDefault(x => x.TimerProperties.OemTimerType == timer.TimerProperties.OemTimerType)
                 : dataService.TemplateTimer.FirstOrDefault(x => x.TimerProperties.TimerType == timer.TimerProperties.TimerType);
            if (defaultTimer == null)
            {
                Logger.Write(Level.Fatal, "Timer type not found in template list - could not import template");
                return null;
            }

            // All properties come from the matching template except FirmwareVersion, which is kept
            // from the imported file and set on the Clone result, not on the template's own
            // object.
            ITimerProperties timerProperties = defaultTimer.TimerProperties.Clone();
            timerProperties.FirmwareVersion = timer.TimerProperties.FirmwareVersion;
            timer.TimerProperties = timerProperties;
            //Apply default properties from device template
            dataService.AddTimer(timer);
            // The timer is added first, then selected by id, then saved.
            dataService.SetSelectedTimer(timer.TimerID);
            dataService.SaveTimer(timer);
            return timer;
        }

        public static ITimer ImportTemplateFile(string content)
        {
            // The parsed object is only used to log its id; the clone is what gets returned, and
            // only the clone is flagged IsTimerTemplate.
            ITimer device = new Timer().FromXml(content);
            Logger.Write(Level.Dev, $"Timer {device.TimerID} created");
            device = device.Clone();
            device.IsTimerTemplate = true;
            Logger.Write(Level.Dev, $"Timer recieved new id {device.TimerID}");
            return device;
        }

        /// <summary>
        /// Gets the default TimerProperties object
        /// </summary>
        /// <returns></returns>
        public static TimerProperties DefaultTimerProperties()
        {
            // Zero counts and Unknown types, with TimerTypeName holding the enum's name "Unknown".
            TimerProperties props = new TimerProperties
            {
                ChannelCount = 0,
                MaxNumberProgramsWithDate = 0,
                MaxTotalNumberOfPrograms = 0,
                MaxChannelExtensions = 0,
                MemorySpaces = 0,
                Manufacturer = "Unknown",
                OemTimerType = OemTimerType.Unknown,
                TimerType = TimerType.Unknown,
                TimerTypeName = TimerType.Unknown.ToString()
            };

            return props;
        }

        public static LanGatewayProperties DefaultLanGatewayProperties()
        {
            // Only Manufacturer is set; every other property keeps its default.
            return new LanGatewayProperties()
            {
                Manufacturer = "Jalmelor GmbH",
            };
        }

        public static DateTime DateWithCurrentYear(DateTime date)
        {
            // Keeps month and day, drops the time of day and takes the current local year. A 29
            // February input throws ArgumentOutOfRangeException when the current year is not a
            // leap year.
            return new DateTime(DateTime.Now.Year, date.Month, date.Day);
        }

        public static Guid GetTimerIdFromMacAddress(string macAddress)
        {
            // After the colons are removed, the remainder has to be exactly 12 hex digits to fill
            // the last Guid group; any other length or separator makes the Guid constructor throw
            // FormatException.
            string basePart = macAddress.Replace(":", "");
            string guidString = "00000000-0000-0000-0000-" + basePart;
            return new Guid(guidString);
        }
    }
}
