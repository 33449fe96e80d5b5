using Welnodex.V16.Windows.TimerSettingsUI.Controller;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.TimerSettingsUI.ModuleDefinitions
{
    /// <summary>
    /// Main class for the module TimerSettingsUI
    /// </summary>
    public class Module : IModule
    {
        /// <summary>
        /// reference to container
        /// </summary>
        private readonly IUnityContainer _container;
        /// <summary>
        /// Region controller instance
        /// </summary>
        private RegionController _regionController;

        /// <summary>
        /// Initializes a new instance of the Module class.
        /// </summary>
        public Module(IUnityContainer container)
        {
            _container = container;
        }

        /// <summary>
        /// Method to initialize all components of this module
        /// </summary>
        /// <param name="containerProvider"></param>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // The controller is resolved here so it exists once the module is loaded; the
            // reference is kept but not used again in this class.
            _regionController = _container.Resolve<RegionController>();
        }

        /// <summary>
        /// Method to register all types in container container
        /// </summary>
        /// <param name="containerRegistry"></param>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
