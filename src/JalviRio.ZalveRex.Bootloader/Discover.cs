namespace JalviRio.ZalveRex.Bootloader
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// Background UDP discovery. It broadcasts a one-byte "D" probe on port 6235 from each active
    /// IPv4 address that is not loopback, collects the replies into Devices, and raises events when
    /// devices are added or expire.
    /// </summary>
    public class Discover
    {
        public delegate void DeviceDiscoveredEventHandler(DeviceInfo device);
        public static event DeviceDiscoveredEventHandler DeviceDiscovered;
        public static event DeviceDiscoveredEventHandler DeviceRemoved;

        public class DeviceInfo
        {
            public IPEndPoint EndPoint { get; set; }
            public Version Hardware { get; set; }
            public Version Bootloader { get; set; }
            public DeviceType Device { get; set; }
            public Version Firmware { get; set; }
            private DateTime LastAnswered { get; set; }

            /// <summary>
            /// An entry is removed once it has not answered during a whole pass over the addresses,
            /// which waits 2 seconds on each: it last answered before that pass began.
            /// </summary>
            internal bool DiscoverExpired(DateTime passStart) => LastAnswered < passStart;

            /// <summary>
            /// The reply payload is hardware major, bootloader minor, bootloader major, device
            /// type, then four firmware bytes. A first firmware byte of 0xFF means no firmware is
            /// present.
            /// </summary>
            public DeviceInfo(IPEndPoint endpoint, byte[] data)
            {
                EndPoint = endpoint;
                Hardware = new Version(data[0], 0);
                Bootloader = new Version(data[2], data[1]);
                Device = (DeviceType)data[3];
                if (data[4] != 0xFF)
                {
                    Firmware = new Version(data[4], data[5], data[6], data[7] != 0xFF ? data[7] : 0);
                }
                LastAnswered = DateTime.Now;
            }
            internal void Update(DeviceInfo info)
            {
                Hardware = info.Hardware;
                Bootloader = info.Bootloader;
                Device = info.Device;
                Firmware = info.Firmware;
                LastAnswered = DateTime.Now;
            }
            public override string ToString()
            {
                return $@"BTL {Bootloader}, {Device} {Hardware} [{(Firmware == null ? "NONE" : Firmware.ToString())}], IP:{EndPoint.Address.ToString()}";
            }
        }

        private static List<DeviceInfo> _devices = new List<DeviceInfo>();

        public static List<DeviceInfo> Devices
        {
            get { return _devices; }
        }

        private static BackgroundWorker Worker { get; set; } = null;
        public static void Start()
        {
            if (Worker != null) return;
            Worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            Worker.DoWork += Worker_DoWork;
            Worker.ProgressChanged += Worker_ProgressChanged;
            Console.WriteLine(@"Starting discovery");
            Worker.RunWorkerAsync();
        }

        private static void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The list is replaced, not cleared, whenever a worker starts, so earlier references
            // to Devices keep the old list. A worker changes only its own list.
            var devices = _devices = new List<DeviceInfo>();
            var worker = sender as BackgroundWorker;
            DateTime lastPass = DateTime.MinValue, thisPass = DateTime.MinValue;
            while (!worker.CancellationPending)
            {
                lastPass = thisPass;
                thisPass = DateTime.Now;
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        foreach (var cast in nic.GetIPProperties().UnicastAddresses)
                            if (cast.Address.AddressFamily == AddressFamily.InterNetwork) // Works for IPv4, for IPv6 link local should be constructed from MAC and used
                            {
                                UdpClient client = null;
                                try
                                {
                                    client = new UdpClient();
                                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, true);
                                    client.Client.Bind(new IPEndPoint(cast.Address, 0));
                                    client.Client.ReceiveTimeout = 2000;
                                    // The probe uses port 6235. The bootloader command port is
                                    // 6234.
                                    client.Send(Encoding.UTF8.GetBytes("D"), 1, new IPEndPoint(IPAddress.Broadcast, 6235));
                                    IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                                    byte[] ret = null;
                                    // The receive loop ends only when the 2-second receive timeout
                                    // throws, and the empty catch swallows that exception. A
                                    // socket is created for every address on every pass, and
                                    // closed after it.
                                    while ((ret = client.Receive(ref ep)) != null)
                                    {
                                        Console.WriteLine(ep.ToString());
                                        worker.ReportProgress(0, new DeviceInfo(ep, ret));
                                    }
                                }
                                catch { }
                                finally { client?.Close(); }

                                // Expired entries are removed on the worker thread, while
                                // additions happen in ProgressChanged, so both paths lock the
                                // list.
                                lock (devices)
                                {
                                    var gone = devices.Where(it => it.DiscoverExpired(lastPass)).ToList();
                                    foreach (var i in gone)
                                    {
                                        devices.Remove(i);
                                        worker.ReportProgress(100, i);
                                    }
                                }
                            }

                    }
            }
        }

        private static void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Reports that arrive after Stop, or from a worker that Stop cancelled, are dropped.
            if (sender == Worker && !Worker.CancellationPending)
            {
                var newDevice = e.UserState as DeviceInfo;
                switch (e.ProgressPercentage)
                {
                    case 0: // ADD OR UPDATE
                        // Devices are identified by IP address and port, so a unit that changes
                        // address appears as a new device.
                        lock (_devices)
                        {
                            var existing = _devices.FirstOrDefault(it => it.EndPoint.Equals(newDevice.EndPoint));
                            if (existing == null)
                            {
                                _devices.Add(newDevice);
                                DeviceDiscovered?.Invoke(newDevice);
                            }
                            else
                                existing.Update(newDevice);
                        }
                        break;
                    case 100: // REMOVED
                        DeviceRemoved?.Invoke(newDevice);
                        break;
                }
            }
        }

        public static void Stop()
        {
            if (Worker != null)
            {
                Console.WriteLine(@"Stopping discovery");
                Worker.CancelAsync();
                // Clearing Worker allows Start to create a new worker, even if the cancelled one
                // is still finishing its current pass; that one's reports are dropped, and it
                // changes only its own list.
                Worker = null;
            }
        }
    }
}
