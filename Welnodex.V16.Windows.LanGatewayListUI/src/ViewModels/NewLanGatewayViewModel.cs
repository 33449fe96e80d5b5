/*
 * Drives the add-gateway dialog, a ChildWindow passed as every command's parameter, through pages
 * chosen by ShowNetworkView, ShowIpAddressView and ShowAwsView. From the start page the network
 * route leads to starting a LAN scan or to the IP page, which pings a host and then looks it up
 * with its port. The AWS route adds a cloud thing by a GUID that is typed in or arrives as
 * "LanGatewayId". Without a saved username that route opens the login instead and forwards the id.
 * Cancel steps back one page, and leaving the dialog removes its view from PopupRegion.
 */
using System;
using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Windows.LanGatewayListUI.Controller;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.LanGatewayListUI.ViewModels;

public class NewLanGatewayViewModel : ViewModelBase, INavigationAware
{
    private readonly IUnityContainer _container;
    private readonly IDataService _dataService;
    private bool _showNetworkView;
    private bool _showIpAddressView;
    private bool _showAwsView;
    private string _ipAddress;
    private string _awsGuid;

    public NewLanGatewayViewModel(IUnityContainer container, IDataService dataService)
    {
        _container = container;
        _dataService = dataService;
        // All three flags start false, which shows the start page.
        this.ShowNetworkView = false;
        this.ShowIpAddressView = false;
        this.ShowAwsView = false;
    }

    public bool AwsAllowed => _container.Resolve<IApplicationContext>().Settings.IsAwsAllowed;

    /// <summary>
    /// Exposes the shared patterns so the view can validate address and port input.
    /// </summary>
    public string RegexAddressCheck => Const.REGEX_IPV4_OR_HOSTNAME;

    public string RegexPortCheck => Const.REGEX_PORT;

    public bool ShowNetworkView
    {
        get => this._showNetworkView;
        set
        {
            if (this._showNetworkView != value)
            {
                this._showNetworkView = value;
                this.NotifyPropertyChanged(nameof(this.ShowNetworkView));
            }
        }
    }

    public bool ShowIpAddressView
    {
        get => this._showIpAddressView;
        set
        {
            if (this._showIpAddressView != value)
            {
                this._showIpAddressView = value;
                this.NotifyPropertyChanged(nameof(this.ShowIpAddressView));
            }
        }
    }

    public bool ShowAwsView
    {
        get => this._showAwsView;
        set
        {
            if (this._showAwsView != value)
            {
                this._showAwsView = value;
                this.NotifyPropertyChanged(nameof(this.ShowAwsView));
            }
        }
    }

    public string IpAddress
    {
        get => this._ipAddress;
        set
        {
            if (this._ipAddress != value)
            {
                this._ipAddress = value;
                this.NotifyPropertyChanged(nameof(this.IpAddress));
            }
        }
    }
    /// <summary>
    /// Defaults to "80" and is passed as a string to TryFindDeviceByIpAddress.
    /// </summary>
    private string _port = "80";

    public string Port
    {
        get => _port;
        set
        {
            if (_port != value)
            {
                _port = value;
                NotifyPropertyChanged(nameof(Port));
            }
        }
    }


    public string AwsGuid
    {
        get=> this._awsGuid;
        set
        {
            if (this._awsGuid != value)
            {
                this._awsGuid = value;
                this.NotifyPropertyChanged(nameof(AwsGuid));
            }
        }
    }

    #region AwsCommand

    private ICommand _awsCommand;

    public ICommand AwsCommand => this._awsCommand ?? (this._awsCommand = new DelegateCommand<object>(this.AddGatewayViaAws));

    /// <summary>
    /// An empty username sends the user to the login; otherwise the AWS page opens directly.
    /// </summary>
    private void AddGatewayViaAws(object obj)
    {
        if (string.IsNullOrEmpty(_container.Resolve<IApplicationContext>().Settings.Username))
        {
            this._container.Resolve<RegionController>().NavigateToAwsLogin();
        }
        else
        {
            this.ShowAwsView = true;
        }
    }

    #endregion AwsCommand
    #region AddToAwsCommand

    private ICommand _addToAwsCommand;

    public ICommand AddToAwsCommand => this._addToAwsCommand ?? (this._addToAwsCommand = new DelegateCommand<object>(this.AddToAws));

    private async void AddToAws(object obj)
    {
        try
        {
            var guidAsString = this.AwsGuid;
            // A null or malformed GUID throws here and is reported by the catch below.
            var guid = Guid.Parse(guidAsString);
            var connectionResult = await this._container.Resolve<IConnectionManager>().AwsConnection.TryAddThingByGuid(guid);
            if (connectionResult.Successful)
            {
                if (this._dataService.SelectedLanGateway != null)
                {
                    // When the added GUID is the selected gateway, that gateway is marked online
                    // in AWS and saved.
                    if (this._dataService.SelectedLanGateway.LanGatewayId.Equals(guid))
                    {
                        this._dataService.SelectedLanGateway.AwsOnlineState = true;
                        this._dataService.SaveSelectedLanGateway();
                    }
                }
                CustomMessageBox.PopUp("thingAddSuccess", "info", 1000);
            }
            else
            {
                if (!string.IsNullOrEmpty(connectionResult.Message))
                {
                    // A message containing "noShadow" is shown as info rather than an error, and
                    // an empty message shows nothing.
                    if (connectionResult.Message.Contains("noShadow"))
                    {
                        CustomMessageBox.ShowOK(connectionResult.Message, $"info", $"ok");
                    }
                    else
                    {
                        CustomMessageBox.ShowOK(connectionResult.Message, $"error", $"ok");
                    }
                }
            }

            ((ChildWindow)obj).IsOpen = false;
        }
        catch (Exception e)
        {
            // Any exception, including a failed cast of the parameter, shows its message, and the
            // window stays open because the close step is skipped.
            CustomMessageBox.ShowOK(e.Message, $"error", $"ok");
        }
    }

    #endregion AddToAwsCommand

    #region NetworkScanCommand

    private ICommand _networkCommand;

    public ICommand NetworkCommand => this._networkCommand ?? (this._networkCommand = new DelegateCommand<object>(this.AddGatewayViaNetwork));

    private void AddGatewayViaNetwork(object obj)
    {
        this.ShowNetworkView = true;
        this.SetTitle(obj, "network");
    }

    #endregion NetworkScanCommand

    #region SelectAddressViaNetworkCommand

    private ICommand _networkScanCommand;

    public ICommand NetworkScanCommand => this._networkScanCommand ?? (this._networkScanCommand = new DelegateCommand<object>(this.ScanNetwork));

    /// <summary>
    /// Closes the dialog before starting the scan, whose progress LanGatewayListViewModel follows
    /// through the scan events.
    /// </summary>
    private void ScanNetwork(object obj)
    {
        ((ChildWindow)obj).IsOpen = false;
        this._container.Resolve<IConnectionManager>().LanConnection.StartLanScan();
    }

    #endregion SelectAddressViaNetworkCommand

    #region EnterAddressViaIpCommand

    private ICommand _connectViaIpAddressCommand;

    public ICommand ConnectViaIpAddressCommand => this._connectViaIpAddressCommand ??
                                                  (this._connectViaIpAddressCommand = new DelegateCommand<object>(this.ConnectViaIpAddress));

    #endregion EnterAddressViaIpCommand

    #region EnterIpAddressCommand

    private ICommand _enterIpAddressCommand;

    public ICommand EnterIpAddressCommand => this._enterIpAddressCommand ?? (this._enterIpAddressCommand = new DelegateCommand<object>(this.EnterIpAddress));

    #endregion EnterIpAddressCommand

    #region CancelCommand

    private ICommand _cancelCommand;

    public ICommand CancelCommand => this._cancelCommand ?? (this._cancelCommand = new DelegateCommand<object>(this.Cancel));

    #endregion CancelCommand

    private void EnterIpAddress(object obj)
    {
        this.ShowNetworkView = false;
        this.ShowIpAddressView = true;
        this.SetTitle(obj, "enterIpAddress");
    }

    /// <summary>
    /// Closes the dialog first, then pings the address and looks up the device with the port only
    /// when the ping succeeds; otherwise it reports the timer as not connected.
    /// </summary>
    private async void ConnectViaIpAddress(object obj)
    {
        ((ChildWindow)obj).IsOpen = false;
        var resultPing = await this._container.Resolve<IConnectionManager>().LanConnection.PingDevice(IpAddress);
        if (resultPing)
        {
            this._container.Resolve<IConnectionManager>().LanConnection.TryFindDeviceByIpAddress(IpAddress, Port);
        }
        else
        {
            CustomMessageBox.ShowOK("timerNotConnected", $"error", $"ok");
        }
    }

    /// <summary>
    /// From the network page it goes back to the start page, and from the IP page back to the
    /// network page. On any other page, including the AWS page, it closes the window.
    /// </summary>
    private void Cancel(object obj)
    {
        if (this.ShowNetworkView)
        {
            this.ShowNetworkView = false;
            this.SetTitle(obj, "addGateway");
        }
        else if (this.ShowIpAddressView)
        {
            this.ShowIpAddressView = false;
            this.ShowNetworkView = true;
            this.SetTitle(obj, "network");
        }
        else
        {
            ((ChildWindow)obj).IsOpen = false;
        }
    }

    /// <summary>
    /// Uses the key as a lookup in "MainResource", so "network" sets the title to that resource's
    /// localized string.
    /// </summary>
    private void SetTitle(object obj, string title)
    {
        ((ChildWindow)obj).Title = ResourceManagerService.GetLocalizedString("MainResource", $"{title}");
    }

    /// <summary>
    /// With an id present, a missing username forwards the id to the login, which later returns it.
    /// Otherwise the AWS page opens with the id's text already filled in as the GUID.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        object parameter = navigationContext.Parameters[$"LanGatewayId"];
        if (parameter != null)
        {
            if (string.IsNullOrEmpty(this._container.Resolve<IApplicationContext>().Settings.Username))
            {
                this._container.Resolve<RegionController>().NavigateToAwsLogin(parameter);
            }
            else
            {
                this.ShowAwsView = true;
                this.AwsGuid = parameter.ToString();
            }
        }
    }

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    /// <summary>
    /// Removes the dialog's view from PopupRegion once navigation leaves it.
    /// </summary>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        this._container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.NewLanGatewayViewName);
    }
}
