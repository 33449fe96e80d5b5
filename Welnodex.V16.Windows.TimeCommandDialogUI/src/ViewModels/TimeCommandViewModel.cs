using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils.Sorting;
using Welnodex.V16.Core.Interfaces.Utils.Sorting.Comparer;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimeCommandDialogUI.Controller;
using MahApps.Metro.SimpleChildWindow;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Unity;

namespace Welnodex.V16.Windows.TimeCommandDialogUI.ViewModels
{
    /// <summary>
    /// ViewModel zum Anzeigen und Erstellen eines TimeCommands
    /// </summary>
    public class TimeCommandViewModel : ViewModelBase, INavigationAware
    {
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        
        private bool _newProgram;
        private ITimeCommand _timeCommand;
        private ISwitchingProgram _switchingProgram;
        private SortedObservableCollection<ITimeCommand> _timeCommandList;
        private bool _editTimeCommandFromList;

        private ICommand _addTimeCommandCmd;
        private ICommand _editTimeCommandCmd;
        private ICommand _mouseDoubleClickCommand;
        private ICommand _deleteTimeCommandCmd;
        private ICommand _saveCommand;
        private ICommand _cancelCommand;

        #region Properties

        /// <summary>
        /// Astrokorrektur
        /// </summary>
        public int AstroCorrection
        {
            // Reads through TimeCommand, so this throws while no command has been assigned;
            // navigation must set one first.
            get{ return TimeCommand.AstroCorrection; }
            set
            {
                TimeCommand.AstroCorrection = value;
                // The limits are raised here because a change in the astro correction has to
                // refresh the bound time and offset range.
                NotifyPropertyChanged(nameof(TimeCommand));
                NotifyPropertyChanged(nameof(ValidatingTime));
                NotifyPropertyChanged(nameof(Offset));
                NotifyPropertyChanged(nameof(MinOffset));
                NotifyPropertyChanged(nameof(MaxOffset));
            }
        }
       
        /// <summary>
        /// Der Verwendete Funksteckdosenzeitschalter
        /// </summary>
        public ITimer SelectedTimer
        {
            get { return _dataService.SelectedTimer; }
        }

        /// <summary>
        /// True: noch genug Speicher im Funksteckdosenzeitschalter vorhanden ist, false: nicht genug Speicher im
        /// Funksteckdosenzeitschalter vorhanden ist
        /// </summary>
        public bool CanAddTimeCommand
        {
            get{ return EnoughMemoryOnTimer(); }
        }

        /// <summary>
        /// Die aktuell bearbeitete Zeitschaltung
        /// </summary>
        public ITimeCommand TimeCommand
        {
            // Setting the whole command raises change notifications for every property derived
            // from it, because the offset limits depend on its time.
            get => _timeCommand;
            set
            {
                _timeCommand = value;
                NotifyPropertyChanged(nameof(TimeCommand));
                NotifyPropertyChanged(nameof(ValidatingTime));
                NotifyPropertyChanged(nameof(Offset));
                NotifyPropertyChanged(nameof(MinOffset));
                NotifyPropertyChanged(nameof(MaxOffset));
            }
        }

        /// <summary>
        /// Zeit des Zeitbefehls als Text für die GUI Eingabe
        /// </summary>
        public string ValidatingTime
        {
            // Formats as 24-hour "hh:mm", so 7:05 shows as "07:05" whatever the culture.
            get { return TimeCommand.Time.ToString("hh\\:mm");  }
            set
            {
                // Input that cannot be parsed ends up as TimeSpan.Zero, so a bad entry becomes
                // midnight rather than keeping the old time.
                TimeCommand.Time = StringToTimeSpan(value);

                // The offset limits depend on the hour, so they must be refreshed after every
                // change of the time.
                NotifyPropertyChanged(nameof(Offset));
                NotifyPropertyChanged(nameof(MinOffset));
                NotifyPropertyChanged(nameof(MaxOffset));
                NotifyPropertyChanged(nameof(ValidatingTime));
            }
        }

        /// <summary>
        /// True: die aktuell zu editierende Zeit wurde aus dem Programm heraus mittels doppelklick auf das Item gewählt,
        /// false: Es wurde aus dem Programm keine vorhandene Zeit geändert oder es wurde keine vorhandene Zeit geändert
        /// </summary>
        public bool EditTimeCommandFromList
        {
            get => _editTimeCommandFromList;
            set
            {
                _editTimeCommandFromList = value;
                NotifyPropertyChanged(nameof(EditTimeCommandFromList));
            }
        }

        /// <summary>
        /// Die Verschiebung der Zeit zum Sonnenaufgang bzw. Sonnenuntergang
        /// </summary>
        public int Offset
        {
            get => TimeCommand.Offset;
            set
            {
                TimeCommand.Offset = value;
                NotifyPropertyChanged(nameof(Offset));
            }
        }

        /// <summary>
        /// Minimale Offset von der Uhrzeit
        /// </summary>
        public int MinOffset
        {
            get
            {
                // From 02:00 on, the full negative range fits within the same day; earlier, the
                // limit is the minutes since midnight, e.g. 01:30 gives -90.
                if(TimeCommand.Time.Hours >= 2)
                {
                    return (int)Const.OFFSET_MIN;
                }
                else
                {
                    return -1 * GetMinutes(TimeCommand.Time);                
                }
            }
        }

        /// <summary>
        /// Maximale Offset von der Uhrzeit
        /// </summary>
        public int MaxOffset
        {
            get
            {
                // Up to 21:59, the full positive range fits within the same day; later, the limit
                // is the minutes left until 23:59, e.g. 22:30 gives 1440 - 1350 - 1 = 89.
                if(TimeCommand.Time.Hours <= 21)
                {
                    return (int)Const.OFFSET_MAX;
                }
                else
                {
                    return 24 * 60 - GetMinutes(TimeCommand.Time) - 1;
                }
            }           
        }

        /// <summary>
        /// Uhrzeit in Minuten
        /// </summary>
        /// <param name="time">Uhrzeit</param>
        /// <returns>Uhrzeit in Minuten</returns>
        private int GetMinutes(TimeSpan time)
        {
            // Seconds and days are ignored, so only the time of day within one day counts.
            return time.Hours * 60 + time.Minutes;   
        }
        
        /// <summary>
        /// The astro correction always uses the fixed range, unlike Offset, whose range shrinks
        /// near midnight.
        /// </summary>
        public int MinAstroOffset
        {
            get
            {
                return (int)Const.OFFSET_MIN;
            }
        }

        public int MaxAstroOffset
        {
            get
            {
                return (int)Const.OFFSET_MAX;
            }
        }

        /// <summary>
        /// Wochentage der Zeitschaltung
        /// </summary>
        public ObservableCollection<DayOfWeek> Weekdays
        {
            get{ return TimeCommand.WeekDays; }
            set{ TimeCommand.WeekDays = value; }
        }

        /// <summary>
        /// Channels zu der die Zeitschaltung gehört
        /// </summary>
        public SortedObservableCollection<int> Channels
        {
            get {return TimeCommand.Channels; }
            set{ TimeCommand.Channels = value; }
        }

        /// <summary>
        /// Liste der Zeitschaltungen, die zu dem Programm gehören
        /// </summary>
        public SortedObservableCollection<ITimeCommand> TimeCommandList
        {
            get{ return _timeCommandList; }
            set
            {
                _timeCommandList = value;
                NotifyPropertyChanged(nameof(TimeCommandList));
            }
        }

        #endregion

        #region ICommandProperties

        /// <summary>
        /// Command um die aktuelle Zeitschaltung hinzuzufügen
        /// </summary>
        public ICommand AddTimeCommandCmd
        {
            get
            {
                if (_addTimeCommandCmd == null)
                    _addTimeCommandCmd = new DelegateCommand<object>(AddTimeCommand);

                return _addTimeCommandCmd;
            }
        }

        /// <summary>
        /// Command um die ausgewählte Zeitschaltung zu editieren
        /// </summary>
        public ICommand EditTimeCommandCmd
        {
            get
            {
                if (_editTimeCommandCmd == null)
                    _editTimeCommandCmd = new DelegateCommand<object>(EditTimeCommand);

                return _editTimeCommandCmd;
            }
        }

        /// <summary>
        /// Command  für Doppelklick auf die Zeitschaltung
        /// </summary>
        public ICommand MouseDoubleClickCommand
        {
            get
            {
                if (_mouseDoubleClickCommand == null)
                    _mouseDoubleClickCommand = new DelegateCommand<object>(EditTimeCommand);

                return _mouseDoubleClickCommand;
            }
        }

        /// <summary>
        /// Command um die ausgewählte Zeitschaltung aus der Liste zu löschen
        /// </summary>
        public ICommand DeleteTimeCommandCmd
        {
            get
            {
                if (_deleteTimeCommandCmd == null)
                    _deleteTimeCommandCmd = new DelegateCommand<object>(DeleteTimeCommand);

                return _deleteTimeCommandCmd;
            }
        }

        /// <summary>
        /// Command um die Änderungen im aktuellen Programm zu speichern
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                    _saveCommand = new DelegateCommand<object>(Save);

                return _saveCommand;
            }
        }

        /// <summary>
        /// Command um das Popup zu scließen
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                    _cancelCommand = new DelegateCommand<object>(Cancel);

                return _cancelCommand;
            }
        }
        #endregion

        public TimeCommandViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;      
        }
        
        /// <summary>
        /// Handler für die AddCommand
        /// </summary>
        /// <param name="obj">aktuelle Zeitschaltung</param>
        private void AddTimeCommand(object obj)
        {
            // A null parameter means an existing entry is being replaced, so the entry with the
            // same Id is removed first; First throws if no entry has that Id.
            if (obj is null)
            {
                _timeCommandList.Remove(_timeCommandList.First(x => x.Id.Equals(TimeCommand.Id)));
            }

            // SortedAdd keeps the list ordered by the TimeComparer built for the selected timer.
            _timeCommandList.SortedAdd(TimeCommand);

            // TimeCommandList is a copy, so that we do not update the visible TimeCommand, due to
            // subsequent editing. We need a new copy
            TimeCommand = _timeCommand.Copy();

            // After adding, the form edits a fresh copy, so the flag is reset and the memory check
            // is re-evaluated.
            EditTimeCommandFromList = false;
            NotifyPropertyChanged(nameof(CanAddTimeCommand));
        }

        /// <summary>
        /// Handler für EditTimeCommandCmd
        /// </summary>
        /// <param name="obj">aktuelle Zeitschaltung</param>
        private void EditTimeCommand(object obj)
        {
            if (obj is ITimeCommand)
            {
                // The list item is not edited directly; the dialog works on a clone, so the list
                // only changes on Add.
                TimeCommand = (obj as ITimeCommand).Clone(-1);
            }

            // Set flag to true, so that on cancel, we know, that we do not have to remove the TimeCommand from _timeCommandList,
            // because it was added before during Editing
            EditTimeCommandFromList = true;
            NotifyPropertyChanged(nameof(Weekdays));
        }

        /// <summary>
        /// Handler für DeleteTimeCommandCmd
        /// </summary>
        /// <param name="obj">aktuelle Zeitschaltung</param>
        private void DeleteTimeCommand(object obj)
        {
            // Nothing happens if the item is not in the list or the parameter is not an
            // ITimeCommand.
            _timeCommandList.Remove(obj as ITimeCommand);
            EditTimeCommandFromList = false;
            NotifyPropertyChanged(nameof(TimeCommandList));
            NotifyPropertyChanged(nameof(CanAddTimeCommand));
        }

        /// <summary>
        /// Handler für SaveCommand
        /// </summary>
        /// <param name="obj">Methodenparamter</param>
        private void Save(object obj)
        {
            // Only on Save does the working copy of the list replace the program's commands; until
            // then the stored program is left unchanged.
            _switchingProgram.TimeCommands = _timeCommandList;
            _dataService.SaveSwitchingProgram(_switchingProgram, _newProgram);
            _dataService.SaveSelectedTimer();
            // Without a window (the view model used on its own) there is nothing to close.
            ChildWindowHelper.Close(obj);
        }

        /// <summary>
        /// Handler für CancelCommand
        /// </summary>
        /// <param name="timecommand">Methodenparamter</param>
        private void Cancel(object timecommand)
        {
            // While a list entry is being edited, cancel only discards that edit and keeps the
            // dialog open; otherwise the whole dialog closes after the user confirms.
            if (EditTimeCommandFromList)
            {
                TimeCommand = _container.Resolve<ITimeCommand>();
                EditTimeCommandFromList = false;
                NotifyPropertyChanged(nameof(TimeCommandList));
                NotifyPropertyChanged(nameof(Weekdays));
            }
            else
            {
                if (CustomMessageBox.Show("changeLost", "warning", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                {
                    (timecommand as ChildWindow).IsOpen = false; 
                }    
            }
        }

        /// <summary>
        /// Prüft, ob noch genug Speicher im Funksteckdosenzeitschalter vorhanden ist um weitere Zeitschaltung hinzuzufügen
        /// </summary>
        /// <returns>true: noch genug Speicher vorhanden ist, false: nicht genug Speicher vorhanden ist</returns>
        private bool EnoughMemoryOnTimer()
        {
            bool enoughMemory;
            ISwitchingProgram originalProgram = _dataService.GetSwitchingProgramById(_switchingProgram.Id);

            // SwitchingProgram is in Database already
            if (originalProgram != null)
            {
                // For a stored program, only the commands added beyond its saved count use new
                // memory; for example, 12 listed against 10 saved needs 2 < MemoryLeft.
                enoughMemory = _timeCommandList.Count - originalProgram.TimeCommands.Count < _dataService.MemoryLeft;
            }
            else // Not in Database
            {
                // A program not yet stored needs memory for its used amount and for every listed
                // command.
                enoughMemory = _switchingProgram.UsedMemory + _timeCommandList.Count < _dataService.MemoryLeft;
            }
            return enoughMemory;
        }

        /// <summary>
        /// Wandelt einen string in TimeSpan um
        /// </summary>
        /// <param name="value">zu konvertierender string</param>
        /// <returns>TimeSpan</returns>
        private TimeSpan StringToTimeSpan(string value)
        {
            TimeSpan dt;

            // 12-hour input is parsed with the invariant culture, so "7:05 PM" becomes 19:05;
            // other text goes through TimeSpan.TryParse.
            if(value.Contains("AM") || value.Contains("PM"))
            {
                // ParseExact throws if the text contains AM or PM but does not match "h:mm tt".
                DateTime t = DateTime.ParseExact(value, "h:mm tt", CultureInfo.InvariantCulture);
                dt = t.TimeOfDay;
            }
            else
            {
                TimeSpan.TryParse(value, out dt);
            }

            return dt;
        }

        #region Region Methods

        /// <summary>
        /// Wird aufgerufen wenn auf eine View, die diese ViewModel eingebettet hat, navigiert wird
        /// </summary>
        /// <param name="navigationContext">NavigationContext</param>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The three parameters select the mode: edit an existing command, start a new program,
            // or add commands to a stored program.
            var selectedTimeCommandId = navigationContext.Parameters["TimeCommandId"]; // trigger from timecommand
            var pgm = navigationContext.Parameters["SwitchingProgram"]; // trigger from timecontrol or dashboard
            var sgmId = navigationContext.Parameters["SwitchingProgramId"]; // trigger from timecommand

            if (selectedTimeCommandId != null)
            {
                // Clone is called before the null check, so an unknown Id throws here instead of
                // skipping the branch.
                ITimeCommand tc = _dataService.GetTimeCommandById((Guid)selectedTimeCommandId).Clone(-1);

                if (tc != null)
                {
                    TimeCommand = tc;
                    _switchingProgram = _dataService.GetSwitchingProgramByTimeCommandId((Guid)selectedTimeCommandId);
                    // The list is built from a clone of the program, so edits stay local until
                    // Save.
                    _timeCommandList = new SortedObservableCollection<ITimeCommand>(_switchingProgram.Clone(-1).TimeCommands, new TimeComparer(_container, _dataService.SelectedTimer));
                    EditTimeCommandFromList = true;
                }
            }

            if (pgm != null)
            {
                // Only this path marks the program as new, which Save passes on so the data
                // service can tell insert from update.
                _newProgram = true;
                _switchingProgram = pgm as ISwitchingProgram;

                TimeCommand = _container.Resolve<ITimeCommand>();

                _timeCommandList = new SortedObservableCollection<ITimeCommand>(new TimeComparer(_container, _dataService.SelectedTimer));
            }

            if (sgmId != null)
            {
                _switchingProgram = _dataService.GetSwitchingProgramById((Guid)sgmId);
                _timeCommandList = new SortedObservableCollection<ITimeCommand>(_switchingProgram.Clone(-1).TimeCommands, new TimeComparer(_container, _dataService.SelectedTimer));
                TimeCommand = _container.Resolve<ITimeCommand>();
            }
        }

        /// <summary>
        /// Prüft ob ein View in das NavigationTarget der View navigiert werden kann.
        /// </summary>
        /// <param name="navigationContext">NavigationContext</param>
        /// <returns>true: Navigation möglich, false: Navigation nicht möglich</returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Wird aufgerufen wenn von einer View, die diese ViewModel eingebettet hat, navigiert wird
        /// </summary>  
        /// <param name="navigationContext">NavigationContext</param>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // The view is removed from the popup region on leaving, so the next navigation builds
            // a fresh view and view model state.
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.TimeCommandViewName);
        }
        #endregion
    }
}
