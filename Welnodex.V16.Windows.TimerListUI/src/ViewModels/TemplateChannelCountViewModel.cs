/*
 * A popup view model asks for a channel count for the timer held in the data service's
 * SelectedTimer, offering only 2, 4, 6 or 8. Picking a count updates the timer's extensions,
 * stores the count, saves the timer and closes the child window passed in with the command.
 * Cancelling deletes that timer and clears the selection. Both commands reach the timer through
 * SelectedTimer, so a timer must already be selected when the popup opens.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.TimerListUI.Controller;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Unity;
using Microsoft.Win32;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Windows.MessageService.Messaging;
using System.Windows;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.TimerListUI.ViewModels
{
    public class TemplateChannelCountViewModel : ViewModelBase, INavigationAware
    {
        #region MemberFields

        private IUnityContainer _container;
        private IDataService _dataService;
        private IEventAggregator _eventAggregator;

        private List<string> _channelCountList;
        #endregion

        #region Properties

        /// <summary>
        /// The view binds to this list, and the string the user picks comes back as the first item
        /// of the command argument.
        /// </summary>
        public List<string> ChannelCountList => _channelCountList;

        /// <summary>
        /// Each read or write goes through SelectedTimer, so it throws when no timer is selected.
        /// </summary>
        private ITimerSettings TimerSettings
        {
            get { return _dataService.SelectedTimer.TimerSettings; }
            set { _dataService.SelectedTimer.TimerSettings = value; }
        }

        #endregion

        #region ICommand members

        private ICommand _selectedChannelCountCommand;
        private ICommand _cancelCommand;

        /// <summary>
        /// Each command is created on first access and then cached, so every binding gets the same
        /// instance.
        /// </summary>
        public ICommand SelectedChannelCountCommand => _selectedChannelCountCommand ?? (_selectedChannelCountCommand = new DelegateCommand<object>(SelectedChannelCountChanged));
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));

        #endregion

        #region ConstructorDestructor

        public TemplateChannelCountViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator)
        {
            _container = container;
            _dataService = dataService;
            _eventAggregator = eventAggregator;

            // The list is fixed here; picking "4", for example, gives number = 4 after parsing.
            _channelCountList = new List<string> { "2", "4", "6", "8" };
        }

        #endregion

        #region MemberMethods

        /// <summary>
        /// arg must be a two-item array: the chosen count as a string ("2", "4", "6" or "8") and
        /// the ChildWindow; a non-numeric string makes int.Parse throw.
        /// </summary>
        private void SelectedChannelCountChanged(object arg)
        {
            object[] o = (object[])arg;
            // The as-cast yields null when the first item is not a string, and int.Parse then
            // throws as well.
            int number = int.Parse(o[0] as string);

            // Extensions are updated before ChannelCount is set, then everything is saved in one
            // call.
            _dataService.UpdateChannelExtensions(_dataService.SelectedTimer, number);
            _dataService.SelectedTimer.TimerProperties.ChannelCount = number;
            _dataService.SaveSelectedTimer();

            // The window is closed only after the save returns, so an exception in the data
            // service leaves the popup open.
            ChildWindowHelper.Close(o[1]);
        }

        /// <summary>
        /// Cancelling discards the selected timer entirely, so a template is never left without a
        /// channel count.
        /// </summary>
        private void Cancel(object obj)
        {
            _dataService.DeleteTimer(_dataService.SelectedTimer.TimerID);
            // Guid.Empty clears the selection, so SelectedTimer no longer refers to the deleted
            // timer.
            _dataService.SetSelectedTimer(Guid.Empty);

            ChildWindowHelper.Close(obj);
        }

        #endregion

        #region INavigationAware implementation

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets navigation reuse an existing instance instead of creating a new
            // one.
            return true;
        }

        /// <summary>
        /// The popup view is removed on leaving so the next open creates a new instance.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {            
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.TemplateChannelCountViewName);
        }

        #endregion
    }
}
