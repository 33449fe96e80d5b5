using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.Main.Controller;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Prism.Commands;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.Main.ViewModels
{
	/// <summary>
	/// Backs the application settings page: the view edits the application's settings, which the
	/// save command stores in Settings.csv; new timers take them as their defaults.
	/// </summary>
	public class SettingsViewModel : ViewModelBase, INavigationAware
	{
		/// <summary>
		/// reference to container
		/// </summary>
		private readonly IUnityContainer _container;
		/// <summary>
		/// Context holding the settings
		/// </summary>
		private readonly IApplicationContext _applicationContext;
		/// <summary>
		/// SearchMapCommand
		/// </summary>
		private ICommand _searchMapCommand;
		/// <summary>
		/// SaveCommand
		/// </summary>
		private ICommand _saveCommand;

		/// <summary>
		/// The settings of the application, edited in place
		/// </summary>
		public IApplicationSettings Settings => _applicationContext.Settings;

		/// <summary>
		/// Available Languages
		/// </summary>
		public List<CultureInfo> Languages => ResourceManagerService.SupportedTimerLanguages;

		/// <summary>
		/// List of timezones
		/// </summary>
		public List<ITimeZone> TimeZones { get; }

		/// <summary>
		/// Offset of the default time zone
		/// </summary>
		public int TimeZoneOffset
		{
			get => Settings.TimeZone?.UTCOffset ?? 0;
			set
			{
				Settings.TimeZone = _container.Resolve<ITimeZone>().TimeZoneByOffset(value);
				NotifyPropertyChanged(nameof(TimeZoneOffset));
			}
		}

		/// <summary>
		/// Display light always on (255) or switched off after 120 seconds, as a timer keeps it
		/// </summary>
		public bool DisplaylightTime
		{
			get => Settings.DisplayLightSwitchOff != 120;
			set
			{
				Settings.DisplayLightSwitchOff = value ? 255 : 120;
				NotifyPropertyChanged(nameof(DisplaylightTime));
			}
		}

		/// <summary>
		/// Gets the search map command or initialize it
		/// </summary>
		public ICommand SearchMapCommand
		{
			get
			{
				return _searchMapCommand ?? (_searchMapCommand = new DelegateCommand<object>(OpenSearchMap));
			}
		}

		/// <summary>
		/// Gets the save command or initialize it
		/// </summary>
		public ICommand SaveCommand
		{
			get
			{
				return _saveCommand ?? (_saveCommand = new DelegateCommand<object>(SaveSettings));
			}
		}

		/// <summary>
		/// Initializes a new instance of the SettingsViewModel class.
		/// </summary>
		public SettingsViewModel(IUnityContainer container, IApplicationContext applicationContext)
		{
			_container = container;
			_applicationContext = applicationContext;
			TimeZones = new List<ITimeZone>(_container.Resolve<ITimeZone>().GetTimeZoneList());
		}

		/// <summary>
		/// Method is called when user clicks on search map
		/// </summary>
		private void OpenSearchMap(object obj)
		{
			_container.Resolve<RegionController>().OpenSearchMap();
		}

		/// <summary>
		/// Stores the settings (raising SettingsChanged) and shows the texts in the chosen language
		/// </summary>
		private void SaveSettings(object obj)
		{
			_applicationContext.SaveApplicationSettings();
			ResourceManagerService.ChangeLocale(Settings.Language);
		}

		/// <summary>
		/// Method is called when navigation to this view or back from the map view is completed
		/// </summary>
		/// <param name="navigationContext"></param>
		public void OnNavigatedTo(NavigationContext navigationContext)
		{
			// A Latitude parameter means the view is returning from the map search.
			var lat = navigationContext.Parameters["Latitude"];
			if (lat != null)
			{
				var lon = navigationContext.Parameters["Longitude"];
				// GeoPoint is given longitude first and latitude second.
				Settings.GeoData = new GeoPoint((double)lon, (double)lat);
			}
			NotifyPropertyChanged(nameof(Settings));
		}

		/// <summary>
		/// The same instance is reused, so the map search returns to it
		/// </summary>
		/// <param name="navigationContext"></param>
		/// <returns></returns>
		public bool IsNavigationTarget(NavigationContext navigationContext)
		{
			return true;
		}

		/// <summary>
		/// Method to invoke when navigation is completed
		/// </summary>
		/// <param name="navigationContext"></param>
		public void OnNavigatedFrom(NavigationContext navigationContext)
		{

		}
	}
}
