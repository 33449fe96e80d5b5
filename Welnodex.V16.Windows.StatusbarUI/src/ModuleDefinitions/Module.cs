/*
 * Prism module that builds the status bar's RegionController when the module starts. Resolving it
 * runs its constructor, which publishes the view URIs and registers the views. The instance is
 * kept in a field, and RegisterTypes adds nothing.
 */
using Welnodex.V16.Windows.StatusbarUI.Controller;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.StatusbarUI.ModuleDefinitions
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
            // Prism calls RegisterTypes before OnInitialized, so the container is ready when this
            // resolve runs the controller's constructor.
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
