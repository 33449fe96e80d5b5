/*
 * A Prism module whose only work is resolving RegionController in OnInitialized, which builds the
 * view URIs and registers the firmware update views; RegisterTypes adds nothing.
 */
using Welnodex.V16.Windows.FirmwareUpdateUI.Controller;
using Prism.Ioc;
using Prism.Modularity;
using Unity;

namespace Welnodex.V16.Windows.FirmwareUpdateUI.ModuleDefinitions
{
    public class Module : IModule
    {
        #region Fields

        private readonly IUnityContainer _container;
        private RegionController _regionController;

        #endregion


        #region Constructor

        public Module(IUnityContainer container)
        {
            _container = container;
        }

        #endregion


        #region IModule Impl

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Resolving the controller, not just registering it, is what runs its constructor and
            // so its view registrations.
            _regionController = _container.Resolve<RegionController>();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {

        }

        #endregion

    }
}
