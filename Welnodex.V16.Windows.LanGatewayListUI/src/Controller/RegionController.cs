/*
 * Sets the relative URIs for five gateway-list views and registers those views with Unity under
 * matching names, then offers navigation helpers that ask the Prism region manager to show a view
 * in "TimerDataRegion" or "PopupRegion". Helpers that need context pass it as NavigationParameters
 * under "GroupId", "TimerId" with "SelectGroupTab", or "LanGatewayId", and NewLanGatewayViewModel
 * reads the last of these. The constructor has to run before any of these navigations, or the URIs
 * and view registrations they rely on do not exist yet.
 */
using System;
using Welnodex.V16.Windows.LanGatewayListUI.Views;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Prism.Regions;
using Unity;

namespace Welnodex.V16.Windows.LanGatewayListUI.Controller;

public class RegionController : RegionControllerBase
{
    /// <summary>
    /// Used only in the constructor to register the views.
    /// </summary>
    private readonly IUnityContainer _container;

    public RegionController(IUnityContainer container, IRegionManager regionManager)
    {
        this._container = container;
        // The inherited RegionManager serves every navigation method below, and it also serves
        // RemoveView, which NewLanGatewayViewModel calls on this controller.
        this.RegionManager = regionManager;

        // These URIs are set on the shared ViewNames holder; the rest used below (data view,
        // program view, firmware update, template) must be set elsewhere before those navigations
        // run.
        ViewNames.LanGatewayListViewUri = new Uri("/LanGatewayListView", UriKind.Relative);
        ViewNames.NewLanGatewayViewUri = new Uri("/NewLanGatewayView", UriKind.Relative);
        ViewNames.EditGroupViewUri = new Uri("/EditGroupView", UriKind.Relative);
        ViewNames.GroupViewUri = new Uri("/GroupView", UriKind.Relative);
        ViewNames.AwsLoginViewUri = new Uri("/AwsLoginView", UriKind.Relative);


        // Each name equals the path segment of its URI, and Prism resolves a relative navigation
        // URI to the object registered under that name, so renaming only one side breaks that
        // navigation.
        this._container.RegisterType<object, LanGatewayListView>("LanGatewayListView");
        this._container .RegisterType<object, NewLanGatewayView>("NewLanGatewayView");
        this._container .RegisterType<object, EditGroupView>("EditGroupView");
        this._container.RegisterType<object, GroupView>("GroupView");
        this._container.RegisterType<object, AwsLoginView>("AwsLoginView");
    }

    internal void NavigateToLanGatewayDataView()
    {
        // Swaps the content of the data region, which LanGatewayListViewModel toggles between this
        // view and the timer program view.
        this.RegionManager.RequestNavigate("TimerDataRegion", ViewNames.LanGatewayDataViewUri);
    }

    internal void NavigateToTimerProgramView()
    {
        this.RegionManager.RequestNavigate("TimerDataRegion", ViewNames.TimerProgramViewUri);
    }

    internal void NavigateToEditGroupView(Guid groupId)
    {
        var navParameters = new NavigationParameters
        {
            { "GroupId", groupId }
        };
        // The group to edit travels as a Guid under "GroupId".
        this.RegionManager.RequestNavigate("PopupRegion", ViewNames.EditGroupViewUri, navParameters);
    }

    /// <summary>
    /// Does the same navigation as NavigateToGroupView.
    /// </summary>
    internal void NavigateGroupDialog()
    {
        this.RegionManager.RequestNavigate("PopupRegion", ViewNames.GroupViewUri);
    }

    internal void NavigateToFirmwareUpdate()
    {
        this.RegionManager.RequestNavigate("PopupRegion", ViewNames.FirmwareUpdateViewUri);
    }

    internal void NavigateApplyTemplateDialog(Guid timerId)
    {
        var navParameters = new NavigationParameters
        {
            { "TimerId", timerId },
            { "SelectGroupTab", true }
        };
        // Passes the timer's Guid and asks the template dialog to open with its group tab
        // selected.
        this.RegionManager.RequestNavigate("PopupRegion", ViewNames.ApplyTemplateViewUri, navParameters);
    }

    /// <summary>
    /// A LanGatewayId opens the dialog on its cloud page.
    /// </summary>
    internal void NavigateToNewLanGatewayView(object lanGatewayId = null)
    {
        var navParameters = new NavigationParameters();
        // The key is added only for a non-null id, so the dialog finds no "LanGatewayId" and stays
        // on its start page.
        if (lanGatewayId != null)
        {
            navParameters.Add("LanGatewayId", lanGatewayId);
        }
        this.RegionManager.RequestNavigate("PopupRegion", ViewNames.NewLanGatewayViewUri, navParameters);
    }

    internal void NavigateToGroupView()
    {
        this.RegionManager.RequestNavigate("PopupRegion", ViewNames.GroupViewUri);
    }

    /// <summary>
    /// The LanGatewayId the add-gateway dialog was opened with goes to the login, which hands it
    /// back after the sign-in.
    /// </summary>
    internal void NavigateToAwsLogin(object lanGatewayId = null)
    {
        var navParameters = new NavigationParameters();
        // As in NavigateToNewLanGatewayView, a null id leaves the parameter out.
        if (lanGatewayId != null)
        {
            navParameters.Add("LanGatewayId", lanGatewayId);
        }
        this.RegionManager.RequestNavigate("PopupRegion", ViewNames.AwsLoginViewUri, navParameters);
    }
}
