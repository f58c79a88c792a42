// Stand-in for a rotator controller unit: see Unit.cs.
namespace StandInUnit
{
    using System;
    using System.Net;
    using System.Threading;

    public static class Program
    {
        /// <summary>
        /// Options: --bind ADDRESS (default 127.0.0.1), --port N (application port, default 9006),
        /// --version DDD (firmware, default 134), --bootloader (start in bootloader mode),
        /// --old-bootloader (act as a 1.0 bootloader).
        /// </summary>
        public static void Main(string[] args)
        {
            var bind = IPAddress.Loopback;
            var port = Unit.DiscoveryPort;
            var version = "134";
            bool bootloader = false, oldBootloader = false;
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--bind": bind = IPAddress.Parse(args[++i]); break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--version": version = args[++i]; break;
                    case "--bootloader": bootloader = true; break;
                    case "--old-bootloader": oldBootloader = true; break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return;
                }
            var unit = new Unit(bind, port) { FirmwareVersion = version, OldBootloader = oldBootloader };
            unit.Start(bootloader);
            Console.WriteLine($"Unit: listening on {bind}, application port {port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
