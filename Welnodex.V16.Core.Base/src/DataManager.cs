using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;

namespace Welnodex.V16.Core.Base
{
    /// <summary>
    /// Singleton holding the lists and selections the model classes share (timers, templates,
    /// gateways) and the time zone list read from TimeZones.csv.
    /// </summary>
    public class DataManager
    {
        #region Member fields
        private List<ITimeZone> _timeZoneList;
        #endregion

        #region Singleton
        public static DataManager Instance { get; } = new DataManager();

        private DataManager()
        {
            TimerList = new ObservableCollection<ITimer>();
            TemplateTimerList = new List<ITimer>();
            LanGatewayList = new ObservableCollection<ILanGateway>();
        }
        #endregion

        #region Properties
        public ObservableCollection<ITimer> TimerList { get; set; }

        public List<ITimer> TemplateTimerList { get; set; }

        public ObservableCollection<ILanGateway> LanGatewayList { get; set; }

        public ITimer SelectedTimer { get; set; }

        public ILanGateway SelectedLanGateway { get; set; }
        #endregion

        /// <summary>
        /// Reads TimeZones.csv (header "Name;UTCOffset", offset in minutes) once and keeps the
        /// list; a missing file gives an empty list and is read again on the next call.
        /// </summary>
        public List<ITimeZone> GetTimeZoneList()
        {
            if (_timeZoneList != null)
            {
                return _timeZoneList;
            }

            var list = new List<ITimeZone>();
            var fileSystem = ApplicationContext.Instance.FileSystem;
            string content = fileSystem?.LoadFile(fileSystem.TimeZonesFilePath);

            if (content == null)
            {
                return list;
            }

            string[] lines = content.Split("\n\r".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            // Row 0 is the header.
            for (int i = 1; i < lines.Length; i++)
            {
                string[] values = lines[i].Split(';');
                list.Add(new TimeZone(values[0], int.Parse(values[1])));
            }

            _timeZoneList = list;
            return _timeZoneList;
        }
    }
}
