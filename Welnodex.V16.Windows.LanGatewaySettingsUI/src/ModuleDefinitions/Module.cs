/*
 * Prism module entry for the LAN gateway settings UI. When Prism initializes the module, it
 * resolves RegionController from Unity. That constructor registers the module's views and their
 * URIs, and the module keeps the instance in a field.
 */
using Welnodex.V16.Windows.LanGatewaySettingsUI.Controller;
using Unity;
using Prism.Ioc;
using Prism.Modularity;

namespace Welnodex.V16.Windows.LanGatewaySettingsUI.ModuleDefinitions
{
    public class Module : IModule
    {
        private readonly IUnityContainer _container;
        private RegionController _regionController;

        public Module(IUnityContainer container)
        {
            _container = container;
        }

        #region IModule Implementation

        public void OnInitialized(IContainerProvider containerProvider)
        {
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            
        }

        #endregion
    }
}
