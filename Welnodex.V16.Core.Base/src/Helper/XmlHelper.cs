/*
 * Cleans strings and timer names so they hold only characters XML allows, and converts dates and
 * geo points to and from child elements. RemoveInvalidXmlChars and
 * RemoveInvalidXmlCharsInTimerName both test with IsValidXmlString first and only filter character
 * by character when that fails. The element writers and the Parse methods use the same XmlConsts
 * child names, so output of DateToElement and GeoPointToElement can be read back by ParseDateTime
 * and ParseGeoPoint.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using Welnodex.V16.Core.Base.Xml;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;

namespace Welnodex.V16.Core.Base.Helper
{
    public static class XmlHelper
    {
        /// <summary>
        /// used by application to parse some strings
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string RemoveInvalidXmlChars(string text)
        {
            string sendingString;
            if (string.IsNullOrEmpty(text))
            {
                sendingString = string.Empty;
            }
            else if (IsValidXmlString(text))
            {
                sendingString = text;
            }
            else
            {
                // XmlConvert.IsXmlChar checks single chars, so surrogate halves are removed as
                // well and a character outside the basic plane disappears.
                sendingString = new string((from ch in text
                                            where XmlConvert.IsXmlChar(ch)
                                            select ch).ToArray());
            }
            return sendingString;
        }

        /// <summary>
        /// If a timer name is missing or contains no valid characters, the timer name is changed to "Talento" followed by the
        /// timer type name and the last four characters of the serial number.
        /// </summary>
        /// <param name="timer"></param>
        /// <returns></returns>
        public static string RemoveInvalidXmlCharsInTimerName(ITimer timer)
        {
            string sendingString;
            // "Unknown Name" is treated the same as a missing name.
            if (String.IsNullOrEmpty(timer.Name) || timer.Name == "Unknown Name")
            {
                // The serial number must have at least four characters or Substring throws; e.g.
                // serial "AB123456" with type name "X" gives "TalentoX 3456".
                var suffix = String.IsNullOrEmpty(timer.SerialNumber) ? "" : timer.SerialNumber.Substring(timer.SerialNumber.Length - 4, 4);
                sendingString = "Talento" + timer.TimerProperties.TimerTypeName + " " + suffix;
            }
            else
            {
                if (IsValidXmlString(timer.Name))
                {
                    sendingString = timer.Name;
                }
                else
                {
                    // a valid name should be different from an empty string
                    sendingString = new string((from ch in timer.Name
                                                where XmlConvert.IsXmlChar(ch)
                                                select ch)
                                        .ToArray());
                }

                // Filtering can remove every character, so the fallback name is applied here too.
                if (String.IsNullOrEmpty(sendingString))
                {
                    var suffix = String.IsNullOrEmpty(timer.SerialNumber) ? "" : timer.SerialNumber.Substring(timer.SerialNumber.Length - 4, 4);
                    sendingString = "Talento" + timer.TimerProperties.TimerTypeName + " " + suffix;
                }
            }
            // The timer is changed in place, not just the returned string.
            timer.Name = sendingString;

            // For this OEM type a name containing "Tasu" is replaced on the timer only; the method
            // still returns the name set before this step.
            if (timer.TimerProperties?.OemTimerType == OemTimerType.topicaC15 && timer.Name.Contains("Tasu"))
            {
                var suffix = String.IsNullOrEmpty(timer.SerialNumber) ? "" : timer.SerialNumber.Substring(timer.SerialNumber.Length - 4, 4);
                timer.Name = "Topica" + timer.TimerProperties.TimerTypeName + " " + suffix;
            }

            return sendingString;
        }

        /// <summary>
        /// Examines whether the string contains only valid XML characters.
        /// </summary>
        /// <param name="text">source text</param>
        /// <returns></returns>
        private static Boolean IsValidXmlString(string text)
        {
            foreach (var ch in text)
            {
                // Returns false at the first character XML does not allow.
                if (!XmlConvert.IsXmlChar(ch)) return false;
            }
            try
            {
                // Throws for invalid characters, which the catch maps to false.
                XmlConvert.VerifyXmlChars(text);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static XElement DateToElement(string nodeName, DateTime dt)
        {
            // Six children in year, month, day, hour, minute, second order; ParseDateTime finds
            // them by name, not position.
            return new XElement(nodeName,
                new XElement(XmlConsts.DATE_PARAMETER_YEAR, dt.Year),
                new XElement(XmlConsts.DATE_PARAMETER_MONTH, dt.Month),
                new XElement(XmlConsts.DATE_PARAMETER_DAY, dt.Day),
                new XElement(XmlConsts.DATE_PARAMETER_HOUR, dt.Hour),
                new XElement(XmlConsts.DATE_PARAMETER_MINUTE, dt.Minute),
                new XElement(XmlConsts.DATE_PARAMETER_SECOND, dt.Second));
        }

        public static XElement GeoPointToElement(string nodeName, Welnodex.V16.Core.Interfaces.Common.GeoPoint pt)
        {
            // Doubles given as element content are written in invariant format.
            return new XElement(nodeName,
                new XElement(XmlConsts.GEO_POINT_PARAMETER_LONGITUDE, pt.Longitude),
                new XElement(XmlConsts.GEO_POINT_PARAMETER_LATITUDE, pt.Latitude));
        }

        public static Welnodex.V16.Core.Interfaces.Common.GeoPoint ParseGeoPoint(XElement element)
        {
            if (element == null) return new Welnodex.V16.Core.Interfaces.Common.GeoPoint(0, 0);
            var mumFormatCountry = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;

            IFormatProvider culture = mumFormatCountry;
            // Invariant format is the default; if the latitude text holds GEO_POINT_SEPARATOR,
            // German number format is used for both coordinates.
            if (element.Element(XmlConsts.GEO_POINT_PARAMETER_LATITUDE) is XElement geoPointLatitude && geoPointLatitude.Value.Contains(XmlConsts.GEO_POINT_SEPARATOR)) 
                culture = new System.Globalization.CultureInfo("de-DE").NumberFormat;

            var lat = element.Element(XmlConsts.GEO_POINT_PARAMETER_LATITUDE) is XElement geoPointLatitude1 ? Convert.ToDouble(geoPointLatitude1.Value, culture) : 0.0;
            var lon = element.Element(XmlConsts.GEO_POINT_PARAMETER_LONGITUDE) is XElement geoPointLongitude ? Convert.ToDouble(geoPointLongitude.Value, culture) : 0.0;
            // The constructor takes longitude first, then latitude.
            return new Welnodex.V16.Core.Interfaces.Common.GeoPoint(lon, lat);
        }

        public static DateTime ParseDateTime(XElement element)
        {
            // A missing child defaults to 0, but month or day of 0 makes the DateTime constructor
            // throw, so both must be present.
            if (element == null) return DateTime.MinValue;
            var year = element.Element(XmlConsts.DATE_PARAMETER_YEAR) is XElement dateParameterYear ? Convert.ToInt32(dateParameterYear.Value) : 0;
            var month = element.Element(XmlConsts.DATE_PARAMETER_MONTH) is XElement dateParameterMonth ? Convert.ToInt32(dateParameterMonth.Value) : 0;
            var hour = element.Element(XmlConsts.DATE_PARAMETER_HOUR) is XElement dateParameterHour ? Convert.ToInt32(dateParameterHour.Value) : 0;
            var day = element.Element(XmlConsts.DATE_PARAMETER_DAY) is XElement dateParameterDay ? Convert.ToInt32(dateParameterDay.Value) : 0;
            var minute = element.Element(XmlConsts.DATE_PARAMETER_MINUTE) is XElement dateParameterMinute ? Convert.ToInt32(dateParameterMinute.Value) : 0;
            var second = element.Element(XmlConsts.DATE_PARAMETER_SECOND) is XElement dateParameterSecond ? Convert.ToInt32(dateParameterSecond.Value) : 0;
            return new DateTime(year, month, day, hour, minute, second);
        }
    }
}
