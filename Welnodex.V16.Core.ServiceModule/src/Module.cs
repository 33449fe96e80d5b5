/*
 * Registers the application's services, connections, timer models, charts and gateway types in the
 * Unity container when the Prism module initializes. Shared services and connections are
 * registered as single instances, while model types are mapped so each resolve builds a new
 * object. The connection manager is built from instances resolved out of the container, so those
 * must be registered first.
 */
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Astro;
using Welnodex.V16.Core.Base.Common;
using Welnodex.V16.Core.Base.Connection.Timer.AWSIoT;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Base.Connection.Timer.Manager;
using Welnodex.V16.Core.Base.Connection.Timer.Lan;
using Welnodex.V16.Core.Base.Draw;
using Welnodex.V16.Core.Base.Launch.Languages;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Core.Services;
using Prism.Ioc;
using Prism.Modularity;
using Unity;
using Unity.Injection;

namespace Welnodex.V16.Core.ServiceModule.ModuleDefinitions
{
    public class Module : IModule
    {
        /// <summary>
        /// Every registration below goes straight into this injected Unity container rather than
        /// through the container registry.
        /// </summary>
        private readonly IUnityContainer _container;
        public Module(IUnityContainer container)
        {
            _container = container;
        }
        public void OnInitialized(IContainerProvider containerProvider)
        {
            _container.RegisterInstance<IApplicationContext>(ApplicationContext.Instance);
            _container.RegisterInstance<IFileService>(new FileService());
            _container.RegisterInstance<IDataService>(new DataService());

            // The three transports are keyed by constants, so callers must resolve them with the
            // same key.
            _container.RegisterInstance<ITimerConnection>(Const.BLUETOOTH_TIMER, new BluetoothConnection());
            _container.RegisterInstance<ILanConnection>(Const.LAN_TIMER, new LanConnection());
            _container.RegisterInstance<IAwsConnection>(Const.AWS_TIMER, new AwsConnection());
            // Resolves the data service and the three named connections registered just above, so
            // the manager gets those same shared instances; moving this line earlier would fail
            // resolution.
            _container.RegisterInstance<IConnectionManager>(new ConnectionManager(_container.Resolve<IDataService>(),
                _container.Resolve<ITimerConnection>(Const.BLUETOOTH_TIMER), _container.Resolve<ILanConnection>(Const.LAN_TIMER),
                _container.Resolve<IAwsConnection>(Const.AWS_TIMER)));
            _container.RegisterInstance<ITimeZone>(new Core.Base.TimeZone());

            _container.RegisterType<ITimerSettings, TimerSettings>();
            _container.RegisterType<ITimerProperties, TimerProperties>();
            _container.RegisterType<ITimeCommand, TimeCommand>();
            _container.RegisterType<ISwitchingProgram, SwitchingProgram>();
            _container.RegisterType<ITimerProgram, TimerProgram>();

            // An empty InjectionConstructor makes Unity call the parameterless constructor instead
            // of choosing the one with the most parameters.
            _container.RegisterType<ITimer, Core.Base.Timer>(new InjectionConstructor());

            // Keying each chart by its Name lets several IChart mappings coexist, and callers pick
            // one by name.
            _container.RegisterType<IChart, YearChart>(YearChart.Name);
            _container.RegisterType<IChart, WeekdayChart>(WeekdayChart.Name);
            _container.RegisterType<IChart, ChannelChart>(ChannelChart.Name);

            _container.RegisterType<IAstroHelper, AstroHelper>();

            _container.RegisterType<IFirmwareDevice, FirmwareDevice>();
            _container.RegisterType<IFirmwareDevices, FirmwareDevices>();

            _container.RegisterType<ILanGatewaySettings, LanGatewaySettings>();
            _container.RegisterType<ILanGatewayProperties, LanGatewayProperties>();
            _container.RegisterType<ILanGateway, LanGateway>(new InjectionConstructor());
        }

        /// <summary>
        /// Left empty, since all registration happens in OnInitialized.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
