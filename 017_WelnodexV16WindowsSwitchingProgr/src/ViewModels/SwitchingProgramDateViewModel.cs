using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.SwitchingProgramDialogUI.Controller;
using MahApps.Metro.SimpleChildWindow;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Windows.Input;
using Unity;

namespace Welnodex.V16.Windows.SwitchingProgramDialogUI.ViewModels
{
    /// <summary>
    /// One date range of a year (holiday) program, with its wildcards. For a new program from the
    /// name dialog the range is added and the time command dialog follows; for a stored program
    /// the range is added, or replaces the range being edited, and the timer is saved.
    /// </summary>
    public class SwitchingProgramDateViewModel : ViewModelBase, INavigationAware
    {
        #region Member

        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;

        private ISwitchingProgram _switchingProgram;
        private Guid _switchingProgramId;
        private DateRange _originalDateRange;
        private DateRange _dateRange;
        private bool _newProgram;

        private ICommand _saveCommand;
        private ICommand _cancelCommand;
        #endregion

        #region Properties

        /// <summary>
        /// Der bearbeitete Datumsbereich (eine Kopie, bis gespeichert wird)
        /// </summary>
        public DateRange DateRange
        {
            get => _dateRange;
            set
            {
                _dateRange = value;
                NotifyPropertyChanged(nameof(DateRange));
            }
        }
        #endregion

        #region ICommandProperties

        /// <summary>
        /// Command um den Datumsbereich zu speichern; der Parameter ist das ChildWindow des Popups
        /// </summary>
        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand<object>(Save));

        /// <summary>
        /// Command um das Popup zu schließen
        /// </summary>
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));
        #endregion

        public SwitchingProgramDateViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
        }

        /// <summary>
        /// Handler für SaveCommand
        /// </summary>
        /// <param name="obj">ChildWindow des Popups</param>
        private void Save(object obj)
        {
            if (_newProgram)
            {
                // The time command dialog takes the popup over and stores the new program.
                _switchingProgram.DateRanges.SortedAdd(DateRange);
                _container.Resolve<RegionController>().OpenTimeCommandDialog(_switchingProgram);
                return;
            }

            ISwitchingProgram switchingProgram = _dataService.GetSwitchingProgramById(_switchingProgramId);
            if (_originalDateRange != null)
                switchingProgram.DateRanges.Remove(_originalDateRange);
            switchingProgram.DateRanges.SortedAdd(DateRange);

            _dataService.SaveSwitchingProgram(switchingProgram, false);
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
        /// "SwitchingProgram" brings a new, not yet stored program; "SwitchingProgramId" a stored
        /// one, and "DateRange" the range of it to edit (without it a new range is added).
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            object switchingProgram = navigationContext.Parameters["SwitchingProgram"];
            object switchingProgramId = navigationContext.Parameters["SwitchingProgramId"];
            _originalDateRange = navigationContext.Parameters["DateRange"] as DateRange;

            _newProgram = switchingProgram != null;
            if (_newProgram)
                _switchingProgram = (ISwitchingProgram) switchingProgram;
            if (switchingProgramId != null)
                _switchingProgramId = (Guid) switchingProgramId;

            DateRange = _originalDateRange != null
                ? new DateRange
                {
                    Name = _originalDateRange.Name,
                    StartDate = _originalDateRange.StartDate,
                    EndDate = _originalDateRange.EndDate,
                    StartYearIsWildcard = _originalDateRange.StartYearIsWildcard,
                    StartMonthIsWildcard = _originalDateRange.StartMonthIsWildcard,
                    EndYearIsWildcard = _originalDateRange.EndYearIsWildcard,
                    EndMonthIsWildcard = _originalDateRange.EndMonthIsWildcard
                }
                : new DateRange { StartDate = DateTime.Today, EndDate = DateTime.Today };
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// The view leaves the popup region, so the next opening builds a new one.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.SwitchingProgramDateViewName);
        }
        #endregion
    }
}
