using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using DeviceStandIns;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Unity;
using Welnodex.V16.Core.Base.Connection.Timer.Lan;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.LanGatewayListUI.ViewModels;
using Welnodex.V16.Windows.LanGatewayStatusbarUI.ViewModels;
using Xunit;

namespace Welnodex.V16.Windows.Tests
{
    public class LanGatewayTests
    {
        private const string GatewayMac = "00:1E:C0:11:22:55";

        private readonly IUnityContainer _container = new UnityContainer();
        private readonly IDataService _dataService;
        private readonly IConnectionManager _connectionManager;

        static LanGatewayTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public LanGatewayTests()
        {
            StartTests.InstallDataFiles();
            var container = new UnityContainerExtension(_container);
            _container.RegisterInstance<IEventAggregator>(new EventAggregator());
            StartTests.RunModule<Core.ServiceModule.ModuleDefinitions.Module>(container);
            StartTests.RunModule<FileSystemHandler.ModuleDefinitions.Module>(container);
            _dataService = _container.Resolve<IDataService>();
            _connectionManager = _container.Resolve<IConnectionManager>();
            _dataService.SubscribeToLanConnection(_connectionManager.LanConnection);
        }

        [Fact]
        public async Task Experiment()
        {
            var ports = FreePorts();
            UdpConnection.DiscoveryPort = ports[1];
            using var gateway = new LanGatewayStandIn("Gateway", GatewayMac, ports[0], ports[1], ports[2], 0, 2);
            var list = _container.Resolve<LanGatewayListViewModel>();
            Assert.True(await _connectionManager.LanConnection.PingDevice("127.0.0.1"));
            _connectionManager.LanConnection.TryFindDeviceByIpAddress("127.0.0.1", ports[0].ToString());
            var lanGateway = await Within(() => list.LanGatewayList.FirstOrDefault(x => x.BluetoothAddress == GatewayMac));
            Assert.Equal(new[] { 0, 2 }, lanGateway.LanGatewaySettings.ConnectedTimers.Select(x => x.SystemCount));
            _dataService.SetSelectedLanGateway(lanGateway.LanGatewayId);
            var statusbar = _container.Resolve<LanGatewayStatusbarViewModel>();
            lanGateway.LanGatewaySettings.DisplayLight = 120;
            statusbar.SendLanGatewayCommand.Execute(null);
            await Task.Delay(3000);
            lanGateway.LanGatewaySettings.DisplayLight = 255;
            statusbar.ReceiveLanGatewayCommand.Execute(null);
            await Task.Delay(3000);
            Assert.Equal(120, _dataService.SelectedLanGateway.LanGatewaySettings.DisplayLight);
        }

        private static int[] FreePorts()
        {
            var listeners = Enumerable.Range(0, 3).Select(x => new TcpListener(IPAddress.Loopback, 0)).ToList();
            listeners.ForEach(x => x.Start());
            var ports = listeners.Select(x => ((IPEndPoint)x.LocalEndpoint).Port).ToArray();
            listeners.ForEach(x => x.Stop());
            return ports;
        }

        private static async Task<T> Within<T>(Func<T> found, int milliseconds = 30000) where T : class
        {
            for (int waited = 0; waited < milliseconds && found() == null; waited += 50)
            {
                await Task.Delay(50);
            }
            return Assert.IsAssignableFrom<T>(found());
        }
    }
}
