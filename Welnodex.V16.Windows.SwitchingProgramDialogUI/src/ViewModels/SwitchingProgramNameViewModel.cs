using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.SwitchingProgramDialogUI.Controller;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Windows.Input;
using Unity;

namespace Welnodex.V16.Windows.SwitchingProgramDialogUI.ViewModels
{
    /// <summary>
    /// Name and priority of a switching program. A new program is handed on to the date dialog
    /// (year program) or to the time command dialog (week program), which store it; an existing
    /// program is stored here.
    /// </summary>
    public class SwitchingProgramNameViewModel : ViewModelBase, INavigationAware
    {
        #region Member

        protected readonly IUnityContainer _container;
        protected readonly IDataService _dataService;

        protected ISwitchingProgram _switchingProgram;
        private bool _newProgram;
        private string _name;
        private int _priority;
        private bool _withDate;

        private ICommand _saveCommand;
        private ICommand _cancelCommand;
        #endregion

        #region Properties

        /// <summary>
        /// Der Verwendete Zeitschalter
        /// </summary>
        public ITimer SelectedTimer => _dataService.SelectedTimer;

        /// <summary>
        /// Name des Programms
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                NotifyPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Priorität des Programms
        /// </summary>
        public int Priority
        {
            get => _priority;
            set
            {
                _priority = value;
                NotifyPropertyChanged(nameof(Priority));
            }
        }

        /// <summary>
        /// True: Jahresprogramm (mit Datumsbereichen), false: Wochenprogramm
        /// </summary>
        public bool WithDate
        {
            get => _withDate;
            set
            {
                _withDate = value;
                NotifyPropertyChanged(nameof(WithDate));
            }
        }

        /// <summary>
        /// True: ein neues Programm wird angelegt, false: ein vorhandenes wird geändert
        /// </summary>
        public bool NewProgram
        {
            get => _newProgram;
            protected set
            {
                _newProgram = value;
                NotifyPropertyChanged(nameof(NewProgram));
            }
        }
        #endregion

        #region ICommandProperties

        /// <summary>
        /// Command um den Namen zu übernehmen; der Parameter ist das ChildWindow des Popups
        /// </summary>
        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand<object>(Save));

        /// <summary>
        /// Command um das Popup zu schließen
        /// </summary>
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));
        #endregion

        public SwitchingProgramNameViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
        }

        /// <summary>
        /// Handler für SaveCommand
        /// </summary>
        /// <param name="obj">ChildWindow des Popups</param>
        protected virtual void Save(object obj)
        {
            _switchingProgram.Name = Name;
            _switchingProgram.Priority = Priority;

            if (NewProgram)
            {
                // The next dialog takes the popup over; the program is stored when that dialog
                // saves its commands.
                _switchingProgram.YearProgramType = WithDate;
                RegionController regionController = _container.Resolve<RegionController>();
                if (WithDate)
                    regionController.OpenSwitchingProgramDateDialog(_switchingProgram);
                else
                    regionController.OpenTimeCommandDialog(_switchingProgram);
                return;
            }

            _dataService.SaveSwitchingProgram(_switchingProgram, false);
            _dataService.SaveSelectedTimer();
            ChildWindowHelper.Close(obj);
        }

        /// <summary>
        /// Handler für CancelCommand
        /// </summary>
        /// <param name="obj">ChildWindow des Popups</param>
        private void Cancel(object obj)
        {
            ChildWindowHelper.Close(obj);
        }

        #region Region Methods

        /// <summary>
        /// With "SwitchingProgramId" the dialog edits a clone of that program; without it, it
        /// starts a new program under the next free default name.
        /// </summary>
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            object switchingProgramId = navigationContext.Parameters["SwitchingProgramId"];

            if (switchingProgramId != null)
            {
                NewProgram = false;
                _switchingProgram = _dataService.GetSwitchingProgramById((Guid) switchingProgramId).Clone(-1);
            }
            else
            {
                NewProgram = true;
                _switchingProgram = _container.Resolve<ISwitchingProgram>();
                _switchingProgram.Name = _dataService.DefaultProgramName(
                    ResourceManagerService.GetLocalizedString("MainResource", "program"),
                    SelectedTimer.TimerProgram.SwitchingPrograms);
                // A year program is offered first only when no further week program fits.
                _switchingProgram.YearProgramType = !_dataService.IsNewSwitchingProgramWithoutDateAllowed;
            }

            Name = _switchingProgram.Name;
            Priority = _switchingProgram.Priority;
            WithDate = _switchingProgram.YearProgramType;
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// The view leaves the popup region, so the next opening builds a new one.
        /// </summary>
        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.SwitchingProgramNameViewName);
        }
        #endregion
    }
}
