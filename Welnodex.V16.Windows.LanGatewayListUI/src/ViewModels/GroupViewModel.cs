/*
 * Backs the dialog that lists the data service's groups and lets the user add, edit or delete one.
 * Adding and editing navigate to the edit-group view through RegionController, deleting asks for
 * confirmation first, and cancel closes the child window passed in as the command parameter.
 */
using System;
using System.Windows.Input;
using Unity;
using System.Collections.ObjectModel;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Windows.MessageService.Messaging;
using System.Windows;
using Welnodex.V16.Core.Interfaces.Services;
using Prism.Regions;
using Prism.Commands;
using Welnodex.V16.Windows.LanGatewayListUI.Controller;
using Welnodex.V16.Windows.PresentationUtility.Names;
using MahApps.Metro.SimpleChildWindow;

namespace Welnodex.V16.Windows.LanGatewayListUI.ViewModels
{
    public class GroupViewModel : ViewModelBase, INavigationAware
    {
        #region Properties

        public ObservableCollection<IGroup> GroupList
        {
            get
            {
                // Returns the data service's own collection, so groups added or deleted there
                // appear here without a copy.
                return _dataService.Groups;
            }
        }

        public ObservableCollection<GroupTimer> TimerList
        {
            get
            {
                return _timerList;
            }
            set
            {
                _timerList = value;
                NotifyPropertyChanged(nameof(TimerList));
            }
        }

        #endregion

        #region Commands

        public ICommand AddGroupCommand
        {
            get
            {
                return _addGroupCommand ?? (_addGroupCommand = new DelegateCommand<object>(AddGroup));
            }
        }

        public ICommand EditGroupCommand
        {
            get
            {
                return _editGroupCommand ?? (_editGroupCommand = new DelegateCommand<object>(EditGroup));
            }
        }

        public ICommand DeleteGroupCommand
        {
            get
            {
                return _deleteGroupCommand ?? (_deleteGroupCommand = new DelegateCommand<object>(DeleteGroup));
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));
            }
        }

        #endregion

        #region Fields

        private IUnityContainer _container;
        private ICommand _addGroupCommand;
        private ICommand _deleteGroupCommand;
        private ICommand _editGroupCommand;
        private ICommand _cancelCommand;
        private IDataService _dataService;
        private ObservableCollection<GroupTimer> _timerList;

        #endregion

        #region Constructor

        public GroupViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
        }

        #endregion

        #region Methods

        private void AddGroup(object arg)
        {
            // Passes Guid.Empty instead of an existing group's id;
            // EditGroupViewModel.OnNavigatedTo treats an empty GroupId as a request to create a
            // new group.
            _container.Resolve<RegionController>().NavigateToEditGroupView(Guid.Empty);
        }

        private void DeleteGroup(object arg)
        {
            // The strings are resource keys for the question, title and buttons. Nothing is
            // deleted unless Yes is chosen.
            MessageBoxResult result = CustomMessageBox.ShowYesNo("deleteGroupQuestion", "delete", "yes", "no");
            if (result == MessageBoxResult.Yes)
            {
                // The command parameter is the group bound to the clicked item.
                IGroup group = arg as IGroup;
                _dataService.DeleteGroup(group.GroupId);
                // Re-raising GroupList makes bindings read the collection again after the delete.
                NotifyPropertyChanged(nameof(GroupList));
            }
        }

        private void EditGroup(object arg)
        {
            // The group's ID is handed to the edit view, which loads the group itself from the
            // data service.
            Guid groupId = (arg as IGroup).GroupId;
            _container.Resolve<RegionController>().NavigateToEditGroupView(groupId);
        }

        /// <summary>
        /// The command parameter must be the hosting ChildWindow; setting IsOpen to false closes
        /// the dialog.
        /// </summary>
        private void Cancel(object obj)
        {
            ((ChildWindow)obj).IsOpen = false;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // The view is taken out of the popup region when the dialog is left.
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.GroupViewName);
        }
    }



    #endregion
}
