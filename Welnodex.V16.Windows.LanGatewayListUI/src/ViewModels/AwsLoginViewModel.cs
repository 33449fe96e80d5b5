using System.Windows.Input;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.LanGatewayListUI.Controller;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using MahApps.Metro.SimpleChildWindow;
using Prism.Commands;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.LanGatewayListUI.ViewModels;

/// <summary>
/// Dialog model for the cloud sign-in: a user name and password the cloud accepts are stored in
/// the application settings, which the cloud connection signs in with, and the dialog returns to
/// the cloud page of the add-gateway dialog.
/// </summary>
public class AwsLoginViewModel : ViewModelBase, INavigationAware
{
    private readonly IUnityContainer _container;
    private string _username;
    private string _password;
    private object _lanGatewayId;

    public AwsLoginViewModel(IUnityContainer container)
    {
        _container = container;
    }

    public string Username
    {
        get => this._username;
        set
        {
            this._username = value;
            this.NotifyPropertyChanged(nameof(this.Username));
        }
    }

    public string Password
    {
        get => this._password;
        set
        {
            this._password = value;
            this.NotifyPropertyChanged(nameof(this.Password));
        }
    }

    #region LoginCommand

    private ICommand _loginCommand;

    public ICommand LoginCommand => this._loginCommand ?? (this._loginCommand = new DelegateCommand<object>(this.Login));

    /// <summary>
    /// Only a sign-in that succeeds is stored; a failed one leaves the settings and the dialog as
    /// they are.
    /// </summary>
    private async void Login(object obj)
    {
        var result = await this._container.Resolve<IConnectionManager>().AwsConnection.AuthenticateLogin(this.Username, this.Password);
        if (!result.Successful)
        {
            CustomMessageBox.PopUp("connectionFailed", "error", 2000);
            return;
        }

        var applicationContext = this._container.Resolve<IApplicationContext>();
        applicationContext.Settings.Username = this.Username;
        applicationContext.Settings.Password = this.Password;
        applicationContext.SaveApplicationSettings();

        // An empty id still opens the add-gateway dialog on its cloud page.
        this._container.Resolve<RegionController>().NavigateToNewLanGatewayView(this._lanGatewayId ?? string.Empty);
    }

    #endregion LoginCommand

    #region CancelCommand

    private ICommand _cancelCommand;

    public ICommand CancelCommand => this._cancelCommand ?? (this._cancelCommand = new DelegateCommand<object>(this.Cancel));

    private void Cancel(object obj)
    {
        ((ChildWindow)obj).IsOpen = false;
    }

    #endregion CancelCommand

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // The gateway id the add-gateway dialog was opened with goes back to it after the sign-in.
        this._lanGatewayId = navigationContext.Parameters[$"LanGatewayId"];
        this.Username = this._container.Resolve<IApplicationContext>().Settings.Username;
    }

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        this._container.Resolve<RegionController>().RemoveView("PopupRegion", ViewNames.AwsLoginViewName);
    }
}
