/*
 * Prism module that resolves a RegionController from the Unity container in OnInitialized.
 * Building that controller registers both time-command views and sets their navigation URIs, so it
 * has to happen before those views are navigated to.
 */
using Welnodex.V16.Windows.TimeCommandDialogUI.Controller;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.TimeCommandDialogUI.ModuleDefinitions
{
    /// <summary>
    /// Initialisiert das Modul
    /// </summary>
    public class Module : IModule
    {
        private readonly IUnityContainer _container;

        /// <summary>
        /// Holds the controller resolved in OnInitialized; it stays null until then.
        /// </summary>
        private RegionController _regionController;

        public Module(IUnityContainer container)
        {
            _container = container;
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Initialize RegionController
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
