/*
 * Drives a device's bootloader over a TCP, serial or HID connector. Connect probes the unit with
 * an info request, first in the newer command numbering and then in the 1.0 numbering, and uses
 * the reply's length to fill DeviceType, Version, Hardware and Firmware. FormatData wraps every
 * command in an SOH…EOT frame with a CRC and DLE escapes, and ParseData unwraps and CRC-checks
 * each reply. The device operations call Connect first, so the connector is created or reopened as
 * needed. OldProtocol, derived from the Version that Connect stored, offsets every command byte.
 * Upload chains the steps: signature and device checks, EraseProgram, packet-by-packet flash
 * writes on a background worker, and finally RunApplication.
 */
namespace JalviRio.ZalveRex.Bootloader
{
    using JalviRio.ZalveRex.Bootloader.Connectors;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Holds one connector at a time in Device. A failed connect closes and drops it, so the next
    /// Connect builds a fresh one through InitializeClient.
    /// </summary>
    public class Bootloader
    {
        #region CONSTANTS

        /// <summary>
        /// The TCP connector always uses this port. The Port given to the constructor is used only
        /// for serial connections and for GoToBootloader.
        /// </summary>
        private const int BOOTLOADER_PORT = 6234;
        /// <summary>
        /// A bootloader reporting exactly this version gets an extra byte on the program erase.
        /// Versions below it are refused reserved-memory reads and writes.
        /// </summary>
        private const string BOOTLOADER_VERSION = "2.0";
        /// <summary>
        /// Frame delimiters: SOH opens a frame, EOT closes it, and DLE goes before any of the three
        /// when it occurs inside the frame body.
        /// </summary>
        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        private const byte DLE = 0x10;

        #endregion

        #region EVENTS

        /// <summary>
        /// Raised after a successful Connect, with the boxed value true as sender. Exceptions
        /// thrown by handlers are swallowed.
        /// </summary>
        public event EventHandler OnConnect;

        #endregion

        private BootloaderType Type { get; set; }
        private string Address { get; set; }
        private int Port { get; set; }
        public DeviceType DeviceType { get; private set; }
        /// <summary>
        /// Reads the Description attribute of the current enum member and yields null when the
        /// member has none. IsValid evaluates it only after Enum.IsDefined passes, because an
        /// undefined value has no matching field to look up.
        /// </summary>
        public string DeviceName => ((DeviceType.GetType().GetField(DeviceType.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().Select(it => it.Description)).FirstOrDefault());
        public Version Version { get; private set; } = null;
        public Version Hardware { get; private set; } = null;
        public Version Firmware { get; private set; } = null;
        /// <summary>
        /// Firmware.Revision comes from the reply's fourth firmware byte, with 0xFF read as 0, so
        /// any non-zero value marks a beta build.
        /// </summary>
        public bool FirmwareBeta => Firmware != null && Firmware.Revision > 0;
        public bool IsValid => Enum.IsDefined(typeof(DeviceType), (int)DeviceType) && DeviceType > DeviceType.INVALID && DeviceName != null;
        /// <summary>
        /// FormatData adds this to each command byte, and the replies are checked against the same
        /// offset. A 1.0 bootloader uses numbers 239 lower; any other Version, including null, uses
        /// them unchanged.
        /// </summary>
        public int OldProtocol => (Version == new Version("1.0") ? -239 : 0);

        private IConnector Device { get; set; }

        /// <summary>
        /// This is the highest attempt index in Connect's loop. A value of 1 gives two attempts
        /// (new request, then old), 0 after Reset gives one, and 21 after the reboot request gives
        /// 22. HasRetried limits that reboot recovery to once per connect sequence.
        /// </summary>
        private int Retry { get; set; }
        private bool HasRetried { get; set; }


        /// <summary>
        /// The connector is built here, but nothing is sent until Connect.
        /// </summary>
        public Bootloader(BootloaderType type, string address, int port)
        {
            Type = type;
            Address = address;
            Port = port;
            InitializeClient();
            Retry = 1;

        }

        /// <summary>
        /// Builds a connector only when none exists. After a failed Connect sets Device to null,
        /// the next call therefore starts with a new connector.
        /// </summary>
        private void InitializeClient()
        {
            if (Device == null)
                switch (Type)
                {
                    case BootloaderType.Ethernet:
                        Device = new TCPConnector(Address, BOOTLOADER_PORT);
                        break;
                    case BootloaderType.Serial:
                        Device = new UARTConnector(Address, Port);
                        break;
                    case BootloaderType.HID:
                        Device = new HIDConnector();
                        break;
                }                    
        }

        /// <summary>
        /// Wraps an optional single payload byte; null sends the command with no payload.
        /// </summary>
        private byte[] FormatData(CommandType commandType, byte? data)
            => FormatData(commandType, (data != null ? new byte[] { (byte)data } : null));

        /// <summary>
        /// The frame is SOH, escaped body, EOT, where the body is the command byte, the payload and
        /// the CRC low byte then high byte. The CRC covers the command and payload before escaping.
        /// For example, a payload byte 0x04 goes out as 0x10 0x04, so the receiver does not read it
        /// as the end of the frame.
        /// </summary>
        private byte[] FormatData(CommandType commandType, byte[] data = null)
        {
            var buff = new List<byte>();
            // The offset is applied before the CRC, so the checksum covers the number actually
            // sent.
            buff.Add((byte)((int)commandType + OldProtocol));
            if (data != null) buff.AddRange(data);
            var crc = Helper.ComputeCRC(buff.ToArray());
            buff.Add((byte)(crc));
            buff.Add((byte)(crc >> 8));

            var packet = new List<byte>();
            packet.Add(SOH);
            foreach (var itm in buff)
            {
                if (itm == EOT || itm == SOH || itm == DLE) packet.Add(DLE);
                packet.Add(itm);
            }
            packet.Add(EOT);

            return packet.ToArray();
        }

        /// <summary>
        /// Scans the received bytes as a stream of frames. An unescaped SOH discards what was
        /// collected, DLE makes the next byte literal, and an unescaped EOT ends a candidate frame.
        /// The returned array keeps the command byte first and the two CRC bytes last. Callers
        /// therefore read payload from index 1 and count the CRC in lengths.
        /// </summary>
        private byte[] ParseData(byte[] dataArr)
        {
            var buff = new List<byte>();
            var inDLE = false;
            foreach (var itm in dataArr)
            {
                switch (itm)
                {
                    case SOH:
                        if (inDLE)
                        {
                            buff.Add(itm);
                            inDLE = false;
                        }
                        else
                            buff = new List<byte>();
                        break;
                    case EOT:
                        if (inDLE)
                        {
                            buff.Add(itm);
                            inDLE = false;
                        }
                        else
                        {
                            // The CRC is little-endian, matching FormatData. The frame is returned
                            // only if the CRC matches and there is at least one byte besides the
                            // CRC. Otherwise parsing continues with the next frame, if any.
                            if (buff.Count > 1)
                            {
                                ushort crc = (ushort)(buff[buff.Count - 2] & 0x00FF);
                                crc |= (ushort)((buff[buff.Count - 1] << 8) & 0xFF00);
                                if (Helper.ComputeCRC(buff.ToArray(), buff.Count - 2) == crc)
                                {
                                    if (buff.Count > 2)
                                    {
                                        return buff.ToArray();
                                    }
                                }
                            }
                        }
                        break;
                    case DLE:
                        // A doubled DLE yields one literal DLE byte.
                        if (inDLE)
                        {
                            buff.Add(itm);
                            inDLE = false;
                        }
                        else
                            inDLE = true;
                        break;

                    // An ordinary byte also clears a pending DLE, so a DLE followed by a normal
                    // byte simply drops the DLE.
                    default:
                        buff.Add(itm);
                        inDLE = false;
                        break;
                }
            }

            // Reached when no frame passes the check: callers get no unchecked bytes.
            throw new InvalidDataException("The reply failed its CRC check");
        }

        /// <summary>
        /// Puts Connect back into single-attempt mode and re-arms the one-time reboot recovery. It
        /// runs after every successful connect and after every final failure.
        /// </summary>
        private void Reset()
        {
            Retry = 0;
            HasRetried = false;
        }

        /// <summary>
        /// Returns true when a valid bootloader reply was parsed. Returns false when the unit could
        /// not be reached even after recovery. Throws InvalidProgramException when a reply came but
        /// is not a recognised bootloader.
        /// </summary>
        public bool Connect()
        {
            InitializeClient();
            try
            {
                byte[] data = null;
                // Even attempts send the new-protocol request. Odd attempts send the 1.0 request
                // only while Version is unknown; otherwise they just listen again. Once Version is
                // known, the even request is itself shifted by OldProtocol.
                for (int i = 0; i <= Retry; i++)
                {
                    try
                    {
                        if (i % 2 == 0)
                        {
                            // Try new protocol first
                            var msg = FormatData(CommandType.READ_INFO);
                            Device.Send(msg, msg.Length);
                        }

                        if (Version == null) // New protocol failed => Either OLD or no Bootloader present
                            if (i % 2 == 1)
                            {
                                // Try old protocol
                                var msg = FormatData(CommandType.READ_INFO_B10);
                                Device.Send(msg, msg.Length);
                            }

                        // Network and serial links wait 500 ms per attempt, HID 100 ms.
                        Device.ReceiveTimeout = (Type == BootloaderType.Ethernet || Type == BootloaderType.Serial) ? 500 : 100;
                        data = Device.Receive();
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Only the failure of the last attempt escapes; earlier ones pause 100 ms
                        // and try again.
                        if (i == Retry) throw ex;
                        Thread.Sleep(100);

                    }
                }

                var parsed = ParseData(data);
                // The length includes the command byte and the two CRC bytes. A length of 5 is a
                // 1.0 station reply whose fields are not read. A length of 6 carries the type and
                // bootloader major/minor, and 11 adds the hardware major and four firmware bytes.
                switch (parsed.Length)
                {
                    case 5: // STATION
                        DeviceType = DeviceType.STATION_GENIUS;
                        Version = new Version("1.0");
                        Hardware = new Version("1.0");
                        break;
                    case 6: // RADIO
                        DeviceType = (DeviceType)parsed[1];
                        if (DeviceType == DeviceType.ANTENNA_GENIUS_8X1)
                            DeviceType--; // 8x1 Antenna Genius has same firmware as 8x2
                        Version = new Version(parsed[2], parsed[3]);
                        break;
                    case 11: // NEW Protocol?
                        DeviceType = (DeviceType)parsed[1];
                        if (DeviceType == DeviceType.ANTENNA_GENIUS_8X1)
                            DeviceType--; // 8x1 Antenna Genius has same firmware as 8x2
                        Version = new Version(parsed[2], parsed[3]);
                        Hardware = new Version(parsed[4], 0);
                        // A first firmware byte of 0xFF means no firmware is installed, and
                        // Firmware stays null.
                        if (parsed[5] != 0xFF)
                        {
                            Firmware = new Version(parsed[5], parsed[6], parsed[7], parsed[8] != 0xFF ? parsed[8] : 0);
                        }
                        else Firmware = null;
                        break;
                    default:
                        throw new InvalidProgramException("Device does not have valid Genius Series Bootloader!");
                }

                // Rejects type bytes that are not defined, not above INVALID, or have no
                // description.
                if (!IsValid) 
                    throw new InvalidProgramException("Device does not have valid Genius Series Bootloader!");
                
                // Later Connect calls made by the device methods then make a single attempt.
                Reset();
                try
                {
                    // A handler exception must not reach the outer catch, which would close the
                    // connector of a unit that has just answered.
                    OnConnect?.Invoke(true, new EventArgs());
                }
                catch
                {

                }
                return true;
            }
            catch (InvalidProgramException ex)
            {
                // A unit that sent an unrecognised reply does not get the reboot recovery. The
                // connector is dropped and the error passed on.
                Reset();
                Device.Close();
                Device = null;
                throw ex;
            }
            catch
            {
                // Not connected can be because of App is running and not bootloader
                // App is running when Version == null...
                if (!HasRetried)
                {
                    // For recovery, the running application is asked to reboot into the
                    // bootloader, and Connect runs again with 22 attempts after a 5-second wait.
                    // The nested Connect sees HasRetried set, so on failure it closes the
                    // connector and returns false instead of recursing again.
                    HasRetried = true;                
                    try
                    {
                        // Ether/UART recovery is to send "reboot to bootloader" command
                        Device.GoToBootloader(Port);
                        // Wait reception of press to load firmware button...
                        Thread.Sleep(5000);
                        // ...and then try to connect again
                        Retry = 21;
                        return Connect();
                    }
                    catch (InvalidProgramException ex)
                    {
                        Reset();
                        Device.Close();
                        Device = null;
                        throw ex;
                    }
                    catch { Reset(); }
                }
                // Reached when recovery was already used or GoToBootloader failed. The connector
                // is dropped so the next Connect rebuilds it.
                Device.Close();
                Device = null;
            }
            return false;
        }

        /// <summary>
        /// Returns true once the erase has started on a background worker, not when it has
        /// finished; the outcome arrives later through onComplete. If Connect fails,
        /// onComplete(false) runs at once and false is returned. Any failure during the erase, such
        /// as a timeout or a bad CRC, is reported as false.
        /// </summary>
        public bool EraseProgram(Action<bool> onComplete)
        {
            if (Connect())
            {
                using (var worker = new BackgroundWorker())
                {
                    worker.DoWork += delegate (object ss, DoWorkEventArgs ee)
                    {
                        try
                        {
                            // The 0x20 payload byte goes only to a bootloader reporting version
                            // 2.0; others get the bare command.
                            var eraseMsg = FormatData(CommandType.ERASE_PROGRAM, Version == new Version(BOOTLOADER_VERSION) ? (byte?)0x20 : null);
                            Device.Send(eraseMsg, eraseMsg.Length);

                            Device.ReceiveTimeout = 15000; // First connect takes really long...
                            var ret = Device.Receive();
                            var parsed = ParseData(ret);
                            // Success is a reply status of ERASE_PROGRAM (0xF1), shifted by the
                            // old-protocol offset. For a 1.0 bootloader that is 0xF1 - 239 = 2.
                            ee.Result = (parsed[0] == (byte)((int)CommandType.ERASE_PROGRAM + OldProtocol));
                        }
                        catch { ee.Result = false; }
                    };
                    worker.RunWorkerCompleted += delegate (object ss, RunWorkerCompletedEventArgs ee)
                    {
                        onComplete((bool)ee.Result);
                    };
                    worker.RunWorkerAsync();
                }
                return true;
            }
            else onComplete(false);
            return false;
        }

        /// <summary>
        /// The first Reload refreshes HexLines and removes an existing valid signature line, so
        /// signing starts from the bare records; an invalid existing signature makes it throw. The
        /// second Reload re-reads the written file, so DeviceType, Version and Signed reflect the
        /// new header.
        /// </summary>
        public void SignFirmware(Firmware firmware, Version version, string password)
        {
            firmware.Reload();
            File.WriteAllLines(firmware.FileName, Helper.SignHexFile(firmware.HexLines, DeviceType, version, password));
            firmware.Reload();
        }

        /// <summary>
        /// Returns the packet count, which is also the last int that onProgress receives. The
        /// signature and device-type checks throw at once. The erase and the writes run
        /// asynchronously, and the write worker starts only after a successful erase.
        /// </summary>
        public int Upload(Firmware firmware, Action<object> onProgress, Action<bool> onComplete)
        {
            if (Connect())
            {
                firmware.Reload();
                if (!firmware.Signed) throw new InvalidOperationException("Firmware file does not have valid signature!");
                if (firmware.DeviceType != DeviceType) throw new InvalidOperationException($"Firmware is not signed for {DeviceName}!");
                var package = firmware.GetPackage(Type, DeviceType);
                using (var worker = new BackgroundWorker() { WorkerReportsProgress = true })
                {                    
                    worker.DoWork += delegate (object ss, DoWorkEventArgs ee)
                    {
                        // Each packet gets 5 seconds for its reply and up to six sends. tryCount
                        // is compared before it is incremented, so the sixth failure rethrows and
                        // ends the worker with ee.Error set. Progress reports carry the 1-based
                        // packet count, not a percentage.
                        Device.ReceiveTimeout = 5000;
                        int j = 1;
                        foreach (var i in package)
                        {
                            int tryCount = 0;
                            while (true)
                                try
                                {
                                    var flashMsg = FormatData(CommandType.WRITE_FLASH, i);
                                    Device.Send(flashMsg, flashMsg.Length);
                                    // Rotator units get short pauses before the reply is read and
                                    // after each accepted packet.
                                    if (DeviceType == DeviceType.ROTATOR_GENIUS) Thread.Sleep(50);
                                    var ret = Device.Receive();
                                    // A reply that does not echo the write command refuses the
                                    // packet, which is then sent again.
                                    var parsed = ParseData(ret);
                                    if (parsed[0] != (byte)((int)CommandType.WRITE_FLASH + OldProtocol)) throw new IOException("The unit refused the packet");
                                    (ss as BackgroundWorker).ReportProgress(j++);
                                    if (DeviceType == DeviceType.ROTATOR_GENIUS) Thread.Sleep(10);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    if (tryCount++ == 5) throw ex;
                                }
                        }
                        // After the last packet, a 3-second pause comes before RunApplication,
                        // which reconnects and sends the run command. The connector is then closed
                        // and dropped.
                        Thread.Sleep(3000);
                        RunApplication();
                        Device.Close();
                        Device = null;
                    };
                    worker.ProgressChanged += delegate (object ss, ProgressChangedEventArgs ee)
                    {
                        onProgress(ee.ProgressPercentage);
                    };
                    worker.RunWorkerCompleted += delegate (object ss, RunWorkerCompletedEventArgs ee)
                    {
                        // The error object reaches onProgress before onComplete(false), so callers
                        // can tell it apart from the int packet counts.
                        if (ee.Error != null) onProgress(ee.Error);
                        onComplete(ee.Error == null);
                    };

                    // EraseProgram reconnects first, and its completion callback decides whether
                    // the write worker starts.
                    EraseProgram(delegate (bool success)
                    {
                        if (success) worker.RunWorkerAsync();
                        else
                        {
                            onProgress(new InvalidOperationException("Unable to erase firmware prior to uploading!"));
                            onComplete(false);
                        }
                    });
                }
                return package.Count;
            }
            throw new InvalidOperationException("Could not connect to botloader!");
        }

        private void AttachVersion(List<byte[]> package, Version version)
        {
            var hex = new List<string>();
            hex.Add(":020000041D07D6");
            string newVersion = ":04EFFC00";
            newVersion += (version.Major | (version.Minor << 8) | (version.Build << 16) | (version.Revision << 24)).ToString("X2").PadLeft(8, '0');
            var buf = Helper.ConvertFromHex(newVersion.Substring(1));
            // The checksum is summed over the decoded bytes after the leading colon. Its two's
            // complement is appended, so all record bytes sum to zero modulo 256.
            byte chksum = 0x00;
            foreach (var b in buf)
                chksum += b;
            newVersion += ((byte)(-chksum)).ToString("X2");
            hex.Add(newVersion);

            Queue<byte[]> binary = new Queue<byte[]>();
            foreach (var item in hex)
                binary.Enqueue(Helper.ConvertFromHex(item.Substring(1)));
            while (binary.Any())
            {
                var buff = new List<byte>();
                // Packets are filled with whole records while the total stays under the limit: 500
                // bytes for Ethernet, 32 for HID and 900 otherwise. A single record at or above
                // the limit goes alone into a packet of its own.
                while (binary.Any() && (buff.Count == 0 || buff.Count + binary.Peek().Length < (Type == BootloaderType.Ethernet ? 500 : (Type == BootloaderType.HID ? 32 : 900))))
                {
                    buff.AddRange(binary.Dequeue());
                }
                package.Add(buff.ToArray());
            }
        }

        /// <summary>
        /// Reads the upgrade bytes as UTF-8 hex text with one record per non-empty line. It drops
        /// the first character of each line and packs the decoded records into packets by the
        /// transport limits.
        /// </summary>
        private void AttachUpgrade(List<byte[]> package, byte[] upgrade)
        {
            var hex = System.Text.Encoding.UTF8.GetString(upgrade).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            Queue<byte[]> binary = new Queue<byte[]>();
            foreach (var item in hex)
                binary.Enqueue(Helper.ConvertFromHex(item.Substring(1)));
            while (binary.Any())
            {
                var buff = new List<byte>();
                while (binary.Any() && (buff.Count == 0 || buff.Count + binary.Peek().Length < (Type == BootloaderType.Ethernet ? 500 : (Type == BootloaderType.HID ? 32 : 900))))
                {
                    buff.AddRange(binary.Dequeue());
                }
                package.Add(buff.ToArray());
            }
        }

        /// <summary>
        /// Throws instead of returning false when the bootloader cannot be reached. No reply is
        /// read after the run command.
        /// </summary>
        public void RunApplication()
        {
            if (Connect())
            {
                var runMsg = FormatData(CommandType.RUN_APP);
                Device.Send(runMsg, runMsg.Length);
            }
            else throw new InvalidOperationException("Could not connect to botloader!");
        }

        /// <summary>
        /// Requires bootloader 2.0 or later. The first reply byte is the command echo, so the next
        /// 32 bytes are the block. For example, a 35-byte frame (command, 32 data bytes, 2 CRC
        /// bytes) yields exactly the data, while a shorter frame would also include CRC bytes.
        /// </summary>
        public byte[] ReadReserved(byte block)
        {
            if (Connect())
            {
                if (Version < new Version(BOOTLOADER_VERSION)) throw new Exception("Reading reserved memory not supported in this version of bootloader!");
                var readMsg = FormatData(CommandType.READ_RESERVED, block);
                Device.Send(readMsg, readMsg.Length);
                var ret = Device.Receive();
                var parsed = ParseData(ret);
                return parsed.Skip(1).Take(32).ToArray();
            }
            else throw new InvalidOperationException("Could not connect to botloader!");
        }

        /// <summary>
        /// Follows the EraseProgram pattern: true means the worker started, and onComplete gets
        /// whether the reply's first byte equals the erase-reserved command.
        /// </summary>
        public bool EraseReserved(Action<bool> onComplete)
        {
            if (Connect())
            {
                using (var worker = new BackgroundWorker())
                {
                    worker.DoWork += delegate (object ss, DoWorkEventArgs ee)
                    {
                        try
                        {
                            var eraseMsg = FormatData(CommandType.ERASE_RESERVED);
                            Device.Send(eraseMsg, eraseMsg.Length);

                            Device.ReceiveTimeout = 15000; // First connect takes really long...
                            var ret = Device.Receive();
                            var parsed = ParseData(ret);
                            ee.Result = (parsed[0] == (byte)CommandType.ERASE_RESERVED);
                        }
                        catch { ee.Result = false; }
                    };
                    worker.RunWorkerCompleted += delegate (object ss, RunWorkerCompletedEventArgs ee)
                    {
                        onComplete((bool)ee.Result);
                    };
                    worker.RunWorkerAsync();
                }
                return true;
            }
            else onComplete(false);
            return false;
        }

        /// <summary>
        /// Requires bootloader 2.0 or later. Data is zero-padded to 32 bytes behind the block
        /// number, giving a 33-byte payload; more than 32 bytes makes Array.Copy throw. Success is
        /// a 3-byte reply frame, one status byte plus the CRC.
        /// </summary>
        public bool WriteReserved(byte block, byte[] data)
        {
            if (Connect())
            {
                if (Version < new Version(BOOTLOADER_VERSION)) throw new Exception("Writing reserved memory not supported in this version of bootloader!");
                var buffer = new byte[32];
                Array.Copy(data, buffer, data.Length);
                var writeMsg = FormatData(CommandType.WRITE_RESERVED, (new byte[] { block }).Concat(buffer).ToArray());
                Device.Send(writeMsg, writeMsg.Length);
                var ret = Device.Receive();
                var parsed = ParseData(ret);
                return parsed.Length == 3;

            }
            else throw new InvalidOperationException("Could not connect to botloader!");
        }

        /// <summary>
        /// Closes the connector if one exists; Device keeps its reference.
        /// </summary>
        public void Disconnect()
        {
            if (Device != null) Device.Close();
        }

    }
}
