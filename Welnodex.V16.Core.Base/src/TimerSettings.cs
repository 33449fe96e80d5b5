/*
 * Holds the clock, display, location and customer settings of one timer, together with its
 * channels and extensions. Channels is a derived list: UpdateChannels rebuilds it from
 * TimerChannels followed by every channel extension's channels, so it must be called after either
 * source changes, and CopyFrom does this itself. Clone and CopyFrom give new channel, channel
 * extension, customer info, time zone, GPS and daylight saving time objects, while the culture and
 * any other extensions are shared. UpdateSettingsFromLanGateway overwrites only the clock and
 * display fields from a gateway's settings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Utils;

namespace Welnodex.V16.Core.Base
{
    public class TimerSettings : ITimerSettings
    {
        #region Constructor
        /// <summary>
        /// Defaults are the ones XMLParser.ParseTimerSettings uses for missing elements.
        /// </summary>
        public TimerSettings()
        {
            // TimeZone, Language and Gps stay null here, so code reading a fresh instance must
            // handle null for them.
            DaylightSavingTime = new DaylightSavingTime();
            CustomerInfo = new CustomerInfo();
            TimerChannels = new ObservableCollection<IChannel>();
            // Channels is created once here and never replaced, because its setter is private;
            // UpdateChannels only clears and refills it, so subscribers keep watching the same
            // collection.
            Channels = new ObservableCollection<IChannel>();
            Extensions = new List<IExtension>();
            FirstDayOfWeek = 1;
            Time24hMode = true;
            TimeSync = true;
        }
        #endregion

        #region Properties
        public DaylightSavingTime DaylightSavingTime { get; set; }

        public ICustomerInfo CustomerInfo { get; set; }

        public ITimeZone TimeZone { get; set; }

        public CultureInfo Language { get; set; }

        public int FirstDayOfWeek { get; set; }

        public GeoPoint Gps { get; set; }

        /// <summary>
        /// The timer's own channels; Channels adds those of the extensions after UpdateChannels.
        /// </summary>
        public ObservableCollection<IChannel> TimerChannels { get; set; }

        /// <summary>
        /// The timer's channels followed by every extension's channels, rebuilt by UpdateChannels.
        /// </summary>
        public ObservableCollection<IChannel> Channels { get; private set; }

        public List<IExtension> Extensions { get; set; }

        public bool Time24hMode { get; set; }

        public bool IsAstroActive { get; set; }

        public int DisplayLight { get; set; }

        public bool TimeSync { get; set; }

        public bool HasChanged { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Channels and extensions are cloned, so editing the clone leaves this instance untouched.
        /// </summary>
        public ITimerSettings Clone()
        {
            // The constructor supplies the Channels collection that CopyFrom then fills through
            // UpdateChannels.
            var timerSettings = new TimerSettings();
            timerSettings.CopyFrom(this);
            return timerSettings;
        }

        /// <summary>
        /// Takes over every setting, including copies of the channels and extensions.
        /// </summary>
        public void CopyFrom(ITimerSettings timerSettings)
        {
            // The source must not be null, because its properties are read without a check.
            // CopyDaylightSavingTime gives this instance its own daylight saving time object.
            DaylightSavingTime = CopyDaylightSavingTime(timerSettings.DaylightSavingTime);
            CustomerInfo = timerSettings.CustomerInfo?.Clone();
            TimeZone = timerSettings.TimeZone?.Clone();
            // CultureInfo is assigned by reference, so both instances hold the same culture
            // object.
            Language = timerSettings.Language;
            FirstDayOfWeek = timerSettings.FirstDayOfWeek;
            Gps = timerSettings.Gps?.Clone();
            Time24hMode = timerSettings.Time24hMode;
            IsAstroActive = timerSettings.IsAstroActive;
            DisplayLight = timerSettings.DisplayLight;
            TimeSync = timerSettings.TimeSync;
            HasChanged = timerSettings.HasChanged;

            // A new collection replaces TimerChannels rather than clearing it, so anyone holding
            // the previous collection keeps the old channels and gets no notification.
            TimerChannels = new ObservableCollection<IChannel>();
            if (timerSettings.TimerChannels != null)
            {
                foreach (var channel in timerSettings.TimerChannels)
                {
                    TimerChannels.Add(channel.Clone());
                }
            }

            Extensions = new List<IExtension>();
            if (timerSettings.Extensions != null)
            {
                foreach (var extension in timerSettings.Extensions)
                {
                    // Only channel extensions are cloned; any other extension is added as the same
                    // object the source holds.
                    Extensions.Add(extension is IChannelExtension channelExtension ? channelExtension.Clone() : extension);
                }
            }

            // This runs last because Channels is derived from the TimerChannels and Extensions
            // just replaced; without it Channels would still list the previous channels.
            UpdateChannels();
        }

        /// <summary>
        /// Rebuilds Channels in place from TimerChannels and the channels of every channel
        /// extension, in list order.
        /// </summary>
        public void UpdateChannels()
        {
            // Clearing first keeps repeated calls from adding duplicates; observers see a reset
            // followed by one add per channel.
            Channels.Clear();

            if (TimerChannels != null)
            {
                foreach (var channel in TimerChannels)
                {
                    Channels.Add(channel);
                }
            }

            if (Extensions != null)
            {
                foreach (var extension in Extensions)
                {
                    // Two timer channels and one channel extension with four channels give six
                    // entries, with the timer channels first. Other extensions and null channel
                    // lists add nothing. The entries are the same channel objects, not copies.
                    if (extension is IChannelExtension channelExtension && channelExtension.Channels != null)
                    {
                        foreach (var channel in channelExtension.Channels)
                        {
                            Channels.Add(channel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A timer behind a gateway runs on the gateway's clock settings.
        /// </summary>
        public void UpdateSettingsFromLanGateway(ILanGatewaySettings lanGatewaySettings)
        {
            // The gateway settings must not be null. Customer info, channels, extensions,
            // IsAstroActive, TimeSync and HasChanged are left as they are.
            DaylightSavingTime = CopyDaylightSavingTime(lanGatewaySettings.DaylightSavingTime);
            TimeZone = lanGatewaySettings.TimeZone?.Clone();
            FirstDayOfWeek = lanGatewaySettings.FirstDayOfWeek;
            Gps = lanGatewaySettings.Gps?.Clone();
            Time24hMode = lanGatewaySettings.Time24hMode;
            DisplayLight = lanGatewaySettings.DisplayLight;
            Language = lanGatewaySettings.Language;
        }

        internal static DaylightSavingTime CopyDaylightSavingTime(DaylightSavingTime daylightSavingTime)
        {
            // Null stays null, so a source without daylight saving time gives a copy without one.
            if (daylightSavingTime == null)
            {
                return null;
            }

            // Only Mode and the two fixed dates are carried over into the new object.
            return new DaylightSavingTime
            {
                Mode = daylightSavingTime.Mode,
                FixedDateSummer = daylightSavingTime.FixedDateSummer,
                FixedDateWinter = daylightSavingTime.FixedDateWinter
            };
        }
        #endregion
    }
}
