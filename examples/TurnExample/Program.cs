namespace TurnExample
{
    using System;
    using System.Linq;
    using System.Threading;
    using JalviRio.ZalveRex.Rotator.Client;

    /// <summary>
    /// Connects to a controller (or the simulator), prints each rotator's name and azimuth as the
    /// status changes, and turns rotator N to an azimuth.
    /// Usage: TurnExample ADDRESS|simulator PORT N AZIMUTH
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: TurnExample ADDRESS|simulator PORT N AZIMUTH");
                return 2;
            }
            var rotator = int.Parse(args[2]) - 1;
            var azimuth = int.Parse(args[3]);
            var device = new Device("example", args[0], int.Parse(args[1]));
            var status = new AutoResetEvent(false);
            string last = null;
            device.OnConnectionError += (s, r) => Console.WriteLine("Connection error: " + r.Data);
            device.OnDataReceived += (s, r) =>
            {
                var line = string.Join(", ", device.Rotators.Select(it => $"{it.Name} {it.Azimuth}°{(it.IsRotating ? " turning" : "")}"));
                if (line != last) Console.WriteLine("Status: " + (last = line));
                status.Set();
            };
            device.Connect();
            if (!status.WaitOne(TimeSpan.FromSeconds(15)))
            {
                Console.Error.WriteLine("No status from " + args[0]);
                return 1;
            }
            if (!device.Rotators[rotator].CanRotate(azimuth))
            {
                Console.Error.WriteLine($"Rotator {rotator + 1} cannot turn to {azimuth}°");
                device.Disconnect();
                return 1;
            }
            Console.WriteLine($"Turning rotator {rotator + 1} to {azimuth}°");
            device.GoTo(rotator, azimuth);
            var turned = false;
            var until = DateTime.Now.AddMinutes(2);
            while (DateTime.Now < until && !(turned && !device.Rotators[rotator].IsRotating))
            {
                turned |= device.Rotators[rotator].IsRotating;
                status.WaitOne(TimeSpan.FromSeconds(1));
            }
            device.Disconnect();
            Console.WriteLine(turned ? "Done" : "The rotator did not turn");
            return turned ? 0 : 1;
        }
    }
}
