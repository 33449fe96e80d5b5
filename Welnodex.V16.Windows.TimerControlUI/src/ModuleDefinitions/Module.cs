/*
 * Prism module that registers nothing in RegisterTypes. Initialization only resolves a
 * RegionController.
 */
using Prism.Ioc;
using Prism.Modularity;
using Unity;
using Welnodex.V16.Windows.TimerControlUI.Controller;
using Welnodex.V16.Windows.TimerControlUI.Views;

namespace Welnodex.V16.Windows.TimerControlUI.ModuleDefinitions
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
            // Resolving the controller runs its constructor, which sets the view URI and registers
            // TimerControlView.
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {

        }
    }
}
