/*
 * Backs the gateway list view by exposing the data service's gateway collection and selection and
 * re-raising that service's property changes as its own. It turns list clicks into navigation of
 * the data region, and before it changes the selection it saves the gateway that is currently
 * selected. IsScanning follows the LAN connection's scan events. Auto scan starts on navigation to
 * the view, stops on leaving it, and can also be toggled through ToggleLanAutoScanEvent. Deleting
 * a gateway asks for confirmation, removes it locally, clears the selection, and then tries to
 * remove it from AWS when the user is signed in and online.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.LanGatewayListUI.Controller;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Events;
using Welnodex.V16.Windows.PresentationUtility.Helpers;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.LanGatewayListUI.ViewModels;

public class LanGatewayListViewModel : ViewModelBase, INavigationAware
{
    private readonly IUnityContainer _container;
    private readonly IDataService _dataService;
    private readonly IEventAggregator _eventAggregator;
    private ITimer _selectedLanTimer;
    private bool _isScanning;

    public LanGatewayListViewModel(IUnityContainer container, IDataService dataService, IEventAggregator eventAggregator)
    {
        _container = container;
        _dataService = dataService;
        _eventAggregator = eventAggregator;
        _eventAggregator.GetEvent<SelectedLanGatewayChangedEvent>().Subscribe(OnLanGatewayChanged);
        _eventAggregator.GetEvent<ToggleLanAutoScanEvent>().Subscribe(OnToggleLanAutoScan);
        LanGatewayIsSelected = true;
        // Removing the handler first keeps it attached at most once.
        dataService.PropertyChanged -= OnDataServicePropertyChanged;
        dataService.PropertyChanged += OnDataServicePropertyChanged;
        var connectionManager = _container.Resolve<IConnectionManager>();
        // These events keep IsScanning in step with the LAN scan, so bindings on it follow scan
        // state.
        connectionManager.LanConnection.NetworkScanStarted += OnNetworkScanStarted;
        connectionManager.LanConnection.NetworkScanStopped += OnNetworkScanStopped;
    }

    private void OnNetworkScanStopped(object sender, EventArgs e)
    {
        IsScanning = false;
    }

    private void OnNetworkScanStarted(object sender, EventArgs e)
    {
        IsScanning = true;
    }

    /// <summary>
    /// The Guid is ignored, and any selection change only makes bindings re-read the list.
    /// </summary>
    private void OnLanGatewayChanged(Guid obj)
    {
        NotifyPropertyChanged(nameof(LanGatewayList));
    }

    private void OnToggleLanAutoScan(bool scan)
    {
        if (scan)
        {
            _container.Resolve<IConnectionManager>().StartLanAutoScan();
        }
        else
        {
            _container.Resolve<IConnectionManager>().StopLanAutoScan();
        }
    }

    private void OnDataServicePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only these two service properties are forwarded, each under this view model's own
        // property name.
        if (e.PropertyName.Equals(nameof(IDataService.SelectedLanGateway)))
        {
            NotifyPropertyChanged(nameof(SelectedLanGateway));
        }

        if (e.PropertyName.Equals(nameof(IDataService.LanGateways)))
        {
            NotifyPropertyChanged(nameof(LanGatewayList));
        }
    }

    public ILanGateway SelectedLanGateway => _dataService.SelectedLanGateway;
    public ObservableCollection<ILanGateway> LanGatewayList => _dataService.LanGateways;
    /// <summary>
    /// Set to true in the constructor. While it is false, gateway clicks are ignored and
    /// OnNavigatedTo restores the stored timer instead of showing gateway data.
    /// </summary>
    public bool LanGatewayIsSelected { get; set; }

    public bool IsScanning
    {
        get => _isScanning;
        set
        {
            // Raises a change on every set, even when the value is the same.
            _isScanning = value;
            NotifyPropertyChanged(nameof(IsScanning));
        }
    }

    public bool HasBluetooth => WindowsVersion.HasBluetooth;

    #region SelectedLanGatewayCommand

    private ICommand _selectedLanGatewayCommand;

    public ICommand SelectedLanGatewayCommand => _selectedLanGatewayCommand ?? (_selectedLanGatewayCommand = new DelegateCommand<object>(SelectedLanGatewayChanged));

    /// <summary>
    /// The argument is expected to be the ListBox. The currently selected gateway, which is the
    /// previous choice, is saved before the ListBox item becomes the new selection.
    /// </summary>
    private void SelectedLanGatewayChanged(object arg)
    {
        if (!LanGatewayIsSelected)
        {
            return;
        }

        _container.Resolve<RegionController>().NavigateToLanGatewayDataView();
        if (SelectedLanGateway != null)
        {
            _dataService.SaveLanGateway(SelectedLanGateway);
        }

        if (arg is ListBox { SelectedItem: ILanGateway lanGateway })
        {
            _dataService.SetSelectedLanGateway(lanGateway.LanGatewayId);
        }
    }

    #endregion SelectedLanGatewayCommand

    #region SelectedTimerCommand

    private ICommand _selectedTimerCommand;

    public ICommand SelectedTimerCommand => _selectedTimerCommand ?? (_selectedTimerCommand = new DelegateCommand<object>(SelectedLanTimerChanged));

    #endregion SelectedTimerCommand

    /// <summary>
    /// Shows the timer program view, then saves the selected gateway with the service handler
    /// unhooked, so PropertyChanged raised during the save is not forwarded.
    /// </summary>
    private void SelectedLanTimerChanged(object arg)
    {
        _container.Resolve<RegionController>().NavigateToTimerProgramView();
        if (SelectedLanGateway != null)
        {
            _dataService.PropertyChanged -= OnDataServicePropertyChanged;
            _dataService.SaveLanGateway(SelectedLanGateway);
            _dataService.PropertyChanged += OnDataServicePropertyChanged;
        }

        // Acts only when the clicked item is an ILanTimer and a gateway is selected.
        if (arg is ListBox { SelectedItem: ILanTimer timer })
        {
            if (SelectedLanGateway != null)
            {
                // Timers not flagged IsFromStatus take their settings from the gateway's settings
                // before the selection changes and SelectedTimerChangedEvent publishes the timer
                // ID.
                if (!timer.IsFromStatus)
                {
                    timer.TimerSettings.UpdateSettingsFromLanGateway(SelectedLanGateway.LanGatewaySettings);
                }
                _dataService.SetSelectedTimer(timer.TimerID);
                _eventAggregator.GetEvent<SelectedTimerChangedEvent>().Publish(timer.TimerID);
            }
        }
    }

    #region AddLanGatewayCommand

    private ICommand _addLanGatewayCommand;

    public ICommand AddLanGatewayCommand => _addLanGatewayCommand ?? (_addLanGatewayCommand = new DelegateCommand<object>(AddLanGatewayChanged));

    private void AddLanGatewayChanged(object obj)
    {
        _container.Resolve<RegionController>().NavigateToNewLanGatewayView();
    }

    #endregion AddLanGatewayCommand

    #region OpenGroupsCommand

    private ICommand _openGroupsCommand;

    public ICommand OpenGroupsCommand => _openGroupsCommand ?? (_openGroupsCommand = new DelegateCommand<object>(OpenGroups));

    #endregion OpenGroupsCommand

    #region DeleteLanGatewayCommand

    private ICommand _deleteLanGatewayCommand;

    public ICommand DeleteLanGatewayCommand => _deleteLanGatewayCommand ?? (_deleteLanGatewayCommand = new DelegateCommand<object>(DeleteLanGateway));

    private void OpenGroups(object obj)
    {
        _container.Resolve<RegionController>().NavigateToGroupView();
    }

    /// <summary>
    /// The command parameter must be the ILanGateway to delete, and it is cast directly.
    /// </summary>
    private async void DeleteLanGateway(object obj)
    {
        var lanGateway = (ILanGateway)obj;
        var id = lanGateway.LanGatewayId;

        #region ShowMessageBox

        var resultMessage = CustomMessageBox.ShowYesNo("deleteLanGatewayQuestion", $"delete", $"yes", $"no");
        if (resultMessage != MessageBoxResult.Yes)
        {
            return;
        }

        #endregion ShowMessageBox

        // The local delete and the cleared selections happen before the AWS attempt and whatever
        // that attempt returns.
        _dataService.DeleteLanGateway(id);
        _dataService.SetSelectedLanGateway(Guid.Empty);
        _dataService.SetSelectedTimer(Guid.Empty);

        // The AWS removal runs only when all five checks hold, and these checks short-circuit left
        // to right, so the internet check runs last.
        if (_container.Resolve<IApplicationContext>().Settings.IsAwsAllowed &&
            lanGateway.ConnectedToAws &&
            !string.IsNullOrEmpty(_container.Resolve<IApplicationContext>().Settings.Username) &&
            !string.IsNullOrEmpty(_container.Resolve<IApplicationContext>().Settings.Password) &&
            _container.Resolve<IConnectionManager>().AwsConnection.CheckInternetConnection())
        {
            var connectionResult = await _container.Resolve<IConnectionManager>().AwsConnection.TryRemoveThingByGuid(id);
            if (connectionResult.Successful == false)
            {
                // Only a failed removal shows its message, through the application dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.ShowOK(connectionResult.Message, $"error", $"ok");
                });
            }
        }
    }

    #endregion DeleteLanGatewayCommand

    public bool IsExpanded { get; set; }

    /// <summary>
    /// Keeps the selected timer so OnNavigatedTo can restore it when the view is shown again.
    /// </summary>
    private void StoreSelectedLanTimer()
    {
        _selectedLanTimer = _dataService.SelectedTimer;
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (!LanGatewayIsSelected)
        {
            // When no timer was stored this falls back to Guid.Empty.
            _dataService.SetSelectedTimer(_selectedLanTimer?.TimerID ?? Guid.Empty);
            _container.Resolve<RegionController>().NavigateToTimerProgramView();
        }
        else
        {
            _container.Resolve<RegionController>().NavigateToLanGatewayDataView();
        }

        var connectionManager = _container.Resolve<IConnectionManager>();
        connectionManager.StartLanAutoScan();
    }

    /// <summary>
    /// Returning true lets Prism reuse the existing view instance, which keeps the stored timer.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    /// <summary>
    /// Stores the timer and stops the auto scan that OnNavigatedTo started.
    /// </summary>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        StoreSelectedLanTimer();
        var connectionManager = _container.Resolve<IConnectionManager>();
        connectionManager.StopLanAutoScan();
    }
}
