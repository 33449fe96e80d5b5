/*
 * Backs the dialog for creating or editing a timer group and, in a second mode, for picking which
 * connected timers belong to that group. OnNavigatedTo loads or creates the Group, reads whether
 * the dialog was opened from the apply-template dialog, and builds the timer lists with
 * InitTimerList. Checkbox state lives in each GroupTimer's IsInCurrentGroup; on apply those flags
 * are turned into Group.TimerList, and outside the timer-list mode the group is then written to
 * the data service. EditTimerList chooses which of the two modes the view shows, and Return either
 * leaves that mode or navigates back to the calling dialog.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using Unity;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using System.Windows.Input;
using Welnodex.V16.Windows.LanGatewayListUI.Controller;
using Prism.Regions;
using Prism.Commands;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.LanGatewayListUI.ViewModels
{
    public class EditGroupViewModel : ViewModelBase, INavigationAware
    {
        #region Properties

        /// <summary>
        /// Timers already listed in Group.TimerList; InitTimerList replaces the backing field and
        /// raises the notification itself.
        /// </summary>
        public ObservableCollection<GroupTimer> TimerInGroupList
        {
            get
            {
                return _timerInGroupList;
            }
            set
            {
                _timerInGroupList = value;
                NotifyPropertyChanged(nameof(TimerInGroupList));
            }
        }

        /// <summary>
        /// Timers the user may tick: those in this group plus those the data service does not
        /// report as grouped.
        /// </summary>
        public ObservableCollection<GroupTimer> PossibleTimerList
        {
            get
            {
                return _possibleTimerList;
            }

            set
            {
                _possibleTimerList = value;
                NotifyPropertyChanged(nameof(PossibleTimerList));
            }
        }

        public IGroup Group { get; set; }

        public bool IsAddMode { get; set; }

        /// <summary>
        /// True while the timer-selection mode is shown; AddTimer sets it and Return clears it.
        /// </summary>
        public bool EditTimerList
        {
            get
            {
                return _editTimerList;
            }
            set
            {
                _editTimerList = value;
                NotifyPropertyChanged(nameof(EditTimerList));
            }
        }
        #endregion

        #region Commands

        public ICommand ApplyCommand
        {
            get
            {
                // Each command is created on first read and cached, so every binding gets the same
                // instance.
                return _applyCommand ?? (_applyCommand = new DelegateCommand<object>(ApplyGroup));
            }
        }

        public ICommand AddTimerCommand
        {
            get
            {
                return _addTimerCommand ?? (_addTimerCommand = new DelegateCommand<object>(AddTimer));
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Return));
            }
        }

        #endregion

        #region Fields

        private IUnityContainer _container;
        private IDataService _dataService;
        /// <summary>
        /// Set in OnNavigatedTo; tells Return to navigate to the apply-template dialog instead of
        /// the group dialog.
        /// </summary>
        private bool _navigateFromApplyTemplate;
        private bool _editTimerList;
        private ObservableCollection<GroupTimer> _timerInGroupList;
        private ObservableCollection<GroupTimer> _possibleTimerList;

        #endregion

        #region Commands

        private ICommand _applyCommand;
        private ICommand _addTimerCommand;
        private ICommand _cancelCommand;

        #endregion
        #region Constructor

        public EditGroupViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Applies the current group and adds it to devices or edits all devices with selected group
        /// </summary>
        /// <param name="arg"></param>
        private void ApplyGroup(object arg)
        {
            // Runs first in both modes, so Group.TimerList holds exactly the ticked timers before
            // anything is saved.
            AddTimersToGroup();

            // In timer-list mode only the in-memory Group changes, and Return below goes back to
            // the main edit mode; the group is saved only when applying from the main mode.
            if (!EditTimerList)
            {
                if (IsAddMode)
                {
                    _dataService.AddGroup(Group);
                }
                else
                {
                    // Editing replaces the stored entry: the one with this GroupId is deleted,
                    // then the edited object is added.
                    _dataService.DeleteGroup(Group.GroupId);
                    _dataService.AddGroup(Group);
                }
            }

            // Rebuilds the lists from the saved Group so they match what was just applied.
            InitTimerList();
            // With EditTimerList true this only leaves the timer-list mode; otherwise it navigates
            // away from the dialog.
            Return(null);
        }

        /// <summary>
        /// Navigates to next dialog to configure timer list in current group
        /// </summary>
        /// <param name="arg"></param>
        private void AddTimer(object arg)
        {
            // Switches the view to timer selection without navigating, so unsaved edits to Group
            // stay in this instance.
            EditTimerList = true;
        }

        /// <summary>
        /// checks which dialog is visible at the moment and 
        /// navigates back to this dialog
        /// </summary>
        /// <param name="obj"></param>
        private void Return(object obj)
        {
            // Cancel in timer-list mode closes only that mode and keeps the dialog open; any ticks
            // not yet applied stay on the GroupTimer objects.
            if (EditTimerList)
            {
                EditTimerList = false;

            }
            else if (_navigateFromApplyTemplate)
            {
                // Returns to the apply-template dialog for the timer currently selected in the
                // data service.
                _container.Resolve<RegionController>().NavigateApplyTemplateDialog(_dataService.SelectedTimer.TimerID);
            }
            else
            {
                _container.Resolve<RegionController>().NavigateGroupDialog();
            }
        }

        /// <summary>
        /// this method adds all selected timers to group of edited/new created group
        /// </summary>
        private void AddTimersToGroup()
        {
            // Ticked timers are collected in PossibleTimerList order, and the result replaces the
            // group's previous list.
            ObservableCollection<Guid> newTimerList = new ObservableCollection<Guid>();

            foreach (GroupTimer timer in PossibleTimerList)
            {
                if (timer.IsInCurrentGroup)
                {
                    newTimerList.Add(timer.TimerID);
                }
            }
            Group.TimerList = newTimerList;

            //init timer possibilities again
            InitTimerList();
        }

        /// <summary>
        /// Initilize the possible timer options for selected group
        /// </summary>
        private void InitTimerList()
        {
            try
            {
                // The fields are assigned directly, so the setters raise no notification; the
                // calls after the loops raise them once both lists are filled.
                _possibleTimerList = new ObservableCollection<GroupTimer>();
                _timerInGroupList = new ObservableCollection<GroupTimer>();
                ObservableCollection<GroupTimer> existingTimers = new ObservableCollection<GroupTimer>();

                // Gathers the connected timers of every gateway whose LanGatewayProperties is
                // non-null.
                foreach (ILanGateway lanGateway in _dataService.LanGateways)
                {
                    if (lanGateway.LanGatewayProperties != null)
                    {
                        foreach (var timer in lanGateway.LanGatewaySettings.ConnectedTimers)
                        {
                            existingTimers.Add(new GroupTimer(timer));
                        }
                    }
                }

                foreach (GroupTimer timer in existingTimers)
                {
                    // Timers in this group go into both lists, timers the data service reports as
                    // grouped elsewhere are skipped, and the rest go only into the possible list.
                    // Example: A in this group, B grouped elsewhere, C ungrouped gives possible =
                    // A, C and in-group = A.
                    if (_dataService.IsTimerInGroup(timer.TimerID) || Group.TimerList.Any(x => x.Equals(timer.TimerID)))
                    {
                        if (Group.TimerList.Any(x => x.Equals(timer.TimerID)))
                        {
                            _timerInGroupList.Add(timer);
                            _possibleTimerList.Add(timer);
                        }
                    }
                    else
                    {
                        _possibleTimerList.Add(timer);
                    }
                }
                // Sets the checkbox flags before the UI is notified, so the lists appear with the
                // right ticks.
                CheckIfTimersInGroup();
                NotifyPropertyChanged(nameof(PossibleTimerList));
                NotifyPropertyChanged(nameof(TimerInGroupList));
            }
            catch (Exception ex)
            {
                // Any exception is logged and not rethrown; neither list notification is raised in
                // that case.
                Logger.Write(Level.Error, "EditGroupViewModel->InitTimerList: " + ex.ToString());
            }
        }

        /// <summary>
        /// checks which timer is in current group and sets property for ui checkboxes
        /// </summary>
        private void CheckIfTimersInGroup()
        {
            // Each flag is reset first and then set only if the timer's ID appears in
            // Group.TimerList.
            foreach (GroupTimer timer in PossibleTimerList)
            {
                timer.IsInCurrentGroup = false;
                foreach (var groupTimer in Group.TimerList)
                {
                    if (timer.TimerID.Equals(groupTimer))
                    {
                        timer.IsInCurrentGroup = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets called when dialog is loaded
        /// Either edit a group or create a new group for editing
        /// </summary>
        /// <param name="navigationContext"></param>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A missing or empty GroupId means a new group is created, as AddGroup in
            // GroupViewModel requests with Guid.Empty.
            Guid groupId = navigationContext.Parameters["GroupId"] == null ? Guid.Empty : (Guid)navigationContext.Parameters["GroupId"];

            if (groupId != Guid.Empty)
            {
                Group = _dataService.GetGroupById(groupId);
            }
            else
            {
                // Add mode makes ApplyGroup call AddGroup without deleting, and makes the view
                // show the add title.
                IsAddMode = true;
                Group = _dataService.NewGroup(ResourceManagerService.GetLocalizedString("group"));
            }

            // Treated as false when the parameter is absent.
            _navigateFromApplyTemplate = navigationContext.Parameters["NavigateFromApplyTemplate"] != null && (bool)navigationContext.Parameters["NavigateFromApplyTemplate"];

            InitTimerList();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse an existing instance of this view model for the
            // view.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // The view is taken out of the popup region when the dialog is left.
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.EditGroupViewName);
        }
    }

    #endregion
}
