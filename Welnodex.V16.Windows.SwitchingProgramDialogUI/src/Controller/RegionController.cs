/*
 * Sets up navigation to the switching-program dialogs in "PopupRegion": the constructor publishes
 * the view URIs on ViewNames and registers the views in Unity, and the open methods navigate there
 * with the program as a parameter.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.SwitchingProgramDialogUI.Views;
using Prism.Regions;
using System;
using Unity;

namespace Welnodex.V16.Windows.SwitchingProgramDialogUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;

        public RegionController(IUnityContainer container, IRegionManager regionManager)
        {
            _container = container;
            RegionManager = regionManager;
            // These relative URIs match the registration names below, so Prism can find the view
            // by name when navigating.
            ViewNames.SwitchingProgramNameViewUri = new Uri("/SwitchingProgramNameView", UriKind.Relative);
            ViewNames.SwitchingProgramDateViewUri = new Uri("/SwitchingProgramDateView", UriKind.Relative);
            // The views are registered as object under their class names because Prism navigation
            // resolves the target view from the container by that name.
            _container.RegisterType<object, SwitchingProgramNameView>(nameof(SwitchingProgramNameView));
            _container.RegisterType<object, SwitchingProgramDateView>(nameof(SwitchingProgramDateView));
        }

        internal void OpenSwitchingProgramDateDialog(ISwitchingProgram switchingProgram)
        {
            // The receiving view must look up the program under the key "SwitchingProgram", which
            // both open methods use.
            var navigationParameters = new NavigationParameters { { "SwitchingProgram", switchingProgram } };
            RegionManager.RequestNavigate("PopupRegion", ViewNames.SwitchingProgramDateViewUri, navigationParameters);
        }

        internal void OpenTimeCommandDialog(ISwitchingProgram switchingProgram)
        {
            var navigationParameters = new NavigationParameters { { "SwitchingProgram", switchingProgram } };
            RegionManager.RequestNavigate("PopupRegion", ViewNames.TimeCommandViewUri, navigationParameters);
        }
    }
}
