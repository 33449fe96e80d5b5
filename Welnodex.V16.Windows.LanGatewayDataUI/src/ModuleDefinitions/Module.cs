/*
 * A Prism module whose initialization resolves RegionController, whose constructor registers the
 * data view and sets its URI; RegisterTypes adds nothing of its own.
 */
using Welnodex.V16.Windows.LanGatewayDataUI.Controller;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.LanGatewayDataUI.ModuleDefinitions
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
            // This must run before anything navigates to the data view, because the view's
            // registration happens inside RegionController's constructor.
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
