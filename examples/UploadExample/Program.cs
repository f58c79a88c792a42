namespace UploadExample
{
    using System;
    using System.IO;
    using System.Threading;
    using JalviRio.ZalveRex.Bootloader;

    /// <summary>
    /// Connects to a unit's bootloader over Ethernet (rebooting it from its application on port
    /// 9006 if need be), prints what it reports, and uploads a signed firmware file. With --sign,
    /// it first signs the file for the connected device type and the given version.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 && !(args.Length == 4 && args[2] == "--sign"))
            {
                Console.Error.WriteLine("Usage: UploadExample ADDRESS FIRMWARE.hex [--sign VERSION]");
                return 2;
            }
            var bootloader = new Bootloader(BootloaderType.Ethernet, args[0], 9006);
            if (!bootloader.Connect())
            {
                Console.Error.WriteLine("No bootloader answered at " + args[0]);
                return 1;
            }
            Console.WriteLine($"Connected: {bootloader.DeviceName} ({bootloader.DeviceType}), bootloader {bootloader.Version}, hardware {bootloader.Hardware}, firmware {bootloader.Firmware?.ToString() ?? "none"}{(bootloader.FirmwareBeta ? " beta" : "")}");

            var done = new ManualResetEvent(false);
            var success = false;
            try
            {
                var firmware = new Firmware(args[1]);
                if (args.Length == 4)
                {
                    bootloader.SignFirmware(firmware, new Version(args[3]), "");
                    Console.WriteLine($"Signed {args[1]} for {firmware.DeviceType} {firmware.Version}");
                }
                var packets = bootloader.Upload(firmware,
                    progress => Console.WriteLine(progress is Exception ? "Error: " + ((Exception)progress).Message : $"Packet {progress}"),
                    ok => { success = ok; done.Set(); });
                Console.WriteLine($"Uploading {packets} packets");
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidDataException)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            done.WaitOne();
            Console.WriteLine(success ? "Upload complete, application started" : "Upload failed");
            return success ? 0 : 1;
        }
    }
}
