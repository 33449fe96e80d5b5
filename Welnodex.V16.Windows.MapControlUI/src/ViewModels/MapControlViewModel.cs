/*
 * Backs the map location picker popup: it holds the map centre, the location the user has picked
 * and the pushpins the map shows, starting with a single pin on the same coordinates as the
 * centre. The view's mouse and search handlers set SelectedLocation and replace the pins. Apply
 * hands SelectedLocation back through RegionController.NavigateBack and closes the hosting
 * ChildWindow, while Cancel navigates back without a location. When navigation leaves this view,
 * the map view is removed from "PopupRegion".
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Welnodex.V16.Windows.MapControlUI.Controller;
using Welnodex.V16.Windows.MapControlUI.Helper;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using MapControl;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.MapControlUI.ViewModels
{
    public class MapControlViewModel : ViewModelBase, INavigationAware
    {
        #region Private

        private IUnityContainer _container;
        private Location _mapCenter;
        private Location _selectedLocation;
        private ICommand _applyCommand;
        private ICommand _cancelCommand;

        #endregion

        #region PropertyChange

        public Location MapCenter
        {
            get => _mapCenter;
            set
            {
                _mapCenter = value;
                NotifyPropertyChanged("MapCenter");
            }
        }

        public Location SelectedLocation
        {
            get => _selectedLocation;
            set
            {
                _selectedLocation = value;
                NotifyPropertyChanged("SelectedLocation");
            }
        }

        /// <summary>
        /// The setter raises no change notification, so the view edits this one collection in place
        /// (Clear then Add) instead of assigning a new one.
        /// </summary>
        public ObservableCollection<MapPoint> Pushpins { get; set; }

        #endregion PropertyChange


        #region Command

        /// <summary>
        /// Created on first access and cached, so every binding gets the same command instance.
        /// </summary>
        public ICommand ApplyCommand => _applyCommand ?? (_applyCommand = new DelegateCommand<object>(Apply));

        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand<object>(Cancel));

        #endregion


        public MapControlViewModel(IUnityContainer container)
        {
            _container = container;
            Pushpins = new ObservableCollection<MapPoint>();

            // Centre and initial pin share coordinates, so the map opens on the pin.
            MapCenter = new Location(48.122966, 8.325369);
            Pushpins.Add(new MapPoint()
            {
                Name = "Head Office",
                Location = new Location(48.122966, 8.325369)
            });
        }

        #region Commands

        /// <summary>
        /// The command parameter must be the ChildWindow hosting the view, or the cast throws.
        /// SelectedLocation stays null if nothing was picked and is passed on as it is.
        /// </summary>
        private void Apply(object obj)
        {
            _container.Resolve<RegionController>().NavigateBack(SelectedLocation);
            ((ChildWindow)obj).IsOpen = false;
        }

        private void Cancel(object obj)
        {
            _container.Resolve<RegionController>().NavigateBack();
            ((ChildWindow)obj).IsOpen = false;
        }

        #endregion


        #region Implements PRISM

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance for every navigation request to the view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _container.Resolve<RegionController>().RemoveView("PopupRegion", PresentationUtility.Names.ViewNames.MapControlViewName);
        }

        #endregion
    }
}
