/*
 * Defines a Prism module whose only work is to resolve RegionController once it is initialized.
 * The controller's constructor then registers the view and its URI. RegisterTypes adds nothing.
 */
using Welnodex.V16.Windows.TimerOverviewUI.Controller;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.TimerOverviewUI.ModuleDefinitions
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
            // The container supplies the controller's IUnityContainer argument. The result is kept
            // in a field.
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
