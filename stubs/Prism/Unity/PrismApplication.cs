// Stand-in for Prism.Unity.PrismApplication (Prism.Unity): the application base class that builds
// the Unity container, the module catalog, the shell and the modules at start-up.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Unity;

namespace Prism.Unity
{
    public abstract class PrismApplication : Application
    {
        /// <summary>
        /// The application's container (over the Unity container, which holds IUnityContainer,
        /// IEventAggregator and IRegionManager).
        /// </summary>
        public IContainerExtension Container { get; private set; }

        /// <summary>
        /// Start-up: container with the event aggregator and region manager, RegisterTypes, the
        /// module catalog, the shell (so its regions exist), then each catalog module in order
        /// (RegisterTypes, OnInitialized), then the shell is shown.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            IUnityContainer unityContainer = new UnityContainer();
            Container = new UnityContainerExtension(unityContainer);
            unityContainer.RegisterInstance<IContainerExtension>(Container);
            unityContainer.RegisterInstance<IEventAggregator>(new EventAggregator());
            var regionManager = new RegionManager(unityContainer);
            unityContainer.RegisterInstance<IRegionManager>(regionManager);
            RegionManager.Current = regionManager;

            RegisterTypes(Container);

            IModuleCatalog moduleCatalog = CreateModuleCatalog();
            moduleCatalog.Initialize();

            Window shell = CreateShell();
            if (shell != null)
                MainWindow = shell;

            ModuleLoader.LoadModules(moduleCatalog, Container);

            shell?.Show();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract IModuleCatalog CreateModuleCatalog();

        protected abstract Window CreateShell();
    }
}
