using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.SwitchingProgramDialogUI.Controller;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Prism.Regions;
using System;
using Unity;

namespace Welnodex.V16.Windows.SwitchingProgramDialogUI.ViewModels
{
    /// <summary>
    /// One date range of a year (holiday) program, with its wildcards. For a new program from the
    /// name dialog the range is added and the time command dialog follows; for a stored program
    /// the range is added, or replaces the range being edited, and the timer is saved. Services,
    /// commands and cancelling are the name dialog's.
    /// </summary>
    public class SwitchingProgramDateViewModel : SwitchingProgramNameViewModel
    {
        #region Member

        private Guid _switchingProgramId;
        private DateRange _originalDateRange;
        private DateRange _dateRange;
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

        public SwitchingProgramDateViewModel(IUnityContainer container, IDataService dataService)
            : base(container, dataService)
        {
        }

        /// <summary>
        /// Handler für SaveCommand
        /// </summary>
        /// <param name="obj">ChildWindow des Popups</param>
        protected override void Save(object obj)
        {
            if (NewProgram)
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

        #region Region Methods

        /// <summary>
        /// "SwitchingProgram" brings a new, not yet stored program; "SwitchingProgramId" a stored
        /// one, and "DateRange" the range of it to edit (without it a new range is added).
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            object switchingProgram = navigationContext.Parameters["SwitchingProgram"];
            object switchingProgramId = navigationContext.Parameters["SwitchingProgramId"];
            _originalDateRange = navigationContext.Parameters["DateRange"] as DateRange;

            NewProgram = switchingProgram != null;
            if (NewProgram)
                _switchingProgram = (ISwitchingProgram) switchingProgram;
            if (switchingProgramId != null)
                _switchingProgramId = (Guid) switchingProgramId;

            DateRange = _originalDateRange?.Copy() ?? new DateRange { StartDate = DateTime.Today, EndDate = DateTime.Today };
        }

        /// <summary>
        /// The view leaves the popup region, so the next opening builds a new one.
        /// </summary>
        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.SwitchingProgramDateViewName);
        }
        #endregion
    }
}
