/*
 * Shows the selected timer's switching programs and its memory and program counts. Each property
 * is read live from the data service on every get and nothing is cached. Commands receive the
 * clicked item (program, date range, time command or a list's selection) as an untyped parameter
 * and cast it, so a binding that passes another type throws InvalidCastException. Editing commands
 * open a dialog through a RegionController taken from the container. Changing commands call the
 * data service and then SaveIf, and refreshes rely on NotifyPropertyChanged with an empty name,
 * which makes WPF re-read every binding.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.TimerProgramDataUI.Controller;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Unity;

namespace Welnodex.V16.Windows.TimerProgramDataUI.ViewModels
{
    /// <summary>
    /// The selected timer's switching programs with their date ranges and time commands. Editing
    /// goes through the dialogs the RegionController opens; deleting, copying and the priority
    /// go straight to the data service, which then saves the timer.
    /// </summary>
    public class TimerProgramDataViewModel : ViewModelBase, INavigationAware
    {
        #region Member

        /// <summary>
        /// Kept only to resolve the RegionController again at each command; see Controller.
        /// </summary>
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;

        /// <summary>
        /// Null until the view picks a channel. The copy command reads ChannelIdWithOffset from it,
        /// so it must be set before that command runs.
        /// </summary>
        private IChannel _selectedChannel;

        private ICommand _newSwitchingProgramCommand;
        private ICommand _editSwitchingProgramCommand;
        private ICommand _deleteSwitchingProgramCommand;
        private ICommand _copySwitchingProgramCommand;
        private ICommand _priorityUpCommand;
        private ICommand _priorityDownCommand;
        private ICommand _addDateRangeCommand;
        private ICommand _editDateRangeCommand;
        private ICommand _deleteDateRangeCommand;
        private ICommand _addTimeCommandCommand;
        private ICommand _editTimeCommandCommand;
        private ICommand _editMultipleTimeCommandsCommand;
        private ICommand _deleteTimeCommandCommand;
        #endregion

        #region Properties

        public ITimer SelectedTimer => _dataService.SelectedTimer;

        /// <summary>
        /// Null when no timer is selected or the timer has no program; the list then binds to
        /// nothing.
        /// </summary>
        public ObservableCollection<ISwitchingProgram> SwitchingPrograms => SelectedTimer?.TimerProgram?.SwitchingPrograms;

        /// <summary>
        /// Channels a program can be copied to
        /// </summary>
        public ObservableCollection<IChannel> Channels => SelectedTimer?.TimerSettings?.Channels;

        /// <summary>
        /// Channel the copy command copies a program to
        /// </summary>
        public IChannel SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                _selectedChannel = value;
                NotifyPropertyChanged(nameof(SelectedChannel));
            }
        }

        /// <summary>
        /// These counts come from the data service on each read. They reach the view only through
        /// the empty-name notifications in SaveIf, OnNavigatedTo and the data service subscription.
        /// </summary>
        public int UsedMemorySpace => _dataService.UsedMemorySpace;

        public int MemoryLeft => _dataService.MemoryLeft;

        public int UsedProgramsWithDate => _dataService.UsedProgramsWithDate;

        public int UsedProgramsWithoutDate => _dataService.UsedProgramsWithoutDate;

        public int UsedTotalPrograms => _dataService.UsedTotalPrograms;

        /// <summary>
        /// True while a week or a year program still fits on the timer
        /// </summary>
        public bool IsNewSwitchingProgramAllowed =>
            _dataService.IsNewSwitchingProgramWithDateAllowed || _dataService.IsNewSwitchingProgramWithoutDateAllowed;
        #endregion

        #region ICommandProperties

        public ICommand NewSwitchingProgramCommand => _newSwitchingProgramCommand ??
            (_newSwitchingProgramCommand = new DelegateCommand<object>(o => Controller.OpenSwitchingProgramNameDialog()));

        /// <summary>
        /// Parameter: the ISwitchingProgram
        /// </summary>
        public ICommand EditSwitchingProgramCommand => _editSwitchingProgramCommand ??
            (_editSwitchingProgramCommand = new DelegateCommand<object>(o => Controller.OpenSwitchingProgramNameDialog(((ISwitchingProgram) o).Id)));

        /// <summary>
        /// The data service returns whether it deleted anything, and SaveIf saves the timer only
        /// then.
        /// </summary>
        public ICommand DeleteSwitchingProgramCommand => _deleteSwitchingProgramCommand ??
            (_deleteSwitchingProgramCommand = new DelegateCommand<object>(o => SaveIf(_dataService.DeleteSwitchingProgram(((ISwitchingProgram) o).Id))));

        /// <summary>
        /// Copies the program to SelectedChannel, under the next free name after the program's
        /// </summary>
        public ICommand CopySwitchingProgramCommand => _copySwitchingProgramCommand ??
            (_copySwitchingProgramCommand = new DelegateCommand<object>(CopySwitchingProgram));

        /// <summary>
        /// Raises the priority by one; ChangePriority caps it at 7.
        /// </summary>
        public ICommand PriorityUpCommand => _priorityUpCommand ??
            (_priorityUpCommand = new DelegateCommand<object>(o => ChangePriority((ISwitchingProgram) o, 1)));

        public ICommand PriorityDownCommand => _priorityDownCommand ??
            (_priorityDownCommand = new DelegateCommand<object>(o => ChangePriority((ISwitchingProgram) o, -1)));

        /// <summary>
        /// Parameter: the ISwitchingProgram
        /// </summary>
        public ICommand AddDateRangeCommand => _addDateRangeCommand ??
            (_addDateRangeCommand = new DelegateCommand<object>(o => Controller.OpenSwitchingProgramDateDialog(((ISwitchingProgram) o).Id)));

        /// <summary>
        /// Parameter: the DateRange
        /// </summary>
        public ICommand EditDateRangeCommand => _editDateRangeCommand ??
            (_editDateRangeCommand = new DelegateCommand<object>(o => Controller.OpenSwitchingProgramDateDialog(GetSwitchingProgram((DateRange) o).Id, (DateRange) o)));

        /// <summary>
        /// The owning program is found by searching every program's DateRanges for this range.
        /// </summary>
        public ICommand DeleteDateRangeCommand => _deleteDateRangeCommand ??
            (_deleteDateRangeCommand = new DelegateCommand<object>(o => SaveIf(_dataService.DeleteDateRange(GetSwitchingProgram((DateRange) o).Id, (DateRange) o))));

        /// <summary>
        /// Parameter: the ISwitchingProgram
        /// </summary>
        public ICommand AddTimeCommandCommand => _addTimeCommandCommand ??
            (_addTimeCommandCommand = new DelegateCommand<object>(o => Controller.OpenTimeCommandDialogWithSwitchingProgramId(((ISwitchingProgram) o).Id)));

        /// <summary>
        /// Parameter: the ITimeCommand
        /// </summary>
        public ICommand EditTimeCommandCommand => _editTimeCommandCommand ??
            (_editTimeCommandCommand = new DelegateCommand<object>(o => Controller.OpenTimeCommandDialog(((ITimeCommand) o).Id)));

        /// <summary>
        /// Parameter: the selected time commands (a list's SelectedItems)
        /// </summary>
        public ICommand EditMultipleTimeCommandsCommand => _editMultipleTimeCommandsCommand ??
            (_editMultipleTimeCommandsCommand = new DelegateCommand<object>(o => Controller.OpenMultipleTimeCommandDialog(((IList) o).Cast<ITimeCommand>().Select(x => x.Id).ToList())));

        public ICommand DeleteTimeCommandCommand => _deleteTimeCommandCommand ??
            (_deleteTimeCommandCommand = new DelegateCommand<object>(o => SaveIf(_dataService.DeleteTimeCommand(((ITimeCommand) o).Id))));
        #endregion

        public TimerProgramDataViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
            // Any change in the store (selection, counts) refreshes every binding.
            _dataService.PropertyChanged += (s, e) => NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Resolved from the container on every use instead of being held in a field.
        /// </summary>
        private RegionController Controller => _container.Resolve<RegionController>();

        /// <summary>
        /// Returns the first program, in list order, whose DateRanges contains the range. First
        /// throws InvalidOperationException when no program does, and if several hold an equal
        /// range, the earlier one wins.
        /// </summary>
        private ISwitchingProgram GetSwitchingProgram(DateRange dateRange)
        {
            return SwitchingPrograms.First(x => x.DateRanges.Contains(dateRange));
        }

        private void CopySwitchingProgram(object obj)
        {
            var switchingProgram = (ISwitchingProgram) obj;
            // The new name is built from the source program's name and checked against the
            // selected timer's program list. Whether the data service made the copy decides the
            // save.
            SaveIf(_dataService.CopySwitchingProgramToChannel(switchingProgram.Id, SelectedChannel.ChannelIdWithOffset,
                _dataService.DefaultProgramName(switchingProgram.Name, SwitchingPrograms)));
        }

        /// <summary>
        /// Clamps the new value to 0..7 before the data service sees it: priority 7 with step +1
        /// gives Min(7, 8) = 7, and priority 0 with step -1 gives Max(0, -1) = 0. The program
        /// object itself is changed before UpdateSwitchingProgramPriority is called.
        /// </summary>
        private void ChangePriority(ISwitchingProgram switchingProgram, int step)
        {
            // The timer takes priorities 0 to 7.
            switchingProgram.Priority = Math.Max(0, Math.Min(7, switchingProgram.Priority + step));
            _dataService.UpdateSwitchingProgramPriority(switchingProgram);
            // Saves even when the clamp left the priority unchanged, e.g. a step up from 7.
            SaveIf(true);
        }

        /// <summary>
        /// Saves the selected timer after a change the data service made, and refreshes the counts.
        /// </summary>
        private void SaveIf(bool changed)
        {
            // With false nothing is saved, but the bindings are still refreshed below.
            if (changed)
                _dataService.SaveSelectedTimer();
            NotifyPropertyChanged(string.Empty);
        }

        #region Region Methods

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The timer or its programs may have changed while another view was shown, so every
            // binding is re-read on arrival.
            NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Always true, so Prism reuses this one instance for every navigation to the view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        #endregion
    }
}
