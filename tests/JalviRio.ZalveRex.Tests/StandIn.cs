using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using StandInUnit;
using Xunit;

// The stand-in unit listens on fixed ports, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviRio.ZalveRex.Tests
{
    /// <summary>
    /// Starts the stand-in unit where UNIT_BIND says (the README's test command sets it inside its
    /// network namespace), else on loopback.
    /// </summary>
    static class StandIn
    {
        public const int AppPort = 9006;

        static string BindSetting => Environment.GetEnvironmentVariable("UNIT_BIND");

        public static Unit Start(bool bootloader, Action<Unit> setup = null)
        {
            var unit = new Unit(IPAddress.Parse(BindSetting ?? "127.0.0.1"), AppPort);
            setup?.Invoke(unit);
            unit.Start(bootloader);
            return unit;
        }

        /// <summary>
        /// Discovery broadcasts on every interface, and the configuration is saved under HOME, so
        /// those tests run only in the test command's own network namespace, with its private HOME.
        /// </summary>
        public static void RequireTestCommand() =>
            Assert.True(BindSetting != null, "This test runs only through the README's test command");

        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Intel HEX lines: records of 16 data bytes with valid checksums, then the end record.
        /// </summary>
        public static string[] HexLines(int records) =>
            Enumerable.Range(0, records).Select(i =>
            {
                var bytes = new byte[] { 16, (byte)(i * 16 >> 8), (byte)(i * 16), 0 }.Concat(Enumerable.Range(0, 16).Select(j => (byte)(i + j))).ToList();
                bytes.Add((byte)-bytes.Sum(b => b));
                return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
            }).Concat(new[] { ":00000001FF" }).ToArray();
    }
}
