/*
 * Runs the Bluetooth, LAN and cloud connection classes end to end against device and cloud objects
 * created by the tests, and adds two checks of the package encoding that need no device. Each
 * Bluetooth test starts with ConnectTimer, which wires a BluetoothConnection to a
 * BluetoothTimerStandIn and waits for TimerConnected. It then asserts on what the connection's
 * events report and on what the timer object ends up holding. The LAN test sends a program through
 * a LanGateway object, reads it back by address, port and MAC, and compares the two as
 * QueueGenerator bytes. The cloud test needs ApplicationContext and signed-in settings, so it
 * belongs to the TempFileSystem collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Amazon;
using DeviceStandIns;
using Welnodex.V16.Core.Base;
using Welnodex.V16.Core.Base.Connection.Timer.BluetoothLE;
using Welnodex.V16.Core.Base.Connection.Timer.Helper;
using Welnodex.V16.Core.Base.Connection.Timer.Lan;
using Welnodex.V16.Core.Interfaces.Common;
using Welnodex.V16.Core.Interfaces.Devices;
using Welnodex.V16.Core.Interfaces.Enums;
using Welnodex.V16.Core.Interfaces.Utils.Connection;
using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
using Xunit;
using static Welnodex.V16.Core.Tests.TestSupport;

namespace Welnodex.V16.Core.Tests
{
    /// <summary>
    /// The connection layer against the device stand-ins: a Bluetooth LE timer and a LAN gateway
    /// on 127.0.0.1.
    /// </summary>
    public class ConnectionTests
    {
        /// <summary>
        /// The BluetoothTimerStandIn and every connection call receive this address, so both sides
        /// name the same device.
        /// </summary>
        private const string TimerAddress = "C0:FF:EE:00:00:10";
        /// <summary>
        /// One MAC is used three times: for the gateway object, as the LanGateway's
        /// BluetoothAddress and in ReceiveProgram. All three uses must agree.
        /// </summary>
        private const string GatewayMac = "00:1E:C0:11:22:33";

        static ConnectionTests()
        {
            // Code page 1252 of the device names, registered as the program's start does
            // (ApplicationContext.Initialize).
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        #region Bluetooth

        [Fact]
        public async Task ChangedBluetoothPinRefusesAWrongPin()
        {
            // The timer object is discarded here; only the connection's PIN events are checked.
            var (connection, _) = await ConnectTimer();

            // The order matters: the PIN is changed to 4711 first, a different PIN is then
            // refused, and the new one is accepted. Each PinAnswer waits out its retry window
            // before returning, so the three commands never overlap.
            Assert.True(await PinAnswer(connection, () => connection.ChangePin(TimerAddress, "4711", null)));
            // 1234 differs from the PIN just set, so PinFailed is expected.
            Assert.False(await PinAnswer(connection, () => connection.ConfirmPin(TimerAddress, "1234", true)));
            Assert.True(await PinAnswer(connection, () => connection.ConfirmPin(TimerAddress, "4711", true)));
        }

        [Fact]
        public async Task TimerDataTransferEndsWithItsLastWrite()
        {
            var (connection, timer) = await ConnectTimer();
            // Two channels are added and UpdateChannels is run before sending, which matches
            // ChannelCount = 2 in the timer properties passed below.
            var settings = new TimerSettings { Language = new CultureInfo("de-DE"), TimeZone = new Base.TimeZone("CET", 60), Gps = new GeoPoint(13.40, 52.52), IsAstroActive = true };
            settings.TimerChannels.Add(new Channel(0));
            settings.TimerChannels.Add(new Channel(1));
            settings.UpdateChannels();
            var program = CreateProgram();
            // The packages the timer holds when the progress reaches its end.
            var heldAtEnd = new List<int>();
            // The handler samples the timer's package count at every progress event that reports
            // completion. A list is used instead of a single value so the assertion also sees how
            // many such events arrived.
            connection.WriteProgress += (s, e) => { if (e.WrittenCommandsCount >= e.TotalWriteCommandCount) heldAtEnd.Add(timer.ProgramPackages.Count); };

            Assert.True(await connection.SendTimerData(TimerAddress, new Timer("Timer") { TimerProperties = new TimerProperties { Astro = true, ChannelCount = 2 }, TimerSettings = settings }, program));

            // A single entry means completion is reported exactly once. Its value equals
            // GenerateByteQueue's count, so every program package had reached the timer before
            // that report.
            Assert.Equal(new[] { QueueGenerator.GenerateByteQueue(program).Count }, heldAtEnd);
        }

        [Fact]
        public async Task RefusedImageFailsWithItsMessageAndAnUpdateAfterItSucceeds()
        {
            var (connection, timer) = await ConnectTimer();
            // The image is 205 bytes with values x*7 wrapped to a byte; for example x = 40 gives
            // 280, stored as 24. The first byte is 0.
            var image = Enumerable.Range(0, 205).Select(x => (byte)(x * 7)).ToArray();
            var folder = Directory.CreateTempSubdirectory("welnodex").FullName;
            var refused = CreateDfuPackage(Path.Combine(folder, "refused.zip"), image);
            // Update mode lets the entry be rewritten in place. The entry stream starts at
            // position 0, so WriteByte(1) turns the first byte from 0 into 1 and the length stays
            // 205.
            using (var zip = ZipFile.Open(refused, ZipArchiveMode.Update))
            using (var bin = zip.GetEntry("app.bin").Open())
            {
                // The image no longer matches the CRC its init packet names.
                bin.WriteByte(1);
            }
            // Only the message of a progress event with UpdateStopped set is kept. A later stopped
            // event would overwrite it, so the last one is what gets asserted.
            string stoppedWith = null;
            connection.FirmwareUpdateProgress += (s, e) => { if (e.UpdateStopped) stoppedWith = e.Message; };
            // Each call adds fresh handlers. Handlers from earlier calls stay attached, but they
            // only call TrySetResult on sources that are already completed, so they change
            // nothing.
            Task<bool> Update(string zipPath)
            {
                // The test goes on after the update's handler has returned, as the user starts the next
                // update from the update view, not from inside the completion event.
                var outcome = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // IsComplete decides the result on completion, while any failure settles it as
                // false. Whichever event comes first wins.
                connection.FirmwareUpdateComplete += (s, e) => outcome.TrySetResult(e.IsComplete);
                connection.FirmwareUpdateFailed += (s, e) => outcome.TrySetResult(false);
                connection.StartDeviceFirmwareUpdate(TimerAddress, zipPath, false, false);
                return Within(outcome.Task);
            }

            // The altered package must fail, and the stopped message must give the reason.
            Assert.False(await Update(refused));
            Assert.Equal("Operation 4: CRC error", stoppedWith);
            // A fresh package of the same image must install afterwards, which shows that the
            // refused update left the connection able to start another.
            Assert.True(await Update(CreateDfuPackage(Path.Combine(folder, "timer.zip"), image)));
            Assert.Equal(image, timer.InstalledFirmware);
            // A soft device first: the application follows it at full speed.
            var application = image.Reverse().ToArray();
            // The package carries two images, and the timer must end with application, the
            // reversed bytes, installed rather than the other image passed with it.
            Assert.True(await Update(CreateDfuPackage(Path.Combine(folder, "system.zip"), application, image)));
            Assert.Equal(application, timer.InstalledFirmware);
        }

        #endregion

        #region LAN gateway

        [Fact]
        public async Task TimerProgramSentOverLanIsReceivedBackEqual()
        {
            // The gateway takes three ports from FreePorts. The client calls below use only
            // ports[0], and the using declaration disposes the gateway when the test ends.
            var ports = FreePorts();
            using var gateway = new LanGatewayStandIn("Gateway", GatewayMac, ports[0], ports[1], ports[2], 0);
            var lanGateway = CreateLanGateway(ports[0]);
            var lan = new LanConnection();
            var program = CreateProgram();

            // The program goes out through the LanGateway object and comes back through plain
            // address, port and MAC strings, so both paths must reach the same gateway.
            Assert.True((await lan.SendProgram(lanGateway, null, "0", program)).Successful);
            var result = await lan.ReceiveProgram("127.0.0.1", ports[0].ToString(), GatewayMac, null, "0");

            Assert.True(result.Successful);
            // The comparison runs over the encoded bytes, and result.Result must be an
            // ITimerProgram for the cast to succeed.
            Assert.Equal(QueueGenerator.TimerProgramToByte(program), QueueGenerator.TimerProgramToByte((ITimerProgram)result.Result));
        }

        #endregion

        #region Packages

        [Fact]
        public void TimeCommandAndDateRangeDecodeBackFromTheirPackageBytes()
        {
            // An encode and decode round trip without a device: every assertion below checks a
            // value set in CreateProgram against what came back out of the bytes.
            var program = QueueGenerator.TimerProgramFromByte(QueueGenerator.TimerProgramToByte(CreateProgram()));

            var switchingProgram = program.SwitchingPrograms.Single();
            var range = switchingProgram.DateRanges.Single();
            Assert.Equal(new DateTime(2024, 3, 1), range.StartDate);
            Assert.Equal(new DateTime(2024, 10, 31), range.EndDate);
            // Both flags must be false because CreateProgram's date range sets no wildcard.
            Assert.True(range.EndYearIsWildcard == false && range.StartMonthIsWildcard == false);
            var on = switchingProgram.TimeCommands[0];
            Assert.Equal(CommandType.On, on.Type);
            Assert.Equal(TimeType.Time, on.TimeType);
            Assert.Equal(new TimeSpan(6, 30, 0), on.Time);
            // Channels are compared in order, so the decoder must return 0 before 1.
            Assert.Equal(new[] { 0, 1 }, on.Channels);
            // Weekdays are sorted before the comparison, so only the set of days is checked and
            // not the order the decoder returns them in; Monday (1) sorts before Friday (5).
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Friday }, on.WeekDays.OrderBy(x => x));
            var impulse = switchingProgram.TimeCommands[1];
            Assert.Equal(CommandType.Impulse, impulse.Type);
            // TimeSpan(0, 0, 5, 10) is 0 days, 0 hours, 5 minutes and 10 seconds, which is 310
            // seconds.
            Assert.Equal(new TimeSpan(0, 0, 5, 10), impulse.Duration);
        }

        [Fact]
        public void Crc16OfKnownBuffer()
        {
            // A fixed expected result for the nine ASCII digits pins both the CRC algorithm and
            // the order of its two output bytes.
            Assert.Equal(new byte[] { 0x3D, 0xBB }, ChecksumCreator.ComputeCrc16Checksum(Encoding.ASCII.GetBytes("123456789")));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds the one program the package tests share: Morning, priority 2, running from 1
        /// March to 31 October 2024. It has an On at 06:30 on channels 0 and 1 for Monday and
        /// Friday, and a 5 min 10 s impulse at 18:00 on channel 0 for Sunday. The decode test
        /// asserts these exact values, so any change here must be made there too.
        /// </summary>
        private static ITimerProgram CreateProgram()
        {
            var switchingProgram = new SwitchingProgram { Name = "Morning", Priority = 2 };
            switchingProgram.DateRanges.Add(new DateRange { StartDate = new DateTime(2024, 3, 1), EndDate = new DateTime(2024, 10, 31) });
            var on = new TimeCommand { Type = CommandType.On, TimeType = TimeType.Time, Time = new TimeSpan(6, 30, 0) };
            on.Channels.Add(0);
            on.Channels.Add(1);
            on.WeekDays.Add(DayOfWeek.Monday);
            on.WeekDays.Add(DayOfWeek.Friday);
            var impulse = new TimeCommand { Type = CommandType.Impulse, TimeType = TimeType.Time, Time = new TimeSpan(18, 0, 0), Duration = new TimeSpan(0, 0, 5, 10) };
            impulse.Channels.Add(0);
            impulse.WeekDays.Add(DayOfWeek.Sunday);
            switchingProgram.TimeCommands.Add(on);
            switchingProgram.TimeCommands.Add(impulse);
            var program = new TimerProgram();
            program.SwitchingPrograms.Add(switchingProgram);
            return program;
        }

        /// <summary>
        /// Initialize and InitCancellation run before the connect. The TimerConnected handler is
        /// attached before ConnectToDevice, so the event cannot fire unobserved. The method returns
        /// only after both the connect call and that event have finished.
        /// </summary>
        private static async Task<(BluetoothConnection, BluetoothTimerStandIn)> ConnectTimer()
        {
            var timer = new BluetoothTimerStandIn(ConnectionProtocolManager.TimerProtocol, TimerAddress, "Timer", "000123456");
            var connection = new BluetoothConnection();
            connection.Initialize(timer);
            connection.InitCancellation();
            var connected = new TaskCompletionSource<bool>();
            connection.TimerConnected += (s, e) => connected.TrySetResult(true);
            await connection.ConnectToDevice(TimerAddress);
            await Within(connected.Task);
            return (connection, timer);
        }

        /// <summary>
        /// Runs a PIN command and returns the timer's answer once the command's retry window is over.
        /// </summary>
        private static async Task<bool> PinAnswer(BluetoothConnection connection, Action command)
        {
            var answer = new TaskCompletionSource<bool>();
            EventHandler<DeviceConnectionEventArgs> successful = (s, e) => answer.TrySetResult(true);
            EventHandler<DeviceConnectionEventArgs> failed = (s, e) => answer.TrySetResult(false);
            connection.PinSuccessful += successful;
            connection.PinFailed += failed;
            // The command runs after both handlers are attached, so an answer raised during the
            // call is still caught.
            command();
            var result = await Within(answer.Task);
            // The handlers are detached before the delay, so a later PinAnswer's events settle
            // only that call's own task source.
            connection.PinSuccessful -= successful;
            connection.PinFailed -= failed;
            // The wait is a fixed 3200 ms, so a test with three PIN commands takes at least about
            // 9.6 s.
            await Task.Delay(3200);
            return result;
        }

        private static LanGateway CreateLanGateway(int port)
        {
            // The address is loopback and the port is stored as text, so the int from FreePorts is
            // converted. This matches the strings ReceiveProgram is given in the LAN test.
            var lanGateway = new LanGateway { BluetoothAddress = GatewayMac };
            lanGateway.NetConfig.Address = "127.0.0.1";
            lanGateway.NetConfig.Port = port.ToString();
            return lanGateway;
        }

        #endregion
    }

    /// <summary>
    /// The cloud connection against the in-memory cloud stand-in (AWSSDK stub).
    /// </summary>
    [Collection(TempFileSystem.Collection)]
    public class CloudConnectionTests
    {
        [Fact]
        public async Task GatewaySettingsSentToTheCloudAreReceivedBack()
        {
            // Initialises the singleton over a fresh temp file system. The user name and password
            // set on its Settings below decide whether the cloud calls succeed.
            ApplicationContext.Instance.Initialize(OEMVersion.Welnodex, new TempFileSystem());
            // A new GUID name for each run keeps the sign-up from meeting an account made earlier
            // in the process.
            var user = Guid.NewGuid().ToString("N");
            AwsCloudStandIn.SignUp(user, "Secret-1", "user@example.invalid");
            // Confirming with the code the cloud object hands out completes the sign-up before any
            // login.
            AwsCloudStandIn.Confirm(user, AwsCloudStandIn.GetConfirmationCode(user));
            ApplicationContext.Instance.Settings.Username = user;
            // This password differs from the one used at sign-up, which makes the first send fail.
            ApplicationContext.Instance.Settings.Password = "Secret-2";
            var thingId = Guid.NewGuid();
            AwsCloudStandIn.CreateThing(thingId.ToString());
            var aws = new Base.Connection.Timer.AWSIoT.AwsConnection();
            aws.Initialize();
            // LanGatewayId ties the gateway to the thing created above. Name and DisplayLight = 7
            // are the two values checked after the round trip.
            var lanGateway = new LanGateway { Name = "Cloud gateway", LanGatewayId = thingId };
            lanGateway.LanGatewaySettings.DisplayLight = 7;
            lanGateway.LanGatewaySettings.TimeZone = new Base.TimeZone();
            // Not signed in and the stored password is wrong: the send fails with a result.
            Assert.False((await aws.SendSettings(lanGateway)).Successful);
            // The correct password from here on, so the calls that follow can sign in.
            ApplicationContext.Instance.Settings.Password = "Secret-1";
            // The thing is attached; it has no shadow until the gateway reports.
            Assert.False((await aws.TryAddThingByGuid(thingId)).Successful);

            // Writes the gateway's settings as the thing's desired state, which GetDesired reads
            // back below.
            Assert.True((await aws.SendSettings(lanGateway)).Successful);
            // The gateway applies the desired settings and reports them with its system count.
            var reported = Newtonsoft.Json.Linq.JObject.Parse(AwsCloudStandIn.GetDesired(thingId.ToString()));
            // sys_cnt is added with the value 0 before the desired JSON is written back as the
            // reported state.
            reported["sys_cnt"] = 0;
            AwsCloudStandIn.UpdateShadow(null, thingId.ToString(), "{\"state\":{\"reported\":" + reported + "}}");
            var result = await aws.ReceiveSettings(thingId);

            Assert.True(result.Successful);
            // The result comes back as an object that must be cast to ILanGateway before its
            // fields can be read.
            var received = (ILanGateway)result.Result;
            Assert.Equal("Cloud gateway", received.Name);
            Assert.Equal(7, received.LanGatewaySettings.DisplayLight);
        }
    }
}
