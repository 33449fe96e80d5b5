/*
 * Exercises the timer settings view model, the statusbar's send and receive commands and the group
 * transmit of the connection manager against services resolved from the container that StartTests
 * builds. xUnit builds a new instance for each test, so the constructor and Dispose run around
 * every test. Each test creates its own timer, group or gateway entry and deletes it in a finally
 * block. The Bluetooth and LAN tests drive BluetoothTimerStandIn and LanGatewayStandIn objects and
 * wait for asynchronous events through Within and the Transfer helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DeviceStandIns;
using Prism.Ioc;
using Prism.Regions;
using Unity;
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Base.Helper;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Services;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Welnodex.V16.Windows.PresentationUtility.Names;
using Welnodex.V16.Windows.StatusbarUI.ViewModels;
using Welnodex.V16.Windows.TimerSettingsUI.ViewModels;
using Xunit;
using static Welnodex.V16.Windows.Tests.TestSupport;
using static Welnodex.V16.Core.Tests.TestSupport;

namespace Welnodex.V16.Windows.Tests
{
    /// <summary>
    /// Timer settings, the statusbar's send and receive and the group transmit, through their view
    /// models over the services the core and file system modules start (StartTests) and the
    /// device stand-ins.
    /// </summary>
    public class TimerSettingsTests : IDisposable
    {
        /// <summary>
        /// Bluetooth address given to the BluetoothTimerStandIn; the second test finds the scanned
        /// device by comparing against it.
        /// </summary>
        private const string TimerAddress = "C0:FF:EE:00:00:30";
        /// <summary>
        /// Used both for the LanGatewayStandIn and as the LanGateway's BluetoothAddress, and again
        /// when reading programs back from the gateway.
        /// </summary>
        private const string GatewayMac = "00:1E:C0:11:22:44";

        /// <summary>
        /// Disposed in Dispose after each test.
        /// </summary>
        private readonly UserFiles _userFiles = new UserFiles();
        private readonly IUnityContainer _container;
        private readonly IDataService _dataService;
        private readonly IConnectionManager _connectionManager;

        public TimerSettingsTests()
        {
            // Every service below is resolved from this one container, so the view models share
            // the same data service and connection manager the tests assert on.
            _container = StartTests.Start();
            _dataService = _container.Resolve<IDataService>();
            _connectionManager = _container.Resolve<IConnectionManager>();
        }

        public void Dispose()
        {
            _userFiles.Dispose();
        }

        [Fact]
        public void SettingsChangedInTheViewModelAreSavedInTheTimerFile()
        {
            // First throws if no template has OemTimerType B25; the returned id names the new
            // timer and its file.
            Guid timerId = _dataService.CreateTimerTemplate(_dataService.TemplateTimer.First(x => x.TimerProperties.OemTimerType == OemTimerType.B25));
            // The timer is selected before the view model is navigated to, and the edits below go
            // through the view model's SelectedTimer.
            _dataService.SetSelectedTimer(timerId);
            try
            {
                var settings = _container.Resolve<TimerSettingsViewModel>();
                settings.OnNavigatedTo(new NavigationContext(null, ViewNames.TimerSettingsViewUri, null));
                settings.SelectedTimer.Name = "Garden";
                settings.SelectedLanguage = new CultureInfo("fr-FR");
                settings.TimeZoneOffset = 120;
                settings.IsAstroActive = true;
                settings.DisplaylightTime = false;
                settings.Time24hMode = false;
                settings.Channels[1].Name = "Pump";
                settings.Channels[1].ServiceHourCounter = 500;
                settings.SaveTimer();

                // Reloads from the file system rather than from memory, so the assertions prove
                // SaveTimer wrote the file.
                var saved = new Timer().FromXml(ApplicationContext.Instance.FileSystem.LoadFile(DataHelper.GetTimerPathById(timerId)));
                Assert.Equal("Garden", saved.Name);
                Assert.Equal("fr-FR", saved.TimerSettings.Language.Name);
                Assert.Equal(120, saved.TimerSettings.TimeZone.UTCOffset);
                Assert.True(saved.TimerSettings.IsAstroActive);
                // With DisplaylightTime set to false, the saved DisplayLight is expected to be
                // 120.
                Assert.Equal(120, saved.TimerSettings.DisplayLight);
                Assert.False(saved.TimerSettings.Time24hMode);
                // A tuple compares name and counter together; 500u matches the unsigned counter
                // type.
                Assert.Equal(("Pump", 500u), (saved.TimerSettings.Channels[1].Name, saved.TimerSettings.Channels[1].ServiceHourCounter));
            }
            finally
            {
                // Removes the timer created from the template even when an assertion fails.
                _dataService.DeleteTimer(timerId);
            }
        }

        [Fact]
        public async Task StatusbarSendsTheProgramToTheBluetoothTimerAndReadsItBack()
        {
            var standIn = new BluetoothTimerStandIn(ConnectionProtocolManager.TimerProtocol, TimerAddress, "Timer", "000123458");
            standIn.SetValue(CharacteristicType.VersionEEPROMType, "010001B10");
            // What the communication module does with the Windows Bluetooth service.
            _connectionManager.BluetoothConnection.Initialize(standIn);
            _dataService.SubscribeToBluetoothConnection(_connectionManager.BluetoothConnection);
            _connectionManager.BluetoothConnection.StartBluetoothScan();
            // Waits until the scan has added a device with TimerAddress; the cast assumes every
            // listed device is an ITalentoDevice.
            ITimer timer = await Within(() => _dataService.Devices.FirstOrDefault(x => ((ITalentoDevice)x).BluetoothAddress == TimerAddress));
            Assert.True(timer.OnlineState);
            _dataService.SetSelectedTimer(timer.TimerID);
            try
            {
                var program = new TimerProgram();
                program.SwitchingPrograms.Add(new SwitchingProgram { Name = "Night" });
                var command = new TimeCommand { Type = CommandType.On, TimeType = TimeType.Time, Time = new TimeSpan(22, 15, 0) };
                command.Channels.Add(0);
                command.WeekDays.Add(DayOfWeek.Friday);
                program.SwitchingPrograms[0].TimeCommands.Add(command);
                timer.TimerProgram = program;
                var statusbar = _container.Resolve<StatusbarViewModel>();

                // Transfer subscribes to StopProgress before executing the command and fails
                // unless the stop reason is "transferCompleted".
                await Transfer(() => statusbar.SendCommand.Execute(null));
                Assert.True(_connectionManager.IsTimerConnected);

                // What is read back is what the timer holds.
                timer.TimerProgram = new TimerProgram();
                await Transfer(() => statusbar.ReceiveCommand.Execute(null));

                // Programs are compared through their byte encoding, so the received program must
                // encode exactly as the one sent.
                Assert.Equal(QueueGenerator.TimerProgramToByte(program), QueueGenerator.TimerProgramToByte(_dataService.SelectedTimer.TimerProgram));
                // The receive also writes the program to the timer's file.
                var saved = new Timer().FromXml(ApplicationContext.Instance.FileSystem.LoadFile(DataHelper.GetTimerPathById(timer.TimerID)));
                Assert.Equal("Night", saved.TimerProgram.SwitchingPrograms.Single().Name);
            }
            finally
            {
                // Cleans up the connection before the timer is deleted.
                await _connectionManager.CleanUp();
                _dataService.DeleteTimer(timer.TimerID);
            }
        }

        [Fact]
        public async Task TransmitToAGroupOfTwoTimersReportsBothSentThroughTheGateway()
        {
            // Three ports are taken, one for each port argument of the gateway.
            var ports = FreePorts();
            // The using declaration disposes the gateway when the method ends, after the finally
            // block.
            using var gateway = new LanGatewayStandIn("Gateway", GatewayMac, ports[0], ports[1], ports[2], 0, 1);
            // The gateway as the LAN scan keeps it: online, with the timers its status reports.
            var lanGateway = new LanGateway { Name = "Gateway", BluetoothAddress = GatewayMac, LanOnlineState = true };
            lanGateway.NetConfig.Address = "127.0.0.1";
            lanGateway.NetConfig.Port = ports[0].ToString();
            // ApplyStatus fills ConnectedTimers from the gateway's status reply, which the group
            // loop below reads.
            lanGateway.ApplyStatus((ILanGatewayStatus)(await _connectionManager.LanConnection.ReceiveStatus("127.0.0.1", ports[0].ToString())).Result);
            _dataService.AddLanGateway(lanGateway);
            var group = _dataService.NewGroup("Hall");
            foreach (ITimer lanTimer in lanGateway.LanGatewaySettings.ConnectedTimers)
            {
                group.TimerList.Add(lanTimer.TimerID);
            }
            _dataService.AddGroup(group);
            try
            {
                // The gateway status must have reported two timers for the group to hold two ids.
                Assert.Equal(2, group.TimerList.Count);
                var program = new TimerProgram();
                program.SwitchingPrograms.Add(new SwitchingProgram { Name = "Hall lights" });
                var reports = new List<TransmissionEventArgs>();
                // Reports are added under a lock because the waits and assertions below read the
                // list from the test's own code.
                _connectionManager.TransmissionStatus += (s, e) => { lock (reports) reports.Add(e); };

                // The transmit dialog's group send once the gateway PINs are known (the dialog
                // itself holds its child window, a WPF type, on that path).
                _connectionManager.SendProgramToGroup(group, program);

                // Waits for the report that counts two transmissions with the message
                // "successful".
                await Within(() => { lock (reports) return reports.FirstOrDefault(x => x.TranmissionCount == 2 && x.Message == "successful"); });
                lock (reports)
                {
                    // Exactly two successful reports are expected, one per timer, and none that
                    // failed.
                    Assert.Equal(2, reports.Count(x => x.Message == "successful" && x.Successful));
                    Assert.DoesNotContain(reports, x => !x.Successful);
                }
                foreach (ITimer lanTimer in lanGateway.LanGatewaySettings.ConnectedTimers)
                {
                    // Reads each timer's program back from the gateway by its SystemCount, with no
                    // PIN, to confirm the group send reached it.
                    var result = await _connectionManager.LanConnection.ReceiveProgram("127.0.0.1", ports[0].ToString(), GatewayMac, null, lanTimer.SystemCount.ToString());
                    Assert.Equal("Hall lights", ((ITimerProgram)result.Result).SwitchingPrograms.Single().Name);
                }
            }
            finally
            {
                // Deletes the group and then the gateway entry created for this test.
                _dataService.DeleteGroup(group.GroupId);
                _dataService.DeleteLanGateway(lanGateway.LanGatewayId);
            }
        }

        #region Helpers

        /// <summary>
        /// Runs a transfer and waits until the connection manager reports it completed.
        /// </summary>
        private async Task Transfer(Action start)
        {
            var stopped = new TaskCompletionSource<string>();
            // TrySetResult keeps only the first stop reason; later StopProgress events are
            // ignored.
            EventHandler<string> onStop = (s, e) => stopped.TrySetResult(e);
            // Subscribing before start() catches a stop raised while the command is still
            // executing.
            _connectionManager.StopProgress += onStop;
            start();
            Assert.Equal("transferCompleted", await Within(stopped.Task));
            _connectionManager.StopProgress -= onStop;
        }

        #endregion
    }
}
