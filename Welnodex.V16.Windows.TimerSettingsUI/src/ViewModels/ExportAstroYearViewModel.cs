/*
 * Lets the user pick a year and export that year's sunrise and sunset times to a CSV file, for
 * either the selected timer or the selected LAN gateway. OnNavigatedTo sets the device mode, and
 * ExportAstro reads that mode later. ExportAstro asks for a save path, builds localized column
 * headers and passes the chosen device's settings to the data service. Both commands take the
 * hosting ChildWindow as their parameter and close it. Navigating away removes the view from the
 * popup region.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerSettingsUI.Controller;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Unity;

namespace Welnodex.V16.Windows.TimerSettingsUI.ViewModels
{
    /// <summary>
    /// Class for ExportAstroYearView ViewModel.
    /// </summary>
    public class ExportAstroYearViewModel : ViewModelBase, INavigationAware
    {
        private IUnityContainer _container;
        private IDataService _dataService;

        /// <summary>
        /// Years offered for selection, built once in the constructor and never changed.
        /// </summary>
        private readonly List<int> _yearsList;
        private int _selectedYear;
        /// <summary>
        /// Set by OnNavigatedTo and read by ExportAstro to choose between timer settings and
        /// gateway settings.
        /// </summary>
        private bool _isTimer;
        private ICommand _exportCommand;
        private ICommand _cancelCommand;

        /// <summary>
        /// YearsList property.
        /// </summary>
        public List<int> YearsList => _yearsList;
        /// <summary>
        /// SelectedYear property.
        /// </summary>
        public int SelectedYear
        {
            get => _selectedYear;
            set
            {
                _selectedYear = value;
                NotifyPropertyChanged("SelectedYear");
            }
        }

        /// <summary>
        /// ExportCommand property.
        /// </summary>
        public ICommand ExportCommand =>
            _exportCommand ?? (_exportCommand = new DelegateCommand<object>(ExportAstro));

        /// <summary>
        /// CancelCommand property.
        /// </summary>
        public ICommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="container">Dependency injection container.</param>
        /// <param name="dataService">Data service.</param>
        public ExportAstroYearViewModel(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
            // Range(2000, 100) yields 100 consecutive years, from 2000 through 2099.
            _yearsList = Enumerable.Range(2000, 100).ToList();
            SelectedYear = DateTime.Now.Year;
        }

        private void ExportAstro(object obj)
        {
            // The suggested name is the localized "astro" text, an underscore and the year, so for
            // 2031 it ends in "_2031". The dialog is asked for the csv extension.
            string fileName = ResourceManagerService.GetLocalizedString("MainResource", "astro") + "_" + SelectedYear;
            string path = _container.Resolve<IFileSystemService>().SaveFileDialog(fileName, "csv");

            // A null or empty path means no file was chosen, so nothing is written. The window is
            // closed either way.
            if (!string.IsNullOrEmpty(path))
            {
                // Headers are localized here so the three CSV columns, date, sunrise and sunset,
                // follow the UI language.
                string[] columnHeaders = { ResourceManagerService.GetLocalizedString("MainResource", "date"),
                    ResourceManagerService.GetLocalizedString("MainResource", "sunrise"),
                    ResourceManagerService.GetLocalizedString("MainResource", "sunset") };

                // Both branches make the same SaveAstro call with the same path, year and headers.
                // Only the settings object differs: the selected timer's in timer mode, the
                // selected LAN gateway's otherwise.
                if (_isTimer)
                {
                    _container.Resolve<IDataService>().SaveAstro(path, SelectedYear, columnHeaders, _dataService.SelectedTimer.TimerSettings);
                }
                else
                {
                    _container.Resolve<IDataService>().SaveAstro(path, SelectedYear, columnHeaders, _dataService.SelectedLanGateway.LanGatewaySettings);
                }
            }
           
            ((ChildWindow)obj).IsOpen = false;
        }

        private void Cancel(object obj)
        {
            ((ChildWindow)obj).IsOpen = false;
        }

        /// <inheritdoc />
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Only the exact value "LanGateway" selects gateway mode. Any other DeviceType value
            // selects timer mode.
            if (navigationContext.Parameters["DeviceType"].Equals("LanGateway"))
            {
                _isTimer = false;
            }
            else
            {
                _isTimer = true;
            }
        }

        /// <inheritdoc />
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this instance for every navigation, so the mode must
            // be set again in OnNavigatedTo each time.
            return true;
        }

        /// <inheritdoc />
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Leaving the dialog removes this view from the popup region, so it does not stay
            // there after closing.
            _container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.ExportAstroYearViewName);
        }
    }
}
