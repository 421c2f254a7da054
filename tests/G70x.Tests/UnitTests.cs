/*
 * Exercises the G70x device classes against a Unit that each test sets up, reached through a
 * SerialPort opened in synchronous mode. Connection opens the port and can run GetVersion on a
 * G70xSys, which Soul_V1, Soul_V2 and BTP7v1 then take in their constructors. Writes are proven
 * either by reading back through a fresh object on the same G70xSys or by inspecting the Unit's
 * own fields. Every Unit is disposed through using, and tests that open a port close it at the
 * end.
 */
using G70xDevice;
using G70xSystem;
using ISerialNet;
using Xunit;

namespace G70x.Tests
{
    // Each test plays a unit in the stand-in of stubs/G70xDevice and reaches it through the project's SerialPort,
    // joined as G70xTool joins it: a Synchronous port, then G70xSys.GetVersion, then the product's class.
    static class Connection
    {
        /// <summary>
        /// Fails the test with the port's own message when Open reports no success, so no later
        /// step runs on an unopened port.
        /// </summary>
        public static async Task<ISerial> Open(Unit unit)
        {
            var port = new SerialPort(unit.Path, 115200) { Mode = RxMode.Synchronous };
            var r = await port.Open();
            Assert.True(r.Result, r.Message);
            return port;
        }

        /// <summary>
        /// Hands back a G70xSys only after its version query succeeded, so Product, the version
        /// numbers and VerStr are already set when a product class wraps it.
        /// </summary>
        public static async Task<G70xSys> Version(Unit unit)
        {
            var sys = new G70xSys(await Open(unit));
            Assert.True(await sys.GetVersion());
            return sys;
        }
    }

    public class VersionTests
    {
        [Theory]
        [InlineData("SOUL", Product.SOUL)]
        [InlineData("G708", Product.G708)]
        [InlineData("G709", Product.G709)]
        [InlineData("G709BTP7", Product.G709BTP7)]
        public async Task GetVersionReadsProductAndVersion(string product, Product expected)
        {
            // The checks below expect 3.1.4 split into Maj, Min and Build and joined with the
            // serial into VerStr.
            using var unit = new Unit(product) { Version = "3.1.4" };
            var sys = await Connection.Version(unit);

            Assert.Equal(expected, sys.Product);
            Assert.Equal((3, 1, 4), (sys.Maj, sys.Min, sys.Build));
            Assert.Equal("v3.1.4_SN0042", sys.VerStr);
            sys.Port.Close();
        }

        [Fact]
        public async Task AnUnknownProductOrNoAnswerIsRefused()
        {
            // X999 is not one of the products in the theory above, so GetVersion returns false
            // even though the port itself opened.
            using var unknown = new Unit("X999");
            var sys = new G70xSys(await Connection.Open(unknown));
            Assert.False(await sys.GetVersion());
            sys.Port.Close();

            // A known product with Answering off isolates the other failure: no reply at all,
            // rather than an unknown name.
            using var silent = new Unit("G708") { Answering = false };
            sys = new G70xSys(await Connection.Open(silent));
            Assert.False(await sys.GetVersion());
            sys.Port.Close();
        }
    }

    public class SoulV1Tests
    {
        [Fact]
        public async Task DiagnosticsAndTankConfigurationAreRead()
        {
            using var unit = new Unit("SOUL");
            // Only tank 1 is stacked, so StackCal below must be true at index 1 alone of the eight
            // tanks.
            unit.Stacked[1] = true;
            var soul = new Soul_V1(await Connection.Version(unit));

            Assert.True(await soul.GetDiagnostics());
            Assert.True(await soul.GetTankConfig());
            Assert.Equal("SN0042", soul.Serial);
            Assert.Equal("12.6", soul.Battery);
            Assert.Equal("SN0042 v2.1.5", soul.VerStr);
            // Compared with the Unit's own Enabled array, so this holds whatever that array starts
            // as.
            Assert.Equal(unit.Enabled, soul.Tanks.Select(t => t.Enabled));
            Assert.Equal([false, true, false, false, false, false, false, false], soul.Tanks.Select(t => t.StackCal));
            soul.Port.Close();
        }

        [Fact]
        public async Task WrittenTankFlagsAreReadBack()
        {
            using var unit = new Unit("SOUL");
            var sys = await Connection.Version(unit);
            var soul = new Soul_V1(sys);
            Assert.True(await soul.GetDiagnostics());
            soul.Tanks[4].Enabled = true;
            soul.Tanks[4].StackCal = true;
            soul.Tanks[0].Enabled = false;
            Assert.True(await soul.Write());

            // A second Soul_V1 on the same G70xSys reads the flags afresh, so the checks see what
            // the Unit stored rather than the first object's fields.
            var back = new Soul_V1(sys);
            Assert.True(await back.GetDiagnostics());
            Assert.True(await back.GetTankConfig());
            // Only tank 4 was switched on and tank 0 off, so the true entries at 1, 2 and 7 are
            // the states the Unit started with.
            Assert.Equal([false, true, true, false, true, false, false, true], back.Tanks.Select(t => t.Enabled));
            Assert.True(back.Tanks[4].StackCal);
            sys.Port.Close();
        }

        [Fact]
        public async Task LpgCalibrationIsReportedByTheDiagnostics()
        {
            using var unit = new Unit("SOUL");
            var soul = new Soul_V1(await Connection.Version(unit));
            Assert.True(await soul.GetDiagnostics());
            // Tank 7's StackCal is how the diagnostics report LPG calibration: false before
            // CalibrateLPG, true only after it and a new GetDiagnostics.
            Assert.False(soul.Tanks[7].StackCal);

            Assert.True(await soul.CalibrateLPG());
            Assert.True(await soul.GetDiagnostics());
            Assert.True(soul.Tanks[7].StackCal);
            soul.Port.Close();
        }
    }

    public class SoulV2Tests
    {
        [Fact]
        public async Task SerialAndConfigurationAreDecoded()
        {
            // Bytes 4 to 7 describe tank 1 and byte 23 tank 5's flags, so each tank takes four
            // bytes from byte 0. In the first byte the low nibble is the warning target and the
            // high nibble the shutdown target: 0x52 gives warning 2 and shutdown 5. Bit 0x80 of a
            // setpoint byte is the below-NC flag, so 0x94 reads as 20 with Warning_Below_NC set.
            using var unit = new Unit("G708");
            unit.Configuration[4] = 0x52;          // tank 1: warning to relay 2, shutdown to relay 5
            unit.Configuration[5] = 0x80 | 20;     // warning at 20, below NC
            unit.Configuration[6] = 90;
            unit.Configuration[7] = 2;             // enabled, stacked
            unit.Configuration[23] = 3;            // tank 5 not supported
            unit.Configuration[32] = 0b0110;       // output 1 NC, output 2 +V
            unit.Configuration[37] = 1;
            unit.Configuration[39] = 2;
            var soul = new Soul_V2(await Connection.Version(unit));

            Assert.True(await soul.GetSerial());
            Assert.Equal("SN0042", soul.Serial);
            // One garbled answer makes the next GetConfiguration return false; the retry right
            // after succeeds, so the failure does not persist.
            unit.GarbledAnswers = 1;
            Assert.False(await soul.GetConfiguration());
            Assert.True(await soul.GetConfiguration());
            var t = soul.Tanks[1];
            Assert.Equal((2, 5, 20, 90), (t.WarningTarget, t.ShutdownTarget, t.WarningSetpoint, t.ShutdownSetpoint));
            Assert.True(t.Warning_Below_NC && !t.Shutdown_Below_NC && t.Enabled && t.StackCal);
            Assert.False(soul.Tanks[5].Supported);
            // Tank 0 keeps the Unit's default bytes and reads as enabled, not stacked and
            // supported.
            Assert.True(soul.Tanks[0].Enabled && !soul.Tanks[0].StackCal && soul.Tanks[0].Supported);
            // Output 1 is index 0 and output 2 is index 1 of the twelve-entry arrays.
            Assert.Equal([false, true, false, false, false, false, false, false, false, false, false, false], soul.OutputPolarity);
            Assert.Equal([true, false, false, false, false, false, false, false, false, false, false, false], soul.OutputSwitchNC);
            Assert.Equal(3, soul.Brightness);
            Assert.True(soul.AlwaysOnDisplay && !soul.SecondaryDisplay && soul.C4PMode);
            soul.Port.Close();
        }

        [Fact]
        public async Task WrittenConfigurationIsReadBackByAFreshObject()
        {
            using var unit = new Unit("G708");
            var sys = await Connection.Version(unit);
            var soul = new Soul_V2(sys);
            Assert.True(await soul.GetConfiguration());
            soul.Tanks[7].WarningSetpoint = 15;
            // Targets 0 and 12 both fit in the four-bit fields shown above.
            soul.Tanks[7].WarningTarget = 0;
            soul.Tanks[7].ShutdownSetpoint = 5;
            soul.Tanks[7].ShutdownTarget = 12;
            soul.Tanks[7].Shutdown_Below_NC = true;
            soul.Tanks[3].Enabled = false;
            soul.OutputPolarity[11] = true;
            soul.OutputSwitchNC[4] = true;
            Assert.True(await soul.Write());

            // A fresh Soul_V2 holds none of the edits, so matching values can only come from what
            // Write stored in the Unit.
            var back = new Soul_V2(sys);
            Assert.True(await back.GetConfiguration());
            var t = back.Tanks[7];
            Assert.Equal((0, 12, 15, 5), (t.WarningTarget, t.ShutdownTarget, t.WarningSetpoint, t.ShutdownSetpoint));
            Assert.True(t.Shutdown_Below_NC && !t.Warning_Below_NC);
            Assert.False(back.Tanks[3].Enabled);
            // The arrays are compared whole, so a change to any entry besides 11 and 4 would fail
            // here too.
            Assert.Equal(soul.OutputPolarity, back.OutputPolarity);
            Assert.Equal(soul.OutputSwitchNC, back.OutputSwitchNC);
            sys.Port.Close();
        }

        [Fact]
        public async Task CalibrateLpgReachesTheUnit()
        {
            using var unit = new Unit("G708");
            var soul = new Soul_V2(await Connection.Version(unit));
            Assert.True(await soul.CalibrateLPG());
            // Checked on the Unit itself, not through a read of the device.
            Assert.True(unit.LpgCalibrated);
            soul.Port.Close();
        }

        [Fact]
        public async Task StartRaisesUpdatesWithLevelsAndActiveTank()
        {
            // the first answer is garbled: the updates go on with the next
            using var unit = new Unit("G708") { ActiveTank = 3, GarbledAnswers = 1 };
            // The last level is 101, above 100, and must still come back unchanged; only the first
            // eight entries of Levels are compared.
            byte[] levels = [10, 20, 30, 40, 50, 60, 70, 101];
            levels.CopyTo(unit.Levels, 0);
            var sys = await Connection.Version(unit);
            // G70xTool makes it on its window's thread: Update is posted to the context found there
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var soul = new Soul_V2(sys);
            // RunContinuationsAsynchronously keeps the test from resuming inside the Update
            // handler, and TrySetResult ignores every update after the first.
            var received = new TaskCompletionSource<G70xSys.UpdatePacket>(TaskCreationOptions.RunContinuationsAsynchronously);
            soul.Update += (s, u) => received.TrySetResult(u);

            Assert.True(soul.Start());
            // WaitAsync throws a TimeoutException after five seconds without an update, failing
            // the test instead of hanging.
            var update = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Stopped before the assertions so no further polling runs while the port is closed.
            soul.Stop();

            Assert.Equal(levels, update.Levels.Take(8));
            Assert.Equal(3, update.ActiveTank);
            soul.Port.Close();
        }

        [Fact]
        public async Task QueriesStartedTogetherTakeThePortInTurn()
        {
            using var unit = new Unit("G708");
            var soul = new Soul_V2(await Connection.Version(unit));
            // ToList starts all four reads at once, and the calibration is started before any is
            // awaited, so five queries overlap on one port and each must still get its own answer.
            var reads = Enumerable.Range(0, 4).Select(_ => soul.GetConfiguration()).ToList();
            var calibration = soul.CalibrateLPG();
            Assert.All(await Task.WhenAll(reads), Assert.True);
            Assert.True(await calibration);
            soul.Port.Close();
        }

        [Fact]
        public async Task OnlyTheSaveKeyAtTheConfigurationsFrontStoresIt()
        {
            using var unit = new Unit("G709");
            var sys = await Connection.Version(unit);

            // Byte 1 is tank 0's warning setpoint. With the key set, Soul_V2 is refused and the
            // byte stays 0.
            var soul = new Soul_V2(sys) { SaveKey = 0x1234 };
            Assert.True(await soul.GetConfiguration());
            soul.Tanks[0].WarningSetpoint = 33;
            Assert.False(await soul.SetConfiguration());
            Assert.Equal(0, unit.Configuration[1]);

            // BTP7v1 with the same key on the same G70xSys is accepted, and the Unit's byte 1
            // becomes 33.
            var display = new BTP7v1(sys) { SaveKey = 0x1234 };
            Assert.True(await display.GetConfiguration());
            display.Tanks[0].WarningSetpoint = 33;
            Assert.True(await display.SetConfiguration());
            Assert.Equal(33, unit.Configuration[1]);
            sys.Port.Close();
        }
    }

    public class FirmwareUpdateTests
    {
        /// <summary>
        /// Seed 3 gives the same 5000 bytes on every run, so a failing comparison repeats.
        /// </summary>
        static byte[] image()
        {
            byte[] bytes = new byte[5000];
            new Random(3).NextBytes(bytes);
            return bytes;
        }

        static async Task<(G709BTP7Updater, List<string>)> update(ISerial port, byte[] bytes)
        {
            // The image goes to address 0x8003800, the same address the Unit's flash is read from
            // below.
            var updater = new G709BTP7Updater(port, new G709BTP7Updater.Firmware(0x8003800, bytes));
            List<string> messages = [];
            // Subscribed before Update runs, so every message from the whole update is collected.
            updater.Message += (s, m) => messages.Add(m);
            await updater.Update();
            return (updater, messages);
        }

        [Fact]
        public async Task TheImageReachesTheBootloadersFlash()
        {
            using var unit = new Unit("G709BTP7");
            var port = await Connection.Open(unit);
            // The bootloader switch is checked on the raw port: @? answers APP, AT+BOOTL=0 moves
            // the unit over, and @? then answers BOOT.
            Assert.Equal("APP", (await port.ReadLine("@?\r", 500)).response);
            Assert.True((await port.ReadLine("AT+BOOTL=0\r", 500)).success);
            Assert.Equal("BOOT", (await port.ReadLine("@?\r", 500)).response);

            byte[] bytes = image();
            var (updater, messages) = await update(port, bytes);

            Assert.Contains("CRC Matches", messages);
            Assert.True(updater.UpdateSuccessful);
            Assert.Equal(bytes, unit.ReadFlash(0x8003800, bytes.Length));
            await updater.JumpToApp();
            // After JumpToApp the Unit must report that it has left its bootloader.
            Assert.False(unit.InBootloader);
            port.Close();
        }

        [Fact]
        public async Task AUnitLeftInItsApplicationFailsTheUpdate()
        {
            using var unit = new Unit("G709BTP7");
            var port = await Connection.Open(unit);
            // No AT+BOOTL=0 is sent, so the unit stays in its application and Update ends with a
            // CRC mismatch rather than throwing.
            var (updater, messages) = await update(port, image());

            Assert.False(updater.UpdateSuccessful);
            Assert.Contains("CRC Doesn't Match", messages);
            port.Close();
        }
    }

    public class PortTests
    {
        [Fact]
        public async Task ReadLineWithNothingAnsweringTimesOut()
        {
            using var unit = new Unit("G708") { Answering = false };
            var port = await Connection.Open(unit);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var r = await port.ReadLine("AT+SN?\r", 200);
            Assert.False(r.success);
            // An answer long before the 200 ms timeout, or far after it, fails this range.
            Assert.InRange(watch.ElapsedMilliseconds, 190, 2000);
            port.Close();
        }

        [Fact]
        public async Task OpeningAMissingPathGivesTheReason()
        {
            // The path does not exist, so Open returns a failed result with a reason instead of
            // throwing, and there is no port to close.
            var r = await new SerialPort("/dev/no-such-uart", 115200).Open();
            Assert.False(r.Result);
            Assert.NotEmpty(r.Message);
        }
    }
}
