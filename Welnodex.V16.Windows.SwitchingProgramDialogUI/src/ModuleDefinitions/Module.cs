/*
 * Prism module that, once initialized, resolves the region controller, whose constructor registers
 * the switching-program dialog views and URIs.
 */
using Welnodex.V16.Windows.SwitchingProgramDialogUI.Controller;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.SwitchingProgramDialogUI.ModuleDefinitions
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
            // The resolved controller is kept in the field, and RegisterTypes adds nothing.
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
