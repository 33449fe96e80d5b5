/*
 * Prism module entry point for the status bar. The Unity container is injected, and OnInitialized
 * resolves a RegionController, whose constructor assigns the view URI and registers the view;
 * RegisterTypes adds nothing.
 */
using Unity;
using Prism.Ioc;
using Prism.Modularity;
using Welnodex.V16.Windows.LanGatewayStatusbarUI.Controller;
using Welnodex.V16.Windows.LanGatewayStatusbarUI.Views;


namespace Welnodex.V16.Windows.LanGatewayStatusbarUI.ModuleDefinitions
{
    public class Module : IModule
    {
        #region Fields
        private readonly IUnityContainer _container;

        /// <summary>
        /// Holds the controller resolved during initialization.
        /// </summary>
        private RegionController _regionController;
        #endregion


        #region Constructor
        public Module(IUnityContainer container)
        {
            _container = container;
        }
        #endregion


        #region Methods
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
