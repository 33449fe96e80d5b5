/*
 * Represents a time zone as a name plus an offset from UTC in minutes, and looks up zones in the
 * list supplied by DataManager. Offsets convert to quarter hours by dividing by 15, and lookups
 * multiply back by 15. A lookup that finds no match falls back to the first list entry.
 * ZoneOffsetTimeToString formats the offset as a signed hours:minutes string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welnodex.V16.Core.Interfaces.Common;

namespace Welnodex.V16.Core.Base
{
    public class TimeZone :  ITimeZone
    {
        #region ' @Construction '
        public TimeZone()
        {
            Name = "UTC Standard";
            UTCOffset = 0;
        }

        public TimeZone(string name,int utcoffset)
        {
            Name = name;
            UTCOffset = utcoffset;
        }
        #endregion


        #region ' @Properties '

        public string Name { get; private set; }
        public int UTCOffset { get; private set; }

        public int UTCOffsetInQuarterHours
        {
            get
            {
                // Integer division truncates toward zero, so 330 gives 22.
                return UTCOffset/15;
            }
        }

        #endregion

        #region ' @Methods '

        public ITimeZone GetTimeZoneByUTCOffsetQuarterHours(int timezoneoffsetquarterhours)
        {
            return TimeZoneByOffset(timezoneoffsetquarterhours*15);
        }

        public ITimeZone TimeZoneByOffset(int utcoffset)
        {
            List<ITimeZone> timezonelist = GetTimeZoneList();
            ITimeZone timezone = timezonelist.FirstOrDefault(x => x.UTCOffset == utcoffset);
            // When no zone matches, the first entry is returned; an empty list makes the indexer
            // throw.
            return timezone??timezonelist[0];
        }

        public string ZoneOffsetTimeToString()
        {
            // For -330: hours is -5.5, wholehours is -5, and wholemin is -30, which is then made
            // positive as 30.
            double hours = UTCOffset/60.0;
            double wholehours = Math.Truncate(hours);
            double wholemin = (hours - wholehours)*60;
            if (wholemin < 0)
            {
                wholemin *= -1;
            }
            StringBuilder sbhours = new StringBuilder();
            sbhours.Append(wholehours);
            // Removes the minus sign from hours of ten or more, because the sign is added
            // separately below.
            if (hours <= -10)
            {
                sbhours = new StringBuilder((wholehours*-1).ToString());
            }
            // Single-digit hours of either sign get a leading zero, so -5 becomes "05".
            if (-10 < wholehours && wholehours < 0)
            {
                sbhours = new StringBuilder("0");
                sbhours.Append((wholehours * -1));
            }
            else if (wholehours<10 && wholehours >=0)
            {
                sbhours = new StringBuilder("0");
                sbhours.Append(wholehours);
            }
            // A one-character minute value gets a trailing zero, so whole-hour offsets show "00";
            // -330 yields "-05:30".
            string strmin = wholemin.ToString().Length == 1 ? wholemin + "0" : wholemin.ToString();
            string seperator = hours < 0 ? "-" : "+";
            StringBuilder sbTimeToString = new StringBuilder();
            sbTimeToString.Append(seperator);
            sbTimeToString.Append(sbhours);
            sbTimeToString.Append(":");
            sbTimeToString.Append(strmin);
            return sbTimeToString.ToString();
        }

        public List<ITimeZone> GetTimeZoneList()
        {
            return DataManager.Instance.GetTimeZoneList();
        }

        public ITimeZone Clone()
        {
            // The private setters are reachable here, so the initializer overwrites the defaults
            // set by the parameterless constructor.
            return new TimeZone { Name = Name, UTCOffset = UTCOffset ,  };
        }

        public override string ToString()
        {
            return Name;
        }

        public bool Equals(ITimeZone obj)
        {
            bool ret = obj != null;
            if (ret)
            {
                // Both the name, compared case-sensitively, and the offset must match.
                ret = Name.Equals(obj.Name) && UTCOffset == obj.UTCOffset;
            }
            return ret;
        }
        #endregion
    }
}
