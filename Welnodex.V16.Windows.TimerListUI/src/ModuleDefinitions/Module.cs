/*
 * Acts as the Prism module entry point for the timer list UI. Resolving RegionController at
 * initialization runs its constructor, which registers the views and sets their navigation URIs
 * before anything navigates to them. The controller is kept in a field, and no types are
 * registered through Prism's registry.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Logging;
using Welnodex.V16.Windows.MessageService.Messaging;
using Welnodex.V16.Windows.TimerListUI.Controller;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using System.Reflection;
using Unity;

namespace Welnodex.V16.Windows.TimerListUI.ModuleDefinitions
{
    public class Module : IModule
    {
        private readonly IUnityContainer _container;
        private RegionController _regionController;

        public Module(IUnityContainer container)
        {
            _container = container;
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
