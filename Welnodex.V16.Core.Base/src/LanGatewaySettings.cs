/*
 * Holds a LAN gateway's clock and display settings together with the timers attached to it, and
 * turns them into an XElement and back. ToXml writes each connected timer through
 * XMLParser.TimerToXml, then writes every setting that is not null. FromXml reads them back and
 * keeps the constructor defaults for any element that is absent. Clone starts from a new object
 * and copies through OverrideSettings, then swaps the shared timer list for cloned timers.
 * UpdateTimers pushes these settings into each connected timer's TimerSettings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Base.Xml;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Helper;
using Welnodex.V16.Core.Interfaces.Utils;

namespace Welnodex.V16.Core.Base
{
    /// <summary>
    /// A gateway's clock settings and the timers connected to it; stored inside the gateway's XML
    /// file, the timers in the same form as timer files.
    /// </summary>
    public class LanGatewaySettings : ILanGatewaySettings
    {
        #region Constructor
        public LanGatewaySettings()
        {
            // These defaults are what FromXml keeps when an element is missing. Clone also starts
            // from them before OverrideSettings replaces them.
            ConnectedTimers = new AsyncObservableCollection<ITimer>();
            DaylightSavingTime = new DaylightSavingTime();
            Gps = new GeoPoint(0, 0);
            FirstDayOfWeek = 1;
            Time24hMode = true;
            DisplayLight = 120;
            Aws = true;
            Language = Languages.Instance.DefaultLanguage;
            // As a new timer's, a new gateway's clock starts in the application's time zone.
            TimeZone = ApplicationContext.Instance.Settings?.TimeZone?.Clone();
        }
        #endregion

        #region Properties
        public AsyncObservableCollection<ITimer> ConnectedTimers { get; set; }

        public DaylightSavingTime DaylightSavingTime { get; set; }

        public ITimeZone TimeZone { get; set; }

        public int FirstDayOfWeek { get; set; }

        public GeoPoint Gps { get; set; }

        public bool Time24hMode { get; set; }

        public int DisplayLight { get; set; }

        public bool Aws { get; set; }

        public CultureInfo Language { get; set; }

        public bool HasChanged { get; set; }
        #endregion

        #region Methods
        public XElement ToXml()
        {
            var settings = new XElement(XmlConsts.LANGATEWAY_PARAMETER_SETTINGS);
            var xmlParser = new XMLParser();

            var timers = new XElement(XmlConsts.LANGATEWAY_CONNECTED_TIMERS_PROPERTY);
            // Timers are written in the same form as timer files, so FromXml can read each one
            // back with ParseTimer.
            foreach (var timer in ConnectedTimers)
            {
                timers.Add(xmlParser.TimerToXml(timer));
            }
            settings.Add(timers);

            // A null section is left out of the XML entirely, and a later FromXml keeps its
            // default for it.
            if (DaylightSavingTime != null)
            {
                settings.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_DAYLIGHT_SAVING_TIME,
                    new XElement(XmlConsts.DAYLIGHT_SAVING_PARAMETER_MODE, DaylightSavingTime.Mode.ToString()),
                    XmlHelper.DateToElement(XmlConsts.DAYLIGHT_SAVING_PARAMETER_FIXED_DATE_SUMMER, DaylightSavingTime.FixedDateSummer),
                    XmlHelper.DateToElement(XmlConsts.DAYLIGHT_SAVING_PARAMETER_FIXED_DATE_WINTER, DaylightSavingTime.FixedDateWinter)));
            }

            if (TimeZone != null)
            {
                // Only the UTC offset is stored, not the zone's name. FromXml rebuilds the zone
                // from this number alone through TimeZoneByOffset.
                settings.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_TIMEZONE, TimeZone.UTCOffset));
            }

            if (Gps != null)
            {
                settings.Add(XmlHelper.GeoPointToElement(XmlConsts.GEO_POINT_PROPERTY, Gps));
            }

            if (Language != null)
            {
                // Stores the culture name, which FromXml passes back to the CultureInfo
                // constructor.
                settings.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_LANGUAGE, Language.Name));
            }

            // These five values are always written, so a read of this XML replaces their defaults.
            settings.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_FIRST_DAY_OF_WEEK, FirstDayOfWeek));
            settings.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_24_HOUR_MODE, Time24hMode));
            settings.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_DISPLAY_LIGHT, DisplayLight));
            settings.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_AWS, Aws));
            settings.Add(new XElement(XmlConsts.TIMER_SETTINGS_PARAMETER_HAS_CHANGED, HasChanged));

            return settings;
        }

        /// <summary>
        /// Missing elements keep the constructor defaults.
        /// </summary>
        public void FromXml(XElement settings)
        {
            if (settings == null)
            {
                return;
            }

            var xmlParser = new XMLParser();
            // The list is replaced even when the timers element is absent. A read without timers
            // therefore leaves an empty list, not the previous one.
            ConnectedTimers = new AsyncObservableCollection<ITimer>();
            var timers = settings.Element(XmlConsts.LANGATEWAY_CONNECTED_TIMERS_PROPERTY)?.Elements(XmlConsts.TIMER_PROPERTY);
            if (timers != null)
            {
                foreach (var timer in timers)
                {
                    // ParseTimer takes text, so each timer element is turned back into its XML
                    // string first.
                    ConnectedTimers.Add(xmlParser.ParseTimer(timer.ToString()));
                }
            }

            // Updates the existing DaylightSavingTime object in place instead of replacing it.
            if (settings.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_DAYLIGHT_SAVING_TIME) is XElement dst)
            {
                string mode = dst.Element(XmlConsts.DAYLIGHT_SAVING_PARAMETER_MODE)?.Value ?? "";
                // An unknown or missing mode name keeps the current mode instead of letting
                // Enum.Parse throw. The name must match a member exactly, including case.
                if (Enum.IsDefined(typeof(DaylightSavingTimeMode), mode))
                {
                    DaylightSavingTime.Mode = (DaylightSavingTimeMode)Enum.Parse(typeof(DaylightSavingTimeMode), mode);
                }
                DaylightSavingTime.FixedDateSummer = XmlHelper.ParseDateTime(dst.Element(XmlConsts.DAYLIGHT_SAVING_PARAMETER_FIXED_DATE_SUMMER));
                DaylightSavingTime.FixedDateWinter = XmlHelper.ParseDateTime(dst.Element(XmlConsts.DAYLIGHT_SAVING_PARAMETER_FIXED_DATE_WINTER));
            }

            // An empty element is skipped because Convert.ToInt32 would throw on an empty string.
            if (settings.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_TIMEZONE) is XElement tz && !tz.Value.Equals(""))
            {
                TimeZone = new TimeZone().TimeZoneByOffset(Convert.ToInt32(tz.Value));
            }

            if (settings.Element(XmlConsts.GEO_POINT_PROPERTY) is XElement gps)
            {
                Gps = XmlHelper.ParseGeoPoint(gps);
            }

            if (settings.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_LANGUAGE) is XElement lang)
            {
                Language = new CultureInfo(lang.Value);
            }

            // A missing element keeps the current value. A present but malformed value makes
            // Convert throw, and the exception reaches the caller. For example, the "true" that
            // ToXml writes parses back to true.
            FirstDayOfWeek = settings.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_FIRST_DAY_OF_WEEK) is XElement fd ? Convert.ToInt32(fd.Value) : FirstDayOfWeek;
            Time24hMode = settings.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_24_HOUR_MODE) is XElement h24 ? Convert.ToBoolean(h24.Value) : Time24hMode;
            DisplayLight = settings.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_DISPLAY_LIGHT) is XElement dl ? Convert.ToInt32(dl.Value) : DisplayLight;
            Aws = settings.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_AWS) is XElement aws ? Convert.ToBoolean(aws.Value) : Aws;
            // Unlike the lines above, HasChanged falls back to false, not to its current value,
            // when the element is absent.
            HasChanged = settings.Element(XmlConsts.TIMER_SETTINGS_PARAMETER_HAS_CHANGED) is XElement hc && Convert.ToBoolean(hc.Value);
        }

        /// <summary>
        /// The connected timers are cloned as well.
        /// </summary>
        public ILanGatewaySettings Clone()
        {
            // OverrideSettings makes the clone share this object's timer list, so the next line
            // replaces it with per-timer clones. HasChanged is copied separately because
            // OverrideSettings leaves it untouched.
            var clone = new LanGatewaySettings();
            clone.OverrideSettings(this);
            clone.ConnectedTimers = new AsyncObservableCollection<ITimer>(ConnectedTimers.Select(x => x.Clone()));
            clone.HasChanged = HasChanged;
            return clone;
        }

        /// <summary>
        /// Hands the gateway's clock settings on to every connected timer.
        /// </summary>
        public void UpdateTimers()
        {
            foreach (var timer in ConnectedTimers)
            {
                // Timers without TimerSettings are skipped.
                timer.TimerSettings?.UpdateSettingsFromLanGateway(this);
            }
        }

        /// <summary>
        /// Takes over the settings and the timer list read from the gateway.
        /// </summary>
        public void OverrideSettings(ILanGatewaySettings lanGatewaySettings)
        {
            // A null source leaves every setting unchanged.
            if (lanGatewaySettings == null)
            {
                return;
            }

            // The timer collection is taken by reference, so both objects then share one list.
            // Time zone and GPS, by contrast, are cloned.
            ConnectedTimers = lanGatewaySettings.ConnectedTimers;
            DaylightSavingTime = TimerSettings.CopyDaylightSavingTime(lanGatewaySettings.DaylightSavingTime);
            TimeZone = lanGatewaySettings.TimeZone?.Clone();
            FirstDayOfWeek = lanGatewaySettings.FirstDayOfWeek;
            Gps = lanGatewaySettings.Gps?.Clone();
            Time24hMode = lanGatewaySettings.Time24hMode;
            DisplayLight = lanGatewaySettings.DisplayLight;
            Aws = lanGatewaySettings.Aws;
            Language = lanGatewaySettings.Language;
        }
        #endregion
    }
}
