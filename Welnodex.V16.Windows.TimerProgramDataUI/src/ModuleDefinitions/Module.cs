/*
 * Prism module whose initialization resolves RegionController from Unity; that controller's
 * constructor sets the view URI and registers the view. RegisterTypes adds nothing itself.
 */
using Prism.Ioc;
using Prism.Modularity;
using Welnodex.V16.Windows.TimerProgramDataUI.Controller;
using Unity;

namespace Welnodex.V16.Windows.TimerProgramDataUI.ModuleDefinitions
{
    public class Module : IModule
    {
        private readonly IUnityContainer _container;

        private RegionController _regionController;

        // DI through constructor
        public Module(IUnityContainer container)
        {
            _container = container;
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Resolving here, not in RegisterTypes, runs the controller's registrations once the
            // container is built.
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
