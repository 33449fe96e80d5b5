/*
 * Backs the LAN gateway settings view by exposing the data service's selected gateway and its
 * settings for binding. Its commands either open popups through RegionController or call the LAN
 * and cloud connections. Most properties read through the data service on every access. When the
 * data service reports a SelectedLanGateway change, the view model re-raises notifications for the
 * derived properties on the UI thread. PIN removal cycles between RemovePin and PinEnteredEvent:
 * if a PIN is missing or refused, a handler is subscribed and the PIN popup opens. That handler
 * unsubscribes itself and retries with the entered PIN.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.LanGatewaySettingsUI.Controller;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.LanGatewaySettingsUI.ViewModels
{
    public class LanGatewaySettingsViewModel : ViewModelBase, INavigationAware
    {
        #region Fields
        
        private readonly IUnityContainer _container;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDataService _dataService;

        private ICommand _searchMapCommand;
        private ICommand _exportAstroCommand;
        private ICommand _lanFirmwareCommand;
        private ICommand _changePinCommand;
        private ICommand _removePinPinCommand;
        private ICommand _addLanGatewayToCloudCommand;
        private ICommand _removeLanGatewayFromCloudCommand;
        #endregion
        #region Properties

        public bool HasBluetooth => WindowsVersion.HasBluetooth;

        /// <summary>
        /// Resolved on every read rather than cached; its change is raised together with the other
        /// gateway-derived properties.
        /// </summary>
        public bool AwsAllowed => _container.Resolve<IApplicationContext>().Settings.IsAwsAllowed;

        /// <summary>
        /// Plain auto-property, so setting it raises no change notification.
        /// </summary>
        public bool SettingErrors { get; set; }
        
        /// <summary>
        /// Not cached. It is null when the data service has no selection, which also makes
        /// LanGatewaySettings null.
        /// </summary>
        public ILanGateway SelectedLanGateway => _dataService.SelectedLanGateway;

        public ILanGatewaySettings LanGatewaySettings => SelectedLanGateway?.LanGatewaySettings;

        public List<CultureInfo> Languages => ResourceManagerService.SupportedTimerLanguages;

        public string FirmwareOnServer => _container.Resolve<IApplicationContext>().FirmwareLanGateway.ServerFirmwareVersion;

        /// <summary>
        /// The getter falls back to 0 without a selection. The setter turns an offset back into a
        /// time zone object through ITimeZone.TimeZoneByOffset and does nothing when there is no
        /// selection.
        /// </summary>
        public int TimeZoneOffset
        {
            get
            {
                return LanGatewaySettings?.TimeZone.UTCOffset ?? 0;
            }
            set
            {
                if (LanGatewaySettings != null)
                    // ReSharper disable once PossibleNullReferenceException
                    LanGatewaySettings.TimeZone = _container.Resolve<ITimeZone>().TimeZoneByOffset(value);
            }
        }

        /// <summary>
        /// Maps DisplayLight to a checkbox: any stored value other than 120 reads as true. Writing
        /// true stores 255 and false stores 120, so a stored 200 shows checked, and unchecking then
        /// checking leaves 255.
        /// </summary>
        public bool DisplaylightTime
        {
            get
            {
                return LanGatewaySettings != null && _dataService.SelectedLanGateway.LanGatewaySettings.DisplayLight != 120;
            }
            set
            {
                LanGatewaySettings.DisplayLight = value ? 255 : 120;
                // ReSharper disable once ExplicitCallerInfoArgument
                NotifyPropertyChanged(nameof(DisplaylightTime));
            }
        }

        /// <summary>
        /// Filled once in the constructor.
        /// </summary>
        public List<ITimeZone> TimeZones { get; set; }

        /// <summary>
        /// Each command is created on first read and cached in its backing field, so bindings get
        /// the same instance on every later read.
        /// </summary>
        public ICommand SearchMapCommand => _searchMapCommand ?? (_searchMapCommand = new DelegateCommand<object>(OpenSearchMap));

        public ICommand ExportAstroCommand => _exportAstroCommand ?? (_exportAstroCommand = new DelegateCommand<object>(ExportAstro));

        public ICommand LanFirmwareCommand => _lanFirmwareCommand ?? (_lanFirmwareCommand = new DelegateCommand<object>(OpenLanFirmwareUpdate));

        public ICommand ChangePinCommand => _changePinCommand ?? (_changePinCommand = new DelegateCommand<object>(ChangePin));

        public ICommand RemovePinCommand => _removePinPinCommand ?? (_removePinPinCommand = new DelegateCommand<object>(OnRemovePin));

        public ICommand AddLanGatewayToCloudCommand => _addLanGatewayToCloudCommand ?? (_addLanGatewayToCloudCommand = new DelegateCommand<object>(AddLanGatewayToCloud));

        public ICommand RemoveLanGatewayFromCloudCommand => _removeLanGatewayFromCloudCommand ?? (_removeLanGatewayFromCloudCommand = new DelegateCommand<object>(RemoveLanGatewayFromCloud));

        /// <summary>
        /// Validation patterns from Const, exposed so the view's input checks can bind to them.
        /// </summary>
        public string RegexIpV4AddressCheck => Const.REGEX_IPV4;

        public string RegexIpV4HostnameCheck => Const.REGEX_IPV4_OR_HOSTNAME;

        public string RegexIpV6AddressCheck => Const.REGEX_IPV6;

        public string RegexPortCheck => Const.REGEX_PORT;

        public string LastSync => GetLastSync(SelectedLanGateway?.LastSync);
        #endregion

        #region CTOR

        public LanGatewaySettingsViewModel(IUnityContainer container, IEventAggregator eventAggregator, IDataService dataService)
        {
            _container = container;
            _eventAggregator = eventAggregator;

            _dataService = dataService;
            // Lets the view model refresh its derived properties when the data service's selection
            // changes.
            _dataService.PropertyChanged += OnDataServicePropertyChanged;

            // Copied into a new list once at construction, so the view binds to this snapshot.
            TimeZones = new List<ITimeZone>(_container.Resolve<ITimeZone>().GetTimeZoneList());
            SettingErrors = false;
            
        }

        #endregion

        #region Private Methods

        private void OpenSearchMap(object obj)
        {
            _container.Resolve<RegionController>().OpenSearchMap();
        }

        private void ExportAstro(object obj)
        {
            _container.Resolve<RegionController>().OpenExportAstroYearDialog();
        }

        private void OpenLanFirmwareUpdate(object obj)
        {
            _container.Resolve<RegionController>().OpenLanFirmwareUpdate();
        }

        /// <summary>
        /// Passes true (set mode) when the gateway is not PIN protected and false (change mode)
        /// when it is.
        /// </summary>
        private void ChangePin(object obj)
        {
            _container.Resolve<RegionController>().OpenChangePin(!SelectedLanGateway.IsPinProtected);
        }

        /// <summary>
        /// If the gateway is protected but no PIN is stored, the user must type one first. The
        /// handler is subscribed before the popup opens, so a PinEnteredEvent raised from the popup
        /// reaches it. Otherwise the stored PIN is sent directly, with no child window to close.
        /// </summary>
        private async void OnRemovePin(object obj)
        {
            if (SelectedLanGateway.IsPinProtected && string.IsNullOrEmpty(SelectedLanGateway.Pin))
            {
                _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredRemovePin);

                _container.Resolve<RegionController>().OpenPinRemoveView();
            }
            else
            {
                RemovePin(SelectedLanGateway.Pin, null);
            }
        }

        /// <summary>
        /// As read here, values[0] is the PIN text and values[1] the child window to close on
        /// success. Unsubscribing first makes the handler fire once, so a later PinEnteredEvent
        /// does not start another removal. The literal "false" is treated as a cancel.
        /// </summary>
        private void OnPinEnteredRemovePin(object[] values)
        {
            string pin = values[0] as string;
            _eventAggregator.GetEvent<PinEnteredEvent>().Unsubscribe(OnPinEnteredRemovePin);

            if (!pin.Equals("false"))
                RemovePin(pin, values[1]);
        }

        /// <summary>
        /// Does nothing when the gateway is not LAN online. Otherwise it sends the PIN to the
        /// gateway's address, port and MAC. A Forbidden status means the PIN was refused, so the
        /// handler is resubscribed and the enter-PIN popup reopens, repeating until success or
        /// cancel. Any other non-null failure result shows a read error, while a failure with a
        /// null Result shows nothing.
        /// </summary>
        private async void RemovePin(string pin, object childwindow)
        {
            if (SelectedLanGateway.LanOnlineState)
            {
                if (!string.IsNullOrEmpty(SelectedLanGateway.NetConfig.GetAddress()))
                {
                    var result = await _container.Resolve<IConnectionManager>().LanConnection.RemovePin(
                                SelectedLanGateway.NetConfig.GetAddress(), SelectedLanGateway.NetConfig.Port,
                                SelectedLanGateway.NetConfig.MacAddress, pin, Const.LAN_GATEWAY);

                    if (!result.Successful)
                    {
                        if (result.Result != null)
                        {
                            if (result.Result is HttpStatusCode result1
                                && result1 == HttpStatusCode.Forbidden)
                            {
                                _eventAggregator.GetEvent<PinEnteredEvent>().Subscribe(OnPinEnteredRemovePin);

                                _container.Resolve<RegionController>().OpenPinEnterView();
                            }
                            else
                            {
                                CustomMessageBox.Show("failedToReadData", "error");
                            }
                        }
                    }
                    else
                    {
                        // On success the local PIN state is cleared and saved before the
                        // confirmation pop-up.
                        SelectedLanGateway.IsPinProtected = false;
                        SelectedLanGateway.Pin = null;

                        _dataService.SaveSelectedLanGateway();

                        CustomMessageBox.PopUp("pinRemoved", "removePin", 2000);

                        if (childwindow != null)
                        {
                            // The as-cast means anything other than a MahApps ChildWindow is left
                            // open.
                            var window = childwindow as MahApps.Metro.SimpleChildWindow.ChildWindow;
                            if (window != null) window.IsOpen = false;
                        }
                            
                    }
                }
                else
                {
                    CustomMessageBox.Show("noIpAdr", "error");
                }
            }
        }

        private void AddLanGatewayToCloud(object obj)
        {
            // The command parameter must be a boxed Guid; unboxing null or another type throws.
            _container.Resolve<RegionController>().OpenNewLanGatewayView((Guid)obj);
        }

        /// <summary>
        /// On success the gateway is marked offline and not connected to AWS, then saved. On
        /// failure the service's message is shown.
        /// </summary>
        private async void RemoveLanGatewayFromCloud(object obj)
        {
            var result = await _container.Resolve<IConnectionManager>().AwsConnection.TryRemoveThingByGuid(SelectedLanGateway.LanGatewayId);
            if (result.Successful)
            {
                _dataService.SelectedLanGateway.AwsOnlineState = false;
                _dataService.SelectedLanGateway.ConnectedToAws = false;
                _dataService.SaveSelectedLanGateway();

                CustomMessageBox.PopUp("cloudRemoveSuccess", "info", 2000);
            }
            else
            {
                CustomMessageBox.ShowOK(result.Message, "error","ok");
            }
        }

        private void OnDataServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Dispatcher.Invoke raises the notifications on the UI thread whatever thread raised
            // the event, and blocks the raising thread until they finish.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Only a SelectedLanGateway change triggers the refresh. Exceptions are logged
                    // rather than rethrown, so the data service's event raise is not broken.
                    if (e.PropertyName.Equals(nameof(IDataService.SelectedLanGateway)))
                    {
                        NotifyPropertyChanged(nameof(SelectedLanGateway));
                        NotifyPropertyChanged(nameof(TimeZoneOffset));
                        NotifyPropertyChanged(nameof(DisplaylightTime));
                        NotifyPropertyChanged(nameof(LastSync));
                        NotifyPropertyChanged(nameof(AwsAllowed));
                    }
                }
                catch (Exception exception)
                {
                    Logger.Write(Level.Error,
                        nameof(LanGatewaySettingsViewModel) + "->" + nameof(OnDataServicePropertyChanged) + ": " +
                        exception.Message);
                }
            });
        }

        /// <summary>
        /// Null or any year below 1000 gives "-", and a year of exactly 1234 gives the localized
        /// "neverUpdated" text. Any other date uses the current culture's default DateTime format,
        /// so year 1 shows "-".
        /// </summary>
        private string GetLastSync(DateTime? lastSync)
        {
            if (lastSync == null || lastSync.Value.Year < 1000)
                return "-";

            if (lastSync.Value.Year == 1234)
                return ResourceManagerService.GetLocalizedString("neverUpdated");

            return lastSync.Value.ToString();
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// When a Latitude parameter is present, Longitude must be present too, and both must be
        /// boxed doubles; GeoPoint takes longitude first. LanGatewaySettings must be non-null here.
        /// Raising SelectedLanGateway refreshes bindings that read Gps through it.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            object latitude = navigationContext.Parameters["Latitude"];
            if (latitude != null)
            {
                LanGatewaySettings.Gps = new GeoPoint((double)navigationContext.Parameters["Longitude"], (double)latitude);
                NotifyPropertyChanged(nameof(SelectedLanGateway));
            }
        }

        /// <summary>
        /// Returning true makes Prism reuse this instance for every navigation to the view instead
        /// of creating a new one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        #endregion
    }
}
