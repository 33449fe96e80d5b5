/*
 * Prism module entry point that resolves RegionController from Unity once the module is
 * initialized; that controller's constructor sets the view URIs and registers the views, while
 * RegisterTypes itself adds nothing.
 */
using Welnodex.V16.Windows.LanGatewayListUI.Controller;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.LanGatewayListUI.ModuleDefinitions;

public class Module : IModule
{
    private readonly IUnityContainer _container;
    private RegionController _regionController;

    public Module(IUnityContainer container)
    {
        this._container = container;
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        this._regionController = this._container.Resolve<RegionController>();
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
    }
}
