/*
 * Registers the timer overview view in the Unity container under the name "TimerOverviewView" and
 * sets the relative URI used to navigate to it.
 */
using System;
using Welnodex.V16.Windows.PresentationUtility.BaseClass;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.TimerOverviewUI.Views;
using Unity;

namespace Welnodex.V16.Windows.TimerOverviewUI.Controller
{
    public class RegionController : RegionControllerBase
    {
        private readonly IUnityContainer _container;

        public RegionController(IUnityContainer container)
        {
            _container = container;
            ViewNames.TimerOverviewViewUri = new Uri("/TimerOverviewView", UriKind.Relative);
            // Registering against object under a name lets code resolve the view by that string;
            // the container builds its view model argument.
            _container.RegisterType<object, TimerOverviewView>("TimerOverviewView");
        }
    }
}
