/*
 * Edits several time commands at once. OnNavigatedTo reads a list of ids from the
 * "TimeCommandIdList" parameter and stores `Clone(-1)` of each command fetched from the data
 * service. Save applies the weekday and channel selections to every stored command and saves each
 * one to the switching program found by its id. It then saves the selected timer and closes the
 * child window passed as the command parameter. Cancel only closes that window, and navigating
 * away removes the view from "PopupRegion".
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimeCommandDialogUI.Controller;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.TimeCommandDialogUI.ViewModels
{
    public class MultipleTimeCommandViewModel : ViewModelBase, INavigationAware
    {
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;

        /// <summary>
        /// Filled only by OnNavigatedTo when the id parameter is present, and replaced wholesale
        /// through the TimeCommands setter.
        /// </summary>
        private List<ITimeCommand> _timeCommandList;

        private ICommand _saveCommand;
        private ICommand _cancelCommand;

        public ITimer SelectedTimer => _dataService.SelectedTimer;

        public List<ITimeCommand> TimeCommands
        {
            get => _timeCommandList;
            set => _timeCommandList = value;
        }

        /// <summary>
        /// Days in Weekdays are added to every command, and days only in GrayWeekdays are left as
        /// each command has them. All other days are removed. Both lists must be set before Save.
        /// </summary>
        public List<DayOfWeek> Weekdays { get; set; }
        public List<DayOfWeek> GrayWeekdays { get; set; }

        /// <summary>
        /// Same three-way rule as the weekday lists, matched against each timer channel's
        /// ChannelIdWithOffset.
        /// </summary>
        public List<int> Channels { get; set; }
        public List<int> GrayChannels { get; set; }

        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand<object>(Save));

        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));


        public MultipleTimeCommandViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
        }

        /// <summary>
        /// obj must be the ChildWindow to close; the cast runs only after all saves.
        /// </summary>
        private void Save(object obj)
        {
            foreach (ITimeCommand timeCommand in _timeCommandList)
            {
                ApplyWeekdayChanges(timeCommand);
                ApplyChannelChanges(timeCommand);
                
                // The target switching program is looked up separately for each command.
                _dataService.SaveTimeCommandToSwitchingProgram(timeCommand,
                    _dataService.GetSwitchingProgramByTimeCommandId(timeCommand.Id).Id);
            }
            
            _dataService.SaveSelectedTimer();

            ((ChildWindow) obj).IsOpen = false;
        }

        private void Cancel(object obj)
        {
            ((ChildWindow) obj).IsOpen = false;
        }

        /// <summary>
        /// Example: Weekdays {Monday}, GrayWeekdays {Tuesday}, command {Tuesday, Wednesday}. Monday
        /// is appended, Tuesday is kept and Wednesday is removed, giving {Tuesday, Monday}.
        /// </summary>
        private void ApplyWeekdayChanges(ITimeCommand timeCommand)
        {
            foreach (DayOfWeek dayOfWeek in Enum.GetValues(typeof(DayOfWeek)))
            {
                if (Weekdays.Contains(dayOfWeek))
                {
                    if (!timeCommand.WeekDays.Contains(dayOfWeek)) 
                        timeCommand.WeekDays.Add(dayOfWeek);
                }
                else if (!GrayWeekdays.Contains(dayOfWeek) && timeCommand.WeekDays.Contains(dayOfWeek))
                    timeCommand.WeekDays.Remove(dayOfWeek);
            }
        }
        
        /// <summary>
        /// Only channels in the selected timer's settings are visited, so a command channel missing
        /// there is never removed. SortedAdd keeps the command's channel list ordered.
        /// </summary>
        private void ApplyChannelChanges(ITimeCommand timeCommand)
        {
            foreach (var channel in _dataService.SelectedTimer.TimerSettings.Channels)
            {
                if (Channels.Contains(channel.ChannelIdWithOffset))
                {
                    if (!timeCommand.Channels.Contains(channel.ChannelIdWithOffset)) 
                        timeCommand.Channels.SortedAdd(channel.ChannelIdWithOffset);
                }
                else if (!GrayChannels.Contains(channel.ChannelIdWithOffset) && timeCommand.Channels.Contains(channel.ChannelIdWithOffset))
                    timeCommand.Channels.Remove(channel.ChannelIdWithOffset);
            }
        }
        
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            object parameter = navigationContext.Parameters["TimeCommandIdList"];
            // Without the parameter, the previously stored list stays in place.
            if (parameter != null)
            {
                _timeCommandList = new List<ITimeCommand>();
                var selectedIds = (List<Guid>) parameter;
                foreach (Guid id in selectedIds)
                {
                    _timeCommandList.Add(_dataService.GetTimeCommandById(id).Clone(-1));
                }
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this instance for every navigation to the view.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.MultiTimeCommandViewName);
        }     
    }
}
