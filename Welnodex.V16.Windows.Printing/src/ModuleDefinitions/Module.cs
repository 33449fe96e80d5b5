/*
 * Prism module entry for printing. On initialization it resolves a RegionController from the Unity
 * container and keeps it in a field; it registers no types of its own.
 */
using Prism.Ioc;
using Prism.Modularity;
using Unity;
using Welnodex.V16.Windows.Printing.Controler;

namespace Welnodex.V16.Windows.Printing.ModuleDefinitions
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
