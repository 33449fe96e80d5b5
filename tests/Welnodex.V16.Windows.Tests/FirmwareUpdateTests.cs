using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DeviceStandIns;
using Prism.Ioc;
using Prism.Regions;
using Unity;
using Unity.Resolution;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Base.Connection.Timer.Lan;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Windows.FirmwareUpdateUI.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Xunit;
using static Welnodex.V16.Windows.Tests.TestSupport;
using static Welnodex.V16.Core.Tests.TestSupport;

namespace Welnodex.V16.Windows.Tests
{
    /// <summary>
    /// The firmware update dialogs' update from a .zip file, through their view models over the
    /// services the core and file system modules start (StartTests) and the device stand-ins.
    /// </summary>
    public class FirmwareUpdateTests : IDisposable
    {
        private const string TimerAddress = "C0:FF:EE:00:00:40";
        private const string GatewayMac = "00:1E:C0:11:22:66";

        /// <summary>
        /// Field initializers run before the constructor body, so this exists before
        /// StartTests.Start is called.
        /// </summary>
        private readonly UserFiles _userFiles = new UserFiles();
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        private readonly IConnectionManager _connectionManager;
        /// <summary>
        /// Each test instance gets its own temp subdirectory for the generated .zip and .hex files.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("firmware").FullName;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts its own container and
        /// resolves its own services.
        /// </summary>
        public FirmwareUpdateTests()
        {
            _container = StartTests.Start();
            _dataService = _container.Resolve<IDataService>();
            _connectionManager = _container.Resolve<IConnectionManager>();
        }

        public void Dispose()
        {
            _userFiles.Dispose();
        }

        [Fact]
        public async Task ZipFileUpdatesTheBluetoothTimerThroughItsBootloader()
        {
            var standIn = new BluetoothTimerStandIn(ConnectionProtocolManager.TimerProtocol, TimerAddress, "Timer", "000123460");
            _connectionManager.BluetoothConnection.Initialize(standIn);
            _dataService.SubscribeToBluetoothConnection(_connectionManager.BluetoothConnection);
            _connectionManager.BluetoothConnection.StartBluetoothScan();
            // The cast to ITalentoDevice is needed to read BluetoothAddress.
            ITimer timer = await Within(() => _dataService.Devices.FirstOrDefault(x => ((ITalentoDevice)x).BluetoothAddress == TimerAddress), 60000);
            _dataService.SetSelectedTimer(timer.TimerID);
            // Twenty 20-byte packets; the timer confirms each ten with a receipt.
            var image = Enumerable.Range(0, 400).Select(x => (byte)(x * 3)).ToArray();
            // No soft device is given, so the manifest lists only the application, and app.dat
            // ends with the image's CRC-16.
            var zipPath = CreateDfuPackage(Path.Combine(_folder, "timer.zip"), image);
            // The timer control hands in the out-of-date devices; no firmware server is
            // listed here, so the timer is put on the list as the version check would.
            var devices = _container.Resolve<IFirmwareDevices>(new ParameterOverride("timer", timer));
            var device = _container.Resolve<IFirmwareDevice>();
            device.TalentoDevice = (ITalentoDevice)timer;
            devices.OutOfDateDevices.Add(device);
            var viewModel = _container.Resolve<FirmwareUpdateViewModel>();
            // The devices list reaches the view model only through the FirmwareDevices navigation
            // parameter; the navigation service argument is null.
            viewModel.OnNavigatedTo(new NavigationContext(null, ViewNames.FirmwareUpdateViewUri,
                new NavigationParameters { { ParameterNames.FirmwareDevices, devices } }));
            // Recording begins before the update starts, so no progress change is missed.
            var percentages = Record(viewModel, nameof(viewModel.ProgressPercentage), () => viewModel.ProgressPercentage);

            StartUpdateWithFile(viewModel, zipPath);

            await Within(() => viewModel.UpdateComplete ? viewModel : null, 60000);
            Assert.False(viewModel.IsUpdating);
            // The last packets are answered by the image's validation, not by a receipt.
            Assert.Contains(50, percentages);
            Assert.Equal(ResourceManagerService.GetLocalizedString("frmUpRestarted"), viewModel.StatusMessage);
            Assert.True(device.FirmwareUpdateCompleted);
            Assert.Equal(image, standIn.InstalledFirmware);
        }

        [Fact]
        public async Task ZipFileUpdatesTheGatewayAndItsBluetoothModuleTogether()
        {
            var ports = FreePorts();
            using var gateway = new LanGatewayStandIn("Gateway", GatewayMac, ports[0], ports[1], ports[2], 0);
            // BootloaderPort is static, so this value stays set for later tests in the same
            // process.
            UdpConnection.BootloaderPort = ports[2];
            var lanGateway = _container.Resolve<ILanGateway>();
            ((ITalentoDevice)lanGateway).BluetoothAddress = GatewayMac;
            lanGateway.NetConfig.Address = "127.0.0.1";
            lanGateway.NetConfig.Port = ports[0].ToString();
            _dataService.AddLanGateway(lanGateway);
            _dataService.SetSelectedLanGateway(lanGateway.LanGatewayId);
            // The gateway's Bluetooth module, reached over the PC's Bluetooth.
            var module = new BluetoothTimerStandIn(ConnectionProtocolManager.TimerProtocol, TimerAddress, "Gateway", "000123461");
            _connectionManager.BluetoothConnection.Initialize(module);
            // The byte cast wraps values: x = 60 gives 300, stored as 44.
            var image = Enumerable.Range(0, 400).Select(x => (byte)(x * 5)).ToArray();
            var blePackage = CreateDfuPackage(Path.Combine(_folder, "ble.zip"), image);
            // The final asserts expect gateway.Flash to hold one entry for each of these three
            // lines.
            var hex = new[] { ":0400000001020304F2", ":04000400A1B2C3D40E", ":00000001FF" };
            File.WriteAllLines(Path.Combine(_folder, "gateway.hex"), hex);
            var zipPath = Path.Combine(_folder, "gateway.zip");
            // The outer package carries the hex file and the whole Bluetooth DFU package as a
            // nested .zip named ble_module.zip.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(Path.Combine(_folder, "gateway.hex"), "gateway.hex");
                zip.CreateEntryFromFile(blePackage, "ble_module.zip");
            }
            try
            {
                var viewModel = _container.Resolve<LanFirmwareUpdateViewModel>();
                // No parameters are passed; the gateway this page works on was made the selected
                // one above.
                viewModel.OnNavigatedTo(new NavigationContext(null, ViewNames.LanFirmwareUpdateViewUri, null));
                var lanPercentages = Record(viewModel, nameof(viewModel.LanProgressPercentage), () => viewModel.LanProgressPercentage);
                var blePercentages = Record(viewModel, nameof(viewModel.BleProgressPercentage), () => viewModel.BleProgressPercentage);

                StartUpdateWithFile(viewModel, zipPath);

                await Within(() => viewModel.UpdateComplete ? viewModel : null, 60000);
                Assert.False(viewModel.IsLanUpdating || viewModel.IsBleUpdating);
                Assert.Contains(100, lanPercentages);
                // 400 bytes in 20-byte packets make 20 packets. With a receipt every ten, the one
                // receipt arrives at 10 of 20, which is 50 percent. The last ten end in validation
                // instead, so 50 is the value expected here.
                Assert.Contains(50, blePercentages);
                Assert.True(gateway.ApplicationStarted);
                Assert.Equal(hex.Length, gateway.Flash.Count);
                Assert.Equal(image, module.InstalledFirmware);
            }
            finally
            {
                // Runs even when an assert fails, so the added gateway is removed from the data
                // service.
                _dataService.DeleteLanGateway(lanGateway.LanGatewayId);
            }
        }

        #region Helpers

        /// <summary>
        /// What StartUpdateWithFileCommand does once the open dialog returned the file: its own
        /// first step casts the command parameter to the dialog's ChildWindow, a WPF type that
        /// cannot load here, so the update is started at the view model's next step.
        /// </summary>
        private static void StartUpdateWithFile(object viewModel, string filePath)
        {
            // If StartUpdate is renamed or made public, GetMethod returns null and this line
            // throws NullReferenceException. An exception inside StartUpdate comes out wrapped in
            // TargetInvocationException.
            viewModel.GetType().GetMethod("StartUpdate", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(viewModel, new object[] { filePath, false });
        }

        /// <summary>
        /// The values a progress property takes while the update runs.
        /// </summary>
        private static List<int> Record(INotifyPropertyChanged viewModel, string property, Func<int> value)
        {
            var values = new List<int>();
            viewModel.PropertyChanged += (s, e) =>
            {
                // value() reads the property when the event is raised, since the event carries
                // only the name. The lock keeps concurrent raises from adding to the list at the
                // same time.
                if (e.PropertyName == property) lock (values) values.Add(value());
            };
            return values;
        }

        #endregion
    }
}
