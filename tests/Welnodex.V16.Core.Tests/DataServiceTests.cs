/*
 * Exercises DataService the way the view models use it. The tests cover timers made from type
 * templates, switching programs, time commands, date ranges, memory and program limits, groups,
 * and a gateway linked through the cloud. xUnit builds a new instance for each test, so the
 * constructor gives every test its own temp folder, initialises FileService over it and starts a
 * DataService. Persistence is checked through StartDataService, which starts another DataService
 * over the same files and reads what the first one saved. Most tests begin with NewSelectedTimer,
 * because the program and command calls work on the selected timer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Connection.Timer.AWSIoT;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Services;
using Xunit;

namespace Welnodex.V16.Core.Tests
{
    /// <summary>
    /// The data service as the view models use it: started like the file system module does
    /// (FileService, then DataService) over a file system in a temp folder.
    /// </summary>
    [Collection(TempFileSystem.Collection)]
    public class DataServiceTests
    {
        /// <summary>
        /// The field is created per test instance, so each test writes into its own temp folder.
        /// </summary>
        private readonly TempFileSystem _fileSystem = new TempFileSystem();
        private readonly IFileService _fileService = new FileService();
        private readonly IDataService _dataService;

        public DataServiceTests()
        {
            // Runs before StartDataService, so the data service starts over this test's folder.
            _fileService.Initialize(OEMVersion.Welnodex, _fileSystem, true);
            _dataService = StartDataService();
        }

        [Fact]
        public void ProgramWithTwoCommandsOnNewTimerFromTemplateIsSavedAndReloadedEqual()
        {
            var timerId = NewSelectedTimer();
            // DefaultProgramName takes a base name and the timer's current programs. With no
            // programs yet it gives Program1, as asserted at the end of the test.
            var program = new SwitchingProgram { Name = _dataService.DefaultProgramName("Program", _dataService.SelectedTimer.TimerProgram.SwitchingPrograms) };
            program.TimeCommands.Add(Command(CommandType.On, 6, 0, DayOfWeek.Monday));
            program.TimeCommands.Add(Command(CommandType.Off, 22, 1, DayOfWeek.Friday));

            // Both saves must succeed before the bytes are captured, because the reload below is
            // compared against this state.
            Assert.True(_dataService.SaveSwitchingProgram(program, true));
            Assert.True(_dataService.SaveSelectedTimer());
            var saved = QueueGenerator.TimerProgramToByte(_dataService.SelectedTimer.TimerProgram);

            // The new timer is found by id among a fresh service's Templates. Its name is the type
            // name, B25.
            var timer = StartDataService().Templates.Single(x => x.TimerID == timerId);
            Assert.Equal("B25", timer.Name);
            Assert.Equal(saved, QueueGenerator.TimerProgramToByte(timer.TimerProgram));
            Assert.Equal("Program1", timer.TimerProgram.SwitchingPrograms.Single().Name);
        }

        [Fact]
        public void TimersFromTemplatesOwnTheirLocationAndDaylightSavingTime()
        {
            // Two timers made from the same B25 template. Their settings must be separate objects,
            // both from each other and from the application settings.
            var first = _dataService.GetTimerById(_dataService.CreateTimerTemplate(TypeTemplate(OemTimerType.B25))).TimerSettings;
            var second = _dataService.GetTimerById(_dataService.CreateTimerTemplate(TypeTemplate(OemTimerType.B25))).TimerSettings;
            var application = ApplicationContext.Instance.Settings;
            var before = (second.Gps.Longitude, second.Gps.Latitude, second.DaylightSavingTime.Mode);

            // The settings pages edit these objects in place.
            first.Gps.Longitude = 151.2;
            first.DaylightSavingTime.Mode = DaylightSavingTimeMode.Kalib2;
            // The application's latitude is changed to check that the edit reaches neither timer.
            application.GeoData.Latitude = -33.9;

            // The second timer keeps its old location and mode, so neither the first timer's edits
            // nor the application's change reached it.
            Assert.Equal(before, (second.Gps.Longitude, second.Gps.Latitude, second.DaylightSavingTime.Mode));
            // The application's longitude and mode still equal the untouched timer's values, so
            // the first timer's edits did not write back into the application settings.
            Assert.Equal((before.Longitude, before.Mode), (application.GeoData.Longitude, application.DaylightSavingTime.Mode));
            // What the print of a new timer reads.
            Assert.NotNull(first.CustomerInfo);
        }

        [Fact]
        public void TimeCommandAndDateRangeAreDeleted()
        {
            NewSelectedTimer();
            var program = new SwitchingProgram { Name = "Summer" };
            program.DateRanges.SortedAdd(new DateRange { StartDate = new DateTime(2024, 6, 1), EndDate = new DateTime(2024, 8, 31) });
            program.TimeCommands.Add(Command(CommandType.On, 6, 0, DayOfWeek.Monday));
            program.TimeCommands.Add(Command(CommandType.Off, 22, 0, DayOfWeek.Monday));
            _dataService.SaveSwitchingProgram(program, true);
            // The On at 06:00 is the command deleted, which leaves the Off at 22:00 to be checked
            // below.
            var deletedId = program.TimeCommands[0].Id;

            Assert.True(_dataService.DeleteTimeCommand(deletedId));
            // The editors hand in copies, so the date range is found by its values.
            Assert.True(_dataService.DeleteDateRange(program.Id, program.Clone().DateRanges.Single()));

            // After its only date range is removed, the stored program reports WithDate as false.
            Assert.Null(_dataService.GetTimeCommandById(deletedId));
            var stored = _dataService.GetSwitchingProgramById(program.Id);
            Assert.Equal(new TimeSpan(22, 0, 0), stored.TimeCommands.Single().Time);
            Assert.False(stored.WithDate);
            // A second delete of the same id returns false.
            Assert.False(_dataService.DeleteTimeCommand(deletedId));
        }

        [Fact]
        public void ProgramIsCopiedToAnotherChannel()
        {
            NewSelectedTimer();
            var program = new SwitchingProgram { Name = "Light" };
            program.TimeCommands.Add(Command(CommandType.On, 7, 0, DayOfWeek.Monday));
            program.TimeCommands.Add(Command(CommandType.Off, 8, 0, DayOfWeek.Monday));
            _dataService.SaveSwitchingProgram(program, true);

            // Copies the program to channel 1 under the name Light2. Both source commands were
            // created on channel 0 by Command.
            Assert.True(_dataService.CopySwitchingProgramToChannel(program.Id, 1, "Light2"));

            var programs = _dataService.SelectedTimer.TimerProgram.SwitchingPrograms;
            var copy = programs.Single(x => x.Name == "Light2");
            // The copy is a new program with its own Id and the same times, on channel 1 only,
            // while the original keeps channel 0.
            Assert.NotEqual(program.Id, copy.Id);
            Assert.Equal(program.TimeCommands.Select(x => x.Time), copy.TimeCommands.Select(x => x.Time));
            Assert.All(copy.TimeCommands, x => Assert.Equal(new[] { 1 }, x.Channels));
            Assert.All(program.TimeCommands, x => Assert.Equal(new[] { 0 }, x.Channels));
        }

        [Fact]
        public void MemoryLeftDropsWithEachCommandAndNewProgramsStopAtTheTypesLimits()
        {
            NewSelectedTimer();
            var properties = _dataService.SelectedTimer.TimerProperties;
            var program = new SwitchingProgram { Name = "Program1" };
            _dataService.SaveSwitchingProgram(program, true);
            // An empty program takes one memory space.
            Assert.Equal(properties.MemorySpaces - 1, _dataService.MemoryLeft);

            _dataService.SaveTimeCommandToSwitchingProgram(Command(CommandType.On, 6, 0, DayOfWeek.Monday), program.Id);
            _dataService.SaveTimeCommandToSwitchingProgram(Command(CommandType.Off, 7, 0, DayOfWeek.Monday), program.Id);
            // Each command takes one more space: 1 + 2 = 3 used.
            Assert.Equal(properties.MemorySpaces - 3, _dataService.MemoryLeft);

            // Programs with dates reach their own limit first, then all programs reach the total one.
            AddProgramsWhileTaken(true);
            Assert.Equal(properties.MaxNumberProgramsWithDate, _dataService.UsedProgramsWithDate);
            Assert.False(_dataService.IsNewSwitchingProgramWithDateAllowed);
            Assert.True(_dataService.IsNewSwitchingProgramWithoutDateAllowed);
            AddProgramsWhileTaken(false);
            Assert.Equal(properties.MaxTotalNumberOfPrograms, _dataService.UsedTotalPrograms);
            Assert.False(_dataService.IsNewSwitchingProgramWithoutDateAllowed);

            // With the memory full, neither a command nor a program is taken.
            properties.MemorySpaces = _dataService.UsedMemorySpace;
            Assert.False(_dataService.SaveTimeCommandToSwitchingProgram(Command(CommandType.On, 8, 0, DayOfWeek.Monday), program.Id));
            // Raising the total limit by one means the program count alone no longer refuses the
            // save, so the full memory is what the test expects to refuse it.
            properties.MaxTotalNumberOfPrograms++;
            Assert.False(_dataService.SaveSwitchingProgram(new SwitchingProgram(), true));
        }

        [Fact]
        public void GroupWithTwoTimersIsStoredAndFoundByTimer()
        {
            // AddTimerCopy returns the added timer. The second copy of the C25 template gets the
            // name C25(1), as asserted below.
            var first = _dataService.AddTimerCopy(TypeTemplate(OemTimerType.C25));
            var second = _dataService.AddTimerCopy(TypeTemplate(OemTimerType.C25));
            var group = _dataService.NewGroup("Garden");
            group.TimerList.Add(first.TimerID);
            group.TimerList.Add(second.TimerID);
            _dataService.AddGroup(group);

            var reloaded = StartDataService();
            // A fresh service finds the group through its second timer and keeps the ids in the
            // order they were added.
            Assert.Equal(new[] { first.TimerID, second.TimerID }, reloaded.GetGroupByTimerId(second.TimerID).TimerList);
            Assert.Equal("Garden", reloaded.GetGroupById(group.GroupId).Name);
            Assert.Equal("C25(1)", second.Name);

            // The group is deleted through the reloaded service. A third service then loads no
            // group, which shows the deletion reached the files.
            reloaded.DeleteGroup(group.GroupId);
            Assert.False(reloaded.IsTimerInGroup(first.TimerID));
            Assert.Empty(StartDataService().Groups);
        }

        [Fact]
        public async Task GatewayAddedThroughTheCloudIsMarkedAsLinkedToIt()
        {
            var user = Guid.NewGuid().ToString("N");
            AwsCloudStandIn.SignUp(user, "Secret-1", "user@example.invalid");
            AwsCloudStandIn.Confirm(user, AwsCloudStandIn.GetConfirmationCode(user));
            (ApplicationContext.Instance.Settings.Username, ApplicationContext.Instance.Settings.Password) = (user, "Secret-1");
            var thingId = Guid.NewGuid();
            AwsCloudStandIn.CreateThing(thingId.ToString());
            // The gateway reports its settings to its thing.
            var reported = new LanGateway { Name = "Cloud gateway" }.ToJSON(true);
            reported["sys_cnt"] = 0;
            AwsCloudStandIn.UpdateShadow(null, thingId.ToString(), "{\"state\":{\"reported\":" + reported + "}}");
            var aws = new AwsConnection();
            aws.Initialize();
            // Subscribing before TryAddThingByGuid lets the data service see the gateway the
            // connection adds.
            _dataService.SubscribeToAwsConnection(aws);

            // The add succeeds here because the thing already has a reported shadow, unlike in
            // CloudConnectionTests, where the same call is refused.
            Assert.True((await aws.TryAddThingByGuid(thingId)).Successful);

            // What the gateway list's delete asks before it detaches the gateway from the cloud.
            Assert.True(StartDataService().LanGateways.Single(x => x.LanGatewayId == thingId).ConnectedToAws);
        }

        #region Helpers

        /// <summary>
        /// Each call builds and initialises a new DataService, which is how the tests read back
        /// what an earlier one saved.
        /// </summary>
        private IDataService StartDataService()
        {
            var dataService = new DataService();
            dataService.Initialize();
            return dataService;
        }

        private ITimer TypeTemplate(OemTimerType type)
        {
            // Single throws if the template list holds no timer of that type or more than one.
            return _dataService.TemplateTimer.Single(x => x.TimerProperties.OemTimerType == type);
        }

        /// <summary>
        /// A new timer of type B25 made from its template, selected, as the new timer dialog does.
        /// </summary>
        private Guid NewSelectedTimer()
        {
            // CreateTimerTemplate returns the new timer's id, which SetSelectedTimer then selects.
            var timerId = _dataService.CreateTimerTemplate(TypeTemplate(OemTimerType.B25));
            _dataService.SetSelectedTimer(timerId);
            return timerId;
        }

        /// <summary>
        /// Saves new programs until a save is refused, giving each one a date range of 1 to 2
        /// January 2024 when withDate is set. It stops after 100 tries, so a limit above 100 would
        /// not be reached and the limit assertions would fail.
        /// </summary>
        private void AddProgramsWhileTaken(bool withDate)
        {
            for (int i = 0; i < 100; i++)
            {
                var program = new SwitchingProgram();
                if (withDate)
                {
                    program.DateRanges.SortedAdd(new DateRange { StartDate = new DateTime(2024, 1, 1), EndDate = new DateTime(2024, 1, 2) });
                }
                if (!_dataService.SaveSwitchingProgram(program, true))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sets the hour only, so minutes and seconds are 0; hour 22 gives 22:00:00. The channel
        /// goes in through SortedAdd and one weekday is set.
        /// </summary>
        private static ITimeCommand Command(CommandType type, int hour, int channel, DayOfWeek day)
        {
            var timeCommand = new TimeCommand { Type = type, TimeType = TimeType.Time, Time = new TimeSpan(hour, 0, 0) };
            timeCommand.Channels.SortedAdd(channel);
            timeCommand.WeekDays.Add(day);
            return timeCommand;
        }

        #endregion
    }
}
