/*
 * Edits a timer's switching programs through the dialog view models over the data service that
 * StartTests.Start builds. Two region controllers share the region manager _popupRegion. It fails
 * the test on any navigation outside the popup region, and it resolves the date or time command
 * dialog view model when one is opened. Dialog<T> returns the most recently opened dialog. Each
 * test creates and selects a B25 timer with NewSelectedTimer and deletes it in finally. Results
 * are read back from the timer file or through GetSwitchingProgramById.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Ioc;
using Prism.Regions;
using Unity;
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.SwitchingProgramDialogUI.ViewModels;
using Welnodex.V16.Windows.TimeCommandDialogUI.ViewModels;
using Welnodex.V16.Windows.TimerProgramDataUI.ViewModels;
using Xunit;

namespace Welnodex.V16.Windows.Tests
{
    /// <summary>
    /// Editing a timer's switching programs through the dialogs' view models over the real data
    /// service, started by the core and file system modules (StartTests).
    /// </summary>
    public class TimerProgramTests : IDisposable
    {
        /// <summary>
        /// Set before the constructor's start, so the user's files are recorded first and restored
        /// on Dispose.
        /// </summary>
        private readonly UserFiles _userFiles = new UserFiles();
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        private readonly RegionManagerStandIn _popupRegion;

        public TimerProgramTests()
        {
            _container = StartTests.Start();
            _dataService = _container.Resolve<IDataService>();

            // The region controllers only navigate the popup region, to these dialogs.
            _popupRegion = new RegionManagerStandIn(_container, new Dictionary<Uri, Type>
            {
                [ViewNames.SwitchingProgramDateViewUri] = typeof(SwitchingProgramDateViewModel),
                [ViewNames.TimeCommandViewUri] = typeof(TimeCommandViewModel)
            });
            // Both controllers are built without their constructors and share _popupRegion, so its
            // ViewModel holds the last dialog either one opened.
            _popupRegion.RegisterController<SwitchingProgramDialogUI.Controller.RegionController>(_container);
            _popupRegion.RegisterController<TimerProgramDataUI.Controller.RegionController>(_container);
        }

        public void Dispose()
        {
            _userFiles.Dispose();
        }

        private T Dialog<T>()
        {
            // IsType requires the exact type, so it fails if no dialog was opened or if another
            // dialog is the current one.
            return Assert.IsType<T>(_popupRegion.ViewModel);
        }

        private static void AddTimeCommand(TimeCommandViewModel viewModel, CommandType type, string time)
        {
            // The command's type, its time as text and the weekdays Monday and Tuesday are filled
            // in before AddTimeCommandCmd runs with the view model's own TimeCommand.
            viewModel.TimeCommand.Type = type;
            viewModel.ValidatingTime = time;
            viewModel.Weekdays = new ObservableCollection<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Tuesday };
            viewModel.AddTimeCommandCmd.Execute(viewModel.TimeCommand);
        }

        private Guid NewSelectedTimer()
        {
            Guid timerId = _dataService.CreateTimerTemplate(_dataService.TemplateTimer.First(x => x.TimerProperties.OemTimerType == OemTimerType.B25));
            // Selecting the new timer makes the dialogs and SaveSwitchingProgram work on it.
            _dataService.SetSelectedTimer(timerId);
            return timerId;
        }

        [Fact]
        public void ProgramWithWildcardDateRangeAndEditedCommandIsSavedToTheTimerFile()
        {
            Guid timerId = NewSelectedTimer();
            try
            {
                // The name dialog is resolved directly, with no region navigation.
                var name = _container.Resolve<SwitchingProgramNameViewModel>();
                name.OnNavigatedTo(new NavigationContext(null, ViewNames.SwitchingProgramNameViewUri, null));
                name.Name = "Christmas";
                // With WithDate set, the save is expected to open the date dialog, which Dialog<T>
                // checks below.
                name.WithDate = true;
                name.SaveCommand.Execute(null);

                var date = Dialog<SwitchingProgramDateViewModel>();
                date.DateRange.StartDate = new DateTime(2024, 12, 24);
                date.DateRange.EndDate = new DateTime(2024, 12, 26);
                // Both years are wildcards, so the saved range is checked only by day and month:
                // 24.12 to 26.12.
                date.DateRange.StartYearIsWildcard = true;
                date.DateRange.EndYearIsWildcard = true;
                date.SaveCommand.Execute(null);

                var commands = Dialog<TimeCommandViewModel>();
                AddTimeCommand(commands, CommandType.On, "07:00");
                AddTimeCommand(commands, CommandType.Off, "22:00");
                // After two commands, the save is expected to open no further dialog that these
                // tests use.
                commands.SaveCommand.Execute(null);

                var data = _container.Resolve<TimerProgramDataViewModel>();
                var program = Assert.Single(data.SwitchingPrograms);
                // Editing the On command opens the time command dialog again, and the next line
                // takes that new dialog.
                data.EditTimeCommandCommand.Execute(program.TimeCommands.Single(x => x.Type == CommandType.On));
                var edit = Dialog<TimeCommandViewModel>();
                edit.ValidatingTime = "06:30";
                // This time the command runs with a null parameter. The test expects it to change
                // the edited command to 06:30 rather than add a second one.
                edit.AddTimeCommandCmd.Execute(null);
                edit.SaveCommand.Execute(null);
                // Deleting the Off command leaves only the edited On command, which is the single
                // command checked in the file.
                data.DeleteTimeCommandCommand.Execute(data.SwitchingPrograms.Single().TimeCommands.Single(x => x.Type == CommandType.Off));

                // Read from disk, so the assertions prove that the dialogs' changes were saved to
                // the timer file.
                var saved = new Timer().FromXml(ApplicationContext.Instance.FileSystem.LoadFile(DataHelper.GetTimerPathById(timerId)));
                var savedProgram = Assert.Single(saved.TimerProgram.SwitchingPrograms);
                Assert.Equal("Christmas", savedProgram.Name);
                var range = Assert.Single(savedProgram.DateRanges);
                Assert.Equal((24, 12, 26, 12), (range.StartDate.Day, range.StartDate.Month, range.EndDate.Day, range.EndDate.Month));
                Assert.True(range.StartYearIsWildcard && range.EndYearIsWildcard);
                Assert.False(range.StartMonthIsWildcard || range.EndMonthIsWildcard);
                var command = Assert.Single(savedProgram.TimeCommands);
                Assert.Equal(CommandType.On, command.Type);
                Assert.Equal(new TimeSpan(6, 30, 0), command.Time);
                // The weekdays Monday and Tuesday survive the edit that changed only the time.
                Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Tuesday }, command.WeekDays);
            }
            finally
            {
                _dataService.DeleteTimer(timerId);
            }
        }

        [Fact]
        public void PriorityStaysWithinWhatTheTimerTakes()
        {
            Guid timerId = NewSelectedTimer();
            try
            {
                var program = new SwitchingProgram { Name = "Week" };
                // Saves the new program into the selected timer, so GetSwitchingProgramById can
                // find it by Id.
                _dataService.SaveSwitchingProgram(program, true);
                var data = _container.Resolve<TimerProgramDataViewModel>();

                // The priority starts at 0 and moving it down stays at 0, the lower bound.
                data.PriorityDownCommand.Execute(program);
                Assert.Equal(0, _dataService.GetSwitchingProgramById(program.Id).Priority);
                // Nine steps up from 0 would reach 9 without a limit, but the test expects the
                // priority to stop at 7 for this B25 timer.
                for (int i = 0; i < 9; i++)
                {
                    data.PriorityUpCommand.Execute(program);
                }
                Assert.Equal(7, _dataService.GetSwitchingProgramById(program.Id).Priority);
            }
            finally
            {
                _dataService.DeleteTimer(timerId);
            }
        }

        [Fact]
        public void EditedDateRangeReplacesTheOldOne()
        {
            Guid timerId = NewSelectedTimer();
            try
            {
                var program = new SwitchingProgram { Name = "Summer", YearProgramType = true };
                // The program starts with one range, 1 June to 31 August.
                program.DateRanges.SortedAdd(new DateRange { StartDate = new DateTime(2024, 6, 1), EndDate = new DateTime(2024, 8, 31) });
                _dataService.SaveSwitchingProgram(program, true);

                // The edit is started on the range object the saved program holds.
                _container.Resolve<TimerProgramDataViewModel>().EditDateRangeCommand.Execute(program.DateRanges.Single());
                var date = Dialog<SwitchingProgramDateViewModel>();
                date.DateRange.EndDate = new DateTime(2024, 9, 15);
                date.DateRange.EndMonthIsWildcard = true;
                // Only the end date and its month wildcard change; the start date stays 1 June.
                date.SaveCommand.Execute(null);

                // Single fails if the save added the edited range next to the old one instead of
                // replacing it.
                var range = Assert.Single(_dataService.GetSwitchingProgramById(program.Id).DateRanges);
                Assert.Equal((new DateTime(2024, 6, 1), new DateTime(2024, 9, 15)), (range.StartDate, range.EndDate));
                Assert.True(range.EndMonthIsWildcard);
            }
            finally
            {
                _dataService.DeleteTimer(timerId);
            }
        }
    }
}
