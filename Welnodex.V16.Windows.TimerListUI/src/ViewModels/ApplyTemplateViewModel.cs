/*
 * Backs the popup that applies a timer template to a timer, or applies a timer's settings to a
 * template, and that lists groups. OnNavigatedTo reads the "TimerId" parameter and fills
 * TimerTemplateList with the opposite kind of timer of the same TimerType. The command bound to a
 * list pick applies one timer to the other, saves it and closes the ChildWindow it was handed.
 * Group commands resolve a RegionController from the container on each call and navigate from
 * there. GroupList is read straight from the data service, and a "Groups" change there is
 * re-raised as a "GroupList" change.
 */
using Prism.Commands;
using Prism.Regions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Unity;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.TimerListUI.Controller;
using Welnodex.V16.Windows.PresentationUtility.Names;
using MahApps.Metro.SimpleChildWindow;
using Welnodex.V16.Core.Interfaces.Common;
using System.Windows;
using Welnodex.V16.Core.Interfaces.Enums;
using System.Linq;
using Welnodex.V16.Core.Interfaces.Devices;
using System;
using Welnodex.V16.Windows.MessageService.Messaging;

namespace Welnodex.V16.Windows.TimerListUI.ViewModels
{
    public class ApplyTemplateViewModel : ViewModelBase, INavigationAware
    {
        #region Fields
        private IUnityContainer _container;
        private IDataService _dataService;
        /// <summary>
        /// Replaced only in OnNavigatedTo, and only when a TimerId is passed; otherwise the
        /// previous list, or null, stays.
        /// </summary>
        private List<ITimer> _timerTemplateList;
        private int _selectedTabIndex;
        private bool _isDevice;
        private bool _isLoading;

        public List<ITimer> TimerTemplateList
        {
            get { return _timerTemplateList; }
        }

        public ObservableCollection<IGroup> GroupList
        {
            get
            {
                // Returns the data service's own collection, so raising "GroupList" makes bindings
                // read it again rather than taking a copy.
                return _dataService.Groups;
            }
        }
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                NotifyPropertyChanged("IsLoading");
            }
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                _selectedTabIndex = value;
                NotifyPropertyChanged("SelectedTabIndex");
            }
        }

        public bool IsDevice
        {
            get { return _isDevice; }
            set
            {
                _isDevice = value;
                NotifyPropertyChanged("IsDevice");
            }
        }

        private ICommand _selectedTimerCommand;

        public ICommand SelectedTimerCommand
        {
            get { return _selectedTimerCommand ?? (_selectedTimerCommand = new DelegateCommand<object>(SelectedTimerChanged)); }

        }
        private ICommand _selectedGroupCommand;

        public ICommand SelectedGroupCommand
        {
            get { return _selectedGroupCommand ?? (_selectedGroupCommand = new DelegateCommand<object>(SelectedGroupChanged)); }
        }


        private ICommand _addGroupCommand;
        public ICommand AddGroupCommand
        {
            get { return _addGroupCommand ?? (_addGroupCommand = new DelegateCommand<object>(AddGroup)); }
        }

        private ICommand _deleteGroupCommand;

        public ICommand DeleteGroupCommand
        {
            get
            {
                return _deleteGroupCommand ?? (_deleteGroupCommand = new DelegateCommand<object>(DeleteGroup));
            }
        }

        private ICommand _editGroupCommand;

        public ICommand EditGroupCommand
        {
            get
            {
                return _editGroupCommand ?? (_editGroupCommand = new DelegateCommand<object>(EditGroup));
            }
        }

        private ICommand _cancelCommand;

        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel)); }
        }

        /// <summary>
        /// Plain auto-property that raises no change itself; OnNavigatedTo raises ShowGroups once
        /// it has set it.
        /// </summary>
        public bool ShowGroups { get; set; }
        #endregion

        #region Ctor
        public ApplyTemplateViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
            // The handler stays attached for as long as the data service holds it, so the view
            // model keeps reacting to "Groups" changes between navigations.
            _dataService.PropertyChanged += OnDataServicePropertyChanged;
        }

        private void OnDataServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Groups"))
            {
                NotifyPropertyChanged("GroupList");
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// arg must be an object[] with the picked timer at index 0 and the hosting ChildWindow at
        /// index 1.
        /// </summary>
        private async void SelectedTimerChanged(object arg)
        {
            IsLoading = true;
            // Awaiting here lets the UI render IsLoading = true before the apply and save run on
            // the continuation.
            await Task.Delay(300);
            object[] obj= (object[])arg;

            ITimer selectedTimer = obj[0] as ITimer;
            ChildWindow _childWindow = obj[1] as ChildWindow;

            // The direction depends on the data service's selected timer. If it is a template, its
            // settings go onto the picked device timer and that timer is saved. Otherwise the
            // picked template is applied onto the selected timer and the selected timer is saved.
            if (_dataService.SelectedTimer.TimerStatus == TimerStatus.Template)
            {
                selectedTimer.ApplyTimerTemplate(_dataService.SelectedTimer);
                _dataService.SaveTimer(selectedTimer);
            }
            else
            {
                _dataService.SelectedTimer.ApplyTimerTemplate(selectedTimer);
                _dataService.SaveSelectedTimer();
            }
            IsLoading = false;
            _childWindow.IsOpen = false;
        }

        private void SelectedGroupChanged(object obj)
        {
            IConnectionManager connectionManager = _container.Resolve<IConnectionManager>();
            // LAN auto scan is started before the message box and the navigation to the transmit
            // dialog for the group's id.
            connectionManager.StartLanAutoScan();
            IGroup selectedGroup = obj as IGroup;

            CustomMessageBox.ShowOK("onlyProgTransmit", "transmit", "ok");
            RegionController regionController = _container.Resolve<RegionController>();
            regionController.NavigateToTransmitGroupDialog(selectedGroup.GroupId);
        }

        private void AddGroup(object arg)
        {
            RegionController regionController = _container.Resolve<RegionController>();
            // Guid.Empty stands where EditGroup passes the id of an existing group.
            regionController.NavigateToEditGroupView(Guid.Empty);
        }

        private void DeleteGroup(object arg)
        {
            // Only a Yes answer deletes; any other result leaves the groups untouched.
            if (CustomMessageBox.ShowYesNo("deleteGroupQuestion", "delete", "yes", "no") == MessageBoxResult.Yes)
            {
                IGroup group = (arg as IGroup);
                _dataService.DeleteGroup(group.GroupId);
                NotifyPropertyChanged("GroupList");
            }
        }

        private void EditGroup(object arg)
        {
            Guid groupId = (arg as IGroup).GroupId;
            RegionController regionController = _container.Resolve<RegionController>();
            regionController.NavigateToEditGroupView(groupId);
        }

        /// <summary>
        /// obj must be the ChildWindow; it is closed without applying anything.
        /// </summary>
        private void Cancel(object obj)
        {
            ((ChildWindow)obj).IsOpen = false;
        }

        #endregion

        #region IRegionAware Members
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            object timerId = navigationContext.Parameters["TimerId"];

            if (timerId != null)
            {
                ITimer timer = _dataService.GetTimerById((Guid)timerId);
                // A template gets the non-template timers of its own TimerType as candidates. A
                // device timer gets the templates of its TimerType and sets IsDevice.
                if (timer.TimerStatus == TimerStatus.Template)
                {
                    _timerTemplateList = _dataService.Timer
                        .Where((x) => x.TimerStatus != TimerStatus.Template)
                        .Where((x) => x.TimerProperties?.TimerType == timer.TimerProperties?.TimerType)
                        .ToList();

                    if (timer.TimerProperties?.TimerType == TimerType.S25)
                    {
                        // For S25 templates the timers connected to every LAN gateway are appended
                        // as well. Distinct drops repeats among those gateway timers.
                        _timerTemplateList.AddRange(_dataService.LanGateways.SelectMany((x) => x.LanGatewaySettings.ConnectedTimers).Distinct());

                        ShowGroups = true;
                    }
                }
                else
                {
                    IsDevice = true;
                    _timerTemplateList = _dataService.Timer
                        .Where((x) => x.TimerStatus == TimerStatus.Template)
                        .Where((x) => x.TimerProperties?.TimerType == timer.TimerProperties?.TimerType)
                        .ToList();
                }
            }
            // Any non-null "SelectGroupTab" parameter opens tab 1, the groups tab; a missing one
            // opens tab 0.
            SelectedTabIndex = navigationContext.Parameters["SelectGroupTab"] == null ? 0 : 1;
            // The list field and ShowGroups are assigned without notification, so both are raised
            // here after all branches.
            NotifyPropertyChanged(nameof(TimerTemplateList));
            NotifyPropertyChanged(nameof(ShowGroups));
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true makes Prism reuse this instance for every navigation request to the
            // view.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            RegionController regionController = _container.Resolve<RegionController>();
            // Takes the view out of "PopupRegion" when navigation leaves it.
            regionController.RemoveView("PopupRegion", ViewNames.ApplyTemplateViewName);
        }
        #endregion
    }


}
