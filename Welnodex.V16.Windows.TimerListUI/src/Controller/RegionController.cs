/*
 * Wires up navigation for the timer list module. The constructor fills the shared ViewNames URIs
 * for four views and registers each of those views in the Unity container under the same name as
 * its URI path, so the region manager can build them by name. The other methods send a view to
 * "TimerListRegion" or to "PopupRegion", sometimes with navigation parameters for the target view.
 * Navigating to the four URIs set here only works once an instance of this class has been
 * constructed.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerListUI.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using Unity;

namespace Welnodex.V16.Windows.TimerListUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;

        /// <summary>
        /// Sets the static ViewNames URIs as a side effect, so anything reading those URIs depends
        /// on this constructor having run at least once.
        /// </summary>
        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _container = container;
            RegionManager = regionManager;

            ViewNames.NewTimerTemplateViewUri = new Uri("/NewTimerTemplateView", UriKind.Relative);
            ViewNames.ApplyTemplateViewUri = new Uri("/ApplyTemplateView", UriKind.Relative);
            ViewNames.TemplateChannelCountViewUri = new Uri("/TemplateChannelCountView", UriKind.Relative);
            ViewNames.TimerListViewUri = new Uri("/TimerListView", UriKind.Relative);

            // Each registration name must match the path of its URI above, for example
            // "/TimerListView" and "TimerListView", or navigation to that URI cannot resolve the
            // view.
            container.RegisterType<object, NewTimerTemplateView>("NewTimerTemplateView");
            container.RegisterType<object, ApplyTemplateView>("ApplyTemplateView");
            container.RegisterType<object, TemplateChannelCountView>("TemplateChannelCountView");
            container.RegisterType<object, TimerListView>("TimerListView");
        }

        /// <summary>
        /// Shows the channel count view in the popup region with no parameters.
        /// </summary>
        internal void OpenTemplateChannelCountDialog()
        {
            RegionManager.RequestNavigate("PopupRegion", ViewNames.TemplateChannelCountViewUri);
        }

        /// <summary>
        /// Both list navigations target "TimerListRegion", so the timer list and the new template
        /// view replace each other there.
        /// </summary>
        public void NavigateToTimerList()
        {
            RegionManager.RequestNavigate("TimerListRegion", ViewNames.TimerListViewUri);
        }

        public void NavigateToTimerTemplateList()
        {
            RegionManager.RequestNavigate("TimerListRegion", ViewNames.NewTimerTemplateViewUri);
        }

        internal void NavigateToFirmwareUpdate(IFirmwareDevices firmwareDevices)
        {
            // The target view reads the firmware devices back from the parameters under the
            // ParameterNames.FirmwareDevices key.
            NavigationParameters parameters = new NavigationParameters();
            parameters.Add(ParameterNames.FirmwareDevices, firmwareDevices);
            RegionManager.RequestNavigate("PopupRegion", ViewNames.FirmwareUpdateViewUri, parameters);
        }

        internal void NavigateToEditGroupView(Guid groupId)
        {
            // "NavigateFromApplyTemplate" is always true here, which tells the edit group view
            // that this request comes from the apply template flow.
            NavigationParameters parameters = new NavigationParameters
            {
                { "GroupId", groupId },
                { "NavigateFromApplyTemplate", true }
            };

            RegionManager.RequestNavigate("PopupRegion", ViewNames.EditGroupViewUri, parameters);
        }

        /// <summary>
        /// The timer id travels under the "TimerId" key, which the apply template view must read
        /// with the same spelling.
        /// </summary>
        internal void NavigateApplyTemplateDialog(Guid timerId)
        {
            NavigationParameters parameters = new NavigationParameters
            {
                { "TimerId", timerId }
            };

            RegionManager.RequestNavigate("PopupRegion", ViewNames.ApplyTemplateViewUri, parameters);
        }

        internal void NavigateToTransmitGroupDialog(Guid groupId)
        {
            NavigationParameters parameters = new NavigationParameters
            {
                { "GroupId", groupId }
            };

            RegionManager.RequestNavigate("PopupRegion", ViewNames.TransmitDialogViewUri, parameters);
        }
    }
}
