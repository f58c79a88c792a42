namespace JalviRio.ZalveRex.Bootloader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// A firmware HEX file, which may be signed. A signed file's first line is
    /// "#TYPE:VERSION:HASH". The hash covers all the lines after it, and an invalid hash makes the
    /// file unusable.
    /// </summary>
    public class Firmware
    {
        internal string FileName { get; private set; }
        internal string[] HexLines { get; private set; }

        /// <summary>
        /// Unsigned files keep the default DeviceType, INVALID, and version 1.0.0.
        /// </summary>
        public bool Signed => DeviceType != DeviceType.INVALID;
        public DeviceType DeviceType { get; private set; }
        public Version Version { get; private set; }

        public Firmware(string fileName)
        {
            FileName = fileName;
            Reload();
        }

        internal void Reload()
        {
            HexLines = File.ReadAllLines(FileName);
            Version = new Version("1.0.0"); // default unsigned version for legacy firmware files
            DeviceType = DeviceType.INVALID; // unsigned until a valid header says otherwise
            // A file needs at least two lines. Otherwise there is nothing left to upload once the
            // header is removed.
            if (!(HexLines.Length > 1)) throw new InvalidDataException("Hex file is not valid binary firmware");
            //Get hex file headers -> device types and version
            if (HexLines[0].Contains("#"))
            {
                var firmSignature = HexLines[0].Substring(1).Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                // Header lines with a number of fields other than three are left in place. They
                // then fail the ":" check.
                if (firmSignature.Length == 3)
                {
                    try
                    {
                        DeviceType = (DeviceType)Enum.Parse(typeof(DeviceType), firmSignature[0]);
                        Version = new Version(firmSignature[1]);
                        if (firmSignature[2] != Helper.ComputeHash(HexLines.Skip(1).ToArray())) throw new Exception();
                        HexLines = HexLines.Skip(1).ToArray(); // Remove our special line 
                    }catch
                    {
                        throw new InvalidDataException("Hex file signature is not valid");
                    }
                }
            }
            // Every line left must be a hex record, so a leftover "#" header line fails it.
            if (HexLines.Any(it => !it.StartsWith(":"))) throw new InvalidDataException("Hex file is not valid binary firmware");
        }
        internal List<byte[]> GetPackage(BootloaderType type, DeviceType deviceType)
        {
            var binary = new Queue<byte[]>();
            foreach (var item in HexLines)
                binary.Enqueue(Helper.ConvertFromHex(item.Substring(1)));
            var package = new List<byte[]>();
            while (binary.Any())
            {
                var buff = new List<byte>();
                // Rotator units over Ethernet allow 512-byte packets instead of 500. The limits
                // are exclusive, and records are never split across packets: a record at or above
                // the limit goes alone into a packet of its own.
                while (binary.Any() && (buff.Count == 0 || buff.Count + binary.Peek().Length < (type == BootloaderType.Ethernet ? (deviceType == DeviceType.ROTATOR_GENIUS ? 512 : 500) : (type == BootloaderType.HID ? 32 : 900))))
                {
                    buff.AddRange(binary.Dequeue());
                }
                package.Add(buff.ToArray());
            }
            return package;
        }
    }
}
