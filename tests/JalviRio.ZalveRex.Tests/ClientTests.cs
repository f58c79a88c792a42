/*
 * Exercises the rotator controller client: discovery, following the status stream, reconnecting,
 * reporting units that do not answer or run old firmware, the "simulator" address, turning,
 * corrections, configuration, upgrade, and the rules on Rotator and Device. Most tests start a
 * unit through StandIn in application mode and use Connected, which returns only after the first
 * status has filled Rotators. Changes made by commands show up only in later status updates, so
 * tests wait for them with WaitForRotator instead of reading Rotators straight after a command.
 * StillPolled checks that polling continues after a command the unit left unanswered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalviRio.ZalveRex.Rotator.Client;
using Xunit;

namespace JalviRio.ZalveRex.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Connects and waits for the first status, after which commands may be sent.
        /// </summary>
        static Device Connected(string address = "127.0.0.1", int port = StandIn.AppPort)
        {
            // "unit" is only the device name; the address and port decide what the device talks
            // to.
            var device = new Device("unit", address, port);
            var received = false;
            // This handler stays subscribed after the method returns; it only flips a local flag.
            device.OnDataReceived += (s, r) => received = true;
            device.Connect();
            // Waits for Rotators too, because the tests index into it as soon as this returns.
            StandIn.WaitFor(() => received && device.Rotators != null);
            return device;
        }

        static Rotator.Client.Rotator WaitForRotator(Device device, int index, System.Func<Rotator.Client.Rotator, bool> condition)
        {
            // Checks Count first, so an index the status has not filled yet makes the loop wait
            // instead of throwing.
            StandIn.WaitFor(() => device.Rotators.Count > index && condition(device.Rotators[index]));
            return device.Rotators[index];
        }

        /// <summary>
        /// After a command that failed, the status keeps coming.
        /// </summary>
        static void StillPolled(Device device)
        {
            var received = false;
            // A fresh flag, so only data that arrives after this call counts.
            device.OnDataReceived += (s, r) => received = true;
            StandIn.WaitFor(() => received);
        }

        [Fact]
        public void Discover_FindsControllers_AndCreatesDevices()
        {
            StandIn.RequireTestCommand();
            using (StandIn.Start(bootloader: false))
            {
                var raised = new List<object>();
                // Records each event's sender; the test expects the returned info itself to appear
                // among them.
                System.EventHandler handler = (s, e) => raised.Add(s);
                Device.DeviceDiscovered += handler;
                var found = Device.Discover();
                Device.DeviceDiscovered -= handler;
                // Uses the first answer that carries a version.
                var info = found.First(it => it.Version != null);
                Assert.Contains(info, raised);
                Assert.Equal("1.3.4", info.Version);
                Assert.Equal("Tower 1", info.R1_Name);
                Assert.Equal(90, info.R1_Azimuth);
                Assert.Equal("Tower 2", info.R2_Name);
                Assert.Equal(180, info.R2_Azimuth);
                // ToString gives the version, then each rotator as name@azimuth°, then a bracketed
                // part not checked here.
                Assert.StartsWith("1.3.4: Tower 1@90°, Tower 2@180° [", info.ToString());
                // Create builds a Device whose address is the answer's sender address, whose name
                // repeats that address, and whose port is AppPort.
                var device = info.Create();
                Assert.Equal(info.EndPoint.Address.ToString(), device.Address);
                Assert.Equal(device.Address, device.Name);
                Assert.Equal(StandIn.AppPort, device.Port);
            }
        }

        [Fact]
        public void Connect_FollowsTheStatus()
        {
            using (StandIn.Start(bootloader: false))
            {
                var device = new Device("unit", "127.0.0.1", StandIn.AppPort);
                var configured = false;
                var data = new List<string>();
                device.OnConfigurationUpdate += (s, e) => configured = true;
                // Lines are added under a lock because they arrive from the client's receiving
                // side while the test thread reads the list.
                device.OnDataReceived += (s, r) => { lock (data) data.Add(r.Data); };
                device.Connect();
                // Waits for a configuration update and at least two data lines, so the status has
                // been received more than once.
                StandIn.WaitFor(() => configured && data.Count > 1);
                Assert.StartsWith("|h2", data[0]);
                Assert.Equal(new System.Version(1, 3, 4), device.Version);
                Assert.Equal(new[] { "Tower 1", "Tower 2" }, device.Rotators.Select(r => r.Name));
                Assert.Equal(new[] { 90, 180 }, device.Rotators.Select(r => r.Azimuth));
                // Rotator 1 has a CW limit of 355 above a CCW limit of 5, the not-over-north case.
                Assert.Equal(355, device.Rotators[0].Limit_CW);
                Assert.Equal(5, device.Rotators[0].Limit_CCW);
                Assert.False(device.IsRotating);
                device.Disconnect();
                // Disconnect empties Rotators rather than keeping the last status.
                Assert.Empty(device.Rotators);
            }
        }

        [Fact]
        public void Connect_ReconnectsAfterTheLinkDrops()
        {
            Device device;
            // The unit is disposed at the end of this using, which drops the link while the device
            // is never disconnected.
            using (StandIn.Start(bootloader: false))
                device = Connected();
            var statuses = 0;
            device.OnDataReceived += (s, r) => { if (r.Data.StartsWith("|h")) statuses++; };
            // The half-second pause lets status lines already on the way arrive, and resetting
            // afterwards means only statuses from the new unit count.
            Thread.Sleep(500);
            statuses = 0;
            // A unit started again on the same port has to be picked up without another Connect.
            using (StandIn.Start(bootloader: false))
            {
                StandIn.WaitFor(() => statuses > 0);
                device.Disconnect();
            }
        }

        [Fact]
        public void Connect_ReportsUnitsThatDoNotAnswerAndOldFirmware()
        {
            // Two cases: null means nothing listens, and the second unit reports firmware "125"; a
            // using block on null does nothing.
            foreach (var unit in new[] { null, StandIn.Start(bootloader: false, u => u.FirmwareVersion = "125") })
                using (unit)
                {
                    var device = new Device("unit", "127.0.0.1", StandIn.AppPort);
                    string error = null;
                    device.OnConnectionError += (s, r) => error = r.Data;
                    device.Connect();
                    StandIn.WaitFor(() => error != null);
                    // Only the old-firmware case has a known message text; with no unit, any error
                    // text is enough.
                    if (unit != null) Assert.Contains("not compatable", error);
                    // Neither case leaves a version on the device.
                    Assert.Null(device.Version);
                    device.Disconnect();
                }
            // Inside the test command's namespace the name fails at once, and no lookup leaves it.
            StandIn.RequireTestCommand();
            var unresolved = new Device("unit", "unit.invalid", StandIn.AppPort);
            string unresolvedError = null;
            unresolved.OnConnectionError += (s, r) => unresolvedError = r.Data;
            unresolved.Connect();
            StandIn.WaitFor(() => unresolvedError != null);
            unresolved.Disconnect();
        }

        [Fact]
        public void Simulator_TurnsAndKeepsItsStateAcrossConnections()
        {
            // No unit is started, yet "simulator" on port 1 answers with two rotators and keeps
            // their state from one Device object to the next.
            var device = Connected("simulator", 1);
            Assert.Equal(new[] { "Rotator 1", "Rotator 2" }, device.Rotators.Select(r => r.Name));
            var start = device.Rotators[0].Azimuth;
            // Three degrees on, wrapped at 360; for example, a start of 358 gives a target of 1.
            var target = (start + 3) % 360;
            device.GoTo(0, target);
            // Waits first for clockwise motion and then for the stop, so the final azimuth is the
            // target.
            WaitForRotator(device, 0, r => r.IsRotatingCW);
            WaitForRotator(device, 0, r => !r.IsRotating);
            // Configure with 1 changes the rotator found at Rotators[0], while GoTo above
            // addresses it as 0.
            device.Configure(1, new Rotator.Client.Rotator { Limit_CW = 20, Limit_CCW = 90, Offset = 0, Name = "Mast" });
            WaitForRotator(device, 0, r => r.Name == "Mast");
            // The simulator reports no corrections, so GetCorrections returns null.
            Assert.Null(device.GetCorrections());
            device.Disconnect();

            // A second Device has to see the name, azimuth and CW limit set through the first one.
            var again = Connected("simulator", 1);
            Assert.Equal("Mast", again.Rotators[0].Name);
            Assert.Equal(target, again.Rotators[0].Azimuth);
            Assert.Equal(20, again.Rotators[0].Limit_CW);
            again.Disconnect();
        }

        [Fact]
        public void Turn_GoToGoCwGoCcwAndStop()
        {
            using (var unit = StandIn.Start(bootloader: false))
            {
                var device = Connected();
                // GoTo returns before the turn ends; the test waits until the rotator stops at
                // 120.
                device.GoTo(0, 120);
                Assert.Equal(120, WaitForRotator(device, 0, r => !r.IsRotating && r.Azimuth == 120).Azimuth);
                // GoCW and GoCCW keep turning until Stop; each is confirmed from the status before
                // Stop is sent.
                device.GoCW(1);
                WaitForRotator(device, 1, r => r.IsRotatingCW);
                device.Stop();
                WaitForRotator(device, 1, r => !r.IsRotating);
                device.GoCCW(1);
                WaitForRotator(device, 1, r => r.IsRotatingCCW);
                device.Stop();
                WaitForRotator(device, 1, r => !r.IsRotating);
                // With Unanswered set to "A", GoTo throws IOException, and StillPolled then shows
                // the status loop survives the failure.
                unit.Unanswered = "A";
                Assert.Throws<System.IO.IOException>(() => device.GoTo(0, 90));
                StillPolled(device);
                device.Disconnect();
            }
        }

        [Fact]
        public void Corrections_AreSetAndRead()
        {
            using (StandIn.Start(bootloader: false))
            {
                var device = Connected();
                // Sets four corrections for rotator 1.
                device.SetCorrections(1, new[] { 1, -2, 0, 3 });
                var corrections = device.GetCorrections();
                // Entry 0 was never set, so it stays inactive with four zeros, while entry 1 is
                // active and holds the values in the order sent.
                Assert.False(corrections[0].IsActive);
                Assert.Equal(RotatorCorrection.CorrectionPositions.Four, corrections[0].Positions);
                Assert.Equal(new[] { 0, 0, 0, 0 }, corrections[0].Corrections);
                Assert.True(corrections[1].IsActive);
                Assert.Equal(new[] { 1, -2, 0, 3 }, corrections[1].Corrections);
                device.Disconnect();
            }
        }

        [Fact]
        public void Configure_SetsLimitsOffsetAndName()
        {
            using (var unit = StandIn.Start(bootloader: false))
            {
                var device = Connected();
                // The values sent here come back through the status, so the test waits for the new
                // name on Rotators[0] before reading the limits and offset.
                device.Configure(1, new Rotator.Client.Rotator { Limit_CW = 350, Limit_CCW = 20, Offset = -5, Name = "Beam" });
                var rotator = WaitForRotator(device, 0, r => r.Name == "Beam");
                Assert.Equal(350, rotator.Limit_CW);
                Assert.Equal(20, rotator.Limit_CCW);
                Assert.Equal(-5, rotator.Offset);
                // With Unanswered set to "c", Configure throws IOException, and polling must
                // continue afterwards.
                unit.Unanswered = "c";
                Assert.Throws<System.IO.IOException>(() => device.Configure(1, rotator));
                StillPolled(device);
                device.Disconnect();
            }
        }

        [Fact]
        public void Upgrade_RaisesOnUpgradeAndDropsTheLink()
        {
            using (StandIn.Start(bootloader: false))
            {
                var device = Connected();
                var upgrading = false;
                var data = 0;
                device.OnUpgrade += (s, r) => upgrading = true;
                // OnUpgrade is raised before Upgrade returns, because the flag is checked straight
                // after the call.
                device.Upgrade();
                Assert.True(upgrading);
                // 200 ms lets the link drop; a counter subscribed only afterwards must then stay
                // at zero for another 500 ms.
                Thread.Sleep(200);
                device.OnDataReceived += (s, r) => data++;
                Thread.Sleep(500);
                Assert.Equal(0, data);
            }
        }

        [Fact]
        public void Rotator_Rules()
        {
            // A CW limit of 10 below a CCW limit of 95 makes the range cross north, allowing 95 to
            // 360 and 0 to 10: 50 is out, 350, 10 and 360 are in, and 361 and -1 fall outside 0 to
            // 360.
            var overNorth = new Rotator.Client.Rotator { Limit_CW = 10, Limit_CCW = 95 };
            Assert.True(overNorth.IsOverNorth);
            Assert.False(overNorth.CanRotate(50));
            Assert.True(overNorth.CanRotate(350));
            Assert.True(overNorth.CanRotate(10));
            Assert.True(overNorth.CanRotate(360));
            Assert.False(overNorth.CanRotate(361));
            Assert.False(overNorth.CanRotate(-1));

            // Limits of 355 and 5 that do not cross north allow 5 to 355: 180 is in, while 358 and
            // 2 are out.
            var notOverNorth = new Rotator.Client.Rotator { Limit_CW = 355, Limit_CCW = 5 };
            Assert.False(notOverNorth.IsOverNorth);
            Assert.True(notOverNorth.CanRotate(180));
            Assert.False(notOverNorth.CanRotate(358));
            Assert.False(notOverNorth.CanRotate(2));

            // Progress from start to target: 315 to 5 across north is 50 degrees and 340 is 25 in,
            // giving 50; 100 down to 60 is 40 degrees and 80 is 20 in, also 50.
            Assert.Equal(50, new Rotator.Client.Rotator { Start = 315, Target = 5, Limit_CW = 10, Azimuth = 340 }.GetPercents());
            Assert.Equal(50, new Rotator.Client.Rotator { Start = 100, Target = 60, Limit_CW = 200, Azimuth = 80 }.GetPercents());

            // A Device without rotators has Size 0.
            var device = new Device();
            Assert.Equal(0, device.Size);
            // With one rotator in mode "E", IsEME is true and Size is 1; once both rotators are in
            // mode "A", IsEME is false and Size is 2.
            device.Rotators = new List<Rotator.Client.Rotator> { new Rotator.Client.Rotator { Mode = "A" }, new Rotator.Client.Rotator { Mode = "E" } };
            Assert.True(device.IsEME);
            Assert.Equal(1, device.Size);
            device.Rotators[1].Mode = "A";
            Assert.False(device.IsEME);
            Assert.Equal(2, device.Size);
        }
    }
}
