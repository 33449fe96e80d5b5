/*
 * Prism module entry point: when the module is initialized, it resolves a RegionController from
 * the Unity container, which runs the controller's view registration. RegisterTypes adds nothing.
 */
using Prism.Ioc;
using Prism.Modularity;
using Welnodex.V16.Windows.TimerProgramUI.Controller;
using Unity;

namespace Welnodex.V16.Windows.TimerProgramUI.ModuleDefinitions
{
  public class Module : IModule
    {
        #region Variables
    
        private readonly IUnityContainer _container;
        private RegionController _regionController;
   
        #endregion
      
        public Module(IUnityContainer container)
        {
            _container = container;
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Resolving through the container lets Unity supply the region manager and event
            // aggregator to the controller's constructor.
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

    }
}
