/*
 * Exercises the bootloader client against a unit started through StandIn. It covers connecting and
 * identifying the unit, falling back to the older protocol, pulling a unit out of its application,
 * discovery, reading and signing firmware files, uploading, erasing and reserved memory. Most
 * tests start their own unit in a using block so the port is freed before the next test. Open
 * builds a fresh Ethernet client aimed at loopback. Callback-style operations are driven through
 * Completes, and hex files come from StandIn.HexLines written to temp files by TempHex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalviRio.ZalveRex.Bootloader;
using Xunit;

namespace JalviRio.ZalveRex.Tests
{
    public class BootloaderTests
    {
        /// <summary>
        /// Builds a new client on each call, so every test starts from an unconnected client aimed
        /// at loopback and the AppPort the unit listens on.
        /// </summary>
        static Bootloader.Bootloader Open() => new Bootloader.Bootloader(BootloaderType.Ethernet, "127.0.0.1", StandIn.AppPort);

        /// <summary>
        /// Writes the lines to a new temporary file and returns its path, because Firmware is built
        /// from a file name.
        /// </summary>
        static string TempHex(string[] lines)
        {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// Runs an operation that reports through a callback and returns what it reported.
        /// </summary>
        static bool Completes(Action<Action<bool>> operation)
        {
            // Nullable so that "no answer yet" differs from a reported false; WaitFor polls
            // HasValue and fails after its timeout if the callback never runs.
            bool? result = null;
            operation(ok => result = ok);
            StandIn.WaitFor(() => result.HasValue);
            // WaitFor returns only once HasValue is true, so Value holds the outcome the callback
            // reported.
            return result.Value;
        }

        [Fact]
        public void Connect_IdentifiesUnit()
        {
            using (StandIn.Start(bootloader: true))
            {
                var bootloader = Open();
                var connected = false;
                // Asserting the flag right after Connect returns shows that OnConnect is raised
                // before Connect returns.
                bootloader.OnConnect += (s, e) => connected = true;
                Assert.True(bootloader.Connect());
                Assert.True(connected);
                Assert.True(bootloader.IsValid);
                Assert.Equal(DeviceType.ROTATOR_GENIUS, bootloader.DeviceType);
                Assert.Equal("Rotator controller", bootloader.DeviceName);
                Assert.Equal(new Version(2, 0), bootloader.Version);
                Assert.Equal(new Version(1, 0), bootloader.Hardware);
                Assert.Equal(new Version(1, 3, 4, 0), bootloader.Firmware);
                Assert.False(bootloader.FirmwareBeta);
                bootloader.Disconnect();
            }
        }

        [Fact]
        public void Connect_FallsBackToOldProtocol_AndErasesWithShiftedCodes()
        {
            // StandIn.Start runs this setup before starting the unit, so the unit answers with the
            // older protocol from the first request.
            using (StandIn.Start(bootloader: true, unit => unit.OldBootloader = true))
            {
                var bootloader = Open();
                Assert.True(bootloader.Connect());
                Assert.Equal(new Version(1, 0), bootloader.Version);
                Assert.Equal(-239, bootloader.OldProtocol);
                Assert.True(Completes(done => bootloader.EraseProgram(done)));
                // On the older protocol, reading reserved memory must throw exactly Exception;
                // Assert.Throws does not accept a subclass.
                Assert.Throws<Exception>(() => bootloader.ReadReserved(0));
            }
        }

        [Fact]
        public void Connect_RebootsUnitThatRunsItsApplication()
        {
            // Started with bootloader: false, the unit runs its application; Connect has to bring
            // it into the bootloader, which InBootloader confirms afterwards.
            using (var unit = StandIn.Start(bootloader: false))
            {
                var bootloader = Open();
                Assert.True(bootloader.Connect());
                Assert.True(unit.InBootloader);
                Assert.True(bootloader.IsValid);
            }
        }

        [Fact]
        public void Connect_ReturnsFalseWhenNothingAnswers()
        {
            // No unit is started here, and tests run one at a time, so nothing is listening on the
            // port to answer Connect.
            Assert.False(Open().Connect());
        }

        [Fact]
        public void Discover_FindsAndDropsUnits()
        {
            StandIn.RequireTestCommand();
            var found = new List<Discover.DeviceInfo>();
            var removed = new List<Discover.DeviceInfo>();
            // The delegates are kept in variables so that finally can remove exactly these
            // handlers from the static events.
            Discover.DeviceDiscoveredEventHandler add = found.Add, remove = removed.Add;
            Discover.DeviceDiscovered += add;
            Discover.DeviceRemoved += remove;
            // Not in a using block, because the test disposes the unit halfway through to trigger
            // removal; finally disposes it again for the failure path.
            var unit = StandIn.Start(bootloader: true);
            try
            {
                Discover.Start();
                // The unit answers on each of the namespace's two addresses; a pass over both
                // outlasts the 4 seconds that an entry once had.
                StandIn.WaitFor(() => found.Count > 1);
                // Counts this process's open file descriptors through Linux /proc, as a baseline
                // taken while discovery is already running.
                var sockets = Directory.GetFiles("/proc/self/fd").Length;
                // The unit keeps answering during these six seconds, so the removed list must
                // still be empty afterwards.
                Thread.Sleep(6000);
                Assert.Empty(removed);
                var device = found[0];
                Assert.Contains(device, Discover.Devices);
                Assert.Equal(DeviceType.ROTATOR_GENIUS, device.Device);
                Assert.Equal(new Version(2, 0), device.Bootloader);
                Assert.Equal(new Version(1, 3, 4, 0), device.Firmware);
                // ToString carries the bootloader version, the device type with its hardware
                // version, and the firmware in brackets.
                Assert.Contains("BTL 2.0, ROTATOR_GENIUS 1.0 [1.3.4.0]", device.ToString());
                // Once the unit stops answering, discovery has to raise DeviceRemoved for this
                // entry and drop it from Devices.
                unit.Dispose();
                StandIn.WaitFor(() => removed.Contains(device));
                Assert.DoesNotContain(device, Discover.Devices);
                // Compared with <= against the baseline, so sockets opened by discovery must be
                // closed again once the unit has gone.
                Assert.True(Directory.GetFiles("/proc/self/fd").Length <= sockets, "Discovery leaves its sockets open");
            }
            finally
            {
                unit.Dispose();
                Discover.Stop();
                Discover.DeviceDiscovered -= add;
                Discover.DeviceRemoved -= remove;
            }
        }

        [Fact]
        public void Firmware_ReadsSignedAndUnsignedFiles_AndRefusesBadOnes()
        {
            // Three 16-byte records plus the end record, four lines in all.
            var lines = StandIn.HexLines(3);
            var unsigned = new Firmware(TempHex(lines));
            Assert.False(unsigned.Signed);
            // A file without a signature is not Signed, and the test expects Version 1.0.0 for it.
            Assert.Equal(new Version(1, 0, 0), unsigned.Version);

            // SignHexFile returns lines that Firmware reads back as signed for the given device
            // type and version.
            var signedLines = Helper.SignHexFile(lines, DeviceType.ROTATOR_GENIUS, new Version(1, 4, 0), "secret");
            var signed = new Firmware(TempHex(signedLines));
            Assert.True(signed.Signed);
            Assert.Equal(DeviceType.ROTATOR_GENIUS, signed.DeviceType);
            Assert.Equal(new Version(1, 4, 0), signed.Version);

            // Changing digits in one signed line alters the signed content, so loading must fail
            // with exactly this message.
            signedLines[2] = signedLines[2].Replace('0', '1');
            Assert.Equal("Hex file signature is not valid", Assert.Throws<InvalidDataException>(() => new Firmware(TempHex(signedLines))).Message);
            // A line that is not a hex record is refused, and so is a file that has no end record.
            Assert.Throws<InvalidDataException>(() => new Firmware(TempHex(new[] { lines[0], "not hex" })));
            Assert.Throws<InvalidDataException>(() => new Firmware(TempHex(new[] { lines[0] })));
        }

        [Fact]
        public void Helper_ComputesCrc16Xmodem()
        {
            // "123456789" is the customary check input for CRC-16 variants, and 0x31C3 is the
            // XMODEM check value for it (polynomial 0x1021, initial value 0).
            Assert.Equal(0x31C3, Helper.ComputeCRC(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void SignFirmware_WritesTheConnectedDeviceTypeAndVersion()
        {
            using (StandIn.Start(bootloader: true))
            {
                // The file is kept in a variable because SignFirmware rewrites it in place, as the
                // read of its first line shows.
                var file = TempHex(StandIn.HexLines(2));
                var firmware = new Firmware(file);
                var bootloader = Open();
                Assert.True(bootloader.Connect());
                // Signs with the device type that Connect learned, so Connect has to come first;
                // the caller supplies only the version and the key text.
                bootloader.SignFirmware(firmware, new Version(2, 1, 0), "secret");
                Assert.True(firmware.Signed);
                Assert.Equal(DeviceType.ROTATOR_GENIUS, firmware.DeviceType);
                Assert.Equal(new Version(2, 1, 0), firmware.Version);
                // The header begins with '#', then the type and the version, each followed by a
                // colon; what comes after the last colon is not checked.
                Assert.StartsWith("#ROTATOR_GENIUS:2.1.0:", File.ReadAllLines(file)[0]);
            }
        }

        [Fact]
        public void Upload_ErasesWritesPacketsAndStartsTheApplication()
        {
            // RefusedWrites = 1 makes the unit turn down one write, so the record counts below
            // match only if the upload resends it.
            using (var unit = StandIn.Start(bootloader: true, it => it.RefusedWrites = 1))
            {
                // Forty records of 16 data bytes: 640 data bytes, and 41 lines including the end
                // record.
                var lines = StandIn.HexLines(40);
                var firmware = new Firmware(TempHex(Helper.SignHexFile(lines, DeviceType.ROTATOR_GENIUS, new Version(1, 5, 0), "secret")));
                var progress = new List<object>();
                var packets = 0;
                // Upload returns the packet count at once and reports completion through the
                // callback; progress is locked because the packet numbers can arrive from another
                // thread.
                Assert.True(Completes(done => packets = Open().Upload(firmware, p => { lock (progress) progress.Add(p); }, done)));
                Assert.True(packets > 1);
                // Sorting first lets packets be reported in any order, but each number from 1 to
                // the count must appear exactly once.
                Assert.Equal(Enumerable.Range(1, packets).Cast<object>(), progress.OrderBy(p => (int)p));
                // The unit counts every record it flashes, the end record included, so the
                // expected count is lines.Length (41), not 40.
                Assert.Equal(lines.Length, unit.FlashRecords);
                Assert.Equal(40 * 16, unit.FlashDataBytes);
                Assert.Equal(0, unit.BadChecksums);
                // After the last packet the upload starts the application, so the unit has to
                // leave the bootloader.
                StandIn.WaitFor(() => !unit.InBootloader);
            }
        }

        [Fact]
        public void Upload_RefusesFirmwareNotSignedForTheDevice()
        {
            using (StandIn.Start(bootloader: true))
            {
                // Signed for a device type different from the one the unit reports.
                var firmware = new Firmware(TempHex(Helper.SignHexFile(StandIn.HexLines(1), DeviceType.STATION_GENIUS, new Version(1, 0), "")));
                // The check happens before any transfer, and Upload throws synchronously, so
                // neither callback is needed.
                Assert.Throws<InvalidOperationException>(() => Open().Upload(firmware, p => { }, ok => { }));
                var unsigned = new Firmware(TempHex(StandIn.HexLines(1)));
                Assert.Throws<InvalidOperationException>(() => Open().Upload(unsigned, p => { }, ok => { }));
            }
        }

        /// <summary>
        /// Erasing the program must leave a unit that reports no firmware when connected afresh.
        /// </summary>
        [Fact]
        public void EraseProgram_LeavesNoFirmware()
        {
            using (StandIn.Start(bootloader: true))
            {
                // The erase runs on one client; a second, fresh client then connects to read what
                // the unit now reports.
                Assert.True(Completes(done => Open().EraseProgram(done)));
                var bootloader = Open();
                Assert.True(bootloader.Connect());
                Assert.Null(bootloader.Firmware);
            }
        }

        [Fact]
        public void RunApplication_ReturnsUnitToItsApplication()
        {
            using (var unit = StandIn.Start(bootloader: true))
            {
                // No Connect is made first; the unit only has to leave the bootloader within
                // WaitFor's timeout.
                Open().RunApplication();
                StandIn.WaitFor(() => !unit.InBootloader);
            }
        }

        [Fact]
        public void ReservedMemory_WritesReadsAndErases()
        {
            using (var unit = StandIn.Start(bootloader: true))
            {
                var bootloader = Open();
                var data = new byte[] { 1, 4, 16, 255 };
                // Writes four bytes at reserved index 3.
                Assert.True(bootloader.WriteReserved(3, data));
                // A read returns 32 bytes: the four written, followed by 28 zeros.
                Assert.Equal(data.Concat(new byte[28]), bootloader.ReadReserved(3));
                Assert.True(Completes(done => bootloader.EraseReserved(done)));
                // After EraseReserved, all 32 bytes read back as 0xFF.
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 32), bootloader.ReadReserved(3));
                // The unit damages its reply to the command with this code, so ReadReserved must
                // detect the damage and throw InvalidDataException.
                unit.CorruptReplyTo = 0xF5;
                Assert.Throws<InvalidDataException>(() => bootloader.ReadReserved(3));
            }
        }
    }
}
