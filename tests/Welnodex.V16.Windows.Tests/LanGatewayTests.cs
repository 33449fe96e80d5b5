using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Amazon;
using DeviceStandIns;
using Prism.Ioc;
using Prism.Regions;
using Unity;
using Welnodex.V16.Core.Base.Connection.Timer.Lan;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Definitions;
using Welnodex.V16.Windows.LanGatewayListUI.Controller;
using Welnodex.V16.Windows.LanGatewayListUI.ViewModels;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Xunit;
using static Welnodex.V16.Windows.Tests.TestSupport;
using static Welnodex.V16.Core.Tests.TestSupport;

namespace Welnodex.V16.Windows.Tests
{
    /// <summary>
    /// The LAN gateway pages over the services the core and file system modules start (StartTests)
    /// and the gateway stand-in on 127.0.0.1. Where a view model's method also shows a message box
    /// or closes its child window (WPF types), the test makes the LAN connection call that method
    /// makes, with the same arguments.
    /// </summary>
    public class LanGatewayTests : IDisposable
    {
        private const string GatewayMac = "00:1E:C0:11:22:55";

        private readonly UserFiles _userFiles = new UserFiles();
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        private readonly ILanConnection _lan;
        private readonly RegionManagerStandIn _popupRegion = new RegionManagerStandIn();
        private readonly LanGatewayStandIn _gateway;
        private readonly string _port;

        public LanGatewayTests()
        {
            _container = StartTests.Start();
            _dataService = _container.Resolve<IDataService>();
            _lan = _container.Resolve<IConnectionManager>().LanConnection;
            // What the communication module does with the connections.
            _dataService.SubscribeToLanConnection(_lan);

            // The region controller only navigates the popup region.
            _popupRegion.RegisterController<RegionController>(_container);

            var ports = FreePorts();
            UdpConnection.DiscoveryPort = ports[1];
            _port = ports[0].ToString();
            _gateway = new LanGatewayStandIn("Gateway", GatewayMac, ports[0], ports[1], ports[2], 0, 2);
        }

        public void Dispose()
        {
            foreach (var lanGateway in _dataService.LanGateways.Where(x => x.BluetoothAddress == GatewayMac).ToList())
            {
                _dataService.DeleteLanGateway(lanGateway.LanGatewayId);
            }
            _gateway.Dispose();
            _userFiles.Dispose();
        }

        [Fact]
        public async Task GatewayAddedByAddressIsListedWithItsConnectedTimers()
        {
            var list = _container.Resolve<LanGatewayListViewModel>();

            ILanGateway lanGateway = await AddGatewayByAddress();

            Assert.Contains(lanGateway, list.LanGatewayList);
            Assert.True(lanGateway.LanOnlineState);
            Assert.Equal(new[] { 0, 2 }, lanGateway.LanGatewaySettings.ConnectedTimers.Select(x => x.SystemCount));
            // The list selects a timer only as an ILanTimer.
            Assert.All(lanGateway.LanGatewaySettings.ConnectedTimers, x => Assert.IsAssignableFrom<ILanTimer>(x));
        }

        [Fact]
        public async Task GatewayPinRefusesARequestWithoutIt()
        {
            ILanGateway lanGateway = await AddGatewayByAddress();
            string address = lanGateway.NetConfig.GetAddress();
            // What the settings view sets: display light off, 12 hour mode, time zone UTC+1.
            lanGateway.LanGatewaySettings.DisplayLight = 120;
            lanGateway.LanGatewaySettings.Time24hMode = false;
            lanGateway.LanGatewaySettings.TimeZone = _container.Resolve<ITimeZone>().TimeZoneByOffset(60);
            Assert.True((await _lan.SendSettings(lanGateway, null)).Successful);

            // The PIN dialog in set mode, then in change mode, for the gateway itself (SysCount -1).
            string system = Const.LANGATEWAY_SYSTEMCOUNT.ToString();
            Assert.True((await _lan.SetPin(address, lanGateway.NetConfig.Port, lanGateway.BluetoothAddress, "1234", system)).Successful);
            Assert.True((await _lan.ChangePin(address, lanGateway.NetConfig.Port, lanGateway.BluetoothAddress, "4711", "1234", system)).Successful);

            // Forbidden is what makes the statusbar ask for the PIN.
            var refused = await _lan.ReceiveSettings(address, lanGateway.NetConfig.Port, lanGateway.NetConfig.MacAddress, null);
            Assert.False(refused.Successful);
            Assert.Equal(HttpStatusCode.Forbidden, refused.Result);
            var read = await _lan.ReceiveSettings(address, lanGateway.NetConfig.Port, lanGateway.NetConfig.MacAddress, "4711");
            Assert.True(read.Successful);
            var received = ((ILanGateway)read.Result).LanGatewaySettings;
            Assert.Equal((120, false, 60), (received.DisplayLight, received.Time24hMode, received.TimeZone.UTCOffset));
        }

        [Fact]
        public async Task GroupWithTwoTimersIsSavedAndReloaded()
        {
            ILanGateway lanGateway = await AddGatewayByAddress();
            Guid[] timerIds = lanGateway.LanGatewaySettings.ConnectedTimers.Select(x => x.TimerID).ToArray();
            var edit = _container.Resolve<EditGroupViewModel>();
            edit.OnNavigatedTo(new NavigationContext(null, ViewNames.EditGroupViewUri, null));
            Guid groupId = edit.Group.GroupId;
            try
            {
                edit.Group.Name = "Garden";
                edit.AddTimerCommand.Execute(null);
                foreach (var timer in edit.PossibleTimerList.Where(x => timerIds.Contains(x.TimerID)))
                {
                    timer.IsInCurrentGroup = true;
                }
                // Apply on the timer page returns to the group page, Apply there stores the group.
                edit.ApplyCommand.Execute(null);
                Assert.False(edit.EditTimerList);
                edit.ApplyCommand.Execute(null);
                Assert.Equal(ViewNames.GroupViewUri, _popupRegion.Source);

                // The program's start reads the gateways and groups from their files again.
                _dataService.Initialize();
                var reloaded = _container.Resolve<EditGroupViewModel>();
                reloaded.OnNavigatedTo(new NavigationContext(null, ViewNames.EditGroupViewUri, new NavigationParameters { { "GroupId", groupId } }));

                Assert.False(reloaded.IsAddMode);
                Assert.Equal("Garden", reloaded.Group.Name);
                Assert.Equal(timerIds, reloaded.TimerInGroupList.Select(x => x.TimerID));
            }
            finally
            {
                _dataService.DeleteGroup(groupId);
            }
        }

        [Fact]
        public async Task CloudSignInIsStoredAndReturnsToTheCloudPage()
        {
            var applicationContext = _container.Resolve<IApplicationContext>();
            var user = Guid.NewGuid().ToString("N");
            AwsCloudStandIn.SignUp(user, "Secret-1", "user@example.invalid");
            AwsCloudStandIn.Confirm(user, AwsCloudStandIn.GetConfirmationCode(user));
            var lanGatewayId = Guid.NewGuid();
            var login = _container.Resolve<AwsLoginViewModel>();
            login.OnNavigatedTo(new NavigationContext(null, ViewNames.AwsLoginViewUri, new NavigationParameters { { "LanGatewayId", lanGatewayId } }));
            login.Username = user;
            login.Password = "Secret-1";
            login.LoginCommand.Execute(null);

            await Within(() => _popupRegion.Source);
            Assert.Equal(ViewNames.NewLanGatewayViewUri, _popupRegion.Source);
            Assert.Equal(lanGatewayId, _popupRegion.Parameters["LanGatewayId"]);
            // What the cloud connection signs in with.
            Assert.Equal((user, "Secret-1"), (applicationContext.Settings.Username, applicationContext.Settings.Password));
        }

        [Fact]
        public async Task GatewayKnownOnlyByItsStatusHasTheApplicationsTimeZoneAndSendsItsSettings()
        {
            // A PIN-protected gateway is added from its status alone.
            Assert.True((await _lan.SetPin("127.0.0.1", _port, GatewayMac, "1234", Const.LANGATEWAY_SYSTEMCOUNT.ToString())).Successful);
            ILanGateway lanGateway = await AddGatewayByAddress();
            Assert.True(lanGateway.IsFromStatus);

            // What the settings page shows and the send writes.
            Assert.Equal(_container.Resolve<IApplicationContext>().Settings.TimeZone.UTCOffset, lanGateway.LanGatewaySettings.TimeZone.UTCOffset);
            Assert.True((await _lan.SendSettings(lanGateway, "1234")).Successful);
        }

        #region Helpers

        /// <summary>
        /// What the add-gateway dialog does with an IP address and port (ConnectViaIpAddress).
        /// </summary>
        private async Task<ILanGateway> AddGatewayByAddress()
        {
            Assert.True(await _lan.PingDevice("127.0.0.1"));
            _lan.TryFindDeviceByIpAddress("127.0.0.1", _port);
            return await Within(() => _dataService.LanGateways.FirstOrDefault(x => x.BluetoothAddress == GatewayMac));
        }

        #endregion
    }
}
