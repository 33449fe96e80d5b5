/*
 * Declares the data contract for timers, templates, groups, LAN gateways, switching programs and
 * their time commands, along with holiday lookups, astro export and connection subscriptions.
 * Entities are addressed by Guid throughout. Selection is state kept behind the interface:
 * SelectedTimer and SelectedLanGateway have no setters and change only through SetSelectedTimer
 * and SetSelectedLanGateway. Most save, add and delete calls report their outcome as a bool rather
 * than throwing. The ObservableCollection properties raise CollectionChanged, so bound views see
 * items added or removed.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Welnodex.V16.Core.Interfaces.Services
{
    public interface IDataService
    {
        void Initialize();

        /// <summary>
        /// Timer, Devices and Templates all hold ITimer items, so a template uses the same type as
        /// a real timer.
        /// </summary>
        ObservableCollection<ITimer> Timer { get; }
        ObservableCollection<ITimer> Devices { get; }
        ObservableCollection<ITimer> Templates { get; }
        ObservableCollection<ILanGateway> LanGateways { get; }

        ObservableCollection<IGroup> Groups { get; }

        /// <summary>
        /// Unlike the collections above, this is a plain List and raises no change notifications
        /// when items are added or removed.
        /// </summary>
        List<ITimer> TemplateTimer { get; }

        ITimer SelectedTimer { get; }
        /// <summary>
        /// Selection is made by id, not by passing an object, and the getter above has no setter.
        /// </summary>
        void SetSelectedTimer(Guid timerId);
        ILanGateway SelectedLanGateway { get; }

        IGroup NewGroup(string groupName);

        void SetSelectedLanGateway(Guid lanGatewayId);

        /// <summary>
        /// Returns the Guid of the created template, whereas CreateTemplateFromTimer below returns
        /// nothing.
        /// </summary>
        Guid CreateTimerTemplate(ITimer templateTimer);
        void CreateTemplateFromTimer(ITimer timer);

        ITimeCommand GetTimeCommandById(Guid timeCommandId);
        /// <summary>
        /// The time command is attached to the switching program with the given id, and the bool
        /// reports the result.
        /// </summary>
        bool SaveTimeCommandToSwitchingProgram(
            ITimeCommand timeCommand,
            Guid switchingProgramId
        );
        bool DeleteTimeCommand(Guid timeCommandId);
        bool DeleteDateRange(Guid switchingProgramId, DateRange dateRange);

        ISwitchingProgram GetSwitchingProgramById(Guid switchingProgramId);
        bool SaveSwitchingProgram(ISwitchingProgram switchingProgram, bool newProgram);
        void UpdateSwitchingProgramPriority(ISwitchingProgram switchingProgram);
        bool CopySwitchingProgramToChannel(
            Guid switchingProgramId,
            int channelId,
            string programNameShort
        );
        bool DeleteSwitchingProgram(Guid switchingProgramId);
        ISwitchingProgram GetSwitchingProgramByTimeCommandId(Guid timeCommandId);

        bool SaveTimer(ITimer timer);
        bool SaveGroup(IGroup group);
        bool SaveLanGateway(ILanGateway lanGateway);
        bool SaveSelectedTimer();
        bool SaveSelectedLanGateway();
        /// <summary>
        /// The two SaveAstro overloads differ only in their settings argument: one takes timer
        /// settings, the other LAN gateway settings.
        /// </summary>
        bool SaveAstro(
            string filePath,
            int year,
            string[] columnNames,
            ITimerSettings timerSettings
        );
        bool SaveAstro(
            string filePath,
            int year,
            string[] columnNames,
            ILanGatewaySettings lanGatewaySettings
        );

        bool AddTimer(ITimer timer);
        void AddGroup(IGroup group);

        bool IsTimerInGroup(Guid timerId);
        ITimer AddTimerCopy(ITimer timer);
        void DeleteTimer(Guid timerId);
        void DeleteGroup(Guid groupId);
        void DeleteBootloader();
        void UpdateChannelNames();

        ITimer GetTimerById(Guid timerId);
        IGroup GetGroupById(Guid groupId);
        IGroup GetGroupByTimerId(Guid timerId);

        List<IHolidayCalculation> GetFixedHolidaysByCountry(string countryName, string region);

        /// <summary>
        /// Floating holidays take a start and end year because their dates change from year to
        /// year, while fixed holidays above need only country and region.
        /// </summary>
        List<IHolidayCalculation> GetFloatingHolidaysByCountry(
            int startYear,
            int endYear,
            string countryName,
            string region
        );

        List<string> GetCountries();
        List<string> GetRegionsForCountry(string country);
        void SubscribeToBluetoothConnection(ITimerConnection connection);
        void SubscribeToLanConnection(ILanConnection connection);
        void SubscribeToAwsConnection(IAwsConnection connection);

        int UsedMemorySpace { get; }
        int MemoryLeft { get; }

        /// <summary>
        /// These counts pair with IsNewSwitchingProgramWithDateAllowed and
        /// IsNewSwitchingProgramWithoutDateAllowed further down.
        /// </summary>
        int UsedProgramsWithoutDate { get; }
        int UsedProgramsWithDate { get; }
        void LanGatewayUpdated(ILanGateway selectedLanGateway);

        int UsedTotalPrograms { get; }

        void SetSelectedTimerType(DeviceInfo type);
        bool IsConnectionAvailable();
        /// <summary>
        /// The event is declared here rather than inherited from INotifyPropertyChanged, so code
        /// typed as IDataService can subscribe without a cast.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The changed flag is set explicitly through SetTimerSettingsChanged, not derived from the
        /// settings themselves.
        /// </summary>
        bool HasTimerSettingsChanged();
        void SetTimerSettingsChanged(bool changed);
        ITimer ImportTemplate(string xmlContent);
        string DefaultProgramName(string programName, ObservableCollection<ISwitchingProgram> switchingPrograms);
        /// <summary>
        /// Both channel updates are async and take a connection manager plus a Bluetooth address;
        /// this one takes a whole collection, the next a single channel.
        /// </summary>
        Task UpdateChannelsData(IConnectionManager connection, string bluetoothAddress, ObservableCollection<IChannel> channels);
        Task UpdateChannelData(IConnectionManager connection, string bluetoothAddress, IChannel channel);

        void UpdateChannelExtensions(ITimer timer,  int channelCount);

        void UpdateLanGatewayList();

        bool CheckTimerType(ITimer timer, TimerType type);
        bool IsNewSwitchingProgramWithDateAllowed { get; }
        bool IsNewSwitchingProgramWithoutDateAllowed { get; }

        /// <summary>
        /// Both last-changed values have public setters, and ResetLastChangedInfo is a separate
        /// call that takes no arguments.
        /// </summary>
        Guid LastChangedTimeCommandId { get; set; }
        DateRange LastChangedDateRange { get; set; }

        void ResetLastChangedInfo();       

        void UpdateProperty(string propertyName);

        bool AddLanGateway(ILanGateway lanGateway);

        ILanGateway GetLanGatewayById(Guid lanGatewayId);
        ILanGateway GetLanGatewayByTimerId(Guid timerId);
        bool DeleteLanGateway(Guid lanGatewayId);

        OemTimerType GetOemTypeFromId(int typeID);
    }
}
