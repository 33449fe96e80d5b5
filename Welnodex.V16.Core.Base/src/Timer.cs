/*
 * Models one timer device: its identity, name, sync timestamps and the settings, properties and
 * program objects it owns. The constructor cleans the name and creates a new TimerID plus empty
 * settings and program, leaving Id and TimerProperties unset. Changing LastModified or
 * LastTransmitted recomputes IsDeviceUpToDate. Clone, CloneTimerAsTemplate, OverrideSettings and
 * ApplyTimerTemplate differ in which fields travel and in whether nested objects are cloned or
 * copied into. The XML round trip goes through XMLParser.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xamarin.Forms;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Enums;


namespace Welnodex.V16.Core.Base
{
    public class Timer : ITimer, ITalentoDevice, ILanTimer
    {
        #region Member fields
        private long _lastModified;

        private long _lastTransmitted;
        #endregion

        #region Constructor
        public Timer() : this(null)
        {}

        /// <summary>
        /// Every instance gets a new random TimerID here, including each Clone result, so a clone
        /// never shares its source's TimerID.
        /// </summary>
        public Timer(string name)
        {
            Name = CleanName(name);
            TimerID = Guid.NewGuid();
            TimerProgram = new TimerProgram();
            TimerSettings = new TimerSettings();
        }
        #endregion

        #region Properties

        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid TimerID { get; set; }

        /// <summary>
        /// Both timestamp setters ignore an assignment of the current value and otherwise re-run
        /// UpdateUpToDate, which compares the two.
        /// </summary>
        public long LastModified {
            get { return _lastModified; }
            set {
                if (_lastModified != value) {
                    _lastModified = value;
                    UpdateUpToDate();
                }
            }
        }

        public long LastTransmitted { 
            get { return _lastTransmitted; }
            set {
                if (_lastTransmitted != value) {
                    _lastTransmitted = value;
                    UpdateUpToDate();
                }
            }
        }

        public bool OnlineState { get; set; }

        public ITimerProgram TimerProgram { get; set; }

        public ITimerProperties TimerProperties { get; set; }

        public ITimerSettings TimerSettings { get; set; }

        public string BluetoothAddress { get; set; }

        public string BluetoothName { get; set; }

        public string NativeMac { get; set; }

        public DeviceInfo DeviceInfo { get; set; }
        
        public string SerialNumber { get; set; }

        public bool IsTimerTemplate { get; set; }

        public bool IsCE2 { get; set; }

        public bool IsLanTimer { get; set; }

        public int SystemCount { get; set; }

        public int TypeID { get; set; }

        public string Pin { get; set; }

        public bool UseNewPinHandling { get; set; }

        public int RotationCount { get; set; }

        public bool IsPinProtected { get; set; }

        public bool IsPinStored { get; set; }

        public bool IsFromStatus { get; set; }

        /// <summary>
        /// This is a case-sensitive exact match on the name; TimerManager.SaveTimer also skips
        /// timers with this name.
        /// </summary>
        public bool IsBootloaderActive {
            get { return Name.Equals("TimerUpdate"); }
        }

        public bool IsDeviceUpToDate { get; set; }

        public string BootloaderVersion { get; set; }
        
        /// <summary>
        /// Order matters: settings are copied into the existing TimerSettings first, so the program
        /// clone is sized by the template's channel count. Exceptions are logged and swallowed; if
        /// one occurs after CopyFrom, the settings are already replaced while the program and
        /// IsTimerTemplate stay as before.
        /// </summary>
        public void ApplyTimerTemplate(ITimer timer)
        {
            try
            {
                TimerSettings.CopyFrom(timer.TimerSettings);
                TimerProgram = timer.TimerProgram.Clone(TimerSettings.Channels.Count);
                IsTimerTemplate = false;   
            }
            catch (Exception ex)
            {
                Logger.Write(Level.Error, String.Format("{0}->{1}: {2}", nameof(Timer), nameof(ApplyTimerTemplate), ex));
            }
        }

        public XElement ToXml()
        {
            XMLParser xmlParser = new XMLParser();
            return xmlParser.TimerToXml(this);
        }

        /// <summary>
        /// Parses into a new timer and returns it, leaving this instance unchanged, which is why
        /// callers can use a throwaway new Timer().
        /// </summary>
        public ITimer FromXml(string xmlContent)
        {
           
            XMLParser xmlParser = new XMLParser();
            ITimer timer = xmlParser.ParseTimer(xmlContent);
            return timer;
        }

        /// <summary>
        /// Only the listed scalars are copied; Id, NativeMac, DeviceInfo, the timestamps and the
        /// other unlisted properties keep their defaults. A null TimerSettings or TimerProgram on
        /// the source leaves the clone with the empty ones from its constructor rather than null.
        /// </summary>
        public ITimer Clone()
        {
            ITimer timer = new Timer
            {
                BluetoothAddress = BluetoothAddress,
                IsTimerTemplate = IsTimerTemplate,
                Name = Name,
                Pin = Pin,
                OnlineState = OnlineState,
                IsLanTimer = IsLanTimer,
                SerialNumber = SerialNumber,
                IsFromStatus = IsFromStatus,
                IsPinProtected = IsPinProtected,
                IsPinStored = IsPinStored
            };

            if (TimerSettings != null) {
                timer.TimerSettings = TimerSettings.Clone();
            }

            if (TimerProperties != null) {
                timer.TimerProperties = TimerProperties.Clone();
            }

            if (TimerProgram != null) {
                timer.TimerProgram = TimerProgram.Clone();
            }
            return timer;
        }

        /// <summary>
        /// Blanks the address and PIN, clears the status flags and zeroes the firmware version.
        /// Because FirmwareVersion is zeroed, TimerProperties.IsEqual against the source's
        /// properties fails unless the source's version was already zero.
        /// </summary>
        public ITimer CloneTimerAsTemplate()
        {
            ITimer timer = Clone();

            timer.BluetoothAddress = "";
            timer.Pin = "";
            timer.IsTimerTemplate = true;
            timer.OnlineState = false;
            timer.IsLanTimer = false;
            timer.IsPinProtected = false;
            // Clone leaves TimerProperties null when the source had none.
            if (timer.TimerProperties != null) {
                timer.TimerProperties.FirmwareVersion = 0;
            }

            return timer;
        }

        /// <summary>
        /// BluetoothAddress is kept when the incoming value is null, but Name and the flags are
        /// taken as they are, even null or false. Nested objects are replaced by clones only when
        /// present on newTimer. TimerID, Id, Pin, the timestamps and the other unlisted properties
        /// are left as they were.
        /// </summary>
        public void OverrideSettings(ITimer newTimer)
        {
            if (newTimer.BluetoothAddress != null)
            {
                BluetoothAddress = newTimer.BluetoothAddress;
            }

            IsTimerTemplate = newTimer.IsTimerTemplate;
            Name = newTimer.Name;
            OnlineState = newTimer.OnlineState;
            IsLanTimer = newTimer.IsLanTimer;
            SerialNumber = newTimer.SerialNumber;
            IsFromStatus = newTimer.IsFromStatus;
            IsPinProtected = newTimer.IsPinProtected;
            IsPinStored = newTimer.IsPinStored;

            if (newTimer.TimerSettings != null)
            {
                TimerSettings = newTimer.TimerSettings.Clone();
            }

            if (newTimer.TimerProperties != null)
            {
                TimerProperties = newTimer.TimerProperties.Clone();
            }

            if (newTimer.TimerProgram != null)
            {
                TimerProgram = newTimer.TimerProgram.Clone();
            }
        }

        /// <summary>
        /// The checks run in priority order. A LAN timer reports Lan even if it is also a template
        /// or online, and a template reports Template even when OnlineState is true.
        /// </summary>
        public TimerStatus TimerStatus
        {
            get
            {
                if (IsLanTimer) return TimerStatus.Lan;
                if (IsTimerTemplate) return TimerStatus.Template;
                if (OnlineState) return TimerStatus.Online;
                return TimerStatus.Offline;
            }
        }

        private void UpdateUpToDate()
        {
            // The comparison is strict: LastModified 100 with LastTransmitted 150 counts as up to
            // date. Equal values, such as both 0 on a new timer, count as not up to date.
            bool upToDate = LastModified < LastTransmitted;
            if (IsDeviceUpToDate != upToDate)
            {
                IsDeviceUpToDate = upToDate;
            }
        }

        /// <summary>
        /// Null or empty becomes "Talento". Otherwise every U+FFFD replacement character is
        /// removed, and a name made only of them ends up empty and also falls back to "Talento".
        /// </summary>
        private string CleanName(string name){
            if(string.IsNullOrEmpty(name)) {
                return name = "Talento";
            }
            if(name.Contains("\uFFFD")) {
                name = name.Replace("\uFFFD", string.Empty);
            }
            if (!string.IsNullOrEmpty(name)) {
                return name;
            }

            return "Talento";
        }
        #endregion
    }
}
