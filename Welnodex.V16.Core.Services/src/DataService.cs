using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Core.Interfaces.Utils.Sorting;
using Welnodex.V16.Core.Interfaces.Utils.Sorting.Comparer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Welnodex.V16.Core.Services
{
    /// <summary>
    /// The application's in-memory store of timers, templates, groups and LAN gateways. The lists
    /// are the ones DataManager shares with the model classes; timers and gateways are read and
    /// written through TimerManager and LanGatewayManager, groups and templates through CSVHelper.
    /// Program edits always work on the selected timer.
    /// </summary>
    public class DataService : IDataService, INotifyPropertyChanged
    {
        #region Member fields
        private readonly TimerManager _timerManager = TimerManager.Instance;
        private readonly LanGatewayManager _lanGatewayManager = LanGatewayManager.Instance;
        private HolidaysForCountry _holidays;

        /// <summary>
        /// The thread the service is made on (the UI's); what the connections report from their own
        /// threads is stored on it, where the views read the lists.
        /// </summary>
        private readonly System.Threading.SynchronizationContext _synchronizationContext = System.Threading.SynchronizationContext.Current;
        #endregion

        #region Constructor
        public DataService()
        {
            Devices = new ObservableCollection<ITimer>();
            Templates = new ObservableCollection<ITimer>();
            Groups = new ObservableCollection<IGroup>();
            Timer.CollectionChanged += OnTimerListChanged;
        }
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Properties
        /// <summary>
        /// Every timer, devices and templates; Devices and Templates follow this list.
        /// </summary>
        public ObservableCollection<ITimer> Timer
        {
            get { return DataManager.Instance.TimerList; }
        }

        public ObservableCollection<ITimer> Devices { get; }

        public ObservableCollection<ITimer> Templates { get; }

        public ObservableCollection<ILanGateway> LanGateways
        {
            get { return _lanGatewayManager.LanGateways; }
        }

        public ObservableCollection<IGroup> Groups { get; private set; }

        /// <summary>
        /// The timer types read from TimerTypes.csv, the patterns new timers are made from.
        /// </summary>
        public List<ITimer> TemplateTimer
        {
            get { return DataManager.Instance.TemplateTimerList; }
        }

        public ITimer SelectedTimer
        {
            get { return DataManager.Instance.SelectedTimer; }
        }

        public ILanGateway SelectedLanGateway
        {
            get { return DataManager.Instance.SelectedLanGateway; }
        }

        public Guid LastChangedTimeCommandId { get; set; }

        public DateRange LastChangedDateRange { get; set; }

        /// <summary>
        /// Memory places the selected timer's program takes (one per program, date range and time
        /// command).
        /// </summary>
        public int UsedMemorySpace
        {
            get { return SelectedTimer?.TimerProgram?.UsedMemory ?? 0; }
        }

        public int MemoryLeft
        {
            get { return (SelectedTimer?.TimerProperties?.MemorySpaces ?? 0) - UsedMemorySpace; }
        }

        public int UsedProgramsWithoutDate
        {
            get { return SelectedTimer?.TimerProgram?.SwitchingProgramsWithoutDate ?? 0; }
        }

        public int UsedProgramsWithDate
        {
            get { return SelectedTimer?.TimerProgram?.SwitchingProgramsWithDate ?? 0; }
        }

        public int UsedTotalPrograms
        {
            get { return SelectedTimer?.TimerProgram?.TotalSwitchingPrograms ?? 0; }
        }

        /// <summary>
        /// A program with date ranges needs room under both the dated and the total limit of the
        /// timer type, and free memory.
        /// </summary>
        public bool IsNewSwitchingProgramWithDateAllowed
        {
            get
            {
                return SelectedTimer?.TimerProperties != null &&
                       UsedProgramsWithDate < SelectedTimer.TimerProperties.MaxNumberProgramsWithDate &&
                       IsNewSwitchingProgramWithoutDateAllowed;
            }
        }

        public bool IsNewSwitchingProgramWithoutDateAllowed
        {
            get
            {
                return SelectedTimer?.TimerProperties != null &&
                       UsedTotalPrograms < SelectedTimer.TimerProperties.MaxTotalNumberOfPrograms &&
                       MemoryLeft > 0;
            }
        }
        #endregion

        #region Initialize
        /// <summary>
        /// Loads the timer types, the timers, the LAN gateways and the groups from the file system
        /// of the application context (FileService.Initialize must have run).
        /// </summary>
        public void Initialize()
        {
            DataManager.Instance.TemplateTimerList = CSVHelper.GetTemplateTimer();

            if (Timer != null)
            {
                Timer.CollectionChanged -= OnTimerListChanged;
            }
            DataManager.Instance.TimerList = new ObservableCollection<ITimer>(_timerManager.GetTimerList());
            Timer.CollectionChanged += OnTimerListChanged;
            UpdateTimerLists();

            _lanGatewayManager.GetLanGateways();
            Groups = new ObservableCollection<IGroup>(CSVHelper.GetGroups());

            DataManager.Instance.SelectedTimer = null;
            DataManager.Instance.SelectedLanGateway = null;

            Logger.Write(Level.Info, $"{nameof(DataService)}->{nameof(Initialize)}: {Timer.Count} timers, {TemplateTimer.Count} timer types, {LanGateways.Count} LAN gateways, {Groups.Count} groups");

            NotifyPropertyChanged(nameof(Timer));
            NotifyPropertyChanged(nameof(Templates));
            NotifyPropertyChanged(nameof(LanGateways));
            NotifyPropertyChanged(nameof(Groups));
        }
        #endregion

        #region Selection
        /// <summary>
        /// Guid.Empty or an unknown id clears the selection; LAN timers can be selected too.
        /// </summary>
        public void SetSelectedTimer(Guid timerId)
        {
            DataManager.Instance.SelectedTimer = GetTimerById(timerId);
            ResetLastChangedInfo();
            NotifyPropertyChanged(nameof(SelectedTimer));
        }

        public void SetSelectedLanGateway(Guid lanGatewayId)
        {
            DataManager.Instance.SelectedLanGateway = GetLanGatewayById(lanGatewayId);
            NotifyPropertyChanged(nameof(SelectedLanGateway));
        }

        /// <summary>
        /// Called once the type of the connected timer is read: the selected timer takes the
        /// properties of its timer type (the OEM type first, else the generic type) and one channel
        /// per channel of the type.
        /// </summary>
        public void SetSelectedTimerType(DeviceInfo type)
        {
            ITimer timer = SelectedTimer;
            if (timer == null || type == null)
            {
                return;
            }

            ITimer timerType = type.OemTimerType != OemTimerType.Unknown
                ? TemplateTimer.FirstOrDefault(x => x.TimerProperties.OemTimerType == type.OemTimerType)
                : TemplateTimer.FirstOrDefault(x => x.TimerProperties.TimerType == type.TimerType);
            if (timerType != null && (timer.TimerProperties == null || !timer.TimerProperties.IsEqual(timerType.TimerProperties)))
            {
                timer.TimerProperties = timerType.TimerProperties.Clone();
            }

            if (timer.TimerProperties != null)
            {
                timer.TimerProperties.FirmwareVersion = type.FirmwareVersion;
                if (timer.TimerSettings.TimerChannels == null || timer.TimerSettings.TimerChannels.Count != timer.TimerProperties.ChannelCount)
                {
                    var channels = new ObservableCollection<IChannel>();
                    for (int i = 0; i < timer.TimerProperties.ChannelCount; i++)
                    {
                        channels.Add(new Channel(i));
                    }
                    timer.TimerSettings.TimerChannels = channels;
                    timer.TimerSettings.UpdateChannels();
                }
            }

            SaveTimer(timer);
            NotifyPropertyChanged(nameof(SelectedTimer));
        }
        #endregion

        #region Timers and templates
        public ITimer GetTimerById(Guid timerId)
        {
            return _timerManager.GetTimerById(timerId);
        }

        /// <summary>
        /// Adds to memory only; an id already in the list gives false.
        /// </summary>
        public bool AddTimer(ITimer timer)
        {
            bool added = _timerManager.AddTimer(timer);
            if (added)
            {
                NotifyPropertyChanged(nameof(Timer));
            }
            return added;
        }

        /// <summary>
        /// A timer connected to a LAN gateway is stored in the gateway's file, so the gateway is
        /// saved for it.
        /// </summary>
        public bool SaveTimer(ITimer timer)
        {
            if (timer == null)
            {
                return false;
            }

            ILanGateway lanGateway = GetLanGatewayByTimerId(timer.TimerID);
            bool saved = lanGateway != null ? SaveLanGateway(lanGateway) : _timerManager.SaveTimer(timer);
            if (saved && timer.TimerProgram != null)
            {
                timer.TimerProgram.HasChanged = false;
            }

            // A timer can turn from a template into a device and back (ApplyTimerTemplate).
            UpdateTimerLists();
            return saved;
        }

        public bool SaveSelectedTimer()
        {
            return SaveTimer(SelectedTimer);
        }

        public void DeleteTimer(Guid timerId)
        {
            _timerManager.DeleteTimer(timerId);
            NotifyPropertyChanged(nameof(Timer));
        }

        /// <summary>
        /// Removes the timers found in their bootloader ("TimerUpdate"); they are never saved.
        /// </summary>
        public void DeleteBootloader()
        {
            foreach (ITimer timer in Timer.Where(x => "TimerUpdate".Equals(x.Name)).ToList())
            {
                Timer.Remove(timer);
            }
            NotifyPropertyChanged(nameof(Timer));
        }

        /// <summary>
        /// Makes a new template timer of the given timer type under a free name, with the
        /// application's settings, and saves it.
        /// </summary>
        public Guid CreateTimerTemplate(ITimer templateTimer)
        {
            ITimer timer = templateTimer.Clone();
            timer.IsTimerTemplate = true;
            ApplyApplicationSettings(timer);
            AddNamedTimer(timer);
            return timer.TimerID;
        }

        public void CreateTemplateFromTimer(ITimer timer)
        {
            AddNamedTimer(timer.CloneTimerAsTemplate());
        }

        public ITimer AddTimerCopy(ITimer timer)
        {
            ITimer copy = timer.Clone();
            AddNamedTimer(copy);
            return copy;
        }

        public ITimer ImportTemplate(string xmlContent)
        {
            return xmlContent == null ? null : DataHelper.ImportTemplate(xmlContent, this);
        }

        public bool CheckTimerType(ITimer timer, TimerType type)
        {
            return DataHelper.CheckTimerType(timer, type);
        }

        public OemTimerType GetOemTypeFromId(int typeID)
        {
            return Enum.IsDefined(typeof(OemTimerType), typeID) ? (OemTimerType)typeID : OemTimerType.Unknown;
        }

        public bool HasTimerSettingsChanged()
        {
            return SelectedTimer?.TimerSettings?.HasChanged ?? false;
        }

        public void SetTimerSettingsChanged(bool changed)
        {
            if (SelectedTimer?.TimerSettings != null)
            {
                SelectedTimer.TimerSettings.HasChanged = changed;
            }
        }

        /// <summary>
        /// Rebuilds the selected timer's channel list so new channel names show everywhere.
        /// </summary>
        public void UpdateChannelNames()
        {
            SelectedTimer?.TimerSettings?.UpdateChannels();
            NotifyPropertyChanged(nameof(SelectedTimer));
        }

        public void UpdateChannelExtensions(ITimer timer, int channelCount)
        {
            DataHelper.UpdateChannelExtensions(timer, channelCount);
        }

        public Task UpdateChannelsData(IConnectionManager connection, string bluetoothAddress, ObservableCollection<IChannel> channels)
        {
            return DataHelper.UpdateChannelsData(connection, bluetoothAddress, channels);
        }

        public Task UpdateChannelData(IConnectionManager connection, string bluetoothAddress, IChannel channel)
        {
            return DataHelper.UpdateChannelData(connection, bluetoothAddress, channel);
        }

        /// <summary>
        /// True when the selected timer can be reached: over Bluetooth, or through its LAN
        /// gateway in the LAN or the cloud.
        /// </summary>
        public bool IsConnectionAvailable()
        {
            if (SelectedTimer == null)
            {
                return false;
            }

            ILanGateway lanGateway = GetLanGatewayByTimerId(SelectedTimer.TimerID);
            return SelectedTimer.OnlineState || (lanGateway != null && (lanGateway.LanOnlineState || lanGateway.AwsOnlineState));
        }

        public void UpdateProperty(string propertyName)
        {
            NotifyPropertyChanged(propertyName);
        }

        private void AddNamedTimer(ITimer timer)
        {
            AddTimer(timer);
            timer.Name = DataHelper.DefaultTimerName(timer.Name, Timer);
            SaveTimer(timer);
        }

        private static void ApplyApplicationSettings(ITimer timer)
        {
            IApplicationSettings settings = ApplicationContext.Instance.Settings;
            if (settings != null && timer.TimerSettings != null)
            {
                DataHelper.ApplyAppSettingsToTimerSettings(timer.TimerSettings, settings);
            }
        }

        private void OnTimerListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateTimerLists();
        }

        /// <summary>
        /// Keeps Devices and Templates equal to the timers of Timer that are, or are not, templates.
        /// </summary>
        private void UpdateTimerLists()
        {
            UpdateTimerList(Devices, Timer.Where(x => !x.IsTimerTemplate).ToList());
            UpdateTimerList(Templates, Timer.Where(x => x.IsTimerTemplate).ToList());
        }

        private static void UpdateTimerList(ObservableCollection<ITimer> list, List<ITimer> timers)
        {
            foreach (ITimer timer in list.Except(timers).ToList())
            {
                list.Remove(timer);
            }
            foreach (ITimer timer in timers.Except(list).ToList())
            {
                list.Add(timer);
            }
        }
        #endregion

        #region Switching programs and time commands
        public ISwitchingProgram GetSwitchingProgramById(Guid switchingProgramId)
        {
            return SelectedTimer?.TimerProgram?.SwitchingPrograms.FirstOrDefault(x => x.Id.Equals(switchingProgramId));
        }

        public ISwitchingProgram GetSwitchingProgramByTimeCommandId(Guid timeCommandId)
        {
            return SelectedTimer?.TimerProgram?.SwitchingPrograms.FirstOrDefault(x => x.TimeCommands.Any(y => y.Id.Equals(timeCommandId)));
        }

        public ITimeCommand GetTimeCommandById(Guid timeCommandId)
        {
            return GetSwitchingProgramByTimeCommandId(timeCommandId)?.TimeCommands.First(x => x.Id.Equals(timeCommandId));
        }

        /// <summary>
        /// Replaces the command with the same id, or adds it if the timer has memory left.
        /// </summary>
        public bool SaveTimeCommandToSwitchingProgram(ITimeCommand timeCommand, Guid switchingProgramId)
        {
            ISwitchingProgram switchingProgram = GetSwitchingProgramById(switchingProgramId);
            if (switchingProgram == null || timeCommand == null)
            {
                return false;
            }

            ITimeCommand stored = switchingProgram.TimeCommands.FirstOrDefault(x => x.Id.Equals(timeCommand.Id));
            if (stored != null)
            {
                switchingProgram.TimeCommands[switchingProgram.TimeCommands.IndexOf(stored)] = timeCommand;
            }
            else if (MemoryLeft > 0)
            {
                switchingProgram.TimeCommands.Add(timeCommand);
            }
            else
            {
                return false;
            }

            LastChangedTimeCommandId = timeCommand.Id;
            OnProgramChanged();
            return true;
        }

        public bool DeleteTimeCommand(Guid timeCommandId)
        {
            ISwitchingProgram switchingProgram = GetSwitchingProgramByTimeCommandId(timeCommandId);
            if (switchingProgram == null)
            {
                return false;
            }

            switchingProgram.TimeCommands.Remove(switchingProgram.TimeCommands.First(x => x.Id.Equals(timeCommandId)));
            OnProgramChanged();
            return true;
        }

        /// <summary>
        /// The date range is found by its values, as the editors work on copies.
        /// </summary>
        public bool DeleteDateRange(Guid switchingProgramId, DateRange dateRange)
        {
            DateRange stored = GetSwitchingProgramById(switchingProgramId)?.DateRanges.FirstOrDefault(x => x == dateRange || IsSameDateRange(x, dateRange));
            if (stored == null)
            {
                return false;
            }

            GetSwitchingProgramById(switchingProgramId).DateRanges.Remove(stored);
            LastChangedDateRange = null;
            OnProgramChanged();
            return true;
        }

        /// <summary>
        /// A new program is added only while the timer type allows one more (with or without date);
        /// an existing one is replaced by id.
        /// </summary>
        public bool SaveSwitchingProgram(ISwitchingProgram switchingProgram, bool newProgram)
        {
            ObservableCollection<ISwitchingProgram> switchingPrograms = SelectedTimer?.TimerProgram?.SwitchingPrograms;
            if (switchingPrograms == null || switchingProgram == null)
            {
                return false;
            }

            ISwitchingProgram stored = switchingPrograms.FirstOrDefault(x => x.Id.Equals(switchingProgram.Id));
            if (stored != null)
            {
                switchingPrograms[switchingPrograms.IndexOf(stored)] = switchingProgram;
            }
            else if (newProgram && (switchingProgram.WithDate ? IsNewSwitchingProgramWithDateAllowed : IsNewSwitchingProgramWithoutDateAllowed))
            {
                switchingPrograms.Add(switchingProgram);
            }
            else
            {
                return false;
            }

            OnProgramChanged();
            return true;
        }

        public void UpdateSwitchingProgramPriority(ISwitchingProgram switchingProgram)
        {
            ISwitchingProgram stored = GetSwitchingProgramById(switchingProgram.Id);
            if (stored != null)
            {
                stored.Priority = switchingProgram.Priority;
                stored.PriorityCode = switchingProgram.PriorityCode;
                OnProgramChanged();
            }
        }

        /// <summary>
        /// Adds a copy (new ids) whose time commands all switch only the given channel.
        /// </summary>
        public bool CopySwitchingProgramToChannel(Guid switchingProgramId, int channelId, string programNameShort)
        {
            ISwitchingProgram source = GetSwitchingProgramById(switchingProgramId);
            if (source == null)
            {
                return false;
            }

            ISwitchingProgram copy = source.CopyAsNewObject();
            copy.Name = programNameShort;
            foreach (ITimeCommand timeCommand in copy.TimeCommands)
            {
                timeCommand.Channels = new SortedObservableCollection<int>(new[] { channelId }, new IntegerComparer());
            }

            return copy.UsedMemory <= MemoryLeft && SaveSwitchingProgram(copy, true);
        }

        public bool DeleteSwitchingProgram(Guid switchingProgramId)
        {
            ISwitchingProgram switchingProgram = GetSwitchingProgramById(switchingProgramId);
            if (switchingProgram == null)
            {
                return false;
            }

            SelectedTimer.TimerProgram.SwitchingPrograms.Remove(switchingProgram);
            OnProgramChanged();
            return true;
        }

        public string DefaultProgramName(string programName, ObservableCollection<ISwitchingProgram> switchingPrograms)
        {
            return DataHelper.DefaultProgramName(programName, switchingPrograms);
        }

        public void ResetLastChangedInfo()
        {
            LastChangedTimeCommandId = Guid.Empty;
            LastChangedDateRange = null;
        }

        /// <summary>
        /// Marks the selected timer's program as changed and tells the views (charts, memory and
        /// program counts).
        /// </summary>
        private void OnProgramChanged()
        {
            SelectedTimer.TimerProgram.HasChanged = true;
            SelectedTimer.LastModified = DateTime.Now.Ticks;

            NotifyPropertyChanged(nameof(UsedMemorySpace));
            NotifyPropertyChanged(nameof(MemoryLeft));
            NotifyPropertyChanged(nameof(UsedProgramsWithDate));
            NotifyPropertyChanged(nameof(UsedProgramsWithoutDate));
            NotifyPropertyChanged(nameof(UsedTotalPrograms));
            NotifyPropertyChanged(nameof(IsNewSwitchingProgramWithDateAllowed));
            NotifyPropertyChanged(nameof(IsNewSwitchingProgramWithoutDateAllowed));
            NotifyPropertyChanged(nameof(SelectedTimer));
        }

        private static bool IsSameDateRange(DateRange first, DateRange second)
        {
            return second != null && first.Name == second.Name &&
                   first.StartDate == second.StartDate && first.EndDate == second.EndDate &&
                   first.StartYearIsWildcard == second.StartYearIsWildcard && first.StartMonthIsWildcard == second.StartMonthIsWildcard &&
                   first.EndYearIsWildcard == second.EndYearIsWildcard && first.EndMonthIsWildcard == second.EndMonthIsWildcard;
        }
        #endregion

        #region Groups
        /// <summary>
        /// A new group without timers that is not yet stored; AddGroup stores it.
        /// </summary>
        public IGroup NewGroup(string groupName)
        {
            return new Group(groupName) { TimerList = new ObservableCollection<Guid>() };
        }

        public void AddGroup(IGroup group)
        {
            Groups.Add(group);
            SaveGroup(group);
            NotifyPropertyChanged(nameof(Groups));
        }

        public bool SaveGroup(IGroup group)
        {
            return ApplicationContext.Instance.FileSystem.SaveFile(DataHelper.GetGroupsPathById(group.GroupId), group.ToXml());
        }

        public void DeleteGroup(Guid groupId)
        {
            IGroup group = GetGroupById(groupId);
            if (group != null)
            {
                Groups.Remove(group);
            }
            ApplicationContext.Instance.FileSystem.DeleteFile(DataHelper.GetGroupsPathById(groupId));
            NotifyPropertyChanged(nameof(Groups));
        }

        public IGroup GetGroupById(Guid groupId)
        {
            return Groups.FirstOrDefault(x => x.GroupId.Equals(groupId));
        }

        public IGroup GetGroupByTimerId(Guid timerId)
        {
            return Groups.FirstOrDefault(x => x.TimerList.Contains(timerId));
        }

        public bool IsTimerInGroup(Guid timerId)
        {
            return GetGroupByTimerId(timerId) != null;
        }
        #endregion

        #region LAN gateways
        public ILanGateway GetLanGatewayById(Guid lanGatewayId)
        {
            return _lanGatewayManager.GetLanGatewayById(lanGatewayId);
        }

        public ILanGateway GetLanGatewayByTimerId(Guid timerId)
        {
            return _lanGatewayManager.GetLanGatewayByTimerId(timerId);
        }

        public bool AddLanGateway(ILanGateway lanGateway)
        {
            bool added = _lanGatewayManager.AddLanGateway(lanGateway);
            NotifyPropertyChanged(nameof(LanGateways));
            return added;
        }

        public bool SaveLanGateway(ILanGateway lanGateway)
        {
            return lanGateway != null && _lanGatewayManager.SaveLanGateway(lanGateway);
        }

        public bool SaveSelectedLanGateway()
        {
            return SaveLanGateway(SelectedLanGateway);
        }

        public bool DeleteLanGateway(Guid lanGatewayId)
        {
            bool deleted = _lanGatewayManager.DeleteLanGateway(lanGatewayId);
            NotifyPropertyChanged(nameof(LanGateways));
            return deleted;
        }

        /// <summary>
        /// The gateway took the settings sent to it: it is up to date and saved.
        /// </summary>
        public void LanGatewayUpdated(ILanGateway selectedLanGateway)
        {
            selectedLanGateway.LastTransmitted = DateTime.Now.Ticks;
            SaveLanGateway(selectedLanGateway);
            NotifyPropertyChanged(nameof(SelectedLanGateway));
        }

        /// <summary>
        /// The gateways' online states were checked; the views read the list again.
        /// </summary>
        public void UpdateLanGatewayList()
        {
            NotifyPropertyChanged(nameof(LanGateways));
        }

        /// <summary>
        /// A gateway found in the LAN or the cloud: a known one (same id or MAC address) takes the
        /// found data, an unknown one is added; both are saved.
        /// </summary>
        private void StoreFoundLanGateway(ILanGateway found, bool fromCloud)
        {
            ILanGateway lanGateway = LanGateways.FirstOrDefault(x => x.LanGatewayId.Equals(found.LanGatewayId) ||
                (!string.IsNullOrEmpty(found.BluetoothAddress) && found.BluetoothAddress.Equals(x.BluetoothAddress)));
            if (lanGateway == null)
            {
                lanGateway = found;
                _lanGatewayManager.AddLanGateway(lanGateway);
            }
            else if (found.IsFromStatus)
            {
                lanGateway.ApplyStatus(found);
            }
            else
            {
                lanGateway.OverrideSettings(found);
            }

            if (fromCloud)
            {
                lanGateway.AwsOnlineState = true;
                lanGateway.ConnectedToAws = true;
            }
            else
            {
                lanGateway.LanOnlineState = true;
            }

            SaveLanGateway(lanGateway);
            NotifyPropertyChanged(nameof(LanGateways));
        }
        #endregion

        #region Astro and holidays
        public bool SaveAstro(string filePath, int year, string[] columnNames, ITimerSettings timerSettings)
        {
            return CSVHelper.SaveAstro(filePath, year, columnNames, timerSettings);
        }

        public bool SaveAstro(string filePath, int year, string[] columnNames, ILanGatewaySettings lanGatewaySettings)
        {
            return CSVHelper.SaveAstro(filePath, year, columnNames, lanGatewaySettings);
        }

        /// <summary>
        /// Fixed holidays, dated in the current year.
        /// </summary>
        public List<IHolidayCalculation> GetFixedHolidaysByCountry(string countryName, string region)
        {
            return new HolidaysForCountry(DateTime.Now.Year, countryName, region).GetHolidays(true);
        }

        public List<IHolidayCalculation> GetFloatingHolidaysByCountry(int startYear, int endYear, string countryName, string region)
        {
            var holidays = new List<IHolidayCalculation>();
            for (int year = startYear; year <= endYear; year++)
            {
                holidays.AddRange(new HolidaysForCountry(year, countryName, region).GetHolidays(false));
            }
            return holidays;
        }

        public List<string> GetCountries()
        {
            _holidays = new HolidaysForCountry();
            return _holidays.GetCountries();
        }

        /// <summary>
        /// The regions are known once the countries are read.
        /// </summary>
        public List<string> GetRegionsForCountry(string country)
        {
            if (_holidays == null)
            {
                GetCountries();
            }
            return _holidays.GetRegions(country);
        }
        #endregion

        #region Connections
        /// <summary>
        /// Found timers join the device list, programs and settings read from the device land in
        /// the store.
        /// </summary>
        public void SubscribeToBluetoothConnection(ITimerConnection connection)
        {
            connection.TimerDiscovered += (s, e) => OnContext(() => OnTimerDiscovered(e));
            connection.TimerOffline += (s, e) => OnContext(() => OnTimerOffline(e));
            connection.TimerProgramReceived += (s, e) => OnContext(() => OnTimerProgramReceived(e));
            connection.TimerSettingsReceived += (s, e) => OnContext(() => SaveTimer(e.Timer));
        }

        public void SubscribeToLanConnection(ILanConnection connection)
        {
            connection.LanGatewayDiscovered += (s, e) => OnContext(() => StoreFoundLanGateway(e.LanGateway, false));
        }

        public void SubscribeToAwsConnection(IAwsConnection connection)
        {
            connection.AddSuccessful += (s, e) => OnContext(() => StoreFoundLanGateway(e.LanGateway, true));
            connection.DeviceOffline += (s, e) => OnContext(() => OnAwsDeviceOffline(e));
            connection.ProgramReceived += (s, e) => OnContext(() => OnTimerProgramReceived(e));
        }

        private void OnTimerDiscovered(DeviceDiscoveredEventArgs e)
        {
            ITimer timer = Devices.FirstOrDefault(x => e.Address.Equals(((ITalentoDevice)x).BluetoothAddress));
            if (timer == null)
            {
                timer = new Base.Timer(e.DeviceName)
                {
                    BluetoothAddress = e.Address,
                    BluetoothName = e.DeviceName,
                    NativeMac = e.NativeMac,
                    TypeID = e.TypeID,
                    TimerProperties = DataHelper.DefaultTimerProperties()
                };
                ApplyApplicationSettings(timer);
                timer.OnlineState = true;
                AddTimer(timer);
            }
            else if (!timer.OnlineState)
            {
                timer.OnlineState = true;
                NotifyPropertyChanged(nameof(Timer));
            }
        }

        private void OnTimerOffline(DeviceDisconnectedEventArgs e)
        {
            ITimer timer = Devices.FirstOrDefault(x => e.Address != null && e.Address.Equals(((ITalentoDevice)x).BluetoothAddress));
            if (timer != null && timer.OnlineState)
            {
                timer.OnlineState = false;
                NotifyPropertyChanged(nameof(Timer));
            }
        }

        /// <summary>
        /// The program read from the device (Bluetooth or cloud) becomes the selected timer's
        /// program; a failed read (null) changes nothing.
        /// </summary>
        private void OnTimerProgramReceived(TimerProgramReceivedEventArgs e)
        {
            if (e.TimerProgram == null || SelectedTimer == null)
            {
                return;
            }

            SelectedTimer.TimerProgram = e.TimerProgram;
            SaveSelectedTimer();
            NotifyPropertyChanged(nameof(SelectedTimer));
        }

        private void OnAwsDeviceOffline(DeviceOfflineEventArgs e)
        {
            ILanGateway lanGateway = GetLanGatewayById(e.LanGatewayId);
            if (lanGateway != null)
            {
                lanGateway.AwsOnlineState = false;
                NotifyPropertyChanged(nameof(LanGateways));
            }
        }

        /// <summary>
        /// Runs on the service's thread what a connection reports from another one.
        /// </summary>
        private void OnContext(Action action)
        {
            if (_synchronizationContext == null || System.Threading.SynchronizationContext.Current == _synchronizationContext)
            {
                action();
            }
            else
            {
                _synchronizationContext.Send(x => action(), null);
            }
        }
        #endregion

        #region INotifyPropertyChanged
        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
