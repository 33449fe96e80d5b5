/*
 * Prism module that, when initialized, hands a Bluetooth LE implementation to the connection
 * manager resolved from the Unity container and subscribes the data service to its Bluetooth, LAN
 * and AWS connections.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.InterfacesCommonTypes;
using Welnodex.V16.Windows.CommunicationService.Services;
using Prism.Ioc;
using Prism.Modularity;
using Unity;


namespace Welnodex.V16.Windows.CommunicationService.ModuleDefinitions
{
    public class Module : IModule
    {
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;

        public Module(IUnityContainer container, IDataService dataService)
        {
            _container = container;
            _dataService = dataService;
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Initialize Bluetooth service
            IConnectionManager cm = _container.Resolve<IConnectionManager>();
            cm.UseChannelExtensions = true;
            // A new BluetoothLEService is created here rather than resolved from the container,
            // and the Bluetooth connection is initialized with it before the data service
            // subscribes.
            IBluetoothLEService bleService = new BluetoothLEService();
            cm.BluetoothConnection.Initialize(bleService);

            // after initializing the services the data service can be initialized
            _dataService.SubscribeToBluetoothConnection(cm.BluetoothConnection);
            _dataService.SubscribeToLanConnection(cm.LanConnection);
            _dataService.SubscribeToAwsConnection(cm.AwsConnection);
        }

        /// <summary>
        /// Registers nothing; this module only resolves types.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
