/*
 * Opens popup dialogs by asking the Prism region manager to navigate "PopupRegion" to a view URI
 * read from the shared ViewNames, with record ids passed as navigation parameters. The constructor
 * sets the timer program data view URI in ViewNames and registers that view in the Unity
 * container. So the constructor must run before anything navigates to that URI. The other URIs
 * used here are read from ViewNames but not set in this class.
 */
using System;
using System.Collections.Generic;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Prism.Regions;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerProgramDataUI.Views;
using Unity;

namespace Welnodex.V16.Windows.TimerProgramDataUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;

        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            // injection
            _container = container;
            // RegionManager is the base-class property that every Open method navigates through.
            RegionManager = regionManager;

            // calculate Uri
            ViewNames.TimerProgramDataViewUri = new Uri("/TimerProgramDataView", UriKind.Relative);

            // register required view
            _container.RegisterType<object, TimerProgramDataView>("TimerProgramDataView");
        }

        internal void OpenSwitchingProgramNameDialog(Guid switchingProgramId)
        {
            // navigation parameter object
            var param = new NavigationParameters();
            param.Add("SwitchingProgramId", switchingProgramId);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.SwitchingProgramNameViewUri, param);
        }

        /// <summary>
        /// Unlike the Guid overload, this opens the name dialog with no SwitchingProgramId
        /// parameter at all.
        /// </summary>
        internal void OpenSwitchingProgramNameDialog()
        {
            RegionManager.RequestNavigate("PopupRegion", ViewNames.SwitchingProgramNameViewUri);
        }

        /// <summary>
        /// Opens the same view as OpenTimeCommandDialog, but under the key "SwitchingProgramId"
        /// rather than "TimeCommandId", so the receiving view can tell the cases apart by key.
        /// </summary>
        internal void OpenTimeCommandDialogWithSwitchingProgramId(Guid switchingProgramId)
        {
            // navigation parameter object
            var param = new NavigationParameters();
            param.Add("SwitchingProgramId", switchingProgramId);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.TimeCommandViewUri, param);
        }

        internal void OpenTimeCommandDialog(Guid timeCommandId)
        {
            // navigation parameter object
            var param = new NavigationParameters();
            param.Add("TimeCommandId", timeCommandId);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.TimeCommandViewUri, param);
        }

        internal void OpenMultipleTimeCommandDialog(List<Guid> timeCommandIdList)
        {
            // navigation parameter object
            var param = new NavigationParameters();
            // An empty or null list is passed on as given; nothing here checks it.
            param.Add("TimeCommandIdList", timeCommandIdList);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.MultipleTimeCommandViewUri, param);
        }

        internal void OpenSwitchingProgramDateDialog(Guid switchingProgramId)
        {
            // navigation parameter object
            var param = new NavigationParameters();
            param.Add("SwitchingProgramId", switchingProgramId);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.SwitchingProgramDateViewUri, param);
        }

        internal void OpenSwitchingProgramDateDialog(Guid switchingProgramId, DateRange dateRange)
        {
            // navigation parameter object
            var param = new NavigationParameters();
            param.Add("SwitchingProgramId", switchingProgramId);
            // The single-argument overload sends only the id, so "DateRange" is present only when
            // this overload is used.
            param.Add("DateRange", dateRange);

            RegionManager.RequestNavigate("PopupRegion", ViewNames.SwitchingProgramDateViewUri, param);
        }
    }
}
