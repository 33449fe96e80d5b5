/*
 * Shows the template timers whose OEMVersion matches the application's and creates a new timer
 * template from the one picked. The data service creates the template and makes it the selected
 * timer. For S25 the channel-count dialog is opened, then the timer list is shown. Leaving the
 * view removes it from "TimerListRegion".
 */
using Prism.Commands;
using Prism.Regions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Unity;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.TimerListUI.Controller;
using Welnodex.V16.Windows.PresentationUtility.Names;

namespace Welnodex.V16.Windows.TimerListUI.ViewModels
{
    public class NewTimerTemplateViewModel : ViewModelBase, INavigationAware
    {
        #region Fields
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;

        public List<ITimer> TimerList
        {
            get { return _timerList; }
        }

        private List<ITimer> _timerList;
        #endregion

        #region Commands

        private ICommand _selectedTimerCommand;
        public ICommand SelectedTimerCommand
        {
            get
            {
                return _selectedTimerCommand ?? (_selectedTimerCommand = new DelegateCommand<object>(SelectedTimerChanged));
            }
        }

        #endregion

        #region BackToTimerListCommand
        private ICommand _backToTimerListCommand;

        public ICommand BackToTimerListCommand
        {
            get { return _backToTimerListCommand ?? (_backToTimerListCommand = new DelegateCommand<object>(BackToTimerList)); }
        }

        #endregion

        #region Ctor
        public NewTimerTemplateViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
        }

        #endregion

        #region Methods
        private void SelectedTimerChanged(object arg)
        {
            // Only the first element of the object[] argument is used.
            ITimer selectedTimer = ((object[])arg)[0] as ITimer;

            System.Guid id = _dataService.CreateTimerTemplate(selectedTimer);
            // The returned id becomes the data service's selected timer before the dialog or the
            // timer list is opened.
            _dataService.SetSelectedTimer(id);

            if (_dataService.CheckTimerType(selectedTimer, TimerType.S25))
            {
                RegionController regionController = _container.Resolve<RegionController>();
                regionController.OpenTemplateChannelCountDialog();
            }

            // Runs for every type, so after opening the S25 dialog the list is navigated to as
            // well.
            RegionController regionController2 = _container.Resolve<RegionController>();
            regionController2.NavigateToTimerList();
        }
        #endregion

        #region IRegionAware Member
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The filter resolves IApplicationContext once for each template and compares its
            // OemVersion with the template's OEMVersion.
            _timerList = _dataService.TemplateTimer
                   .Where((x) => x.TimerProperties.OEMVersion == _container.Resolve<IApplicationContext>().OemVersion)
                   .ToList();
            NotifyPropertyChanged(nameof(TimerList));
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
           return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            RegionController regionController = _container.Resolve<RegionController>();
            regionController.RemoveView("TimerListRegion", ViewNames.NewTimerTemplateViewName);
        }
        #endregion

        #region BackToTimerList
        private void BackToTimerList(object arg)
        {
            RegionController regionController = _container.Resolve<RegionController>();
            regionController.NavigateToTimerList();
        }
        #endregion
    }
}
